/*
 * Screen-space overlay that Show builds for a manned gun and that Update refreshes every frame
 * from the gun's Heat, JamLeft, Infinite and Rounds. The heat bar is hidden when the gun has no
 * heat spec. The FIRE button sets FireHeld for callers to read, and LEAVE ends the player's
 * control of the gun. The touched flag is static, so once a touch is seen, the buttons show on
 * every later Hud as well.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Gunworks
{
    /// <summary>
    /// heat bar and round count of the manned gun, with on-screen FIRE and LEAVE buttons
    /// that show once the screen was touched.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Size in reference pixels, since the canvas scales against 1920×1080.
        /// </summary>
        const float BarWidth = 320f;
        static readonly Color Cool = new Color(0.75f, 0.75f, 0.75f, 0.9f);
        static readonly Color Hot = new Color(1f, 0.55f, 0.1f, 0.95f);
        static readonly Color Red = new Color(0.95f, 0.15f, 0.1f, 1f);

        /// <summary>once the screen was touched the buttons stay</summary>
        static bool touched;

        Gun m_gun;
        RectTransform m_back;
        RectTransform m_fill;
        Image m_fillImage;
        TMP_Text m_text;
        GameObject m_fire;
        GameObject m_leave;

        /// <summary>
        /// True from pointer down on FIRE until the pointer is lifted or leaves the button.
        /// </summary>
        public bool FireHeld { get; private set; }

        public static Hud Show(Gun gun)
        {
            GameObject root = new GameObject("GunworksHud");
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 40 draws this canvas over overlay canvases with a lower order.
            canvas.sortingOrder = 40;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            root.AddComponent<GraphicRaycaster>();

            Hud hud = root.AddComponent<Hud>();
            hud.m_gun = gun;
            hud.Build(root.transform);
            return hud;
        }

        void Build(Transform root)
        {
            HeatSpec heat = m_gun.Spec.Heat;

            // Centred 90 below the middle of the screen, with a 3-pixel frame on each side of the
            // fill.
            m_back = Box(root, "heat", new Vector2(0.5f, 0.5f), new Vector2(0, -90), new Vector2(BarWidth + 6, 18), new Color(0, 0, 0, 0.6f));
            m_fill = Box(m_back, "fill", new Vector2(0f, 0.5f), new Vector2(3, 0), new Vector2(0, 12), Cool);
            // The pivot sits at the left, so a wider fill grows to the right.
            m_fill.pivot = new Vector2(0f, 0.5f);
            m_fillImage = m_fill.GetComponent<Image>();

            // a mark shows where the burn begins
            if (heat != null)
            {
                // Placed at 3 + BarWidth × BurnFrom / JamAt, for example BurnFrom 60 and JamAt 100
                // give x = 195.
                Box(m_back, "burn mark", new Vector2(0f, 0.5f), new Vector2(3 + BarWidth * heat.BurnFrom / heat.JamAt, 0), new Vector2(2, 18), new Color(1, 1, 1, 0.7f));
            }
            else
            {
                // With no heat only the bar is hidden; the text children of its back still show.
                m_back.GetComponent<Image>().enabled = false;
                m_fill.gameObject.SetActive(false);
            }

            m_text = Text(m_back, "rounds", new Vector2(0, 22), 24);
            Text(m_back, "help", new Vector2(0, -24), 18).text = Localization.instance.Localize("[<color=yellow>$KEY_Attack</color>] Fire   [<color=yellow>$KEY_Use</color>] Let go");

            // the fire button sits on the lower right of the screen
            RectTransform fire = Box(root, "fire", new Vector2(1f, 0f), new Vector2(-150, 150), new Vector2(190, 190), new Color(0.55f, 0.08f, 0.05f, 0.55f));
            m_fire = fire.gameObject;
            Text(fire, "label", Vector2.zero, 40).text = "FIRE";
            EventTrigger trigger = fire.gameObject.AddComponent<EventTrigger>();
            On(trigger, EventTriggerType.PointerDown, () => FireHeld = true);
            On(trigger, EventTriggerType.PointerUp, () => FireHeld = false);
            // Leaving the button also clears the flag, so dragging off it stops the fire.
            On(trigger, EventTriggerType.PointerExit, () => FireHeld = false);

            // and the leave button next to it, out of the gun
            RectTransform leave = Box(root, "leave", new Vector2(1f, 0f), new Vector2(-370, 110), new Vector2(170, 90), new Color(0, 0, 0, 0.55f));
            m_leave = leave.gameObject;
            Text(leave, "label", Vector2.zero, 30).text = "LEAVE";
            On(leave.gameObject.AddComponent<EventTrigger>(), EventTriggerType.PointerClick, () =>
            {
                Player.m_localPlayer?.StopDoodadControl();
            });

            // Runs once here so the buttons start in the right state before the first Update.
            Buttons();
        }

        void Buttons()
        {
            // The |= keeps the flag true once any touch has been seen.
            touched |= Input.touchCount > 0;
            if (m_fire.activeSelf != touched)
            {
                m_fire.SetActive(touched);
                m_leave.SetActive(touched);
            }
        }

        void Update()
        {
            if (m_gun == null)
            {
                return;
            }

            Buttons();
            HeatSpec heat = m_gun.Spec.Heat;
            if (heat != null)
            {
                float level = m_gun.Heat;
                // The width is clamped, so Heat 150 with JamAt 100 still gives the full 320.
                m_fill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(level / heat.JamAt), 12f);
                // Below BurnFrom the colour runs from cool to hot, and above it from hot to red;
                // for example, BurnFrom 60, JamAt 100 and level 80 give a colour halfway between
                // hot and red.
                m_fillImage.color = level < heat.BurnFrom
                    ? Color.Lerp(Cool, Hot, level / heat.BurnFrom)
                    : Color.Lerp(Hot, Red, (level - heat.BurnFrom) / (heat.JamAt - heat.BurnFrom));
            }

            float jam = m_gun.JamLeft;
            // A jam takes priority over the count, and 2.3 s left shows as "Jammed, 3 s".
            m_text.text = jam > 0f
                ? string.Format("Jammed, {0} s", Mathf.CeilToInt(jam))
                : m_gun.Infinite ? "Infinite rounds" : string.Format("{0} rounds", m_gun.Rounds);
        }

        static RectTransform Box(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform box = (RectTransform)go.transform;
            box.anchorMin = anchor;
            box.anchorMax = anchor;
            box.anchoredPosition = position;
            box.sizeDelta = size;
            go.AddComponent<Image>().color = color;
            return box;
        }

        static TMP_Text Text(Transform parent, string name, Vector2 position, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // the font is set before the text first renders
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            RectTransform box = (RectTransform)go.transform;
            box.anchoredPosition = position;
            box.sizeDelta = new Vector2(400, 50);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = size;
            text.raycastTarget = false;
            // Borrows the game's message font when the message hud exists, and otherwise keeps the
            // default.
            TMP_Text font = MessageHud.instance != null ? MessageHud.instance.m_messageText : null;
            if (font != null)
            {
                text.font = font.font;
            }

            go.SetActive(true);
            return text;
        }

        static void On(EventTrigger trigger, EventTriggerType type, System.Action action)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            // The event data is ignored, and each entry calls its action with no arguments.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }
    }
}
