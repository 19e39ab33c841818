/*
 * Keeps a per-board "days since last incident" count that every client can see, shown as three
 * mesh digits on the board. Add registers the piece once, built from the game's sign prefab. Each
 * placed instance then runs Awake to hang three digit slots, and Update to record the start day
 * and redraw. The number is never stored itself: only a start day sits in the board's ZDO, and
 * Days derives the count from the world's current day. Resetting or setting the number rewrites
 * that start day, so every client sees the change through the synced ZDO.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Bellero.Warden
{
    // The Realm Warden's office board: a "days since last incident" counter, counted from the
    // day stored on the board and shown as three digit meshes on its paper. Admins reset it or
    // set the number.
    internal class OfficeBoard : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        public const string PieceName = "BH_WardensOfficeBoard";
        private const string Title = "Warden's Office";
        /// <summary>
        /// ZDO key holding the world day the count runs from; an unset key reads as int.MinValue,
        /// which Update treats as "not yet hung".
        /// </summary>
        private const string StartKey = "bh_start_day";

        // Three digit slots across the paper.
        private static readonly float[] TileX = new float[] { 0.195f, 0f, -0.195f };
        private const float TileY = 0.264f;   // just in front of the paper panel (local, board hung upright)
        private const float TileZ = 0.056f;

        /// <summary>
        /// Size of one glyph quad in the paper's local units; DigitMesh centres each glyph on its
        /// slot, so a glyph spans ±0.075 by ±0.09 around the slot position.
        /// </summary>
        private const float DigitW = 0.15f;
        private const float DigitH = 0.18f;

        /// <summary>
        /// Built once and shared by every board, so the pulse on the material lights all boards at
        /// once.
        /// </summary>
        private static Mesh[] _digitMeshes;
        private static Material _digitMaterial;

        public static void Add()
        {
            CustomPiece piece = new CustomPiece(PieceName, "sign", new PieceConfig
            {
                Name = Title,
                Description = "Days since the last incident, kept by the Realm Warden.",
                PieceTable = "Hammer",
                Category = "Misc",
            });
            GameObject go = piece.PiecePrefab;
            Sprite icon = WardenModels.LoadIcon("icon_office");
            if (icon) piece.Piece.m_icon = icon;

            Sign sign = go.GetComponent<Sign>();
            // The sign's text widget and canvases are hidden and the Sign component is destroyed,
            // so this component's Hoverable and Interactable are the only ones left to handle
            // hover and use.
            if (sign && sign.m_textWidget) sign.m_textWidget.gameObject.SetActive(false);
            foreach (Canvas canvas in go.GetComponentsInChildren<Canvas>(true)) canvas.gameObject.SetActive(false);
            if (sign) Object.DestroyImmediate(sign);

            WearNTear wear = go.GetComponent<WearNTear>();
            if (wear)
            {
                // Effectively indestructible health with no roof or support wear; direct damage is
                // also blocked by the CannotBeDamaged patch below.
                wear.m_health = 10000000f;
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }

            Transform display = WardenModels.ApplyCentered(go, "office");
            // Every inherited collider is replaced by one box fitted to the display mesh's bounds,
            // converted from the display's space into the piece root's space.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            if (display)
            {
                Bounds raw = display.GetComponent<MeshFilter>().sharedMesh.bounds;
                bc.center = go.transform.InverseTransformPoint(display.TransformPoint(raw.center));
                bc.size = Vector3.Scale(raw.size, display.localScale);
            }
            else
            {
                // Without the model, a fixed box of about 2 by 2.3 by 0.3 still gives the piece
                // something to hover, hit and place.
                bc.size = new Vector3(2f, 2.3f, 0.3f);
            }

            go.AddComponent<OfficeBoard>();
            PieceManager.Instance.AddPiece(piece);
        }

        private ZNetView _nview;
        /// <summary>
        /// Last number drawn; starting at -1, which Days never returns, forces the first redraw.
        /// </summary>
        private int _shown = -1;
        private float _nextRedraw;

        /// <summary>
        /// Stays null on a headless server or when the paper child is missing, and Update then
        /// skips drawing entirely.
        /// </summary>
        private MeshFilter[] _digits;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // A null graphics device means a dedicated server with nothing to render, so no meshes
            // or materials are built there.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            Transform paper = transform.Find(WardenModels.Parts["office"].ChildName);
            if (!paper) return;
            BuildDigitAssets();
            // One slot per entry in TileX: slot 0 sits at x = 0.195, slot 2 at x = -0.195.
            _digits = new MeshFilter[TileX.Length];
            for (int i = 0; i < TileX.Length; i++)
            {
                GameObject t = new GameObject("digit" + i);
                t.transform.SetParent(paper, false);
                t.transform.localPosition = new Vector3(TileX[i], TileY, TileZ);
                _digits[i] = t.AddComponent<MeshFilter>();
                t.AddComponent<MeshRenderer>().sharedMaterial = _digitMaterial;
            }
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            // Only the ZDO owner writes the start day, and only once; for example a board hung on
            // day 40 stores 40 and reads 000 that day.
            if (_nview.IsOwner() && zdo.GetInt(StartKey, int.MinValue) == int.MinValue && EnvMan.instance)
                zdo.Set(StartKey, EnvMan.instance.GetDay()); // the day it was hung is day zero
            // Redraws are checked at most once a second, and meshes are swapped only when the
            // number changes.
            if (_digits == null || Time.time < _nextRedraw) return;
            _nextRedraw = Time.time + 1f;
            int n = Days();
            if (n == _shown) return;
            _shown = n;
            // Zero-padded to exactly three characters, e.g. 7 becomes "007", and each character
            // minus '0' indexes the ten digit meshes.
            string s = n.ToString("000");
            for (int i = 0; i < 3; i++) _digits[i].sharedMesh = _digitMeshes[s[i] - '0'];
        }

        private int Days()
        {
            if (_nview == null || !_nview.IsValid() || !EnvMan.instance) return 0;
            // Before the start day is stored, it defaults to today, so the count reads 0 rather
            // than a garbage difference.
            int start = _nview.GetZDO().GetInt(StartKey, EnvMan.instance.GetDay());
            // Clamped to 0–999 to fit three digits: start 40 on day 47 gives 7, and a start day
            // later than today gives 0.
            return Mathf.Clamp(EnvMan.instance.GetDay() - start, 0, 999);
        }

        private void SetDays(int n)
        {
            if (!EnvMan.instance) return;
            // Ownership is claimed first so this client's ZDO write is the one that syncs.
            _nview.ClaimOwnership();
            // The count is stored as a start day: setting 12 on day 100 stores 88, and setting
            // 5000 stores 100 - 999 = -899.
            _nview.GetZDO().Set(StartKey, EnvMan.instance.GetDay() - Mathf.Clamp(n, 0, 999));
            // Zeroing _nextRedraw makes the next Update redraw right away.
            _nextRedraw = 0f;
        }

        public string GetHoverName() { return Title; }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            string text = string.Format("{0}\nDays since last incident: <b>{1:000}</b>", Title, Days());
            if (WardenAccess.AdminConfirmed) text += "\n[<color=yellow><b>$KEY_Use</b></color>] Reset to 000\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Set number";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use does nothing, and only a confirmed admin can reset or set the number.
            if (hold || !WardenAccess.AdminConfirmed || _nview == null || !_nview.IsValid()) return false;
            if (alt)
            {
                // Asks for at most three characters; the typed text comes back through SetText.
                if (TextInput.instance) TextInput.instance.RequestText(this, "Days since last incident (0-999)", 3);
                return true;
            }
            SetDays(0);
            if (user != null) user.Message(MessageHud.MessageType.Center, "Days since last incident: 000");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        /// <summary>
        /// Hands the current count out as plain text, with no zero padding.
        /// </summary>
        public string GetText() { return Days().ToString(); }

        public void SetText(string text)
        {
            if (!WardenAccess.AdminConfirmed) return;
            // Admin rights are checked again on return; text that isn't a number is ignored, and
            // "-5" clamps to 0 in SetDays.
            if (int.TryParse(text.Trim(), out int n)) SetDays(n);
        }

        // Ten digit meshes cut from the 2048x256 glyph sheet of the digit material (one glyph
        // per 200px cell); only the inked cells become quads, so the paper shows between them.
        private static void BuildDigitAssets()
        {
            // Runs only once per process; later boards reuse the same meshes and material.
            if (_digitMeshes != null) return;
            _digitMaterial = WardenModels.BuildMaterialFor("office_digits");
            Texture2D src = _digitMaterial.mainTexture as Texture2D;
            _digitMeshes = new Mesh[10];
            for (int d = 0; d < 10; d++) _digitMeshes[d] = DigitMesh(src, d);
        }

        private static Mesh DigitMesh(Texture2D tex, int d)
        {
            // 50 × 60 cells of 4 × 4 pixels cover a 200 × 240 pixel area per glyph.
            const int GridW = 50, GridH = 60; // sampling cells per glyph, 4x4 pixels each
            var inked = new bool[GridW, GridH];
            if (tex && tex.isReadable)
            {
                var px = tex.GetPixels32();
                int tw = tex.width, th = tex.height;
                for (int y = 0; y < GridH; y++)
                    for (int x = 0; x < GridW; x++)
                    {
                        int inkedPx = 0, total = 0;
                        for (int sy = 0; sy < 4; sy++)
                            for (int sx = 0; sx < 4; sx++)
                            {
                                // Glyph d starts 24 pixels into its 200-pixel cell; for d = 3,
                                // cell x = 0, sx = 0 this gives pixel column 624.
                                int px0 = d * 200 + 24 + x * 4 + sx;
                                // GetPixels32 rows run from the bottom, so rows are counted from
                                // the top with an 8-pixel margin and flipped; grid row 0 ends up
                                // at the glyph's bottom. On a 256-pixel-tall sheet this samples
                                // rows 8–247.
                                int py0 = th - 1 - (8 + (GridH - 1 - y) * 4 + sy);
                                if (px0 < 0 || px0 >= tw || py0 < 0 || py0 >= th) continue;
                                total++;
                                // Pixels with alpha above 110 count as ink.
                                if (px[py0 * tw + px0].a > 110) inkedPx++;
                            }
                        // A cell is inked when at least half of its in-range samples are; cells
                        // lying wholly outside the texture stay blank.
                        inked[x, y] = total > 0 && inkedPx * 2 >= total;
                    }
            }
            else
                for (int y = 0; y < GridH; y++)
                    for (int x = 0; x < GridW; x++) inked[x, y] = true;

            var verts = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            var tris = new System.Collections.Generic.List<int>();
            float w = DigitW, h = DigitH;
            for (int y = 0; y < GridH; y++)
                for (int x = 0; x < GridW;)
                {
                    if (!inked[x, y]) { x++; continue; }
                    // Neighbouring inked cells on a row are merged into one quad, which cuts the
                    // number of vertices per glyph.
                    int runEnd = x;
                    while (runEnd + 1 < GridW && inked[runEnd + 1, y]) runEnd++;
                    float x0 = (float)x / GridW, x1 = (float)(runEnd + 1) / GridW;
                    float y0 = (float)y / GridH, y1 = (float)(y + 1) / GridH;
                    int vi = verts.Count;
                    // X runs from +w/2 down to -w/2 as the cell index grows, mirroring the glyph
                    // horizontally; Y is centred on the slot.
                    verts.Add(new Vector3(w * (0.5f - x0), h * (y0 - 0.5f), 0f));
                    verts.Add(new Vector3(w * (0.5f - x1), h * (y0 - 0.5f), 0f));
                    verts.Add(new Vector3(w * (0.5f - x1), h * (y1 - 0.5f), 0f));
                    verts.Add(new Vector3(w * (0.5f - x0), h * (y1 - 0.5f), 0f));
                    // U reproduces the same pixel columns that were sampled, d*200 + 24 + x*4,
                    // divided by the 2048-pixel width.
                    float u0 = (d * 200 + 24 + x0 * 200) / 2048f, u1 = (d * 200 + 24 + x1 * 200) / 2048f;
                    // V runs from pixel 8 to 248 of 256, which on a 256-pixel sheet is exactly the
                    // band that was sampled.
                    float v0 = (8 + y0 * 240) / 256f, v1 = (8 + y1 * 240) / 256f;
                    uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u1, v0));
                    uvs.Add(new Vector2(u1, v1)); uvs.Add(new Vector2(u0, v1));
                    // Each quad is written twice, front and back with reversed winding, so the
                    // digit shows from either side whatever the culling.
                    tris.AddRange(new[] { vi, vi + 1, vi + 2, vi, vi + 2, vi + 3, vi, vi + 2, vi + 1, vi, vi + 3, vi + 2 });
                    // Skips past the merged run so no cell is drawn twice.
                    x = runEnd + 1;
                }

            var mesh = new Mesh { name = "digit" + d };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Pulses the glow of the digits' material.
        public static void Pulse()
        {
            if (!_digitMaterial) return;
            // Emission swings between 0.35 and 1.1 times white, once about every 3.9 seconds (2π /
            // 1.6).
            float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.6f);
            _digitMaterial.SetColor("_EmissionColor", Color.white * (0.35f + 0.75f * s));
        }

        // Our prefab only, told apart by the name of its instances.
        private static bool IsBoard(Component c)
        {
            return c && c.gameObject.name.StartsWith(PieceName);
        }

        // Only a confirmed admin meets the piece's requirements.
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class AdminsOnly
        {
            private static void Postfix(Piece piece, ref bool __result)
            {
                if (__result && piece && piece.gameObject.name.StartsWith(PieceName) && !WardenAccess.AdminConfirmed)
                    __result = false;
            }
        }

        // No teardown without admin rights.
        [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
        private static class OnlyTheWardenTakesItDown
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && IsBoard(__instance) && !WardenAccess.AdminConfirmed) __result = false;
            }
        }

        // The piece's prefab carries WearNTear, so without this the board could be chipped
        // away; the damage entry point closes it whatever else deals it.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static class CannotBeDamaged
        {
            private static bool Prefix(WearNTear __instance)
            {
                // Returning false skips the game's damage handling for boards only; every other
                // WearNTear is untouched.
                return !IsBoard(__instance);
            }
        }
    }
}
