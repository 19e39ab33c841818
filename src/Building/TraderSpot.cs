/*
 * Shows a scheduled visitor at a placed spot. Once a second it checks whether the current hour
 * falls in the visitor's hours, then reveals or spawns the visitor, or has it say goodbye and
 * removes it three seconds later. For the Greydwarf spot, Awake builds a hidden copy of a stump
 * with a Greydwarf sitting on it, and use, alt-use and item hand-over go to the shared trade and
 * junk-selling helpers. A Harmony postfix on Location.Awake gives the camp's own Greydwarf the
 * same interactions, with no schedule. Nothing visual runs when there is no graphics device.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Bellero.Building;

internal class TraderSpot : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Schedule entry looked up by this spot's prefab name; when it is null, every method returns
    /// early.
    /// </summary>
    private TravelingTraders.Visitor _v;
    private ZNetView _nview;
    /// <summary>
    /// For the Greydwarf this is the stump copy, built once and then toggled; for prefab traders it
    /// is a local copy created on each arrival and destroyed on departure.
    /// </summary>
    private GameObject _visitor;
    private bool _present;
    /// <summary>
    /// Stays false until the first schedule check, so a visitor already due at load appears
    /// quietly.
    /// </summary>
    private bool _known;
    /// <summary>
    /// True while Depart waits out its pause; it blocks both a new arrival and a second departure.
    /// </summary>
    private bool _leaving;
    private float _nextCheck;

    private static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    private void Awake()
    {
        // _v stays null for prefabs that have no visitor entry.
        _v = TravelingTraders.ForSpot(Utils.GetPrefabName(gameObject));
        _nview = GetComponent<ZNetView>();
        if (_v != null && _v.Key == "Greydwarf" && !Headless) DressStump();
    }

    // A Greydwarf sits on the stump.
    private void DressStump()
    {
        // If the parts aren't found, the spot keeps its own renderers and _visitor stays null.
        if (!TravelingTraders.StumpParts(out var stump, out var campGreydwarf)) return;
        // Runs before the copies are instantiated, so only the spot's original meshes are hidden,
        // inactive ones included.
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        var stumpCopy = Instantiate(stump.gameObject, transform);
        stumpCopy.name = "BH_stump";
        stumpCopy.transform.localPosition = Vector3.zero;
        stumpCopy.transform.localRotation = Quaternion.identity;
        // Using lossyScale as the local scale matches the source's world size only while this spot
        // has unit scale.
        stumpCopy.transform.localScale = stump.lossyScale;

        var greydwarf = Instantiate(campGreydwarf.gameObject, transform);
        greydwarf.name = "BH_greydwarf";
        // Converts the camp Greydwarf's pose from world space into the stump's local space, so the
        // Greydwarf keeps its offset from the stump whatever rotation this spot is placed with.
        greydwarf.transform.localPosition = Quaternion.Inverse(stump.rotation) * (campGreydwarf.position - stump.position);
        greydwarf.transform.localRotation = Quaternion.Inverse(stump.rotation) * campGreydwarf.rotation;
        greydwarf.transform.localScale = campGreydwarf.lossyScale;
        // The copy gets its own collider on the spot's layer, sized like the one given to the camp
        // Greydwarf.
        var c = greydwarf.AddComponent<CapsuleCollider>();
        c.center = new Vector3(0, 0.6f, 0);
        c.radius = 0.35f;
        c.height = 1.2f;
        greydwarf.layer = gameObject.layer;
        // Stays hidden until Arrive activates it.
        greydwarf.SetActive(false);
        _visitor = greydwarf;
    }

    /// <summary>
    /// Update does nothing until the network view exists and is valid.
    /// </summary>
    private bool Built => _nview && _nview.IsValid();

    private void Update()
    {
        // Throttles the schedule check to once per second.
        if (_v == null || Headless || !Built || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;

        // Keeps a prefab trader's copy at the spot plus the configured Height, so changes to
        // Height take effect within a second.
        if (_visitor && _v.TraderPrefab != null) _visitor.transform.position = transform.position +
            Vector3.up * _v.Height.Value;

        // The visitor counts as present only when the feature is enabled and the current hour lies
        // within its hours.
        var here = TravelingTraders.Enabled.Value && TravelingTraders.InHours(_v, TravelingTraders.Hour);
        if (!_known)
        {
            // Whoever was already here when we arrive doesn't get to make an entrance
            _known = true;
            if (here) Arrive(false);
        }
        else if (here && !_present && !_leaving) Arrive(true);
        else if (!here && _present && !_leaving) StartCoroutine(Depart());
    }

    private void Arrive(bool fuss)
    {
        _present = true;
        var at = transform.position;
        if (_v.TraderPrefab == null)
        {
            if (_visitor) _visitor.SetActive(true);
        }
        else
        {
            // Without a ZNetScene the prefab is null; if LocalCopy then yields nothing, the method
            // stops at the next check.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(_v.TraderPrefab) : null;
            _visitor = TravelingTraders.LocalCopy(prefab,
                at + Vector3.up * _v.Height.Value, transform.rotation);
        }
        if (!fuss || !_visitor) return;
        TravelingTraders.Poof(_visitor.transform.position, _v.TraderPrefab == null);
        _visitor.GetComponent<Trader>()?.m_randomGreetFX?.Create(at, transform.rotation);
        Say(TravelingTraders.Line(_v, true, at));
    }

    private IEnumerator Depart()
    {
        _leaving = true;
        if (_visitor) Say(TravelingTraders.Line(_v, false, transform.position));
        // The visitor stays visible while the farewell line is shown.
        yield return new WaitForSeconds(3f); // time to finish the last one
        if (_visitor)
        {
            TravelingTraders.Poof(_visitor.transform.position, _v.TraderPrefab == null);
            _visitor.GetComponent<Trader>()?.m_randomGoodbyeFX?.Create(
                _visitor.transform.position, _visitor.transform.rotation);
            Chat.instance?.ClearNpcText(_visitor);
            // The Greydwarf copy is only hidden so it can be reused; prefab copies are destroyed.
            if (_v.TraderPrefab == null) _visitor.SetActive(false);
            else Destroy(_visitor);
        }
        // A prefab trader's reference is cleared even when its copy was already gone, so the next
        // Arrive makes a fresh one.
        if (_v.TraderPrefab != null) _visitor = null;
        // Clearing both flags lets the next schedule check arrive again.
        _present = _leaving = false;
    }

    private void Say(string text)
    {
        if (string.IsNullOrEmpty(text) || !_visitor || !Chat.instance) return;
        Chat.instance.SetNpcText(_visitor, Vector3.up * _v.TalkHeight, 20f, 6f, _v.Display, text);
    }

    private void OnDestroy()
    {
        // Only destroys copies this spot created; the Greydwarf copy is a child and goes with the
        // spot.
        if (_visitor && _v?.TraderPrefab != null) Destroy(_visitor);
    }

    // Only while somebody is actually home
    private bool GreydwarfHome => _v?.Key == "Greydwarf" && _present && !_leaving
        && _visitor && _visitor.activeSelf;

    public string GetHoverName() => _v?.SpotTitle ?? "";
    public float GetHoverOffset() => 0f;

    public string GetHoverText()
    {
        if (_v == null) return "";
        // When present and not leaving this reads "<Display> is here"; otherwise it reads
        // "<Display> visits " followed by the hours text.
        var when = _present && !_leaving ? _v.Display + " is here"
            : _v.Display + " visits " + TravelingTraders.HoursText(_v);
        var text = _v.SpotTitle + "\n<color=#c8c8c8>" + when + "</color>";
        text += GreydwarfHome
            ? "\n[<color=yellow><b>$KEY_Use</b></color>] Trade" +
              "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Sell him all your junk" +
              "\n[<color=yellow><b>1-8</b></color>] Hand him a stack"
            : "\n[<color=yellow><b>$KEY_Use</b></color>] Visiting hours";
        // Localize replaces the $KEY_ tokens with the player's bound keys.
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Ignores held input and anyone but the local player.
        if (hold || _v == null || user is not Player p || p != Player.m_localPlayer) return false;
        // Alt-use at the Greydwarf spot sells junk, or explains that nobody is there; either way
        // the input is consumed.
        if (alt && _v.Key == "Greydwarf")
        {
            if (!GreydwarfHome)
                p.Message(MessageHud.MessageType.Center,
                    "Nobody's on the stump. " + _v.Display + " comes " + TravelingTraders.HoursText(_v) + ".");
            else Say(TravelingTraders.SellJunk(p));
            return true;
        }
        // Plain use opens the shop when the Greydwarf is home; otherwise it shows the spot's
        // schedule as rune text.
        if (GreydwarfHome) TravelingTraders.OpenShop(_visitor);
        else TextViewer.instance?.ShowText(TextViewer.Style.Rune, _v.SpotTitle,
            TravelingTraders.Schedule(_v), true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Items can be handed over only at the Greydwarf spot.
        if (_v == null || _v.Key != "Greydwarf" || user is not Player p || item == null) return false;
        if (!GreydwarfHome)
            p.Message(MessageHud.MessageType.Center,
                "Nobody's on the stump. " + _v.Display + " comes " + TravelingTraders.HoursText(_v) + ".");
        else Say(TravelingTraders.SellJunk(p, item));
        return true;
    }
}

// The camp's own trader.
internal class CampGreydwarf : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Postfix on Location.Awake that makes the camp's Greydwarf interactable.
    /// </summary>
    [HarmonyPatch(typeof(Location), "Awake")]
    private static class AtTheCamp
    {
        private static void Postfix(Location __instance)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            // Only locations whose prefab name starts with BogWitch_Camp are changed.
            if (!Utils.GetPrefabName(__instance.gameObject).StartsWith("BogWitch_Camp")) return;
            var george = __instance.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "Menu_greydwarf_george");
            // Skips camps without that child, and ones already given the component, so the
            // collider isn't added twice.
            if (!george || george.GetComponent<CampGreydwarf>()) return;
            george.gameObject.AddComponent<CampGreydwarf>();
            var c = george.gameObject.AddComponent<CapsuleCollider>();
            c.center = new Vector3(0, 0.6f, 0);
            c.radius = 0.35f;
            c.height = 1.2f;
            george.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
        }
    }

    public string GetHoverName() => TravelingTraders.GreydwarfName.Value;

    public string GetHoverText() => Localization.instance.Localize(
        TravelingTraders.GreydwarfName.Value +
        "\n[<color=yellow><b>$KEY_Use</b></color>] Trade" +
        "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Sell him all your junk" +
        "\n[<color=yellow><b>1-8</b></color>] Hand him a stack");

    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Same local-player rule as the spot, but with no schedule: alt-use sells junk, and plain
        // use trades.
        if (hold || user is not Player p || p != Player.m_localPlayer) return false;
        if (alt) Say(TravelingTraders.SellJunk(p));
        else TravelingTraders.OpenShop(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Unlike the spot, this doesn't check for the local player before selling a stack.
        if (user is not Player p || item == null) return false;
        Say(TravelingTraders.SellJunk(p, item)); // one stack at a time
        return true;
    }

    private void Say(string text)
    {
        if (!string.IsNullOrEmpty(text) && Chat.instance)
            Chat.instance.SetNpcText(gameObject, Vector3.up * 1.6f, 20f, 5f,
                TravelingTraders.GreydwarfName.Value, text);
    }
}
