/*
 * Provides two things for a gun mod: a host that reads asset files from the mod's folder and
 * inserts prefabs into the game's scene, and an on-screen overlay for a manned gun. Show builds
 * the overlay once. After that, Update redraws the heat bar and the rounds or jam text from the
 * gun each frame, while the touch buttons set FireHeld or leave the gun.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Gunworks {
  public sealed class FolderHost : IModHost {
    private readonly string folder;

    public FolderHost(string name, ManualLogSource log, string folder) {
      Name = name;
      Log = log;
      this.folder = folder;
    }

    public string Name { get; }
    public ManualLogSource Log { get; }

    /// <summary>
    /// Tries the relative path first, with '/' turned into the platform separator, then only the
    /// file name directly in the folder, so "audio/shot.wav" falls back to "shot.wav"; throws when
    /// neither exists.
    /// </summary>
    public byte[] ReadAsset(string relative) {
      var path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));

      if (!File.Exists(path)) // A flat custom folder.
        path = Path.Combine(folder, Path.GetFileName(path));

      if (!File.Exists(path))
        throw new FileNotFoundException(Name + " has no " + relative + " next to its dll, install the whole mod folder");

      return File.ReadAllBytes(path);
    }

    public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs) {
      // Only the current scene's name-hash table is written; for any other scene only the list
      // changes.
      var bound = ZNetScene.instance == scene; // Otherwise the registering code of the game reaches the prefabs through this list.

      foreach (var prefab in prefabs) {
        // Any prefab with the same name is removed first, so calling this twice leaves a single
        // copy in the list.
        scene.m_prefabs.RemoveAll(p => p != null && p.name == prefab.name);
        scene.m_prefabs.Add(prefab);
        if (bound)
          scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
      }
    }
  }

  public class Hud : MonoBehaviour {
    /// <summary>
    /// Bar colors: grey while cool, orange at the burn mark, red at the jam point.
    /// </summary>
    private static readonly Color Cool = new Color(0.75f, 0.75f, 0.75f, 0.9f);
    private static readonly Color Hot = new Color(1f, 0.55f, 0.1f, 0.95f);
    private static readonly Color Red = new Color(0.95f, 0.15f, 0.1f, 1f);

    private Gun m_gun;
    private RectTransform m_back;
    private RectTransform m_fill;
    private Image m_fillImage;
    private TMP_Text m_text;
    /// <summary>
    /// True while the fire button is held; it is cleared on release or when the pointer leaves the
    /// button, so dragging off cannot leave it stuck.
    /// </summary>
    public bool FireHeld { get; private set; }

    /// <summary>
    /// Width of the fill at the jam point; the 326-wide background leaves 3 units on each side.
    /// </summary>
    private const float BarWidth = 320f;

    /// <summary>
    /// Builds its own overlay canvas scaled against 1920x1080, with a raycaster so the buttons
    /// receive pointer events.
    /// </summary>
    public static Hud Show(Gun gun) {
      var go = new GameObject("GunworksHud");
      var canvas = go.AddComponent<Canvas>();

      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 40;

      var scaler = go.AddComponent<CanvasScaler>();

      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920, 1080);
      go.AddComponent<GraphicRaycaster>();

      var hud = go.AddComponent<Hud>();

      hud.m_gun = gun;
      hud.Build(go.transform);
      return hud;
    }

    private void Build(Transform root) {
      var heat = m_gun.Spec.Heat;

      // heat
      m_back = Box(root, "heat", new Vector2(0.5f, 0.5f), new Vector2(0, -90), new Vector2(326, 18), new Color(0, 0, 0, 0.6f));
      m_fill = Box(m_back, "fill", new Vector2(0, 0.5f), new Vector2(3, 0), new Vector2(0, 12), Cool);
      // With a left pivot the fill grows rightward; its width starts at 0 and Update sets it.
      m_fill.pivot = new Vector2(0, 0.5f);
      m_fillImage = m_fill.GetComponent<Image>();

      // Marks the burn threshold, so BurnFrom 60 with JamAt 100 puts the mark at 3 + 320 × 0.6 =
      // 195.
      if (heat != null)
        Box(m_back, "burn mark", new Vector2(0, 0.5f), new Vector2(3 + BarWidth * heat.BurnFrom / heat.JamAt, 0), new Vector2(2, 18), new Color(1, 1, 1, 0.7f));
      else {
        // A gun without a heat spec hides the bar but keeps the texts.
        m_back.GetComponent<Image>().enabled = false;
        m_fill.gameObject.SetActive(false);
      }

      m_text = Text(m_back, "rounds", new Vector2(0, 22), 24);
      Text(m_back, "help", new Vector2(0, -24), 18).text = Localization.instance.Localize("[<color=yellow>$KEY_Attack</color>] Fire   [<color=yellow>$KEY_Use</color>] Let go");

      // fire
      var fire = Box(root, "fire", new Vector2(1, 0), new Vector2(-150, 150), new Vector2(190, 190), new Color(0.55f, 0.08f, 0.05f, 0.55f));

      this.m_fire = fire.gameObject;
      Text(fire, "label", Vector2.zero, 40).text = "FIRE";

      var trigger = fire.gameObject.AddComponent<EventTrigger>();

      On(trigger, EventTriggerType.PointerDown, () => FireHeld = true);
      On(trigger, EventTriggerType.PointerUp, () => FireHeld = false);
      On(trigger, EventTriggerType.PointerExit, () => FireHeld = false);

      // leave
      var leave = Box(root, "leave", new Vector2(1, 0), new Vector2(-370, 110), new Vector2(170, 90), new Color(0, 0, 0, 0.55f));

      this.m_leave = leave.gameObject;
      Text(leave, "label", Vector2.zero, 30).text = "LEAVE";
      On(leave.gameObject.AddComponent<EventTrigger>(), EventTriggerType.PointerClick, () => Player.m_localPlayer?.StopDoodadControl());

      Buttons();
    }

    // The buttons show once the screen was touched.
    private void Buttons() {
      // touched is static, so once any touch is seen every later HUD shows the buttons too; a
      // mouse alone never turns them on.
      touched |= Input.touchCount > 0; // The mouse is not a touch screen.

      if (m_fire.activeSelf != touched) {
        m_fire.SetActive(touched);
        m_leave.SetActive(touched);
      }
    }
    private static bool touched;
    private GameObject m_fire, m_leave;

    private void Update() {
      if (m_gun == null)
        return;

      Buttons();
      var heat = m_gun.Spec.Heat;

      if (heat != null) {
        var h = m_gun.Heat;

        // The width follows heat over JamAt, clamped, so a heat of 50 out of 100 gives 160.
        m_fill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(h / heat.JamAt), 12);
        // Below BurnFrom the color runs from grey to orange, and above it from orange to red; heat
        // 80 with BurnFrom 60 and JamAt 100 sits halfway to red.
        m_fillImage.color = h < heat.BurnFrom ? Color.Lerp(Cool, Hot, h / heat.BurnFrom)
                                              : Color.Lerp(Hot, Red, (h - heat.BurnFrom) / (heat.JamAt - heat.BurnFrom));
      }

      var jam = m_gun.JamLeft;

      // A jam shows whole seconds rounded up, so 2.1 s left reads as 3.
      m_text.text = jam > 0 ? string.Format("Jammed, {0} s", Mathf.CeilToInt(jam))
                           : m_gun.Infinite ? "Infinite rounds"
                           : string.Format("{0} rounds", m_gun.Rounds);
    }

    private static RectTransform Box(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, Color color) {
      var go = new GameObject(name, typeof(RectTransform));

      go.transform.SetParent(parent, false);

      var rect = (RectTransform)go.transform;

      // With both anchors on one point, sizeDelta becomes the box's actual size.
      rect.anchorMin = anchor;
      rect.anchorMax = anchor;
      rect.anchoredPosition = position;
      rect.sizeDelta = size;
      go.AddComponent<Image>().color = color;
      return rect;
    }

    // The caption starts inactive, so it has its font before it is enabled.
    private static TMP_Text Text(Transform parent, string name, Vector2 position, float size) {
      var go = new GameObject(name, typeof(RectTransform));

      go.SetActive(false);
      go.transform.SetParent(parent, false);

      var rect = (RectTransform)go.transform;

      // The anchors stay at their default, the parent's center, so the position is an offset from
      // that center.
      rect.anchoredPosition = position;
      rect.sizeDelta = new Vector2(400, 50);

      var text = go.AddComponent<TextMeshProUGUI>();

      text.alignment = TextAlignmentOptions.Center;
      text.fontSize = size;
      text.raycastTarget = false;

      // Borrows the font of the game's message text when it exists; otherwise the TextMeshPro
      // default font stays.
      var message = MessageHud.instance != null ? MessageHud.instance.m_messageText : null;

      if (message != null)
        text.font = message.font;

      go.SetActive(true);
      return text;
    }

    private static void On(EventTrigger trigger, EventTriggerType type, Action action) {
      var entry = new EventTrigger.Entry { eventID = type };

      // The event data is discarded and only the action runs.
      entry.callback.AddListener(_ => action());
      trigger.triggers.Add(entry);
    }
  }
}
