using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bellero.Warden;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Pets;

/// <summary>
/// Sansa Bean: a timber wolf who visits players when they arrive, either to greet them
/// or to chase them. A greeting has a 10-minute cooldown per player, tracked server-side.
///
/// Two parts:
///  - the server finds her ZDO, moves it near the arriving player, hands them ownership,
///    sets her mood and tells that client over a routed RPC;
///  - the client finds her instance and its SansaFX does the visible part.
/// Petting her is answered on the tap only (hold=false).
/// </summary>
internal static class Sansa {
    public const string Prefab = "BH_SansaBean";
    public const string DisplayName = "Sansa Bean";
    private const string PatrolKey = "bh_patrol";
    private const string ModeKey = "bh_mode";
    private const string VisitRpc = "Bellero_SansaVisit";
    /// <summary>Scale of the cloned wolf.</summary>
    public const float Scale = 0.7f;
    internal const float ChaseSeconds = 90f;
    internal const float GreetMaxSeconds = 180f;
    private const float GreetCooldownMinutes = 10f;
    private const float ArriveDelaySeconds = 15f;
    /// <summary>Per-player time last greeted, host-side.</summary>
    private static readonly Dictionary<string, float> LastGreet = new();

    /// <summary>She cannot be hurt.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class CannotBeHurt {
        /// <summary>
        /// The damage RPC is dropped entirely for her, on whichever client owns her.
        /// </summary>
        private static bool Prefix(Character __instance) => !IsSansa(__instance);
    }

    /// <summary>
    /// Petting: SansaFX is told about it; unless a confirmed admin pets her while she is
    /// idle, the tap shows the pet effect, a happy bark and a message instead of the
    /// vanilla interaction.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static class Petting {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, ref bool __result) {
            if (!IsSansa(__instance)) return true;
            SansaFX fx = __instance.GetComponent<SansaFX>();
            fx?.Petted(user);
            // An admin reaches the vanilla interaction only while she is idle; every other tap is
            // taken over.
            if (WardenAccess.AdminConfirmed && (fx == null || !fx.Busy)) return true;
            // A hold does nothing, so only the tap is answered.
            if (hold) { __result = false; return false; }
            __instance.m_petEffect.Create(__instance.transform.position, __instance.transform.rotation, null, 1f, -1, default);
            fx?.HappyBark();
            (user as Character)?.Message(MessageHud.MessageType.Center, "Sansa Bean wags her tail!", 0, null, false);
            __result = true;
            return false;
        }
    }

    /// <summary>The prefab: a clone of the wolf. No drops, never breeds, always tame, and it wanders a little further.</summary>
    public static void AddPrefab() {
        GameObject dog = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Wolf");
        if (!dog) { Plugin.Log.LogWarning("Sansa: could not clone the wolf."); return; }
        Character c = dog.GetComponent<Character>();
        if (c) c.m_name = DisplayName;
        // DestroyImmediate, since this is a prefab and not a live instance.
        foreach (CharacterDrop d in dog.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(d);
        foreach (Procreation p in dog.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(p);
        Tameable t = dog.GetComponent<Tameable>();
        if (t) { t.m_startsTamed = true; t.m_commandable = true; }
        BaseAI ai = dog.GetComponent<BaseAI>();
        if (ai) { ai.m_randomMoveRange = 18f; ai.m_afraidOfFire = false; }
        dog.transform.localScale = Vector3.one * Scale;
        dog.AddComponent<SansaFX>();
        PrefabManager.Instance.AddPrefab(dog);
        Plugin.Log.LogInfo("Sansa: prefab ready");
    }

    public static void Register() {
        ZRoutedRpc.instance.Register<string, ZDOID>(VisitRpc, (_, mode, id) => Plugin.Instance.StartCoroutine(Visit(mode, id)));
    }

    /// <summary>
    /// By name prefix, because instances carry Unity's "(Clone)" suffix.
    /// </summary>
    public static bool IsSansa(Component c) => c && c.gameObject.name.StartsWith(Prefab);

    private static ZDO FindZdo() {
        var zdos = new List<ZDO>();
        int skip = 0;
        // Repeats until the iterative scan reports that it has gone through every ZDO.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, zdos, ref skip)) { }
        return zdos.FirstOrDefault(z => z != null && z.IsValid());
    }

    /// <summary>
    /// Called on the server when a player arrives: unless a greeting is still on cooldown,
    /// she is sent to them after a short delay, so their session has time to load.
    /// </summary>
    public static void OnArrival(ZNetPeer peer, bool caught) {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null) return;
        string host = peer.m_socket.GetHostName();
        // A chase ignores the cooldown; only greetings are limited.
        if (!caught && LastGreet.TryGetValue(host, out float last) && Time.time - last < GreetCooldownMinutes * 60f)
            return;
        Plugin.Instance.StartCoroutine(SendWhenLoaded(peer.m_uid, host, caught));
    }

    private static IEnumerator SendWhenLoaded(long uid, string host, bool caught) {
        yield return new WaitForSeconds(ArriveDelaySeconds);
        // Looked up again by id because the player may have left during the delay.
        ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(uid) : null;
        if (peer == null) yield break;
        // Only claim the greet cooldown once a ZDO was actually found and sent - a miss
        // should still be able to land on the next arrival.
        if (SendTo(peer, caught ? "chase" : "greet") && !caught)
            LastGreet[host] = Time.time;
    }

    /// <summary>Hands Sansa's ZDO to one player: near them, owned by them, mood set, and the client told to find it.</summary>
    private static bool SendTo(ZNetPeer peer, string mode) {
        ZDO zdo = FindZdo();
        if (zdo == null) { Plugin.Log.LogInfo("Sansa: not in the world yet (use the sansa command)."); return false; }
        // A random point 9 m away on a circle around the player's reference position.
        Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * 9f;
        zdo.SetPosition(peer.m_refPos + new Vector3(offset.x, 0f, offset.y));
        // Ownership passes to the player so their client runs her AI at the visit.
        zdo.SetOwner(peer.m_uid);
        zdo.Set(ModeKey, mode);
        // Sent now so the instance exists when the RPC arrives.
        ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, VisitRpc, mode, zdo.m_uid);
        Plugin.Log.LogInfo($"Sansa: {mode} {peer.m_playerName}");
        return true;
    }

    /// <summary>
    /// Removes Sansa Bean's existing ZDO(s): each valid one is claimed by this session and
    /// destroyed. Always returns false.
    /// </summary>
    public static bool Summon(ZNetPeer admin) {
        var zdos = new List<ZDO>();
        int skip = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, zdos, ref skip)) { }
        foreach (ZDO z in zdos.Where(z => z != null && z.IsValid())) {
            // This session claims ownership first so it can destroy the ZDO.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // The count covers every entry found, including any invalid ones.
        // No peer: the call came from the server's own player.
        Plugin.Log.LogInfo($"Sansa: re-summoned for {admin?.m_playerName ?? (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "the server")} (removed {zdos.Count} old)");
        return false;
    }

    /// <summary>Client half: once her instance has appeared, start the visit with the given mood.</summary>
    private static IEnumerator Visit(string mode, ZDOID id) {
        Player me = Player.m_localPlayer;
        float giveUpAt = Time.time + 45f;
        GameObject dog = null;
        // The ZDO is new to this client, so the dog is instantiated a frame or two later.
        while (Time.time < giveUpAt) {
            if ((dog = ZNetScene.instance.FindInstance(id)) != null) break;
            yield return new WaitForSeconds(0.5f);
        }
        if (dog == null || !me) yield break;
        SansaFX fx = dog.GetComponent<SansaFX>();
        if (fx) fx.Begin(mode, me);
    }

    /// <summary>
    /// The `sansa` console command: spawns her tamed, two metres in front of the player,
    /// patrolling around where they stand.
    /// </summary>
    public static void SpawnHere() {
        Player me = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
        Plugin.Log.LogInfo($"Sansa: spawning (player={(bool)me}, prefab={(bool)prefab})");
        if (!me || !prefab) { Console.instance?.Print("Sansa Bean could not be found in the game files."); return; }
        GameObject dog = UnityEngine.Object.Instantiate(prefab,
            me.transform.position + me.transform.forward * 2f, Quaternion.identity);
        Character c = dog.GetComponent<Character>();
        if (c) c.SetTamed(true);
        SetPatrol(dog, me.transform.position); // start where they stood.
    }

    /// <summary>The `sansapatrol` console command: patrol around HERE, wherever the player is now.</summary>
    public static void PatrolHere() {
        Player me = Player.m_localPlayer;
        if (!me) return;
        Character dog = Character.GetAllCharacters().FirstOrDefault(IsSansa);
        if (!dog) { Console.instance?.Print("Sansa Bean is not nearby. Use sansa to call her first."); return; }
        SetPatrol(dog.gameObject, me.transform.position);
        Console.instance?.Print("Sansa Bean will patrol around here.");
    }

    /// <summary>Writes the patrol point through the owner's ZDO, so it survives her unloading.</summary>
    internal static void SetPatrol(GameObject dog, Vector3 point) {
        ZNetView nv = dog.GetComponent<ZNetView>();
        if (!nv || !nv.IsValid()) return;
        // Ownership is claimed first, since only the owner's writes to the ZDO take effect.
        nv.ClaimOwnership();
        nv.GetZDO().Set(PatrolKey, point);
        MonsterAI ai = dog.GetComponent<MonsterAI>();
        if (ai) {
            // Following is cleared first, so she stays at the patrol point rather than trailing a
            // player.
            ai.SetFollowTarget(null);
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }).Invoke(ai, new object[] { point });
        }
    }

    internal static Vector3? PatrolPoint(GameObject dog) {
        ZDO zdo = dog.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return null;
        Vector3 p = zdo.GetVec3(PatrolKey, Vector3.zero);
        // Vector3.zero is read as no patrol point, so the world origin itself cannot be one.
        return p == Vector3.zero ? null : p;
    }
}
