// Stand-in for the game's executable: `server ...` or `client NAME ...`, then the frame loop fed by standard input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Session s;
            try { s = Session.Boot(args); }
            catch (System.Exception e) { System.Console.WriteLine("The game could not start: " + e); return 1; }
            if (s == null) return 1;
            // Lines are read on their own thread and run between frames; the end of input logs out.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string l;
                while ((l = System.Console.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (s.Running)
            {
                while (s.Running && lines.TryTake(out string line)) s.Line(line);
                if (lines.IsCompleted && s.Running) s.Logout();
                if (!s.Running) break;
                // Each frame advances by the time the last one really took (at most a third of a second), aiming at 30 a second.
                double now = clock.Elapsed.TotalSeconds;
                UnityEngine.EngineLoop.Step((float)System.Math.Min(now - last, 1.0 / 3));
                last = now;
                int wait = (int)((now + Session.FrameTime - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0) Thread.Sleep(wait);
            }
            return 0;
        }
    }
}
