using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Bellero.Pets
{
    /// <summary>
    /// Capybara mood, packs, the barley food test and barley taming, over the Boar base.
    /// </summary>
    internal class CapybaraMood : MonoBehaviour
    {
        private const string PackKey = "bh_capy_pack";
        /// <summary>
        /// State 2 comes only from eating tossed barley; both 1 and 2 count as friendly for spots,
        /// hand-feeding and the close-toss test.
        /// </summary>
        private const string FriendlyKey = "bh_capy_friendly";   // 0 undecided, 1 friendly, 2 interested in barley, -1 unfriendly
        private const string TriesKey = "bh_capy_tries";
        private const string AngryKey = "bh_capy_angry_until";
        private const string FleeKey = "bh_capy_flee_until";
        private const string SulkKey = "bh_capy_sulk_until";
        private const string SpotKey = "bh_capy_spot";
        private const string FoeKey = "bh_capy_foe";
        private const string MoodRpc = "BH_CapybaraMood";

        private const float NoticeRange = 18f;   // player this close: waddle off
        private const float BarleyRange = 35f;   // how far a capybara will go down after tossed barley
        private const float StepBack = 5f;       // a player closer than this to the barley keeps it from going
        private const float AngerKeepRange = 14f;// a victim who walks this close keeps the pack angry
        private const float SpotRange = 10f;     // a player this close to its spot is come up to
        private const float CloseToss = 5f;      // hand-fed barley must land within this of the capybara

        private static readonly System.Reflection.MethodInfo MoveToM = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly System.Reflection.MethodInfo FleeM = AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });
        private static readonly System.Reflection.MethodInfo LookAtM = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
        private static readonly System.Reflection.MethodInfo RegenM = AccessTools.Method(typeof(BaseAI), "UpdateRegeneration", new[] { typeof(float) });
        private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurt = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly System.Reflection.MethodInfo SetAlertedM = AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly System.Reflection.MethodInfo TameM = AccessTools.Method(typeof(Tameable), "Tame");

        private ZNetView _nview;
        private Character _ch;
        private MonsterAI _ai;
        private Tameable _tame;
        private ItemDrop _food;
        private bool _foodIsFeeding;
        private float _sniffUntil;
        private float _nextScan;
        private float _nextBubble;
        private float _nextLowCheck;
        private float _nextDebug;
        private float _nextTroughNote;
        private GameObject _plainLook;
        private GameObject _saddledLook;
        private bool _showingSaddled;

        /// <summary>
        /// Zero means no pack yet; JoinPack only ever stores values of one and up.
        /// </summary>
        public int Pack { get { return (_nview && _nview.IsValid()) ? _nview.GetZDO().GetInt(PackKey, 0) : 0; } }
        public int State { get { return (_nview && _nview.IsValid()) ? _nview.GetZDO().GetInt(FriendlyKey, 0) : 0; } }
        private double Now { get { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d; } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ch = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _tame = GetComponent<Tameable>();
            if (_nview && _nview.IsValid())
                _nview.Register<string, ZDOID>(MoodRpc, OnMood);
            // The consumed item is ignored; the handler only reacts for tamed capybaras.
            if (_ai) _ai.m_onConsumedItem += _ => OnTamedAte();
            WearCapybaraLook();
        }

        /// <summary>
        /// The capybara look over the boar's own skeleton; the boar's body and fangs are hidden.
        /// </summary>
        private void WearCapybaraLook()
        {
            // Headless servers have no graphics, so no look is attached and the boar meshes stay
            // as they are.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (!Warden.WardenSkinned.Has("capybara")) return;
            SkinnedMeshRenderer[] parts = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer boar = parts.FirstOrDefault(s => s.name == "Poly Art Boar");
            _plainLook = Warden.WardenSkinned.AttachTo(boar, "capybara");
            // Without the plain look the boar body is left visible and no saddled look or motion
            // is set up.
            if (!_plainLook) return;
            // Worn in place of the plain look when the boar has a saddle on.
            if (Warden.WardenSkinned.Has("capybara_saddled"))
            {
                _saddledLook = Warden.WardenSkinned.AttachTo(boar, "capybara_saddled");
                // The saddled look starts hidden; SwapLook shows it once a saddle is seen.
                if (_saddledLook) _saddledLook.GetComponent<Renderer>().enabled = false;
            }
            foreach (SkinnedMeshRenderer s in parts)
                if (s.name == "Poly Art Boar" || s.name.StartsWith("Fangs")) s.enabled = false;
            CapybaraMotion.Add(this, boar);

            // Keep animating off-screen too.
            foreach (Animator a in GetComponentsInChildren<Animator>(true))
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        private float _lonelySince = -1f;

        /// <summary>
        /// The wild capybara's behaviour on the owner; true when it has steered the AI itself.
        /// </summary>
        public bool TakeOver(MonsterAI ai, float dt)
        {
            // Only the owner of a wild capybara steers it; false hands control back to the stock
            // AI.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || _ch.IsTamed())
                return false;
            if (!Capybara.Enabled.Value)
            {
                // With the feature switched off, wild capybaras are removed as the owner reaches
                // them.
                ZNetScene.instance.Destroy(gameObject);
                return true;
            }

            ZDO zdo = _nview.GetZDO();
            if (zdo.GetInt(PackKey, 0) == 0) JoinPack(zdo);

            Player player = Player.GetClosestPlayer(transform.position, 80f);

            // Running from the foe, or else from the nearest player.
            if (zdo.GetFloat(FleeKey, 0f) > Now)
            {
                GameObject foeGo = ZNetScene.instance.FindInstance(zdo.GetZDOID(FoeKey));
                // With the foe gone, it flees from the nearest player in 80 m, and with neither it
                // stops fleeing this frame.
                Transform fleeFrom = foeGo ? foeGo.transform : (player ? player.transform : null);
                if (!fleeFrom) return false;
                BaseUpkeep(dt);
                FleeM.Invoke(ai, new object[] { dt, fleeFrom.position });
                return true;
            }
            if (zdo.GetFloat(AngryKey, 0f) > Now)
            {
                GameObject foeGo = ZNetScene.instance.FindInstance(zdo.GetZDOID(FoeKey));
                Character foe = foeGo ? foeGo.GetComponent<Character>() : null;
                // A missing or dead foe ends the anger at once and clears the AI target.
                if (!foe || foe.IsDead())
                {
                    zdo.Set(AngryKey, 0f);
                    TargetCreature.Invoke(ai) = null;
                    SetAlertedM.Invoke(ai, new object[] { false });
                    return false;
                }
                // Each approach within 14 m pushes the calm-down deadline out again, so a victim
                // staying close keeps the pack angry.
                if (Vector3.Distance(foe.transform.position, transform.position) < AngerKeepRange)
                    zdo.Set(AngryKey, (float)(Now + Capybara.CalmDown.Value));
                if (TargetCreature.Invoke(ai) != foe) { TargetCreature.Invoke(ai) = foe; SetAlertedM.Invoke(ai, new object[] { true }); }
                if (Time.time >= _nextLowCheck)
                {
                    _nextLowCheck = Time.time + 0.5f;
                    // Hurt badly: the pack runs.
                    if (_ch.GetHealthPercentage() < 0.25f) PackFlee();
                    else if (Capybara.Roll(25f)) Say(Lines.Pick(Lines.Angry));
                }
                // False lets the stock MonsterAI run the attack on the target set above.
                return false;
            }
            // Clears a target left over from anger that has just run out.
            if (TargetCreature.Invoke(ai)) { TargetCreature.Invoke(ai) = null; SetAlertedM.Invoke(ai, new object[] { false }); }

            UpdateFriendliness(zdo, player);
            ScanBarley(zdo, player);

            if (_food)
            {
                BaseUpkeep(dt);
                Vector3 p = _food.transform.position;
                // MoveTo returns true once within 1.6 m; only then does the two second sniff
                // start, and eating follows after it.
                if ((bool)MoveToM.Invoke(ai, new object[] { dt, p, 1.6f, false }))
                {
                    LookAtM.Invoke(ai, new object[] { p });
                    if (_sniffUntil == 0f) { _sniffUntil = Time.time + 2f; Say(Lines.Pick(Lines.Sniff)); }
                    else if (Time.time >= _sniffUntil) EatTossed(zdo, player);
                }
                return true;
            }

            if (!player) return false;
            float d = Vector3.Distance(player.transform.position, transform.position);
            int state = zdo.GetInt(FriendlyKey, 0);
            bool sulking = zdo.GetFloat(SulkKey, 0f) > Now;

            if (state == 1 || state == 2)
            {
                Vector3 spot = zdo.GetVec3(SpotKey, Vector3.zero);
                // Vector3.zero marks no spot, so a spot exactly at the world origin would be
                // reset.
                if (spot == Vector3.zero) { spot = transform.position; zdo.Set(SpotKey, spot); }
                bool nearSpot = Vector3.Distance(player.transform.position, spot) < SpotRange;

                BaseUpkeep(dt);
                if (nearSpot && !sulking)
                {
                    if ((bool)MoveToM.Invoke(ai, new object[] { dt, player.transform.position, 3f, false }))
                    {
                        LookAtM.Invoke(ai, new object[] { player.transform.position });
                        if (Capybara.Roll(30f)) Say(Lines.Pick(Lines.Sniff));
                    }
                }
                else if ((bool)MoveToM.Invoke(ai, new object[] { dt, spot, 2f, false }) && d < 30f)
                    LookAtM.Invoke(ai, new object[] { player.transform.position });
                return true;
            }

            if (d < NoticeRange)
            {
                BaseUpkeep(dt);
                Vector3 away = transform.position - player.transform.position; away.y = 0f;
                // A player standing exactly on it gives no direction, so it walks forward instead.
                if (away.sqrMagnitude < 0.01f) away = transform.forward;
                // An 8 m step directly away, re-aimed every frame while the player stays within 18
                // m.
                MoveToM.Invoke(ai, new object[] { dt, transform.position + away.normalized * 8f, 0.5f, false });
                if (Capybara.Roll(sulking ? 3f : 1f)) Say(Lines.Pick(Lines.Huff));
                return true;
            }
            return false;
        }

        /// <summary>What BaseAI.UpdateAI does at its top for the parts these replacements skip.</summary>
        private void BaseUpkeep(float dt)
        {
            RegenM.Invoke(_ai, new object[] { dt });
            TimeSinceHurt.Invoke(_ai) += dt;
        }

        /// <summary>
        /// Joins the pack of a capybara within 20 m, or starts a new one.
        /// </summary>
        private void JoinPack(ZDO zdo)
        {
            // Only capybaras already in a pack are joined, so two new ones near each other may
            // start separate packs.
            CapybaraMood near = Character.GetAllCharacters().Where(Capybara.IsCapybara)
                .Select(c => c.GetComponent<CapybaraMood>())
                .FirstOrDefault(m => m && m != this && m.Pack != 0 && Vector3.Distance(m.transform.position, transform.position) < 20f);
            // A random id from 1 up, so a new pack is never zero, the value that means none.
            zdo.Set(PackKey, near ? near.Pack : Random.Range(1, int.MaxValue));
        }

        /// <summary>
        /// A player within 25 m settles this capybara's friendliness once; after ten
        /// minutes without one it forgets again.
        /// </summary>
        private void UpdateFriendliness(ZDO zdo, Player player)
        {
            if (player && Vector3.Distance(player.transform.position, transform.position) < 25f)
            {
                _lonelySince = -1f;
                if (zdo.GetInt(FriendlyKey, 0) == 0)
                {
                    bool liked = Capybara.Roll(Capybara.FriendlyChance.Value);
                    zdo.Set(FriendlyKey, liked ? 1 : -1);
                    if (liked) zdo.Set(SpotKey, transform.position);
                }
                return;
            }
            // The first frame alone only starts the clock; a player coming within 25 m resets it.
            if (_lonelySince < 0f) { _lonelySince = Time.time; return; }
            // After 600 seconds, that is ten minutes, alone, state, tries and spot are cleared
            // and the roll happens again.
            if (Time.time - _lonelySince > 600f && zdo.GetInt(FriendlyKey, 0) != 0)
            {
                zdo.Set(FriendlyKey, 0);
                zdo.Set(TriesKey, 0);
                zdo.Set(SpotKey, Vector3.zero);
            }
        }

        /// <summary>
        /// Single pieces of barley on the ground: a friendly or interested one takes only
        /// one right beside it, as a feeding try; any other goes for one within BarleyRange
        /// with no player near it, and only the nearest undecided or unfriendly packmate goes.
        /// </summary>
        private void ScanBarley(ZDO zdo, Player player)
        {
            if (_food || Time.time < _nextScan) return;
            // Scans run at most every 0.75 seconds because FindObjectsOfType walks the whole
            // scene.
            _nextScan = Time.time + 0.75f;
            bool dbg = Capybara.Debug.Value && Time.time >= _nextDebug;
            if (dbg) _nextDebug = Time.time + 3f;
            if (zdo.GetInt(FriendlyKey, 0) > 0)
            {
                if (zdo.GetFloat(SulkKey, 0f) > Now) { if (dbg) Note("sulking"); return; }
                foreach (ItemDrop item in FindObjectsOfType<ItemDrop>())
                {
                    if (!IsBarley(item)) continue;
                    // One piece within a few metres of the capybara.
                    if (item.m_itemData.m_stack != 1) continue;
                    if (Vector3.Distance(item.transform.position, transform.position) > CloseToss) continue;
                    if (dbg) Note("friendly/interested: eating barley tossed close as a feeding try");
                    _food = item; _foodIsFeeding = true; _sniffUntil = 0f;
                    return;
                }
                if (dbg) Note($"friendly/interested: hand-feed it, or toss single barley within {CloseToss:0} m of it");
                return;
            }
            foreach (ItemDrop item in FindObjectsOfType<ItemDrop>())
            {
                if (!IsBarley(item)) continue;
                Vector3 p = item.transform.position;
                float dist = Vector3.Distance(p, transform.position);
                if (dist > BarleyRange) { if (dbg) Note($"barley {dist:0} m away (reach {BarleyRange:0} m)"); continue; }
                if (item.m_itemData.m_stack != 1) { if (dbg) Note($"barley stack of {item.m_itemData.m_stack}: only single pieces count"); continue; }
                // Barley with a player within 5 m of it is skipped until the player steps back.
                if (Player.GetClosestPlayer(p, StepBack)) { if (dbg) Note($"barley {dist:0} m away, but a player is within {StepBack:0} m of it: step back"); continue; }
                // Among undecided or unfriendly packmates and itself, only the closest to this
                // barley goes; ties in distance could send more than one.
                if (Capybara.PackOf(this).Concat(new[] { this }).Where(m => m.State <= 0)
                        .OrderBy(m => Vector3.Distance(m.transform.position, p)).FirstOrDefault() != this)
                { if (dbg) Note($"barley {dist:0} m away; a packmate is closer and goes"); continue; }
                if (dbg) Note($"going for barley {dist:0} m away");
                _food = item; _foodIsFeeding = false; _sniffUntil = 0f;
                return;
            }
        }

        /// <summary>
        /// Eats the barley it went for: a feeding try for a friendly one, otherwise a roll
        /// for becoming interested.
        /// </summary>
        private void EatTossed(ZDO zdo, Player player)
        {
            ItemDrop item = _food;
            _food = null; _sniffUntil = 0f;
            // Another capybara or a player may have taken the last piece first; then nothing
            // happens.
            if (!item || !item.RemoveOne()) return;
            // Barley tossed close to a friendly one counts as hand-feeding.
            if (_foodIsFeeding)
            {
                _foodIsFeeding = false;
                HandFed(zdo, player);
                return;
            }

            Munch();
            // BarleyInterest is a percent: 30 means a 30% chance per piece eaten.
            if (Random.value * 100f < Capybara.BarleyInterest.Value)
            {
                zdo.Set(FriendlyKey, 2);
                zdo.Set(TriesKey, 0);
                zdo.Set(SpotKey, transform.position);
                Say("*interested squeak*");
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, "This capybara seems interested in you... hand it some barley, or toss one right by it.");
            }
            else Say(Lines.Pick(Lines.Huff));
        }

        /// <summary>
        /// Hand-feeding a friendly or interested capybara: takes one barley and asks the
        /// owner to judge it. False when it is neither.
        /// </summary>
        public bool TryHandFeed(Player player, ItemDrop.ItemData barley)
        {
            // Only states 1 and 2 accept hand-feeding; for others the caller goes on as usual.
            int state = State;
            if (state != 1 && state != 2) return false;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetFloat(SulkKey, 0f) > Now)
            {
                player.Message(MessageHud.MessageType.Center, "The capybara is sulking. Give it a moment.");
                return true;
            }
            // The barley is taken on the feeder's peer; the judging happens on the owner through
            // the RPC.
            player.GetInventory().RemoveItem(barley, 1);
            Send("fed", player.GetZDOID());
            return true;
        }

        /// <summary>
        /// On the owner: a feeding try may tame it; a second failure sets the pack on the
        /// player, a first leaves it sulking.
        /// </summary>
        private void HandFed(ZDO zdo, Player player)
        {
            Munch();
            // Friendly ones use FriendlyTame, interested ones BarleyTame.
            if (Capybara.Roll(zdo.GetInt(FriendlyKey, 0) == 1 ? Capybara.FriendlyTame.Value : Capybara.BarleyTame.Value))
            {
                Tamed();
            }
            else
            {
                // Another chance: it may still come over on a second try. A capybara that
                // refuses twice is done for good.
                int tries = zdo.GetInt(TriesKey, 0) + 1;
                zdo.Set(TriesKey, tries);
                // Tries carry across sulks, so the second failed feeding ends the chance and
                // angers the pack.
                if (tries >= 2)
                {
                    zdo.Set(FriendlyKey, -1);
                    zdo.Set(TriesKey, 0);
                    zdo.Set(SpotKey, Vector3.zero);
                    Say(Lines.Pick(Lines.Angry));
                    Message(player, "Nope. That capybara has had ENOUGH. The pack attacks!");
                    PackAngry(player);
                }
                else
                {
                    // A first failure sulks for 20 seconds, during which feeding is refused.
                    zdo.Set(SulkKey, (float)(Now + 20));
                    Say("*bored sigh*");
                    Message(player, "The capybara gets bored and wanders off. One more try...");
                }
            }
        }

        private static bool IsBarley(ItemDrop item)
        {
            return item &&
                item.m_itemData != null &&
                (item.m_itemData.m_shared.m_name == "$item_barley" ||
                    Utils.GetPrefabName(item.gameObject) == "Barley");
        }

        private void Note(string text)
        {
            Plugin.Log.LogInfo($"CapybaraDebug: {_nview.GetZDO().m_uid} (pack {Pack}, state {State}): {text}");
        }

        private void Munch()
        {
            (_ch as Humanoid)?.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            GetComponentInChildren<Animator>()?.SetTrigger("consume");
        }

        private static void Message(Player p, string text) { if (p != null) p.Message(MessageHud.MessageType.Center, text); }

        private void Tamed()
        {
            TameM.Invoke(_tame, null);
            Say(Lines.Pick(Lines.Happy));
        }

        /// <summary>Sets the whole pack, this one included, on the attacker.</summary>
        public void PackAngry(Character foe)
        {
            ZDOID who = foe ? foe.GetZDOID() : ZDOID.None;
            // Distinct keeps this one from being sent twice if PackOf already includes it.
            foreach (CapybaraMood m in Capybara.PackOf(this).Concat(new[] { this }).Distinct())
                m.Send("angry", who);
        }

        private void PackFlee()
        {
            foreach (CapybaraMood m in Capybara.PackOf(this).Concat(new[] { this }).Distinct())
                m.Send("flee", ZDOID.None);
        }

        private void Send(string mood, ZDOID who)
        {
            // Every mood change goes through the RPC, so only the owner applies it.
            if (_nview && _nview.IsValid()) _nview.InvokeRPC(MoodRpc, mood, who);
        }

        /// <summary>Receiver is the ZDO's owner, whoever it is.</summary>
        private void OnMood(long sender, string mood, ZDOID who)
        {
            // Tamed capybaras ignore pack moods, and non-owners never write the ZDO.
            if (!_nview.IsOwner() || _ch.IsTamed()) return;
            ZDO zdo = _nview.GetZDO();
            GameObject go = ZNetScene.instance.FindInstance(who);
            if (mood == "fed")
            {
                HandFed(zdo, go ? go.GetComponent<Player>() : null);
                return;
            }
            // Any pack mood drops the barley it was heading for.
            _food = null;
            // A fleeing capybara can't be made angry until its flee time runs out.
            if (mood == "angry" && zdo.GetFloat(FleeKey, 0f) <= Now)
            {
                zdo.Set(AngryKey, (float)(Now + Capybara.CalmDown.Value));
                zdo.Set(FoeKey, who);
                Character foe = go ? go.GetComponent<Character>() : null;
                if (foe)
                {
                    TargetCreature.Invoke(_ai) = foe;
                    SetAlertedM.Invoke(_ai, new object[] { true });
                }
            }
            else if (mood == "flee")
            {
                zdo.Set(AngryKey, 0f);
                // A flight lasts 40 seconds and cancels anger at once.
                zdo.Set(FleeKey, (float)(Now + 40));
                TargetCreature.Invoke(_ai) = null;
                Say("*panicked squeaking*");
            }
        }

        /// <summary>
        /// A tamed one eating: now and then the nearest player is told it won't breed.
        /// </summary>
        private void OnTamedAte()
        {
            if (!_ch.IsTamed() || Time.time < _nextTroughNote) return;
            // The note comes at most every ten minutes per capybara.
            _nextTroughNote = Time.time + 600f;
            Player near = Player.GetClosestPlayer(transform.position, 20f);
            near?.Message(MessageHud.MessageType.Center, "Capybaras don't breed in captivity. It eats the barley anyway.");
            Say(Lines.Pick(Lines.Happy));
        }

        /// <summary>
        /// Shows the saddled look while a saddle is worn, the plain one otherwise; only when
        /// the saddle went on or off.
        /// </summary>
        private void SwapLook()
        {
            if (!_saddledLook || !_plainLook || !_tame) return;
            bool worn = _tame.m_saddle && _tame.m_saddle.gameObject.activeSelf;
            // Renderers change only when the saddle state flips, not every frame.
            if (worn == _showingSaddled) return;
            _showingSaddled = worn;
            _saddledLook.GetComponent<Renderer>().enabled = worn;
            _plainLook.GetComponent<Renderer>().enabled = !worn;
        }

        private void Update()
        {
            SwapLook();   // every peer swaps its own copy
            AttackPick.Learn(this);  // every peer, on its own copy
            if (!_ch || !_ch.IsTamed() || !_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            // The occasional snuffle from a tamed one.
            if (Time.time >= _nextBubble && Capybara.Roll(0.05f)) Say(Lines.Pick(Lines.Huff));
        }

        public void Say(string text)
        {
            // Lines are limited to one every 4 seconds; extra ones are dropped, not queued.
            if (!Chat.instance || Time.time < _nextBubble) return;
            _nextBubble = Time.time + 4f;
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 25f, 3f, "", text, false);
        }
    }
}
