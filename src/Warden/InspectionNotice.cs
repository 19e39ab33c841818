using HarmonyLib;
using TMPro;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Bellero.Warden
{
    // The notice the Warden nails up when he strikes somebody off: a piece built on the game's
    // sign, wearing the "notice" model. Only a confirmed admin can build it or take it down;
    // nobody can damage it, so it stays as the record. Reading it shows the verdict in the
    // game's text viewer, and the face falls back to the sign's text when the model's material
    // is missing.
    internal static class InspectionNotice
    {
        public const string PieceName = "BH_InspectionNoticePiece";
        public const string Title = "Notice of Inspection";

        public const string Body = "These premises have been deemed <b>SUSPECT</b> and searched by the Realm Warden." +
            "\n\nThe resident is hereby found <b>GUILTY</b> of <b>ITEM DUPING / SMUGGLING CONTRABAND</b>. Suspect items have been removed. " +
            "You may pray to Odin or appeal to the Realm Warden for further information." +
            "\n\n<b>Verdict: GUILTY.</b> Probation, effective immediately." +
            "\n\n<i>Odin saw that. Odin sees everything.</i>";

        private const string Face = "<b>NOTICE</b>";

        public static void Add()
        {
            Sprite icon = WardenModels.LoadIcon("icon_notice");

            // Cloned from the game's "sign" prefab, so it inherits Sign, WearNTear and the sign's
            // colliders; the patches below tell it apart by name.
            CustomPiece piece = new CustomPiece(PieceName, "sign", new PieceConfig
            {
                Name = Title,
                Description = "Nail a Notice of Inspection to the premises.",
                PieceTable = "Hammer",
                Category = "Misc",
            });
            GameObject go = piece.PiecePrefab;
            if (icon) piece.Piece.m_icon = icon;

            Sign sign = go.GetComponent<Sign>();
            if (sign)
            {
                sign.m_name = Title;
                sign.m_defaultText = Face;
                // A character limit of zero leaves no room to write.
                sign.m_characterLimit = 0;
            }
            if (sign && sign.m_textWidget)
            {
                sign.m_textWidget.color = new Color(0.08f, 0.06f, 0.05f);
                sign.m_textWidget.text = Face;
            }

            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear)
            {
                // Huge health is a second guard; damage is also blocked in CannotBeDamaged.
                wear.m_health = 10000000f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }

            Transform display = WardenModels.ApplyCentered(go, "notice");
            if (display)
            {
                // The sign's colliders would not match the notice model, so they are replaced by
                // one box fitted to the model mesh, converted from the display's local space into
                // the root's space.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                BoxCollider bc = go.AddComponent<BoxCollider>();
                Bounds raw = display.GetComponent<MeshFilter>().sharedMesh.bounds;
                bc.center = go.transform.InverseTransformPoint(display.TransformPoint(raw.center));
                bc.size = Vector3.Scale(raw.size, display.localScale);
            }

            // The sign's text and canvases are hidden only when the notice material loaded;
            // otherwise they stay as the visible "NOTICE" face.
            if (sign && sign.m_textWidget && WardenModels.Parts["notice"].Material)
                sign.m_textWidget.gameObject.SetActive(false);
            foreach (Canvas canvas in go.GetComponentsInChildren<Canvas>(true))
                if (WardenModels.Parts["notice"].Material) canvas.gameObject.SetActive(false);

            PieceManager.Instance.AddPiece(piece);
        }

        // Pulses the glow of the notice's own material.
        public static void Pulse()
        {
            Material m = WardenModels.Parts.TryGetValue("notice", out WardenModels.Part part) ? part.Material : null;
            if (!m) return;
            // s runs from 0 to 1, so emission ranges from 0.25 to 0.9 with a period of about
            // 3.9 s.
            float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f);
            m.SetColor("_EmissionColor", Color.white * (0.25f + 0.65f * s));
        }

        // Our prefab only, told apart by the name of its instances.
        private static bool IsNotice(Component c)
        {
            // Spawned instances carry a "(Clone)" suffix, so the name is matched by prefix rather
            // than equality.
            return c && c.gameObject.name.StartsWith(PieceName);
        }

        // Only a confirmed admin meets the piece's requirements.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class AdminsOnly
        {
            private static void Postfix(Piece piece, ref bool __result)
            {
                // Only ever narrows a true result; it never grants requirements the player lacks.
                if (__result && piece && piece.gameObject.name.StartsWith(PieceName) && !WardenAccess.AdminConfirmed)
                    __result = false;
            }
        }

        // Reading shows the verdict in the game's text viewer instead of the sign's text.
        [HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
        private static class Read
        {
            private static bool Prefix(Sign __instance, ref bool __result)
            {
                if (!IsNotice(__instance)) return true;
                if (TextViewer.instance)
                    TextViewer.instance.ShowText(TextViewer.Style.Rune, "NOTICE OF INSPECTION", Body, false);
                // Reports the interaction as handled and skips the sign's edit dialog.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Sign), nameof(Sign.UseItem))]
        private static class NoWriting
        {
            private static bool Prefix(Sign __instance, ref bool __result)
            {
                if (!IsNotice(__instance)) return true;
                // Using an item on the notice is refused, so nothing can be written on it.
                __result = false;
                return false;
            }
        }

        // The hover text names the notice and how to read it.
        [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(Sign __instance, ref string __result)
            {
                if (IsNotice(__instance)) __result = Title + "\n[<color=yellow><b>$KEY_Use</b></color>] Read";
            }
        }

        // Only a confirmed admin takes the notice down.
        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class OnlyTheWardenTakesItDown
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && IsNotice(__instance) && !WardenAccess.AdminConfirmed) __result = false;
            }
        }

        // The piece's prefab carries WearNTear, so without this the notice could be chipped
        // away; the damage entry point closes it whatever else deals it.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static class CannotBeDamaged
        {
            private static bool Prefix(WearNTear __instance)
            {
                // Returning false skips the damage RPC entirely for notices.
                return !IsNotice(__instance);
            }
        }
    }
}
