/*
 * Lets players look at and use parts of built objects by passing hover and use to an owner found
 * up the hierarchy: the handle to its cart's Vagon, the grips to the gun's Take, and the
 * ammunition hatch to the gun's LoadFrom, checked against its Feed. Each finds its owner once in
 * Awake with GetComponentInParent, so it must already sit under that owner when it wakes. Inert
 * answers nothing, for colliders that should show no text and take no use.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gunworks;

/// <summary>
/// The handle that a player pulls the cart with. It reports its cart, because the handle
/// is the object that the player looks, clicks and hits.
/// </summary>
public class Handle : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Null when the handle is not under a cart; every method then shows nothing and refuses use.
    /// </summary>
    private Vagon m_vagon;

    private void Awake() { m_vagon = GetComponentInParent<Vagon>(); }

    public string GetHoverName() { return m_vagon != null ? m_vagon.m_name : ""; }

    public string GetHoverText()
    {
        if (m_vagon == null) return "";
        bool attached = Player.m_localPlayer != null && m_vagon.IsAttached(Player.m_localPlayer);
        // The action reads Let go while the local player is attached to this cart, and Pull
        // otherwise.
        return Localization.instance.Localize(m_vagon.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] "
            + (attached ? "Let go" : "Pull"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return m_vagon != null && m_vagon.Interact(user, hold, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public float GetHoverOffset() { return 0f; }
}

/// <summary>
/// The grips of a gun, where a player takes the gun to shoot it or lets it go.
/// </summary>
public class Grips : MonoBehaviour, Hoverable, Interactable
{
    private Gun m_gun;

    private void Awake() { m_gun = GetComponentInParent<Gun>(); }

    public string GetHoverName() { return m_gun != null && m_gun.Spec != null ? m_gun.Spec.Name : ""; }

    public string GetHoverText()
    {
        if (m_gun == null || m_gun.Spec == null) return "";
        // The action depends on whether this gun is the one in Gun.Manned, and the round count is
        // left out when the gun's ammunition is infinite.
        string act = Gun.Manned == m_gun ? "Let go" : "Shoot";
        string left = m_gun.Infinite ? "" : string.Format(", {0} rounds", m_gun.Rounds);
        return Localization.instance.Localize(m_gun.Spec.Name + left + "\n[<color=yellow><b>$KEY_Use</b></color>] " + act);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a fresh press counts; a held use key is refused.
        if (hold || m_gun == null) return false;
        m_gun.Take(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public float GetHoverOffset() { return 0f; }
}

/// <summary>
/// The hatch of the ammunition slot is the object that the player looks, clicks and hits,
/// and it loads the gun from the player.
/// </summary>
public class Slot : MonoBehaviour, Hoverable, Interactable
{
    private Gun m_gun;
    private Feed m_feed;

    private void Awake()
    {
        m_gun = GetComponentInParent<Gun>();
        m_feed = GetComponentInParent<Feed>();
    }

    public string GetHoverName() { return m_gun != null && m_gun.Spec != null ? m_gun.Spec.Name : ""; }

    public string GetHoverText()
    {
        FeedSpec spec = m_feed != null ? m_feed.Spec : null;
        if (spec == null || m_gun == null || m_gun.Spec == null) return "";
        // Loaded rounds show as items rounded up, against a capacity of Most divided by
        // RoundsPerItem with integer division: 7 rounds at 5 per item with Most 20 show as 2 of 4.
        int items = Mathf.CeilToInt(m_feed.Loaded / (float)spec.RoundsPerItem);
        return Localization.instance.Localize(string.Format("{0}, {1} rounds, {2} of {3} {4}\n[<color=yellow><b>$KEY_Use</b></color>] Load a {5}",
            m_gun.Spec.Name, m_feed.Loaded, items, spec.Most / spec.RoundsPerItem, spec.Nouns, spec.Noun));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Loading is refused while the key is held or the gun is busy.
        if (hold || m_gun == null || m_gun.Busy) return false;
        m_gun.LoadFrom(user);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Only an item the feed holds is accepted, and the load still goes through LoadFrom on the
        // user, the same as a plain use.
        if (m_feed == null || !m_feed.Holds(item) || m_gun == null || m_gun.Busy) return false;
        m_gun.LoadFrom(user);
        return true;
    }

    public float GetHoverOffset() { return 0f; }
}

/// <summary>
/// A collider that shows no hover text and takes no use.
/// </summary>
public class Inert : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() { return ""; }
    public string GetHoverText() { return ""; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public float GetHoverOffset() { return 0f; }
}
