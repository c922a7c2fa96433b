/* Stand-in for UnityEngine's UI holders (Canvas, UI graphics, event triggers, UnityEvent) and TextMeshPro's
 * text. They keep what is set; nothing is drawn. A host delivers pointer events with EventTrigger.Deliver. */
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new(800, 600);
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [System.Serializable]
    public class UnityEvent<T0>
    {
        // Listeners added at run time are not copied by Instantiate, as in Unity.
        [System.NonSerialized] List<UnityAction<T0>> calls;

        public void AddListener(UnityAction<T0> call) => (calls ??= new()).Add(call);
        public void Invoke(T0 arg0)
        {
            if (calls == null) return;
            foreach (var call in calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected,
        Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel,
    }

    public class EventTrigger : MonoBehaviour
    {
        public List<Entry> triggers = new();

        [System.Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [System.Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new();
        }

        // The stand-in's pointer event: the host sends it in place of an EventSystem. As there, only an
        // enabled trigger on an active object receives it; every entry of the type is called.
        public void Deliver(EventTriggerType type, BaseEventData data)
        {
            if (!enabled || !gameObject.activeInHierarchy) return;
            foreach (var entry in triggers.ToArray())
                if (entry.eventID == type) entry.callback.Invoke(data);
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
