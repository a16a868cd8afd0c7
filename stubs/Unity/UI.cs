// Stand-in for UnityEngine.Events, EventSystems, UI and TextMeshPro: events fire as Unity's do, nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg) { foreach (var c in calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored here. Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position, delta;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        GameObject pointerOver; // the UI object under the mouse

        void OnEnable() => current = this;

        /// <summary>
        /// True only while Click runs here. Unity's EventSystem answers by raycasting the UI under
        /// the pointer.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOver;

        // A user's click on a control: the mouse goes down over it for a frame, comes up, and the control is clicked.
        public void Click<T>(T control) where T : Component, IPointerClickHandler
        {
            pointerOver = control.gameObject;
            Input.Press(KeyCode.Mouse0);
            Engine.Frame();
            Input.Release(KeyCode.Mouse0);
            control.OnPointerClick(new PointerEventData(this));
            pointerOver = null;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        protected bool Usable => isActiveAndEnabled && interactable;

        // A value change fires the event; setting the same value does not.
        protected static void Set<T>(ref T field, T value, UnityEvent<T> changed)
        {
            if (Equals(field, value)) return;
            field = value;
            changed.Invoke(value);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Usable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] bool m_IsOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn { get => m_IsOn; set => Set(ref m_IsOn, value, onValueChanged); }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Usable) isOn = !isOn;
        }
    }

    public class VerticalLayoutGroup : MonoBehaviour { }
}

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
    }

    public class TMP_InputField : Selectable
    {
        [SerializeField] string m_Text = "";
        public bool onFocusSelectAll, isFocused;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>(), onEndEdit = new UnityEvent<string>(),
            onSelect = new UnityEvent<string>(), onDeselect = new UnityEvent<string>();

        public string text { get => m_Text; set => Set(ref m_Text, value ?? "", onValueChanged); }

        public void OnSelect(BaseEventData eventData)
        {
            isFocused = true;
            onSelect.Invoke(m_Text);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            isFocused = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [SerializeField] int m_Value;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        /// <summary>
        /// Any int is stored and reported here. TMP_Dropdown clamps the value to its options'
        /// range.
        /// </summary>
        public int value { get => m_Value; set => Set(ref m_Value, value, onValueChanged); }
    }
}
