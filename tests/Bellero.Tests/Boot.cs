/*
 * Loads the plug-in into the test process once, through BepInEx's Chainloader, and runs tests one
 * at a time so those sharing the loaded state never overlap.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellero.Tests
{
    /// <summary>Loads the plug-in once, through the loader, as a player's BepInEx would.</summary>
    internal static class Boot
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "bellero-tests-" + System.Environment.ProcessId);

        private static bool _loaded;

        public static void Load()
        {
            if (_loaded) return;
            // The flag is set before loading, so a load that throws is not retried by later calls.
            _loaded = true;
            Paths.SetRoot(Dir);
            Chainloader.LoadPlugins(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), typeof(Jotunn.Main).Assembly);
        }
    }
}
