// Stand-in for the player's eyes on the ground: the items lying about near them.
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class Session
    {
        [Description("ground: the items lying on the ground within 15 m, nearest first")]
        private void Verb_ground(string[] args)
        {
            var items = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(i => i && Vector3.Distance(i.transform.position, Here) < 15f)
                .OrderBy(i => Vector3.Distance(i.transform.position, Here)).ToList();
            foreach (ItemDrop i in items)
                Log(string.Format(CultureInfo.InvariantCulture, "  {0} x{1} {2:0.0} m at ({3:0.0}, {4:0.0})", Utils.GetPrefabName(i.gameObject), i.m_itemData.m_stack,
                    Vector3.Distance(i.transform.position, Here), i.transform.position.x, i.transform.position.z));
            Log(items.Count + " on the ground.");
        }
    }
}
