using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Pets
{
    /// <summary>Valharvest's feeding troughs, found by reflection: taming
    /// deer may eat from them, and what they eat is taken out of the
    /// trough. Looks up FeedingTrough's Active list (field or property)
    /// and its GetFeedItem, GetFeedAmount and TryConsume methods.</summary>
    internal static class Troughs
    {
        /// <summary>
        /// Set on the first call whether or not the type is found, so the reflection lookup and its
        /// log line happen once per session.
        /// </summary>
        private static bool _looked;
        private static Type _type;
        private static MemberInfo _active;
        private static MethodInfo _getFeedItem, _getFeedAmount, _tryConsume;

        private static bool Ready()
        {
            if (!_looked)
            {
                _looked = true;
                _type = AccessTools.TypeByName("Valharvest.Scripts.FeedingTrough")
                        ?? AccessTools.TypeByName("FeedingTrough");
                if (_type != null)
                {
                    _active = (MemberInfo)AccessTools.Field(_type, "Active")
                              ?? AccessTools.Property(_type, "Active");
                    _getFeedItem = AccessTools.Method(_type, "GetFeedItem");
                    _getFeedAmount = AccessTools.Method(_type, "GetFeedAmount");
                    _tryConsume = AccessTools.Method(_type, "TryConsume");
                }
                Plugin.Log.LogInfo(_type != null && _active != null
                    && _getFeedItem != null && _getFeedAmount != null && _tryConsume != null
                    ? "Tame deer: taming deer eat from Valharvest's feeding troughs too."
                    : "Tame deer: no Valharvest feeding troughs (taming deer eat food on the ground only).");
            }
            // All four members must resolve; if any is missing, troughs are ignored entirely
            // rather than half used.
            return _type != null && _active != null && _getFeedItem != null && _getFeedAmount != null && _tryConsume != null;
        }

        private static IEnumerable<Component> All()
        {
            if (!Ready()) yield break;
            // Read the list fresh each time; troughs may come and go.
            var field = _active as FieldInfo;
            // Active is read as static, so the trough type has to expose it on the type itself,
            // not on an instance.
            var list = (field != null ? field.GetValue(null) : ((PropertyInfo)_active).GetValue(null)) as System.Collections.IEnumerable;
            if (list == null) yield break;
            foreach (var t in list)
                if (t is Component c && c) yield return c;
        }

        /// <summary>Does this trough currently hold something a taming deer will eat?</summary>
        public static bool HasFood(Component trough)
        {
            if (!trough || !Ready()) return false;
            var item = _getFeedItem.Invoke(trough, null) as string;
            // A non-int return counts as an empty trough.
            var amount = _getFeedAmount.Invoke(trough, null) is int n ? n : 0;
            return amount > 0 && !string.IsNullOrEmpty(item) && TameDeer.FoodNames.Contains(item);
        }

        /// <summary>The nearest trough within range that holds something
        /// a taming deer would eat, with its distance.</summary>
        public static Component Nearest(Vector3 at, float range, out float distance)
        {
            Component best = null;
            // Starting at range means a trough exactly at range distance is never picked, and null
            // comes back when none qualifies.
            distance = range;
            foreach (var t in All())
            {
                var d = Vector3.Distance(at, t.transform.position);
                // Distance is tested first so the reflective HasFood call runs only for closer
                // candidates.
                if (d < distance && HasFood(t)) { distance = d; best = t; }
            }
            return best;
        }

        /// <summary>The deer ate from this trough: take one from its
        /// stack.</summary>
        public static bool TakeOne(Component trough)
        {
            if (!HasFood(trough)) return false;
            // TryConsume may take a single amount argument or none; with none, whatever it removes
            // is up to the trough.
            var args = _tryConsume.GetParameters().Length == 1 ? new object[] { 1 } : null;
            // Anything but a boxed true, including a void return, counts as not taken.
            return _tryConsume.Invoke(trough, args) is true;
        }
    }
}
