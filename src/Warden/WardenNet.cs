/*
 * Wires up the Realm Warden features: config entries, console commands and the routed RPCs that
 * carry siren, shame, admin requests, replies and Watch digests between clients and the server.
 * Admin actions follow one round trip. A command calls AskServer, the server's OnAsk checks admin
 * rights and answers with InfoRpc text or a GrantRpc, and the client's OnGrant acts on the grant.
 * Siren and shame state live in the WardenFX.SirenUntil and WardenFX.Shamed dictionaries, keyed by
 * ZDOID. Each one stores an end time on the receiver's own Time.time clock. Init must run before
 * Tick or a club swing, because the config fields stay null until it binds them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Linq;
using System.Collections;
using Bellero.Watch;
using System.Collections.Generic;
using Bellero.Pets;
using UnityEngine;

namespace Bellero.Warden
{
    /// <summary>
    /// The warden's tools: clubbing someone marks them (red text over their
    /// head for a minute), and the regalia carries a siren, beacon and
    /// WEE WOO sound that goes off when the Watch makes a catch.
    /// </summary>
    static class WardenNet
    {
        /// <summary>
        /// Routed RPC names. Every peer registers the same strings in Register, so changing one on
        /// only some machines breaks that message between them.
        /// </summary>
        public const string SirenRpc = "Bellero_Siren";
        public const string ShameRpc = "Bellero_Shame";
        public static ConfigEntry<float> SirenSeconds = null!;
        public static ConfigEntry<float> ShameSeconds = null!;
        public static ConfigEntry<string> ShameWord = null!;
        public static ConfigEntry<KeyboardShortcut> SirenKey = null!;
        /// <summary>
        /// Binds the config under the "Realm Warden" section and registers the console commands. It
        /// also hooks OnCatch onto the Watch contraband alert and ignores the alert's argument.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            SirenSeconds = cfg.Bind("Realm Warden", "SirenSeconds", 20f, "How long the siren (spinning beacon, WEE WOO) goes off after a catch.");
            ShameSeconds = cfg.Bind("Realm Warden", "ShameSeconds", 60f, "How long OFFENDER stays over someone hit with the billy club.");
            ShameWord = cfg.Bind("Realm Warden", "ShameWord", "OFFENDER", "The word over their head (try SHAME).");
            SirenKey = cfg.Bind("Realm Warden", "SirenKey", new KeyboardShortcut(KeyCode.Y), "While wearing the Regalia: press to switch the siren (beacon and WEE WOO) on, again to switch it off.");
            Watch.Alerts.OnContraband += _ => OnCatch();
            CommandManager.Instance.AddConsoleCommand(new WardenCommand());
            CommandManager.Instance.AddConsoleCommand(new SirenCommand());
            CommandManager.Instance.AddConsoleCommand(new ModelCommand("helm"));
            CommandManager.Instance.AddConsoleCommand(new ModelCommand("club"));
            CommandManager.Instance.AddConsoleCommand(new ModelCommand("notice"));
            CommandManager.Instance.AddConsoleCommand(new ModelCommand("office"));
            CommandManager.Instance.AddConsoleCommand(new DebugCommand());
            CommandManager.Instance.AddConsoleCommand(new LookCommand());
            CommandManager.Instance.AddConsoleCommand(new StretchCommand());
            CommandManager.Instance.AddConsoleCommand(new PlaytimeCommand());
            CommandManager.Instance.AddConsoleCommand(new WatchlogCommand());
            CommandManager.Instance.AddConsoleCommand(new SansaCommand());
            CommandManager.Instance.AddConsoleCommand(new SansaPatrolCommand());
        }

        /// <summary>
        /// Expects ZRoutedRpc.instance to exist. Every handler that an incoming message may reach
        /// has to be registered here, or that message goes unhandled on this peer.
        /// </summary>
        public static void Register()
        {
            // Receives the siren state for one player's ZDOID. The sender passes a duration and
            // not an end time, so each receiver adds its own Time.time and clocks do not need to
            // agree.
            ZRoutedRpc.instance.Register<ZDOID, float>(SirenRpc, (_, id, secs) =>
            {
                // A zero or negative duration switches the siren off everywhere. Tick relies on
                // this when it sends 0.
                if (secs <= 0) WardenFX.SirenUntil.Remove(id);
                else WardenFX.SirenUntil[id] = Time.time + secs;
            });
            ZRoutedRpc.instance.Register<ZDOID, string, float>(ShameRpc, OnShame);

            ZRoutedRpc.instance.Register<string, float>(AskRpc, (sender, action, arg) => OnAsk(sender, action, arg));
            ZRoutedRpc.instance.Register<string, float, bool>(GrantRpc, OnGrant);
            WardenSearch.Register();
            Sansa.Register();
            // Shows a Watch digest. The count drives the centre banner: 1 gives "1 Watch report"
            // and 3 gives "3 Watch reports". The text is split on newlines so the console and chat
            // print one entry per line.
            ZRoutedRpc.instance.Register<int, string>(DigestRpc, (_, count, text) =>
            {
                // A count of 0 skips the banner but still prints any text.
                if (count > 0 && MessageHud.instance)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        $"<color=#ff4040>{count} Watch report{(count == 1 ? "" : "s")}</color>\nsee chat");
                if (Console.instance)
                    foreach (var line in text.Split('\n')) Console.instance.Print(line);
                if (Chat.instance)
                    foreach (var line in text.Split('\n')) ((Terminal)Chat.instance).AddString("<color=#ffcc66>Watch</color>", line, Talker.Type.Whisper, true);
            });
            // Shows a plain server reply. The console gets it line by line, while chat gets the
            // whole text as one whisper.
            ZRoutedRpc.instance.Register<string>(InfoRpc, (_, text) =>
            {
                if (Console.instance)
                    foreach (var line in text.Split('\n')) Console.instance.Print(line);
                if (Chat.instance)
                    ((Terminal)Chat.instance).AddString("<color=#ffcc66>Bellero</color>", text, Talker.Type.Whisper, true);
            });
        }

        public const string AskRpc = "Bellero_AdminAsk";
        public const string GrantRpc = "Bellero_AdminGrant";
        public const string InfoRpc = "Bellero_Info";
        public const string DigestRpc = "Bellero_Digest";

        /// <summary>Asks the server for an admin action; on the server itself it is answered at once, as for an admin.</summary>
        public static void AskServer(string action, float arg = 0f)
        {
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                OnAsk(ZDOMan.GetSessionID(), action, arg, true);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerPeerId(), AskRpc, action, arg);
        }

        /// <summary>Server: reports back to whoever asked (the server's own player or console when host).</summary>
        static void OnAsk(long sender, string action, float arg, bool host = false)
        {
            // Only the server may answer, so a client that receives AskRpc ignores it.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            ZNetPeer? peer = ZNet.instance.GetPeer(sender);
            // An admin is the local host, or a peer whose socket host name passes ZNet's admin
            // check. An unknown sender with no peer counts as not admin.
            bool admin = host || peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            // The name written into records is the asking peer's name, or else the local player's
            // name, or else "the server".
            string by = peer?.m_playerName ?? (Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "the server");
            if (action == "sansa") Plugin.Log.LogInfo($"Sansa: server got the call (admin={admin})");
            // A non-admin "sansa" request does not stop here. It falls through to the generic
            // grant at the end with ok false, so the caller sees the refusal message.
            if (action == "sansa" && admin)
            {
                // The grant's float carries Summon's result, 1 for true and 0 for false, and
                // OnGrant uses that to decide whether to spawn locally.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, "sansa", Sansa.Summon(peer) ? 1f : 0f, true);
                return;
            }
            if (action == "watchlog")
            {
                if (admin)
                {
                    // A positive arg sets the look-back window, and anything else means 24 hours.
                    // With arg 6, the digest covers DateTime.Now minus 6 hours and is labelled "in
                    // the last 6 hours".
                    float hours = arg > 0 ? arg : 24f;
                    ServerWatch.SendDigest(sender, System.DateTime.Now.AddHours(-hours), $"in the last {hours:0} hours");
                }
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, "Only admins can see the Watch log.");
                return;
            }
            // Record actions carry a player name after a prefix. For example, "book:Alice" books
            // "Alice" and credits the booking to `by`. "unbook:" is the final branch of the chain,
            // so any matched prefix that is not record, book or expunge unbooks.
            foreach (var prefix in new[] { "record:", "book:", "unbook:", "expunge:" })
                if (action.StartsWith(prefix))
                {
                    string name = action.Substring(prefix.Length);
                    string reply = !admin ? "Only admins can read or change criminal records."
                        : prefix == "record:" ? Records.Report(name)
                        : prefix == "book:" ? Records.Book(name, by)
                        : prefix == "expunge:" ? Records.Expunge(name, by)
                        : Records.Unbook(name);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, reply);
                    return;
                }
            if (action == "versions")
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, admin ? Watch.VersionGate.Report() : "Only admins can see versions.");
                return;
            }
            if (action == "refresh")
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc,
                    admin ? World.LandRefresh.Run(arg >= 0.5f) : "Only admins can refresh the land.");
                return;
            }
            if (action == "playtime")
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, admin ? Watch.ServerWatch.PlaytimeReport() : "Only admins can see playtime.");
                return;
            }
            // Every other action, such as "warden", "siren", "sansapatrol" or "whoami", goes back
            // as a grant carrying the admin verdict and the original arg. The client decides what
            // it means.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, action, arg, admin);
        }

        /// <summary>Client: the wardenship arrives, or is refused.</summary>
        static void OnGrant(long sender, string action, float arg, bool ok)
        {
            // Reports to both the console and the top-left HUD, skipping either one if it is
            // absent.
            void Say(string s)
            {
                if (Console.instance) Console.instance.Print(s);
                if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, s);
            }
            // "whoami" only records the admin verdict. It is handled before the local-player check
            // so it works even with no player spawned.
            if (action == "whoami") { WardenAccess.AdminConfirmed = ok; return; }
            Player p = Player.m_localPlayer;
            if (!p) return;
            // Any refused action other than "whoami" ends here with this one message, whatever the
            // action was.
            if (!ok) { Say("Only admins can be the Realm Warden."); return; }
            if (action == "warden")
            {
                // Gives one Regalia and one Club. Any prefab that ObjectDB cannot find is silently
                // skipped.
                string[] kit = { WardenItems.Regalia, WardenItems.Club };
                foreach (var id in kit)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
                    if (prefab) p.GetInventory().AddItem(prefab, 1);
                }
                Say("The Realm Warden is on duty.");
                return;
            }
            if (action == "sansa")
            {
                Plugin.Log.LogInfo($"Sansa: server answered (already in world={arg >= 0.5f})");
                // An arg below 0.5 means Summon returned false, so this client spawns Sansa at the
                // player. Otherwise the client only announces her.
                if (arg < 0.5f) { Sansa.SpawnHere(); Say("Sansa Bean reporting for duty!"); }
                else Say("Sansa Bean is on her way!");
                return;
            }
            if (action == "sansapatrol") { Sansa.PatrolHere(); return; }
            // The siren only sounds after the server approves, and the broadcast then goes out
            // from this client.
            if (action == "siren") { Siren(arg); return; }
        }
        /// <summary>
        /// Runs on a Watch contraband alert. It only acts when the local player carries the
        /// Regalia. It equips the Regalia if needed, then sounds the siren for SirenSeconds without
        /// asking the server.
        /// </summary>
        static void OnCatch()
        {
            Player p = Player.m_localPlayer;
            if (!p) return;
            ItemDrop.ItemData? regalia = p.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab && i.m_dropPrefab.name == WardenItems.Regalia);
            if (regalia == null) return;
            if (!p.IsItemEquiped(regalia)) p.EquipItem(regalia, true);
            Siren(SirenSeconds.Value);
        }
        /// <summary>
        /// Broadcasts the local player's siren duration to everybody. Passing 0 turns it off. With
        /// no local player, nothing is sent.
        /// </summary>
        public static void Siren(float seconds)
        {
            Player p = Player.m_localPlayer;
            if (p) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, SirenRpc, p.GetZDOID(), seconds);
        }

        /// <summary>
        /// Per frame: while the regalia is worn, the hotkey toggles the siren.
        /// The switch belongs to whoever is wearing the Regalia; bystanders see
        /// it on but cannot switch it off.
        /// </summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (!p || !SirenKey.Value.IsDown()) return;
            // The key is ignored while chat, the console, a text input or a menu is open, so
            // typing the letter does not toggle the siren.
            if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return;
            if (!WardenVisuals.IsWarden(p.GetComponent<VisEquipment>())) return;
            // Toggles the siren. If it is still running (until is later than now), it sends 0 to
            // stop it. Otherwise it sends 3600, about one hour, so the siren stays on until the
            // next press.
            Siren(WardenFX.SirenUntil.TryGetValue(p.GetZDOID(), out float until) && Time.time < until ? 0f : 3600f);
        }
        static void OnShame(long sender, ZDOID id, string word, float seconds)
        {
            // Overwrites any earlier label on the same player, so a second hit restarts the timer
            // with the newest word.
            WardenFX.Shamed[id] = (word, Time.time + seconds);
            // Only the server writes the mark into the criminal records. It uses the player name
            // held on the target's ZDO, and if the ZDO is not found the name passed on is null.
            if (ZNet.instance && ZNet.instance.IsServer())
                Bellero.Watch.Records.Marked(ZDOMan.instance?.GetZDO(id)?.GetString(ZDOVars.s_playerName, ""), word);
            // You read your own label; everyone else sees it over your head.
            Player me = Player.m_localPlayer;
            if (me && me.GetZDOID() == id && MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"<color=#ff3030>{word}</color>");
        }

        /// <summary>
        /// Club connects: whoever is ahead of the warden, close by, is marked
        /// and staggered back a step.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class ClubSwing
        {
            /// <summary>
            /// The patch only follows a successful attack by the local player, so each client
            /// checks only its own swings. A failed StartAttack or another character's attack does
            /// nothing.
            /// </summary>
            static void Postfix(Humanoid __instance, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer) return;
                ItemDrop.ItemData? weapon = __instance.GetCurrentWeapon();
                // Only the billy club counts, matched by its drop prefab name.
                if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != WardenItems.Club) return;
                Plugin.Instance.StartCoroutine(Bonk((Player)__instance));
            }
        }

        /// <summary>
        /// Marks the players the club would have hit. Distance and angle are measured from a point
        /// one unit above the warden's feet.
        /// </summary>
        static IEnumerator Bonk(Player warden)
        {
            yield return new WaitForSeconds(0.35f); // the club lands a moment after the attack begins
            // The warden may have despawned during the wait, so the check is repeated after it.
            if (!warden) yield break;
            Vector3 at = warden.transform.position + Vector3.up;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (!other || other == warden || other.IsDead()) continue;
                Vector3 offset = other.transform.position + Vector3.up - at;
                // Players more than 2.8 units away are skipped. The angle is then measured on the
                // flat ground plane only. For example, a target 2 ahead and 1 to the side is about
                // 2.24 away at roughly 27 degrees, inside both the 2.8 and 70-degree limits, so
                // they are marked.
                if (offset.magnitude > 2.8f) continue;
                if (Vector3.Angle(warden.transform.forward, new Vector3(offset.x, 0, offset.z)) > 70f) continue;
                // The stagger pushes the target along the line from the warden to them.
                other.Stagger(offset.normalized);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ShameRpc,
                    other.GetZDOID(), ShameWord.Value, ShameSeconds.Value);
                // When WardenAccess.Active() is true, the first player marked is also searched and
                // the loop stops, so only that player is marked. Otherwise everyone inside the
                // cone is marked.
                if (WardenAccess.Active()) { WardenSearch.Request(other); break; }
            }
        }

        class WardenCommand : ConsoleCommand
        {
            public override string Name => "warden";
            public override string Help => "Admins: receive the Realm Warden Regalia and billy club.";
            /// <summary>
            /// The server decides whether this player is an admin, and OnGrant hands out the kit.
            /// </summary>
            public override void Run(string[] args) => WardenNet.AskServer("warden", 0);
        }

        /// <summary>
        /// Live placement of the Warden models: warden&lt;part&gt; &lt;x&gt; &lt;y&gt; &lt;z&gt; [size] [&lt;rotx&gt; &lt;roty&gt; &lt;rotz&gt;].
        /// </summary>
        class ModelCommand : ConsoleCommand
        {
            /// <summary>
            /// The part key, for example "helm", sets both the command name ("wardenhelm") and the
            /// entry looked up in WardenModels.Parts.
            /// </summary>
            readonly string _key;
            public ModelCommand(string key) => _key = key;
            public override string Name => "warden" + _key;
            public override string Help => "Adjust the Warden " + _key + " model live: warden" + _key + " <x> <y> <z> [size] [rotX rotY rotZ]   (no arguments shows the current values)";
            public override void Run(string[] args)
            {
                WardenModels.Part part = WardenModels.Parts[_key];
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // Offset and rotation are stored as the raw arguments joined by commas. Size is
                // replaced only when its argument parses, using the invariant culture so "1.5"
                // reads the same on every locale.
                if (args.Length >= 3) part.Offset.Value = args[0] + "," + args[1] + "," + args[2];
                if (args.Length >= 4 && float.TryParse(args[3], System.Globalization.NumberStyles.Float, invariant, out float size)) part.Size.Value = size;
                if (args.Length >= 7) part.Rotation.Value = args[4] + "," + args[5] + "," + args[6];
                // Re-placing after every call, even with no arguments, applies any change at once.
                // The printed line then echoes the values in the same form the command accepts.
                WardenModels.PlaceAll(part);
                Console.instance.Print("warden" + _key + " " + part.Offset.Value.Replace(",", " ") + " " + part.Size.Value.ToString("0.###", invariant) + " " + part.Rotation.Value.Replace(",", " "));
            }
        }

        class DebugCommand : ConsoleCommand
        {
            public override string Name => "wardendebug";
            public override string Help => "Writes what is attached to your head (and where) to the log, for fixing the Warden helmet.";
            public override void Run(string[] args)
            {
                Player p = Player.m_localPlayer; if (!p) return;
                // The search includes inactive children, so a disabled attach point is still
                // found.
                Transform? attach = System.Array.Find(p.GetComponentsInChildren<Transform>(true), t => t.name == "Helmet_attach");
                if (!attach) { Console.instance.Print("No Helmet_attach found."); return; }
                Plugin.Log.LogInfo($"wardendebug: Helmet_attach world={attach.position} lossyScale={attach.lossyScale} rot={attach.rotation.eulerAngles} player={p.transform.position}");
                // Logs each transform under the attach point, with its renderer and mesh details
                // when present, so a misplaced or invisible helmet can be traced.
                foreach (Transform t in attach.GetComponentsInChildren<Transform>(true))
                {
                    Renderer? r = t.GetComponent<Renderer>();
                    MeshFilter? mf = t.GetComponent<MeshFilter>();
                    Plugin.Log.LogInfo($"  {t.name} active={t.gameObject.activeInHierarchy} local={t.localPosition} scale={t.localScale} lossy={t.lossyScale} layer={t.gameObject.layer}"
                        + (r ? $" renderer={r.GetType().Name} enabled={r.enabled} bounds={r.bounds.center}/{r.bounds.size} shader={(r.sharedMaterial ? r.sharedMaterial.shader.name : "none")}" : "")
                        + (mf ? $" mesh={(mf.sharedMesh ? mf.sharedMesh.name + " v" + mf.sharedMesh.vertexCount : "none")}" : ""));
                }
                Console.instance.Print("Written to the log.");
            }
        }

        class StretchCommand : ConsoleCommand
        {
            public override string Name => "wardenstretch";
            public override string Help => "Stretch a Warden model: wardenstretch <helm|club> <width> <height> <depth>   (1 = unchanged; e.g. wardenstretch helm 1 1.15 1)";
            public override void Run(string[] args)
            {
                // An unknown or missing part name prints the help text and changes nothing.
                if (args.Length < 1 || !WardenModels.Parts.TryGetValue(args[0], out WardenModels.Part? part)) { Console.instance.Print(Help); return; }
                // Stretch changes only when all three axes are given. With fewer, the part is
                // re-placed and its current stretch is printed.
                if (args.Length >= 4) part.Stretch.Value = args[1] + "," + args[2] + "," + args[3];
                WardenModels.PlaceAll(part);
                Console.instance.Print("wardenstretch " + args[0] + " " + part.Stretch.Value.Replace(",", " "));
            }
        }

        class LookCommand : ConsoleCommand
        {
            public override string Name => "wardenlook";
            public override string Help => "Adjust how the Warden models look: wardenlook <brightness> [shine] [contrast]   (1 = as textured; no arguments shows the current values)";
            public override void Run(string[] args)
            {
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // Each value is replaced only if it is given and parses. For example, "wardenlook
                // 1.2" sets brightness and keeps the current shine and contrast.
                if (args.Length >= 1 && float.TryParse(args[0], System.Globalization.NumberStyles.Float, invariant, out float brightness)) WardenModels.Brightness.Value = brightness;
                if (args.Length >= 2 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, invariant, out float shine)) WardenModels.Shine.Value = shine;
                if (args.Length >= 3 && float.TryParse(args[2], System.Globalization.NumberStyles.Float, invariant, out float contrast)) WardenModels.Contrast.Value = contrast;
                WardenModels.ApplyLook();
                Console.instance.Print("wardenlook " + WardenModels.Brightness.Value.ToString("0.##", invariant) + " " + WardenModels.Shine.Value.ToString("0.##", invariant) + " " + WardenModels.Contrast.Value.ToString("0.##", invariant));
            }
        }

        class WatchlogCommand : ConsoleCommand
        {
            public override string Name => "watchlog";
            public override string Help => "Admins: Watch reports (catches, inventory changes between visits, searches). watchlog [hours], default 24.";
            /// <summary>
            /// A missing or unparsable argument sends 24. The server also treats zero or negative
            /// hours as 24.
            /// </summary>
            public override void Run(string[] args) => WardenNet.AskServer("watchlog", args.Length > 0 && float.TryParse(args[0], out float hours) ? hours : 24f);
        }

        class SansaCommand : ConsoleCommand
        {
            public override string Name => "sansa";
            public override string Help => "Admins: call Sansa Bean to you (summons her the first time).";
            public override void Run(string[] args)
            {
                // Log lines at each step of the Sansa request let the client and server sides be
                // matched up in the logs.
                Plugin.Log.LogInfo("Sansa: command, asking the server");
                Console.instance?.Print("Calling Sansa Bean...");
                WardenNet.AskServer("sansa", 0);
            }
        }

        class SansaPatrolCommand : ConsoleCommand
        {
            public override string Name => "sansapatrol";
            public override string Help => "Admins: Sansa Bean patrols around where you stand.";
            public override void Run(string[] args) => WardenNet.AskServer("sansapatrol", 0);
        }

        class PlaytimeCommand : ConsoleCommand
        {
            public override string Name => "playtime";
            public override string Help => "Admins: time each character has spent on this server.";
            public override void Run(string[] args) => WardenNet.AskServer("playtime", 0);
        }

        class SirenCommand : ConsoleCommand
        {
            public override string Name => "siren";
            public override string Help => "Admins: set off the Realm Warden siren (test). Optional seconds.";
            public override void Run(string[] args)
            {
                // The seconds travel as the grant's arg, and a missing or unparsable number falls
                // back to SirenSeconds. Sending 0 or less makes every receiver clear the siren
                // instead of starting it.
                WardenNet.AskServer("siren", args.Length > 0 && float.TryParse(args[0], out float seconds) ? seconds : WardenNet.SirenSeconds.Value);
            }
        }
    }
}
