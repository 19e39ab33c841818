/*
 * Declares the server and client settings for inventory watching and decides who is exempt from
 * charges. Bind must run before the IsExempt checks or any use of the entries, since they read the
 * bound values. The two-argument check adds the server admin list on top of the name list.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Bellero.Watch
{
    internal static class Settings
    {
        public static ConfigEntry<int> CheckpointSeconds;
        public static ConfigEntry<int> BigGainStacks;
        public static ConfigEntry<bool> AlertOnAnyGain;
        public static ConfigEntry<string> Exempt;
        public static ConfigEntry<bool> ExemptAdmins;

        public static void Bind(ConfigFile cfg)
        {
            CheckpointSeconds = cfg.Bind("Watch", "CheckpointSeconds", 20, "How often a player's game reports what they carry while playing, so a crash still leaves a recent record.");
            // With the default of 2, a player must come back with at least two full stacks more of
            // one item than they left with to be charged.
            BigGainStacks = cfg.Bind("Watch", "BigGainStacks", 2, "Server: coming back with this many more full stacks of one item than you left with counts as a charge.");
            AlertOnAnyGain = cfg.Bind("Watch", "AlertOnAnyGain", true, "Server: if true, any item gained while away is listed with the charges; if false, only gated, cheated or big gains are.");
            Exempt = cfg.Bind("Watch", "Exempt", "Testviking", "Server: characters the Watch never charges (comma separated, any case): what it finds is only noted in watch.log, with no report, record line or Sansa chase. For testing.");
            ExemptAdmins = cfg.Bind("Watch", "ExemptAdmins", true, "Server: players on the server's admin list are never charged either (whatever character they play): only noted in watch.log, no report, record line or Sansa chase.");
        }

        public static bool IsExempt(string character)
        {
            // An empty character is never exempt; names are trimmed and compared
            // case-insensitively, so " testviking" matches the entry "Testviking".
            return !string.IsNullOrEmpty(character)
                && Exempt.Value.Split(',').Any(n => n.Trim().Equals(character, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsExempt(string character, string host)
        {
            // The admin list is checked only when the option is on, a host is given and a ZNet
            // instance exists.
            return IsExempt(character)
                || (ExemptAdmins.Value && !string.IsNullOrEmpty(host) && ZNet.instance && ZNet.instance.IsAdmin(host));
        }
    }
}
