// Stand-in for Unity's UI package, UnityEngine.UI (not the engine; it is not available here): graphics, selectables with events and interactable state, input field, scroll view with real content positions, DefaultControls.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string _text = string.Empty;
        public string text { get => _text; set => _text = value ?? string.Empty; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
    }

    /// <summary>Interactable only when its own flag and every enclosing CanvasGroup allow it.</summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>
        /// Every enabled CanvasGroup on this object and on all its ancestors is checked on each
        /// call; CanvasGroup has no ignoreParentGroups in this stub, so a nested group cannot
        /// shield a Selectable from a non-interactable outer group as it can in Unity.
        /// </summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup group in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent _onClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => _onClick; set => _onClick = value; }

        /// <summary>A left click invokes onClick when the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // A null eventData is accepted in this stub and treated as a left click; Unity reads
            // eventData.button without a null check and throws.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>
    /// The text setter and SetTextWithoutNotify store the text (cut to characterLimit, single lines without line breaks)
    /// and show it in textComponent; neither fires an event: the host invokes onValueChanged/onEndEdit as typing would.
    /// The field is focused while the current EventSystem has it selected.
    /// </summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        private OnChangeEvent _onValueChanged = new OnChangeEvent();
        private SubmitEvent _onEndEdit = new SubmitEvent();

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }
        public SubmitEvent onEndEdit { get => _onEndEdit; set => _onEndEdit = value; }

        public string text { get => _text; set => SetTextWithoutNotify(value); }
        /// <summary>
        /// contentType is not applied in this stub, so any character is kept; Unity's InputField
        /// also filters the text through the content type's character validation, for example
        /// digits only for IntegerNumber.
        /// </summary>
        public void SetTextWithoutNotify(string input)
        {
            string value = input ?? string.Empty;
            if (lineType == LineType.SingleLine) value = value.Replace("\r", string.Empty).Replace("\n", string.Empty);
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        public bool isFocused => IsActive() && EventSystem.current != null && ReferenceEquals(EventSystem.current.currentSelectedGameObject, gameObject);
    }

    public class Toggle : Selectable { }

    public class Scrollbar : Selectable
    {
        public float value { get => _value; set => _value = Mathf.Clamp01(value); }
        private float _value;
        public float size { get => _size; set => _size = Mathf.Clamp01(value); }
        private float _size = 0.2f;
    }

    public class GraphicRaycaster : BaseRaycaster { }

    /// <summary>
    /// Content positions are real: the normalized positions are derived from where content lies in the viewport and move it
    /// when set; wheel and drag events move it too (clamped when movementType is Clamped). There is no momentum simulation.
    /// </summary>
    [DisallowMultipleComponent]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 _pointerStart, _contentStart;
        private bool _dragging;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        private RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        // Content bounds in the view's space; content smaller than the view is widened around its pivot, as Unity does.
        private bool Bounds(out Rect view, out Vector2 contentMin, out Vector2 contentMax)
        {
            view = default;
            contentMin = contentMax = Vector2.zero;
            RectTransform viewRect = ViewRect;
            if (content == null || viewRect == null) return false;
            view = viewRect.rect;
            Vector2 pivotPos = content.PivotInParent();
            Rect r = content.rect;
            Vector2 scale = content.localScale;
            contentMin = pivotPos + Vector2.Scale(r.min, scale);
            contentMax = pivotPos + Vector2.Scale(r.max, scale);
            for (int i = 0; i < 2; i++)
            {
                float diff = view.size[i] - (contentMax[i] - contentMin[i]);
                if (diff <= 0f) continue;
                Vector2 p = content.pivot;
                contentMin[i] -= diff * p[i];
                contentMax[i] += diff * (1f - p[i]);
            }
            return true;
        }

        private float GetNormalized(int axis)
        {
            if (!Bounds(out Rect view, out Vector2 min, out Vector2 max)) return 0f;
            float contentSize = max[axis] - min[axis], viewSize = view.size[axis];
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize)) return view.min[axis] > min[axis] ? 1f : 0f;
            return (view.min[axis] - min[axis]) / (contentSize - viewSize);
        }

        private void SetNormalized(float value, int axis)
        {
            if (!Bounds(out Rect view, out Vector2 min, out Vector2 max)) return;
            float hidden = (max[axis] - min[axis]) - view.size[axis];
            float newMin = view.min[axis] - value * hidden;
            Vector2 position = content.anchoredPosition;
            position[axis] += newMin - min[axis];
            SetContentPosition(position);
        }

        /// <summary>
        /// Scrollbar values and onValueChanged are updated at once on every move in this stub;
        /// Unity's ScrollRect updates them in LateUpdate, once per frame, when the position has
        /// changed.
        /// </summary>
        private void SetContentPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            if (horizontalScrollbar != null) horizontalScrollbar.value = horizontalNormalizedPosition;
            if (verticalScrollbar != null) verticalScrollbar.value = verticalNormalizedPosition;
            onValueChanged.Invoke(normalizedPosition);
        }

        // How far content moved by delta would have to shift back to stay inside the view (Clamped).
        private Vector2 ClampOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted || !Bounds(out Rect view, out Vector2 min, out Vector2 max)) return offset;
            for (int i = 0; i < 2; i++)
            {
                float maxOffset = view.max[i] - (max[i] + delta[i]);
                float minOffset = view.min[i] - (min[i] + delta[i]);
                if (maxOffset > 0.001f) offset[i] = maxOffset;
                else if (minOffset < -0.001f) offset[i] = minOffset;
            }
            return offset;
        }

        /// <summary>
        /// Every movement type except Unrestricted clamps wheel movement at once in this stub;
        /// Unity clamps wheel scrolling only for Clamped and lets Elastic content overshoot, then
        /// springs it back in LateUpdate.
        /// </summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Vector2 move = delta * scrollSensitivity;
            SetContentPosition(content.anchoredPosition + move + ClampOffset(move));
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            // The raw pointer position in screen pixels is stored; Unity converts it into the view
            // rect's local space first, so in this stub canvas scale and camera do not change how
            // far a drag moves content.
            _pointerStart = eventData.position;
            _contentStart = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            Vector2 target = _contentStart + (eventData.position - _pointerStart);
            Vector2 move = target - content.anchoredPosition;
            // In this stub an Elastic drag follows the pointer without resistance and stays past
            // the edges after release, because nothing pulls it back; Unity damps an Elastic
            // overshoot with a rubber-band factor and springs it back.
            SetContentPosition(target + (movementType == MovementType.Clamped ? ClampOffset(move) : Vector2.zero));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) _dragging = false;
        }
    }

    public static class DefaultControls
    {
        public struct Resources
        {
        }

        /// <summary>"Scroll View" (Image, ScrollRect) with Viewport/Content and both scrollbars wired, laid out as Unity's menu item makes it.</summary>
        public static GameObject CreateScrollView(Resources resources)
        {
            GameObject root = UiObject("Scroll View", null, new Vector2(200f, 200f), typeof(Image), typeof(ScrollRect));
            Image background = root.GetComponent<Image>();
            background.type = Image.Type.Sliced;
            background.color = new Color(1f, 1f, 1f, 0.392f);

            GameObject viewport = UiObject("Viewport", root.transform, Vector2.zero, typeof(Image));
            Stretch((RectTransform)viewport.transform, new Vector2(0f, 1f));

            GameObject content = UiObject("Content", viewport.transform, new Vector2(0f, 300f));
            RectTransform contentRect = (RectTransform)content.transform;
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0f, 1f);

            Scrollbar horizontalBar = CreateScrollbar("Scrollbar Horizontal", root.transform);
            RectTransform hRect = (RectTransform)horizontalBar.transform;
            hRect.anchorMin = Vector2.zero;
            hRect.anchorMax = new Vector2(1f, 0f);
            hRect.pivot = Vector2.zero;
            hRect.sizeDelta = new Vector2(0f, 20f);

            Scrollbar verticalBar = CreateScrollbar("Scrollbar Vertical", root.transform);
            RectTransform vRect = (RectTransform)verticalBar.transform;
            vRect.anchorMin = new Vector2(1f, 0f);
            vRect.anchorMax = Vector2.one;
            vRect.pivot = Vector2.one;
            vRect.sizeDelta = new Vector2(20f, 0f);

            ScrollRect scroll = root.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.horizontalScrollbar = horizontalBar;
            scroll.verticalScrollbar = verticalBar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            return root;
        }

        private static Scrollbar CreateScrollbar(string name, Transform parent)
        {
            GameObject bar = UiObject(name, parent, new Vector2(160f, 20f), typeof(Image), typeof(Scrollbar));
            GameObject area = UiObject("Sliding Area", bar.transform, new Vector2(-20f, -20f));
            Stretch((RectTransform)area.transform, new Vector2(0.5f, 0.5f));
            ((RectTransform)area.transform).sizeDelta = new Vector2(-20f, -20f);
            GameObject handle = UiObject("Handle", area.transform, new Vector2(20f, 20f), typeof(Image));
            Image handleImage = handle.GetComponent<Image>();
            Scrollbar scrollbar = bar.GetComponent<Scrollbar>();
            scrollbar.targetGraphic = handleImage;
            return scrollbar;
        }

        private static GameObject UiObject(string name, Transform parent, Vector2 size, params System.Type[] components)
        {
            var types = new List<System.Type> { typeof(RectTransform) };
            types.AddRange(components);
            var go = new GameObject(name, types.ToArray()) { layer = 5 };
            if (parent != null) go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        private static void Stretch(RectTransform rect, Vector2 pivot)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = pivot;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }
    }
}
