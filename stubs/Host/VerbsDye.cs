// Stand-in for the player's eyes on armour: what a carried piece shows (quality, wear, maker, icon) and the paint worn pieces put on the body.
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        private static string Brightness(Texture2D t, Rect r) => string.Format(CultureInfo.InvariantCulture, "{0:0.00}",
            t.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height).Average(c => c.maxColorComponent));

        // ", quality 2, durability 900/1000, by Ann, icon brightness 0.70" (the parts the item has).
        private static string Made(ItemDrop.ItemData i)
        {
            ItemDrop.ItemData.SharedData s = i.m_shared;
            Sprite icon = s.m_icons.Length > 0 ? s.m_icons[0] : null;
            return (s.m_maxQuality > 1 ? ", quality " + i.m_quality : "")
                + (s.m_useDurability ? string.Format(CultureInfo.InvariantCulture, ", durability {0:0}/{1:0}", i.m_durability, s.m_maxDurability) : "")
                + (i.m_crafterName.Length > 0 ? ", by " + i.m_crafterName : "") + (icon ? ", icon brightness " + Brightness(icon.texture, icon.textureRect) : "");
        }

        // "; body paint: chest NAME (brightness 0.21), legs none"
        private static string BodyPaint(VisEquipment vis)
        {
            Material m = vis.m_bodyModel ? vis.m_bodyModel.sharedMaterial : null;
            return !m ? "" : "; body paint: " + string.Join(", ", new[] { ("chest", "_ChestTex"), ("legs", "_LegsTex") }.Select(p => p.Item1 + " "
                + (m.GetTexture(p.Item2) is Texture2D t ? t.name + " (brightness " + Brightness(t, new Rect(0f, 0f, t.width, t.height)) + ")" : "none")));
        }
    }
}
