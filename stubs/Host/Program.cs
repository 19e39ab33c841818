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
            long frames = 0;
            while (s.Running)
            {
                while (s.Running && lines.TryTake(out string line)) s.Line(line);
                if (lines.IsCompleted && s.Running) s.Logout();
                if (!s.Running) break;
                s.Step(1);
                frames++;
                int wait = (int)(frames * Session.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            return 0;
        }
    }
}
