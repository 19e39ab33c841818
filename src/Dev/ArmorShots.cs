/*
 * Adds an armorshots console command that photographs armour sets on a copy of the local player's
 * look. Run starts the Shoot coroutine on the plugin, and a static busy flag refuses a second
 * start while one is going. Shoot reads the set list, writing DefaultSets first if the file is
 * absent. It then builds a figure, a camera and two lights 400 units above the player. For each
 * set it strips the figure, dresses it, and renders a front and a back picture. A finally block
 * destroys everything the run made.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bellero.Dev
{
    /// <summary>Pictures of armour sets on a copy of your character
    /// model. After armorshots runs, the config/Bellero/armor-shots/
    /// folder holds a front and a back .jpg per set, with the set list
    /// and any missing items info.
    /// Sets: config/Bellero/armorsets.txt, one per line
    /// ("Name: item, item, item", order doesn't matter, # lines skip).
    /// Each picture waits 12 frames for the figure to settle.</summary>
    internal static class ArmorShots
    {
        /// <summary>
        /// Layer 31 is the one bit in the camera and light masks (1 << Layer), so only
        /// the figure is drawn and lit.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// Size of the render texture, of the pixel read-back and of each saved picture: a 3:4
        /// portrait frame for a standing figure.
        /// </summary>
        private const int Width = 720, Height = 960;
        /// <summary>
        /// Set at the start of Shoot and cleared in its finally block; Run refuses to start while
        /// it is true.
        /// </summary>
        private static bool _busy;

        /// <summary>
        /// Each read creates the folder if it is missing, so a caller can write into the returned
        /// path straight away.
        /// </summary>
        private static string Dir
        {
            get
            {
                var dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "armor-shots");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        /// <summary>
        /// ReadSets writes DefaultSets here when no file exists yet.
        /// </summary>
        private static string SetsFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Bellero", "armorsets.txt");

        /// <summary>
        /// Written only when the sets file does not exist, so edits made to that file are kept, and
        /// later changes here never reach an existing file.
        /// </summary>
        private const string DefaultSets =
            @"# One set per line: Name: item, item, item (helmet, chest, legs, cape; any order). Lines starting with # are skipped.
Rag (vanilla): ArmorRagsChest, ArmorRagsLegs
Leather (vanilla): HelmetLeather, ArmorLeatherChest, ArmorLeatherLegs, CapeDeerHide
Troll Leather (vanilla): HelmetTrollLeather, ArmorTrollLeatherChest, ArmorTrollLeatherLegs, CapeTrollHide
Bronze (vanilla): HelmetBronze, ArmorBronzeChest, ArmorBronzeLegs
Root (vanilla): HelmetRoot, ArmorRootChest, ArmorRootLegs
Iron (vanilla): HelmetIron, ArmorIronChest, ArmorIronLegs
Bear (vanilla): ArmorBerserkerChest, ArmorBerserkerLegs
Oden (vanilla): HelmetOdin, CapeOdin, ArmorRagsChest, ArmorRagsLegs
Celebratory Cap (vanilla): HelmetCelebration, ArmorLeatherChest, ArmorLeatherLegs
Stag Leather (Armory): HelmetLeather_TW, ArmorLeatherChest_TW, ArmorLeatherLegs_TW
Assassin (Armory): HelmetRogue_TW, ArmorRogueChest_TW, ArmorRogueLegs_TW, CapeTrollBlack_TW
Iron Assassin (Armory): HelmetRogueIron_TW, ArmorRogueIronChest_TW, ArmorRogueIronLegs_TW
Raider (Armory): HelmetVigorous_TW, ArmorVigorousChest_TW, ArmorVigorousLegs_TW
Iron Raider (Armory): HelmetVigorousIron_TW, ArmorVigorousIronChest_TW, ArmorVigorousIronLegs_TW
Razorback (Armory): HelmetRazorback_TW, ArmorRazorbackChest_TW, ArmorRazorbackLegs_TW
Black Leather Hunting (Armory): HelmetHunter_TW, ArmorHunterChest_TW, ArmorHunterLegs_TW
Rotten Hunting (Armory): HelmetHunterIron_TW, ArmorHunterChestIron_TW, ArmorHunterLegsIron_TW, CapeRotten_TW
Warrior (Armory): HelmetWarrior_TW, ArmorWarriorChest_TW, ArmorWarriorLegs_TW
Scrap Plate (Chaos Armor): T0ChaosPlateHelm, T0ChaosPlateArmor, T0ChaosPlateLegs
Grave-iron Plate (Chaos Armor): T1ChaosPlateHelm, T1ChaosPlateArmor, T1ChaosPlateLegs
Trollfighter (Southsil): bronzetrollhelm, trollchest, trolllegs
Majestic Helm (Southsil): trollhelm, trollchest, trolllegs
Battleswine (Southsil): heavybronzehelm, heavybronzechest, heavybronzelegs, ss_cape_boar
Bone-Titan (Southsil): bonetitanhelm, bonetitanchest, bonetitanlegs
Draugr (Southsil): swampchest, swamplegs
Shadows (Southsil): ss_lightwraithhelm, ss_cape_lightwraith, ss_lightwraith_legs
Chieftain, deer (Southsil): chiefhelmdeer, chiefchest, chieflegs
Chieftain, boar (Southsil): chiefhelmboar, chiefchest, chieflegs
Neck-King (Southsil): neckhelm, neckchest, necklegs
";

        /// <summary>
        /// Only registers the command; nothing is photographed until a player types armorshots.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new ShotsCommand());
        }

        /// <summary>
        /// Returns (name, items) pairs in file order. The split is at the last colon, so "A: B: x,
        /// y" gives the name "A: B" and the items x and y. A line with no colon, or whose last
        /// colon is its first character, is dropped. Empty items between commas are removed, so a
        /// set can end up with no items and is then shot bare.
        /// </summary>
        private static List<(string, string[])> ReadSets()
        {
            if (!File.Exists(SetsFile)) File.WriteAllText(SetsFile, DefaultSets);
            var sets = new List<(string, string[])>();
            foreach (var raw in File.ReadAllLines(SetsFile))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var colon = line.LastIndexOf(':');
                if (colon <= 0) continue;
                var items = line.Substring(colon + 1).Split(',').Select(s => s.Trim())
                    .Where(s => s.Length > 0).ToArray();
                sets.Add((line.Substring(0, colon).Trim(), items));
            }
            return sets;
        }

        /// <summary>
        /// Moves the root and every child, inactive ones included, onto Layer, the only layer in
        /// the camera and light masks. Calling it again picks up any child objects added since the
        /// last call.
        /// </summary>
        private static void SetLayer(GameObject go)
        {
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = Layer;
        }

        /// <summary>
        /// Each picture waits several frames, so one run spans many frames while the game carries
        /// on around it.
        /// </summary>
        private static IEnumerator Shoot()
        {
            // Cleared at the end, or when the coroutine stops early (see the finally below).
            _busy = true;
            // Run has already checked that this player exists; the figure copies its model and
            // colours and is placed relative to it.
            var player = Player.m_localPlayer;
            var sets = ReadSets();
            // 400 units straight above the player; the camera's mask limits what it draws to
            // objects on Layer.
            var spot = player.transform.position + Vector3.up * 400f;
            GameObject fig = null, camGo = null, key = null, fill = null;
            RenderTexture rt = null;
            Texture2D shot = null;
            // Counts written pictures, two per set when every write succeeds.
            int saved = 0;
            // Entries of the form "Set: item" for items that are not found or not wearable; they
            // are written to missing.txt.
            var missing = new List<string>();

            try
            {
                // Set only around Instantiate, so the new Player's ZNetView does not initialise;
                // the inner finally clears the flag even if Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                fig = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), spot, Quaternion.identity);
            }
            finally { ZNetView.m_forceDisableInit = false; }
            try
            {
                // Without the Rigidbody, physics does not move the figure, and its position is
                // also reset before each picture.
                Object.Destroy(fig.GetComponent<Rigidbody>());
                // Normal update mode and AlwaysAnimate keep each animator running even though no
                // enabled camera ever shows the figure.
                foreach (var anim in fig.GetComponentsInChildren<Animator>(true)) { anim.updateMode = AnimatorUpdateMode.Normal; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                var mine = player.GetComponent<VisEquipment>();
                var vis = fig.GetComponent<VisEquipment>();
                // Traverse reads the player's private look fields, so the copy gets the same skin,
                // hair and beard.
                var t = Traverse.Create(mine);
                vis.SetModel(mine.GetModelIndex());
                vis.SetSkinColor(t.Field<Vector3>("m_skinColor").Value);
                vis.SetHairColor(t.Field<Vector3>("m_hairColor").Value);
                vis.SetHairItem(t.Field<int>("m_hairItem").Value);
                vis.SetBeardItem(t.Field<int>("m_beardItem").Value);

                camGo = new GameObject("BH_ArmorShotsCamera");
                var cam = camGo.AddComponent<Camera>();
                // Disabled, so it draws only when Render is called below, once per picture, into
                // rt.
                cam.enabled = false;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.16f, 0.15f, 0.14f);
                cam.renderingPath = RenderingPath.Forward;
                cam.allowHDR = false; cam.allowMSAA = true;
                cam.fieldOfView = 28f; cam.nearClipPlane = 0.1f; cam.farClipPlane = 50f;
                // The 24-bit depth buffer lets the figure's overlapping parts sort correctly.
                rt = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Placed 4.4 units out along +Z and slightly above the point it looks at. With the
                // narrow 28 degree view, the frame centres just under 1 unit above the figure's
                // feet.
                camGo.transform.position = spot + new Vector3(0f, 1.05f, 4.4f);
                camGo.transform.LookAt(spot + new Vector3(0f, 0.95f, 0f));

                // A warm key light and a weaker, cooler fill light from roughly opposite
                // directions. Both are limited to Layer and cast no shadows.
                key = new GameObject("BH_ArmorShotsKey");
                var keyLight = key.AddComponent<Light>();
                keyLight.type = LightType.Directional;
                keyLight.intensity = 1.25f;
                keyLight.color = new Color(1f, 0.96f, 0.9f);
                keyLight.cullingMask = 1 << Layer;
                keyLight.shadows = LightShadows.None;
                key.transform.rotation = Quaternion.Euler(30f, 200f, 0f);
                fill = new GameObject("BH_ArmorShotsFill");
                var fillLight = fill.AddComponent<Light>();
                fillLight.type = LightType.Directional;
                fillLight.intensity = 0.6f;
                fillLight.color = new Color(0.8f, 0.85f, 1f);
                fillLight.cullingMask = 1 << Layer;
                fillLight.shadows = LightShadows.None;
                fill.transform.rotation = Quaternion.Euler(20f, 20f, 0f);

                // One texture reused for every read-back. RGB24 is enough because JPG keeps no
                // alpha.
                shot = new Texture2D(Width, Height, TextureFormat.RGB24, false);
                Console.instance?.Print($"armorshots: photographing {sets.Count} sets...");
                foreach (var (name, items) in sets)
                {
                    // Start bare, then put the set's pieces on top.
                    vis.SetHelmetItem(0);
                    // Zero empties a slot, so pieces from the previous set never carry over; a set
                    // with no helmet is shot bareheaded.
                    vis.SetChestItem(0);
                    vis.SetLegItem(0);
                    vis.SetShoulderItem(0, 0, 0);
                    foreach (var item in items)
                    {
                        // Each item is looked up by prefab name. A name that is not found, or
                        // whose prefab has no ItemDrop, is listed as missing and skipped.
                        var prefab = ObjectDB.instance.GetItemPrefab(item);
                        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                        if (!drop) { missing.Add(name + ": " + item); continue; }
                        // The VisEquipment setters take the stable hash of the prefab name rather
                        // than the name itself.
                        var hash = item.GetStableHashCode();
                        // The slot comes from the item's own type, which is why the order of items
                        // on a line does not matter. If two items share a slot, the later one
                        // wins.
                        switch (drop.m_itemData.m_shared.m_itemType)
                        {
                            case ItemDrop.ItemData.ItemType.Helmet: vis.SetHelmetItem(hash); break;
                            case ItemDrop.ItemData.ItemType.Chest: vis.SetChestItem(hash); break;
                            case ItemDrop.ItemData.ItemType.Legs: vis.SetLegItem(hash); break;
                            case ItemDrop.ItemData.ItemType.Shoulder: vis.SetShoulderItem(hash, 0, 1); break;
                            // Any other item type, such as a weapon, is listed as not wearable and
                            // not shown.
                            default: missing.Add(name + ": " + item + " (not wearable)"); break;
                        }
                    }

                    // A turn of 0 gives the front picture and 180 the back picture; the file
                    // suffix is chosen from this value.
                    foreach (var turn in new[] { 0f, 180f })
                    {
                        fig.transform.position = spot;
                        fig.transform.rotation = Quaternion.Euler(0f, turn, 0f);
                        // Twelve frames for the new equipment and the animator pose to settle
                        // before the render.
                        for (var f = 0; f < 12; f++) yield return null;  // let the figure settle
                        // Called right before rendering, so equipment attached since the last call
                        // is also on the camera's layer.
                        SetLayer(fig);
                        cam.Render();
                        // ReadPixels reads from the active render texture, so rt is made active
                        // for the read and the previous one is restored afterwards.
                        var old = RenderTexture.active;
                        RenderTexture.active = rt;
                        shot.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                        shot.Apply();
                        RenderTexture.active = old;
                        // The name is Safe(name) plus "-front" or "-back", encoded at JPG quality
                        // 88.
                        File.WriteAllBytes(System.IO.Path.Combine(Dir, Safe(name) + "-" + (turn == 0f ? "front" : "back") + ".jpg"), shot.EncodeToJPG(88));
                        saved++;
                    }
                }

                // One line per set in file order, as safe name|name|items. For example, "Iron
                // (vanilla)" gives "Iron-vanilla|Iron
                // (vanilla)|HelmetIron,ArmorIronChest,ArmorIronLegs".
                File.WriteAllText(System.IO.Path.Combine(Dir, "sets.txt"), string.Join(System.Environment.NewLine, sets.Select(s => Safe(s.Item1) + "|" + s.Item1 + "|" + string.Join(",", s.Item2))));
                // Written even when empty, so a list left by an earlier run is always replaced.
                File.WriteAllText(System.IO.Path.Combine(Dir, "missing.txt"), string.Join(System.Environment.NewLine, missing));
                Console.instance?.Print($"armorshots: {saved} pictures in {Dir}" + (missing.Count > 0 ? $" ({missing.Count} items not found, see missing.txt)" : ""));
                Plugin.Log.LogInfo($"armorshots: {saved} pictures, {missing.Count} missing");
            }
            finally
            {
                // Whether the run ends or stops early (the player gone, a picture that cannot be
                // written), what it made goes and the command is free again.
                if (fig) Object.Destroy(fig);
                if (camGo) Object.Destroy(camGo);
                if (key) Object.Destroy(key);
                if (fill) Object.Destroy(fill);
                if (shot) Object.Destroy(shot);
                // The render texture is released before it is destroyed, which frees its GPU
                // memory.
                if (rt) { rt.Release(); Object.Destroy(rt); }
                _busy = false;
            }
        }

        private static string Safe(string s)
        {
            // Every character that is not a letter or digit becomes '-'. Dashes are then trimmed
            // from both ends, and one Replace pass shortens dash runs: "Iron (vanilla)" becomes
            // "Iron--vanilla-", then "Iron--vanilla", then "Iron-vanilla". A run of three dashes
            // still leaves two.
            return new string(s.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-').Replace("--", "-");
        }

        private class ShotsCommand : ConsoleCommand
        {
            public override string Name => "armorshots";
            public override string Help => "Photograph armour sets on a copy of your character (sets in config/Bellero/armorsets.txt) into armor-shots/.";

            public override void Run(string[] args)
            {
                // The busy check comes first, then the player check; Shoot needs
                // Player.m_localPlayer to be set when it starts.
                if (_busy) { Console.instance?.Print("armorshots is already running."); return; }
                if (!Player.m_localPlayer) { Console.instance?.Print("Be in the world first."); return; }
                // Shoot sets _busy before its first yield, so a second armorshots typed in the
                // same frame is already refused.
                Plugin.Instance.StartCoroutine(Shoot());
            }
        }
    }
}
