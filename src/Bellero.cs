/*
 * Entry point of the plugin: on load it hands the config file to each feature, registers commands
 * and applies every Harmony patch in the assembly, then each frame it calls the features that
 * poll, in a fixed order. Rpc is itself a Harmony postfix on Game.Start, so once a game starts it
 * registers the snapshot, alert and warden RPCs with ZRoutedRpc, and on a dedicated server it
 * schedules a contraband summary 15 seconds later. Jotunn's compatibility attribute makes clients
 * and server refuse each other unless both run the mod at a matching major and minor version.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bellero
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "quanerio.bellero";
        public const string Name = "Bellero";
        public const string Version = "0.4.35";

        /// <summary>
        /// Set in Awake; the static feature classes write to the plugin's logger through this.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Needed by Rpc to start coroutines, since its static class has no MonoBehaviour of its
        /// own.
        /// </summary>
        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Watch.Settings.Bind(Config);
            Dev.Diagnostics.Bind(Config);
            Dev.BodyExport.Bind(Config);
            Dev.ComfortDump.Bind(Config);
            Dev.ZdoCensus.Bind(Config);
            Dev.ZdoCensus.BindAround(Config);
            Dev.CommandInbox.Bind(Config);
            Warden.WardenItems.Init(Config);
            Warden.WardenNet.Init(Config);
            Pets.PetFetch.Bind(Config);
            Pets.SansasBone.Bind(Config);
            Pets.TameDeer.Bind(Config);
            Pets.StayHome.Bind(Config);
            World.LandRefresh.Bind(Config);
            World.LessSmoke.Bind(Config);
            World.FenceFix.Bind(Config);
            World.StillLeaves.Bind(Config);
            World.NoShake.Bind(Config);
            Watch.Records.RegisterCommands();
            Watch.VersionGate.Bind(Config);
            Building.BastionWard.Bind(Config);
            Building.SharedBed.Bind(Config);
            Building.BlackDye.Bind(Config);
            Building.TravelingTraders.Bind(Config);
            Dev.Perf.Bind(Config);
            Dev.ArmorShots.Register();
            Pets.Capybara.Bind(Config);
            Pets.CatNap.Bind(Config);
            Warden.TombLock.Bind(Config);
            // Patching comes after every Bind, so patch bodies that read config entries find them
            // assigned; PatchAll also applies Rpc's Game.Start postfix.
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"{Name} {Version} loaded.");
        }

        private void Update()
        {
            Warden.WardenNet.Tick();
            Warden.WardenSearch.Tick();
            Warden.InspectionNotice.Pulse();
            Warden.OfficeBoard.Pulse();
            Pets.SansasBone.Tick();
            World.LandRefresh.Tick();
            Dev.ZdoCensus.Tick();
            Dev.CommandInbox.Tick();
            Watch.Records.Tick();
            Dev.Perf.Tick();
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Rpc
    {
        public const string Snapshot = "Bellero_Snapshot";
        public const string Alert = "Bellero_Alert";

        /// <summary>
        /// Runs after Game.Start; the RPC names registered here must be the same on every peer for
        /// routed calls to reach these handlers.
        /// </summary>
        private static void Postfix()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Snapshot, Watch.ServerWatch.OnSnapshot);
            ZRoutedRpc.instance.Register<string>(Alert, Watch.ClientWatch.OnAlert);
            Warden.WardenNet.Register();
            // Once a dedicated server has been up a while, log a summary of the contraband it carried.
            if (ZNet.instance && ZNet.instance.IsDedicated())
                Plugin.Instance.StartCoroutine(ReportContrabandSoon());
        }

        private static IEnumerator ReportContrabandSoon()
        {
            // Measured from Game.Start in scaled game time.
            yield return new WaitForSeconds(15f);
            Watch.Contraband.LogSummary();
        }

        public static long ServerPeerId()
        {
            // Looks up GetServerPeerID by name through reflection on every call and unboxes the
            // long it returns.
            return (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);
        }
    }
}
