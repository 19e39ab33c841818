using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Bellero.Pets
{
    // Tame deer. Fed on berries or carrots, a wild deer calms down and takes a while to
    // tame. A tame one can be bred, has its own growing fawns, follows like any tamed
    // animal, and with Monstrum installed wears the Razorback saddle - the same Sadle
    // component and Tameable hooks the Razorback uses, so it is ridden like one.
    internal static class TameDeer
    {
        public const string TamePrefab = "BH_TameDeer";
        public const string FawnPrefab = "BH_Fawn";

        internal const string FedKey = "bh_deer_fed";
        internal const string LeftKey = "bh_deer_tame_left";

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Foods;
        public static ConfigEntry<float> TamingMinutes;
        public static ConfigEntry<float> FedMinutes;
        public static ConfigEntry<float> TameHealth;
        public static ConfigEntry<float> GrowMinutes;
        // Where the saddle and its rider sit on the deer's spine, and how its size differs
        // from a Razorback's. Tunable in game with `deersaddle`.
        public static ConfigEntry<float> SaddleScale;
        public static ConfigEntry<float> SaddleDown;
        public static ConfigEntry<float> SaddleForward;
        public static ConfigEntry<float> SaddleTilt;
        public static ConfigEntry<float> SaddleTurn;

        internal static readonly HashSet<string> FoodNames = new HashSet<string>();

        private static GameObject _holder, _tame, _fawn;

        // Taken from the boar at build time so the deer have the same taming sparkles
        // and tame burst as a wild boar.
        internal static EffectList SootheEffect, TamedEffect;

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Deer", "Tameable", true,
                "Deer can be tamed, bred, told to follow and ridden with the Razorback saddle. "
                + "Must match on the server and every player.");
            Foods = cfg.Bind("Deer", "Foods",
                "Blueberries,Raspberry,Carrot,Mushroom,MushroomYellow",
                "What deer eat (item prefab names): dropped near a calm wild deer, or for a tame one.");
            TamingMinutes = cfg.Bind("Deer", "TamingMinutes", 30f,
                "How long a wild deer must stay fed and calm to be tamed.");
            FedMinutes = cfg.Bind("Deer", "FedMinutes", 10f,
                "How long one meal keeps a wild deer fed.");
            TameHealth = cfg.Bind("Deer", "TameHealth", 60f,
                "Health of a tame deer (a wild one has 10).");
            GrowMinutes = cfg.Bind("Deer", "FawnGrowMinutes", 50f,
                "How long a fawn takes to grow into a deer.");
            SaddleScale = cfg.Bind("Deer", "SaddleScale", 1f,
                "Size of the Razorback saddle on a deer, compared with on a Razorback (smaller sinks into the deer). "
                + "Tune in game: deersaddle <size> <down> <forward> <tilt> <turn>.");
            SaddleDown = cfg.Bind("Deer", "SaddleDown", 0.25f,
                "How far (metres) the saddle and its rider sit below where the Razorback's would.");
            SaddleForward = cfg.Bind("Deer", "SaddleForward", 0.4f,
                "How far (metres) the saddle and its rider sit forward (negative = back).");
            SaddleTilt = cfg.Bind("Deer", "SaddleTilt", 0f,
                "Tilt of the saddle and its rider, in degrees about the deer's side-to-side axis (X; positive tips the front down).");
            SaddleTurn = cfg.Bind("Deer", "SaddleTurn", 0f,
                "Turn of the saddle and its rider, in degrees about the deer's up axis (Y; positive turns to the right).");
            CommandManager.Instance.AddConsoleCommand(new SaddleCommand());
        }

        // deersaddle 1 0.25 0.4 -10 0  ... applies at once and is saved to the config.
        private class SaddleCommand : ConsoleCommand
        {
            public override string Name => "deersaddle";
            public override string Help =>
                "Fit the saddle on tame deer: deersaddle <size> <down> <forward> <tilt> <turn> "
                + "(metres and degrees; e.g. deersaddle 1 0.25 0.4 -10 0). Leave off the end to keep those. "
                + "Applies at once, saved to the config.";

            public override void Run(string[] args)
            {
                // Parsing uses the invariant culture, so a decimal point works whatever the
                // player's locale.
                float Arg(int i, float fallback) => args.Length > i
                    && float.TryParse(args[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
                // Only the size is clamped, to 0.05-3. The offsets and angles are taken as typed,
                // and any argument that is missing or will not parse keeps its current value.
                SaddleScale.Value = Mathf.Clamp(Arg(0, SaddleScale.Value), 0.05f, 3f);
                SaddleDown.Value = Arg(1, SaddleDown.Value);
                SaddleForward.Value = Arg(2, SaddleForward.Value);
                SaddleTilt.Value = Arg(3, SaddleTilt.Value);
                SaddleTurn.Value = Arg(4, SaddleTurn.Value);

                int fitted = DeerSaddleFit.ApplyAll();
                Console.instance?.Print($"Deer saddle: size {SaddleScale.Value:0.##}, down {SaddleDown.Value:0.##} m, "
                    + $"forward {SaddleForward.Value:0.##} m, "
                    + $"tilt {SaddleTilt.Value:0.#}°, turn {SaddleTurn.Value:0.#}° ({fitted} deer nearby updated).");
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Build
        {
            /// <summary>
            /// This runs last so that prefabs added by other add-ons, such as Monstrum's
            /// Razorback_TW, are already registered.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                if (!Enabled.Value) return;
                try { Make(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Tame deer: could not be built: " + e); }
            }
        }

        private static void Make(ZNetScene scene)
        {
            var deer = scene.GetPrefab("Deer");
            var boar = scene.GetPrefab("Boar");
            var razor = scene.GetPrefab("Razorback_TW");
            var piggy = scene.GetPrefab("Boar_piggy");
            // Razorback_TW is optional; without it the deer is still built, just with no saddle.
            if (!deer || !boar || !piggy) { Plugin.Log.LogWarning("Tame deer: Deer, Boar or Boar_piggy missing - not built."); return; }

            FoodNames.Clear();
            // Empty entries, such as the one a trailing comma leaves, are dropped and names are
            // trimmed. When the config changes, the list is rebuilt the next time a scene wakes.
            foreach (var f in Foods.Value.Split(',')) if (f.Trim().Length > 0) FoodNames.Add(f.Trim());

            var tameable = boar.GetComponent<Tameable>();
            SootheEffect = tameable.m_sootheEffect;
            TamedEffect = tameable.m_tamedEffect;

            if (!deer.GetComponent<DeerCalm>()) deer.AddComponent<DeerCalm>();

            // The prefabs are built only once per game session; _holder is inactive and kept
            // across loads, so its children act as templates and never come alive in the world.
            if (!_tame)
            {
                _holder = new GameObject("Bellero_TameDeer");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);

                _tame = MakeTame(scene, deer, boar, razor);
                _fawn = MakeFawn(piggy);
                // This has to run after MakeFawn, and MakeFawn has to run after MakeTame: the fawn
                // is cloned from _tame and grows back into it.
                _tame.GetComponent<Procreation>().m_offspring = _fawn;
                Plugin.Log.LogInfo("Tame deer: built " + (razor ? "(rideable with the Razorback saddle)" : "(no saddle: Monstrum's Razorback missing)") + ".");
            }

            // Goes on every ZNetScene: the offline menu world builds its own prefab set at
            // menu load, so re-runs simply top it up.
            var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(scene);
            foreach (var p in new[] { _tame, _fawn })
            {
                int hash = p.name.GetStableHashCode();
                if (named.ContainsKey(hash)) continue;
                scene.m_prefabs.Add(p);
                named[hash] = p;
            }
        }

        private static void Copy(Type declaring, object from, object to)
        {
            // DeclaredOnly limits the copy to fields of the given type, so each level of a class
            // chain is copied by its own call; MakeTame uses this to take MonsterAI fields from
            // one animal and BaseAI fields from another.
            foreach (var f in declaring.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Only public fields or ones marked SerializeField are copied, the set Unity
                // itself would serialize; readonly and const fields cannot be set by reflection,
                // so they are skipped.
                if ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.IsInitOnly || f.IsLiteral) continue;
                f.SetValue(to, f.GetValue(from));
            }
        }

        private static Transform Find(GameObject go, string name)
            => go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        // A copy of the wild deer with a MonsterAI and Tameable in place of its AnimalAI,
        // breeding like a boar, and (with Monstrum) the Razorback saddle.
        private static GameObject MakeTame(ZNetScene scene, GameObject deer, GameObject boar, GameObject razor)
        {
            var go = UnityEngine.Object.Instantiate(deer, _holder.transform, false);
            go.name = TamePrefab;
            // The tame copy must not keep DeerCalm, or it would go on counting down and spawn yet
            // another tame deer.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<DeerCalm>());

            // Rebuild the brain with the boar's MonsterAI settings (Razorback's if present),
            // over the deer's own BaseAI settings.
            var wild = go.GetComponent<AnimalAI>();
            var donor = (razor ? razor : boar).GetComponent<MonsterAI>();
            var ai = go.AddComponent<MonsterAI>();
            Copy(typeof(MonsterAI), donor, ai);
            // This runs after the MonsterAI copy and only touches BaseAI fields, so the deer keeps
            // its own speeds, senses and animation settings while taking the donor's combat and
            // taming behaviour.
            Copy(typeof(BaseAI), wild, ai);
            // The AnimalAI goes only after both copies, because it is the source of the BaseAI
            // fields.
            UnityEngine.Object.DestroyImmediate(wild);
            ai.m_consumeItems = FoodNames
                .Select(n => scene.GetPrefab(n)?.GetComponent<ItemDrop>())
                .Where(i => i).ToList();
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;

            var tame = go.AddComponent<Tameable>();
            Copy(typeof(Tameable), (razor ? razor : boar).GetComponent<Tameable>(), tame);
            tame.m_commandable = true;
            tame.m_startsTamed = false;
            tame.m_saddle = null;
            tame.m_saddleItem = null;

            var procreation = go.AddComponent<Procreation>();
            Copy(typeof(Procreation), boar.GetComponent<Procreation>(), procreation);

            go.GetComponent<Character>().m_health = TameHealth.Value;

            if (razor) { AddSaddle(go, razor, tame); go.AddComponent<DeerSaddleFit>(); }
            return go;
        }

        private static void AddSaddle(GameObject go, GameObject razor, Tameable tame)
        {
            var razorTame = razor.GetComponent<Tameable>();
            var razorSaddle = razor.GetComponentInChildren<Sadle>(true);
            var razorSpine = Find(razor, "BOAR_ Spine1");
            var deerSpine = Find(go, "Spine1");
            if (!razorSaddle || !razorSaddle.m_attachPoint || !razorSpine || !deerSpine)
            {
                Plugin.Log.LogWarning("Tame deer: Razorback saddle parts not found - not rideable.");
                return;
            }

            // Carry the saddle and its attach point's pose in the Razorback's rig into the
            // deer's, and parent them under the deer's spine so they follow it.
            var rigRoot = razor.transform;
            // This is the offset between the deer's spine and the Razorback's spine, each taken in
            // its own root's space. Adding it to a pose taken from the Razorback's rig moves that
            // pose onto the deer. For example, a Razorback spine at (0, 0.8, 0) and a deer spine
            // at (0, 1.1, 0.2) give an offset of (0, 0.3, 0.2).
            Vector3 spineOffset = go.transform.InverseTransformPoint(deerSpine.position)
                                - rigRoot.InverseTransformPoint(razorSpine.position);

            var saddle = UnityEngine.Object.Instantiate(razorSaddle.gameObject, go.transform, false);
            saddle.name = "Saddle";
            saddle.transform.localPosition = rigRoot.InverseTransformPoint(razorSaddle.transform.position) + spineOffset;
            saddle.transform.localRotation = Quaternion.Inverse(rigRoot.rotation) * razorSaddle.transform.rotation;
            // lossyScale carries over the world size the saddle had on the Razorback, so it does
            // not take the scale of the deer's root.
            saddle.transform.localScale = razorSaddle.transform.lossyScale;
            // Keeping world pose here holds the place just worked out while the saddle moves under
            // the spine, so it sways with the spine.
            saddle.transform.SetParent(deerSpine, true);

            var attach = new GameObject("attachpoint").transform;
            attach.SetParent(go.transform, false);
            attach.localPosition = rigRoot.InverseTransformPoint(razorSaddle.m_attachPoint.position) + spineOffset;
            attach.localRotation = Quaternion.Inverse(rigRoot.rotation) * razorSaddle.m_attachPoint.rotation;
            attach.SetParent(deerSpine, true);

            var copy = saddle.GetComponent<Sadle>();
            copy.m_attachPoint = attach;
            tame.m_saddle = copy;
            // The Razorback's saddle item, dropped again when the deer dies.
            tame.m_saddleItem = razorTame.m_saddleItem;
            tame.m_dropSaddleOnDeath = true;

            // The saddle stays hidden until one is fitted, because the prefab starts without a
            // saddle.
            saddle.SetActive(false);
        }

        private static GameObject MakeFawn(GameObject piggy)
        {
            // The fawn is cloned from the finished tame deer, so it has the same AI, food list and
            // taming setup; only breeding and the saddle are taken off.
            var go = UnityEngine.Object.Instantiate(_tame, _holder.transform, false);
            go.name = FawnPrefab;
            go.transform.localScale = Vector3.one * 0.55f;
            // Fawns cannot breed, and they drop any saddle cloned in from the tame deer.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Procreation>());
            var tame = go.GetComponent<Tameable>();
            if (tame.m_saddle) UnityEngine.Object.DestroyImmediate(tame.m_saddle.gameObject);
            tame.m_saddle = null;
            tame.m_saddleItem = null;
            var character = go.GetComponent<Character>();
            character.m_name = "Fawn";
            character.m_health = 10f;
            // Fawns have no antlers.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith("Antlers")) r.gameObject.SetActive(false);

            var grow = go.AddComponent<Growup>();
            Copy(typeof(Growup), piggy.GetComponent<Growup>(), grow);
            grow.m_grownPrefab = _tame;
            // The config is in minutes, while Growup counts seconds; for example, 50 minutes gives
            // 3000 s.
            grow.m_growTime = GrowMinutes.Value * 60f;
            return go;
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class Hover
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                var calm = __instance.GetComponent<DeerCalm>();
                if (!calm) return;
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return;
                float total = TamingMinutes.Value * 60f;
                float left = zdo.GetFloat(LeftKey, total);
                // Nothing is shown for a deer that has never been fed and has made no progress.
                // Once it has eaten, the line stays even while it is hungry. For example, with 30
                // minutes configured, 1350 s left of 1800 reads 25%.
                if (left >= total && !calm.Fed) return;
                string line = $"( Taming: {Mathf.Clamp01(1f - left / total) * 100f:0}%{(calm.Fed ? ", fed" : ", hungry")} )";
                __result = string.IsNullOrEmpty(__result)
                    ? Localization.instance.Localize(__instance.m_name) + "\n" + line
                    : __result + "\n" + line;
            }
        }

        // AnimalAI does not know about food at all: after its own update, near some food, walk
        // to it (then the proximity check in DeerCalm does the eating) instead of grazing - and
        // never while it is alerted.
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class WalkToFood
        {
            private static readonly MethodInfo MoveTo = AccessTools.Method(
                typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

            private static void Postfix(AnimalAI __instance, float dt, bool __result)
            {
                var calm = __instance.GetComponent<DeerCalm>();
                // AnimalAI's own update has run (owner check, alert), so a deer that is not the
                // owner's or is alerted keeps what it did: it still runs away even while it has
                // food in sight.
                if (!__result || !calm || !calm.Target || __instance.IsAlerted()) return;
                // This stops closer to loose food (1 m) than to a trough (2 m), inside DeerCalm's
                // eating ranges of 1.6 m and 2.4 m, so the deer arrives near enough to eat.
                float dist = calm.Target is ItemDrop ? 1f : 2f;
                MoveTo?.Invoke(__instance, new object[] { dt, calm.Target.transform.position, dist, false });
            }
        }

        // A tame deer or fawn: BaseAI's own update, then riding through the saddle, then
        // eating when hungry, then following or idling. A hungry one eats from the nearest
        // trough or loose deer food.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class TameBrain
        {
            private delegate bool MoveDel(BaseAI ai, float dt, Vector3 point, float dist, bool run);

            private static readonly Func<BaseAI, float, bool> BaseUpdate =
                AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(AccessTools.Method(typeof(BaseAI), "UpdateAI"), null, false, new[] { typeof(BaseAI), typeof(float) });
            private static readonly MoveDel MoveTo =
                AccessTools.MethodDelegate<MoveDel>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
            private static readonly Action<BaseAI, GameObject, float> Follow =
                AccessTools.MethodDelegate<Action<BaseAI, GameObject, float>>(AccessTools.Method(typeof(BaseAI), "Follow"));
            private static readonly Action<BaseAI, float> Idle =
                AccessTools.MethodDelegate<Action<BaseAI, float>>(AccessTools.Method(typeof(BaseAI), "IdleMovement"));
            private static readonly AccessTools.FieldRef<List<ItemDrop>> Items =
                AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

            // Where each animal's last mealtime spot is found - refreshed every 20 s (or
            // dropped when gone/emptied) so the per-frame scan is not re-run for nothing.
            private static readonly Dictionary<int, (Component food, float expires)> Meals = new Dictionary<int, (Component, float)>();

            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (!__instance) { __result = false; return false; }
                var self = __instance.GetComponent<Character>();
                // MonsterAI is shared by every monster. Anything other than the tame deer and fawn
                // falls through to the game's own update, matched by name prefix because spawned
                // copies carry a "(Clone)" suffix.
                if (!self || self is Humanoid) return true;
                var name = __instance.gameObject.name;
                if (!name.StartsWith(TamePrefab) && !name.StartsWith(FawnPrefab)) return true;

                __result = true;
                // If BaseAI's update fails, nothing more happens this frame, as with the game's
                // own MonsterAI.
                if (!BaseUpdate(__instance, dt)) { __result = false; return false; }

                var tame = __instance.GetComponent<Tameable>();
                // Riding comes first, so a ridden deer never wanders off to eat or follow.
                if (tame && tame.m_saddle && tame.m_saddle.UpdateRiding(dt)) return false;

                if (tame && tame.IsHungry() && Eat(__instance, dt)) return false;

                var leader = __instance.GetFollowTarget();
                if (leader) Follow(__instance, leader, dt);
                else Idle(__instance, dt);
                return false;
            }

            private static bool Eat(MonsterAI ai, float dt)
            {
                int id = ai.GetInstanceID();
                Meals.TryGetValue(id, out var meal);

                // Held at the last-seen mealtime spot while the food is still there:
                // a loose item until it is gone, a trough until it is empty; otherwise the
                // spot is forgotten and looked for again.
                bool stillThere = meal.food && Time.time <= meal.expires
                                  && (meal.food is ItemDrop || Troughs.HasFood(meal.food));
                if (!stillThere)
                {
                    // A new spot is trusted for 20 s before it is searched for again.
                    meal = (Find(ai.transform.position), Time.time + 20f);
                    if (!meal.food) { Meals.Remove(id); return false; }
                    Meals[id] = meal;
                }

                var food = meal.food;
                bool loose = food is ItemDrop;
                // While still walking, this reports handled, so following and idling wait until
                // the meal is eaten.
                if (!MoveTo(ai, dt, food.transform.position, loose ? 1f : 2f, false)) return true;

                bool ate = food is ItemDrop item ? item.RemoveOne() : Troughs.TakeOne(food);
                // The entry is dropped whether or not eating worked, so the next hungry frame
                // searches again.
                Meals.Remove(id);
                if (ate)
                {
                    // For a trough this passes null, because only an ItemDrop can be passed here.
                    ai.m_onConsumedItem?.Invoke(food as ItemDrop);
                    TameDeer.SootheEffect?.Create(ai.transform.position, ai.transform.rotation);
                    ai.GetComponent<ZSyncAnimation>()?.SetTrigger("consume");
                }
                return true;
            }

            // The nearest mealtime spot: a trough or a loose deer food item - the same two
            // the wild deer eats from.
            private static Component Find(Vector3 at)
            {
                var best = Troughs.Nearest(at, 12f, out float bestDist);
                // A trough found within 12 m wins unless loose food is nearer than the trough;
                // with no trough, loose food must lie within 10 m.
                if (!best) bestDist = 10f;   // loose food only within 10 m
                var items = Items();
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (!item || !item.m_itemData?.m_dropPrefab ||
                        !TameDeer.FoodNames.Contains(item.m_itemData.m_dropPrefab.name)) continue;
                    float d = Vector3.Distance(at, item.transform.position);
                    if (d < bestDist) { bestDist = d; best = item; }
                }
                return best;
            }
        }
    }

    // On a wild deer: while hungry and calm it looks for food and eats it; while fed and calm it
    // counts down to taming at the rate Ranching gives for the spot, then turns tame.
    internal class DeerCalm : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<List<ItemDrop>> Items =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        private ZNetView _nview;
        private Character _ch;
        private BaseAI _ai;
        private float _nextTick;
        internal Component Target;
        private float _nextHearts;

        private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;
        internal bool Fed => _nview && _nview.IsValid() && Now < _nview.GetZDO().GetFloat(TameDeer.FedKey, 0f);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ch = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
        }

        private void Update()
        {
            // Only the ZDO owner runs this, and at most once per second, so the countdown below
            // removes one second's rate each tick.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            var zdo = _nview.GetZDO();

            if (_ch.IsDead()) { Target = null; return; }

            if (!Fed)
            {
                // An alerted wild deer forgets its food and will not eat.
                if (!_ai || _ai.IsAlerted()) { Target = null; return; }
                // Loose food on the ground, or a trough that still has food.
                if (!Target || !Target.gameObject.activeInHierarchy ||
                    (Target is not ItemDrop && !Troughs.HasFood(Target)))
                    Target = FindFood();
                if (Target)
                {
                    float eatAt = Target is ItemDrop ? 1.6f : 2.4f;
                    if (Vector3.Distance(transform.position, Target.transform.position) < eatAt && Eat(Target))
                    {
                        // The fed-until time is kept in the ZDO as network time, so it survives a
                        // change of owner; being fed is simply the time now falling before it.
                        zdo.Set(TameDeer.FedKey, (float)(Now + TameDeer.FedMinutes.Value * 60f));
                        TameDeer.SootheEffect?.Create(transform.position, transform.rotation);
                        GetComponent<ZSyncAnimation>()?.SetTrigger("consume");
                        Target = null;
                    }
                }
                return;
            }

            Target = null;
            // An alerted deer makes no progress while it is alarmed, fed or not.
            if (!_ai || _ai.IsAlerted()) return;
            if (Time.time >= _nextHearts)
            {
                _nextHearts = Time.time + 6f;
                TameDeer.SootheEffect?.Create(transform.position, transform.rotation);
            }
            // The time left starts at the full taming time the first time it is read. It goes down
            // only while the deer is fed; a hungry deer keeps its progress but makes none.
            float left = zdo.GetFloat(TameDeer.LeftKey, TameDeer.TamingMinutes.Value * 60f)
                         - Ranching.Rate(transform.position);
            zdo.Set(TameDeer.LeftKey, left);
            // Tame() replaces this deer with a new tame prefab at the same level, and only the
            // owner destroys the wild one.
            if (left <= 0f) Tame();
        }

        // A loose item gives one from its stack; anything else is a trough and gives one
        // through Troughs.
        private static bool Eat(Component food)
            => food is ItemDrop drop ? drop.RemoveOne() : Troughs.TakeOne(food);

        private Component FindFood()
        {
            var best = Troughs.Nearest(transform.position, 12f, out float bestDist);
            if (!best) bestDist = 10f;   // loose food only within 10 m
            var items = Items();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!item || !item.m_itemData?.m_dropPrefab ||
                    !TameDeer.FoodNames.Contains(item.m_itemData.m_dropPrefab.name)) continue;
                float d = Vector3.Distance(transform.position, item.transform.position);
                if (d < bestDist) { bestDist = d; best = item; }
            }
            return best;
        }

        private void Tame()
        {
            var prefab = ZNetScene.instance.GetPrefab(TameDeer.TamePrefab);
            if (!prefab) return;
            var t = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation).GetComponent<Character>();
            t.SetLevel(_ch.GetLevel());
            t.SetTamed(true);
            TameDeer.TamedEffect?.Create(transform.position, transform.rotation);
            Player.MessageAllInRange(transform.position, 30f, MessageHud.MessageType.Center, "A deer is tamed!");
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
