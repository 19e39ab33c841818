/*
 * Loads the plugin in this process through Boot.Load, then checks its log line, that every static
 * ConfigEntry field in the assembly is bound and written to the .cfg file, that a fixed list of
 * console commands is registered, and that every Harmony patch class has its target method patched
 * under the plugin's Guid.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace Bellero.Tests
{
    public class StartTests
    {
        // J0: loaded, every setting in the .cfg, every command in the console, every patch applied.
        [Fact]
        public void PluginLoads()
        {
            Boot.Load();
            Assert.Contains("Bellero 0.4.35 loaded.", File.ReadAllText(Path.Combine(Boot.Dir, "BepInEx", "LogOutput.log")));

            // Every setting field of every class is bound and stands in the file.
            var cfg = File.ReadAllText(Path.Combine(Boot.Dir, "BepInEx", "config", "quanerio.bellero.cfg"));
            // Static fields of any visibility, on every type in the plugin assembly, whose type is
            // some ConfigEntry<T>.
            var settings = typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>)).ToList();
            // A lower bound, so a query that finds nothing fails here instead of passing the loop
            // vacuously.
            Assert.True(settings.Count > 80);
            foreach (var field in settings)
            {
                var entry = (ConfigEntryBase)field.GetValue(null);
                Assert.True(entry != null, field.DeclaringType.Name + "." + field.Name);
                // The leading newline ties the key to the start of a line, so a key that merely
                // ends another key does not count.
                Assert.Contains("\n" + entry.Definition.Key + " = ", cfg);
            }

            var commands = Terminal.Commands.Select(c => c.Command).ToList();
            foreach (var name in "record book unbook expunge watchlog playtime versions warden wardenhelm wardenclub wardennotice wardenoffice wardenstretch wardenlook wardendebug siren sansa sansapatrol deersaddle undye blyssrefresh armorshots".Split(' '))
                Assert.Contains(name, commands);

            foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
            {
                // Merges the class's HarmonyPatch attributes into one target (type, method name,
                // argument types).
                var info = HarmonyMethodExtensions.GetMergedFromType(type);
                var target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                // A target with no patches gives null patch info, which the `== true` turns into a
                // failure naming the patch class.
                Assert.True(target != null && Harmony.GetPatchInfo(target)?.Owners.Contains(Plugin.Guid) == true, type.FullName);
            }
        }
    }
}
