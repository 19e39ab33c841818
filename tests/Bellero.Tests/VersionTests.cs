/*
 * Starts a server with "ann" as admin and an optional [Versions] Minimum, plus clients joined to
 * it over loopback, then checks that the versions command answers admins only and that a minimum
 * above the client's plugin version refuses the connection and logs it, while a blank minimum lets
 * it in.
 */
using System.IO;
using Xunit;

namespace Bellero.Tests
{
    public class VersionTests
    {
        private static Proc Server(string dir, int port, string minimum = null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "adminlist.txt"), "ann\n");
            // The config file is written only when a minimum is given; with none the versions
            // reply reports a minimum of 0.4.18.
            if (minimum != null) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "quanerio.bellero.cfg"), "[Versions]\nMinimum = " + minimum + "\n");
            var server = new Proc(dir, "server", "--port", port.ToString());
            // Waits for the exact loopback address and port, not just any listening line.
            server.WaitFor("listening on 127.0.0.1:" + port);
            return server;
        }

        /// <summary>
        /// Unlike Games.Client this writes no config and does not wait for the character to spawn.
        /// </summary>
        private static Proc Client(string dir, string name, int port) =>
            new Proc(Path.Combine(Path.GetDirectoryName(dir), name), "client", name, "--id", name.ToLowerInvariant(), "--server", "127.0.0.1:" + port);

        // W9: an admin sees every online player's version; a plain player is refused.
        [Fact]
        public void VersionsAnswersAdminsOnly()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server");
            using var server = Server(dir, port);
            using var ann = Client(dir, "Ann", port);
            // Each client's version must reach the server before the next step, so the versions
            // list is complete.
            server.WaitFor("ann runs Bellero 0.4.35");
            using var bob = Client(dir, "Bob", port);
            server.WaitFor("bob runs Bellero 0.4.35");
            bob.WaitFor("joined");
            ann.Send("versions");
            ann.WaitFor(@"^Bellero versions online \(minimum 0.4.18\):");
            ann.WaitFor("^  Ann: 0.4.35");
            ann.WaitFor("^  Bob: 0.4.35");
            bob.Send("versions");
            bob.WaitFor("Only admins can see versions.");
        }

        // W10: a minimum above the client's version turns it away; a blank one lets it in.
        [Fact]
        public void MinimumTurnsOlderGamesAway()
        {
            int port = Proc.FreePort();
            string dir = Proc.NewDir("server");
            // The first server and client are disposed at the end of this block, freeing the port
            // and directory for the second pair.
            using (var server = Server(dir, port, "0.4.36"))
            using (var bob = Client(dir, "Bob", port))
            {
                bob.WaitFor("Connection failed: ErrorVersion");
                // After the refusal the client process must exit within 10 seconds.
                Assert.True(bob.Exited(10));
                server.WaitFor("turned away bob: Bellero 0.4.35 is older than 0.4.36");
                // The refusal is also written to watch.log under the server's config folder.
                Assert.Contains("bob was turned away: Bellero 0.4.35, needs 0.4.36 or newer",
                    File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "Bellero", "watch.log")));
            }
            // An empty string writes a blank Minimum line, which must not block the client.
            using (var server = Server(dir, port, ""))
            using (var bob = Client(dir, "Bob", port))
                bob.WaitFor("joined");
        }
    }
}
