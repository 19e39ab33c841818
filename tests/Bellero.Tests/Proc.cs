/*
 * Starts the test host (Host.dll run under `dotnet`) as a child process in server or client mode,
 * each in its own working directory, so tests can type lines into its standard input and wait for
 * matching output lines. Proc collects output on a background handler into a list guarded by a
 * lock, and WaitFor walks that list with a cursor, so each wait only sees lines printed after the
 * previous match. Games starts a dedicated server on a free loopback port with "ann" on its admin
 * list, waits until it listens, then joins two clients with their own config files. Disposal stops
 * the clients before the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Bellero.Tests
{
    /// <summary>A server or a player's game started as its own process through the host, fed lines, its output read.</summary>
    internal sealed class Proc : IDisposable
    {
        private readonly Process _p;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line in _lines that WaitFor has not checked yet; it only moves
        /// forward, so lines passed over while looking for one pattern are never seen by a later
        /// wait.
        /// </summary>
        private int _read;

        public readonly string Dir;

        public Proc(string dir, params string[] args)
        {
            Dir = dir;
            // Input and output are redirected so tests can drive the console; redirection needs
            // UseShellExecute set to false.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string a in args) info.ArgumentList.Add(a);
            // The host's directory option always comes after the caller's arguments.
            info.ArgumentList.Add("--dir");
            info.ArgumentList.Add(dir);
            _p = Process.Start(info);
            // Runs on a background thread as lines arrive; a null Data marks the end of the stream
            // and is dropped, and the lock pairs with the one in WaitFor.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _p.BeginOutputReadLine();
        }

        /// <summary>
        /// Each call makes a fresh random eight-character parent folder, so `name` is the leaf, and
        /// other homes can be made beside it with Path.GetDirectoryName.
        /// </summary>
        public static string NewDir(string name) => Path.Combine(Path.GetTempPath(), "bellero-" + Guid.NewGuid().ToString("N").Substring(0, 8), name);

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is read back and released
            // before returning.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Send(string line) => _p.StandardInput.WriteLine(line);

        /// <summary>The first line from here on that matches, or a failure after the time is up.</summary>
        public string WaitFor(string pattern, int seconds = 30)
        {
            var re = new Regex(pattern);
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // Example: with _read at 0 and lines ["a", "listening on x"], both are checked,
                // the second is returned and _read ends at 2.
                lock (_lines)
                    while (_read < _lines.Count)
                        if (re.IsMatch(_lines[_read++])) return _lines[_read - 1];
                Thread.Sleep(50);
            }
            // The failure message carries every line seen so far; Assert.Fail throws, so the
            // return after it only satisfies the compiler.
            lock (_lines) Assert.Fail($"No \"{pattern}\" within {seconds} s; output:\n{string.Join("\n", _lines)}");
            return null;
        }

        public bool Exited(int seconds) => _p.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            // Kills the whole process tree; the exception is caught for a process that is already
            // gone when Kill runs.
            try { if (!_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
            _p.Dispose();
        }
    }

    /// <summary>A dedicated server (Ann on its admin list) with Ann's and Bob's games joined to it, each with its settings.</summary>
    public abstract class Games : IDisposable
    {
        /// <summary>
        /// For example &lt;temp&gt;/bellero-xxxxxxxx/server; the clients' homes are made beside it.
        /// </summary>
        public readonly string Dir = Proc.NewDir("server");
        internal readonly Proc Server, Ann, Bob;

        protected Games(string annCfg, string bobCfg)
        {
            int port = Proc.FreePort();
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), "ann\n");
            Server = new Proc(Dir, "server", "--port", port.ToString());
            // Clients are started only after the server reports it is listening, so they have
            // something to connect to.
            Server.WaitFor("listening on");
            Ann = Client("Ann", "--server", "127.0.0.1:" + port, annCfg);
            Bob = Client("Bob", "--server", "127.0.0.1:" + port, bobCfg);
        }

        internal Proc Client(string name, string how, string where, string cfg = "")
        {
            // The client's home is a sibling of the server folder, named after the player.
            string dir = Path.Combine(Path.GetDirectoryName(Dir), name);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The given settings text, possibly empty, is written as the plugin's config before
            // the game starts.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), cfg);
            // The id is the lower-cased name, which is how "ann" in the admin list matches Ann.
            var p = new Proc(dir, "client", name, "--id", name.ToLowerInvariant(), how, where);
            p.WaitFor(name + " spawned");
            return p;
        }

        internal static void Say(Proc p, string lines, string last)
        {
            // Lines are split on ';' and trimmed and are sent without waiting; a null `last` skips
            // the final wait.
            foreach (string line in lines.Split(';')) p.Send(line.Trim());
            if (last != null) p.WaitFor(last);
        }

        /// <summary>
        /// Clients first, the server last.
        /// </summary>
        public void Dispose() { Bob.Dispose(); Ann.Dispose(); Server.Dispose(); }
    }
}
