using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SelnoVan.ValheimSpawner
{
    /// <summary>
    /// Sits on an invisible surface of the HUD and moves the whole panel with the pointer. The
    /// pointer delta is in screen pixels, so it is divided by the canvas scale to get panel
    /// units. The new position is reported once, when the drag ends.
    /// </summary>
    internal sealed class NexusHudDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform _target;
        private Action<Vector2> _onMoved;
        private bool _dragging;

        public void Initialize(RectTransform target, Action<Vector2> onMoved)
        {
            _target = target;
            _onMoved = onMoved;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _dragging = _target != null;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || _target == null || eventData == null) return;
            float scale = CanvasScale(_target);
            Vector2 position = _target.anchoredPosition;
            _target.anchoredPosition = Clamp(_target, new Vector2(position.x + eventData.delta.x / scale, position.y + eventData.delta.y / scale));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;
            if (_target != null && _onMoved != null) _onMoved(_target.anchoredPosition);
        }

        /// <summary>
        /// The scale factor of the outermost canvas above the target, 1 when there is none.
        /// </summary>
        private static float CanvasScale(Transform target)
        {
            float scale = 1f;
            for (Transform t = target; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.scaleFactor > 0f && AdminRules.Finite(canvas.scaleFactor)) scale = canvas.scaleFactor;
            }
            return scale;
        }

        /// <summary>
        /// Keeps a rect with centred anchors and pivot inside its parent: the position may move
        /// at most half the free space either way, so a panel larger than its parent stays centred
        /// on that axis. The rect's own scale counts; a parent of 1 pixel or less is not laid out
        /// yet and the screen is used, as TickNativeHud does. A non-finite position becomes 0.
        /// </summary>
        public static Vector2 Clamp(RectTransform rect, Vector2 anchoredPosition)
        {
            float x = AdminRules.Finite(anchoredPosition.x) ? anchoredPosition.x : 0f;
            float y = AdminRules.Finite(anchoredPosition.y) ? anchoredPosition.y : 0f;
            if (rect == null) return new Vector2(x, y);
            RectTransform parent = rect.parent as RectTransform;
            float parentWidth = parent != null && parent.rect.width > 1f ? parent.rect.width : Screen.width;
            float parentHeight = parent != null && parent.rect.height > 1f ? parent.rect.height : Screen.height;
            float width = rect.rect.width * Mathf.Abs(rect.localScale.x), height = rect.rect.height * Mathf.Abs(rect.localScale.y);
            float maxX = Mathf.Max(0f, (parentWidth - width) / 2f), maxY = Mathf.Max(0f, (parentHeight - height) / 2f);
            return new Vector2(Mathf.Clamp(x, -maxX, maxX), Mathf.Clamp(y, -maxY, maxY));
        }
    }

    /// <summary>
    /// The HUD's scroll view. HudScroll turns its momentum off and sets its wheel step to 180
    /// units; this keeps each wheel event to one step.
    /// </summary>
    internal sealed class NexusScrollRect : UnityEngine.UI.ScrollRect
    {
        /// <summary>
        /// Platforms report a wheel notch as 1, 3 or more; each axis is held to one step per event,
        /// so a notch always moves scrollSensitivity and a smaller (touchpad) delta moves
        /// proportionally less. The event's own delta is put back for any later handler.
        /// </summary>
        public override void OnScroll(PointerEventData data)
        {
            if (data == null) return;
            Vector2 reported = data.scrollDelta;
            data.scrollDelta = new Vector2(Step(reported.x), Step(reported.y));
            try { base.OnScroll(data); }
            finally { data.scrollDelta = reported; }
        }

        private static float Step(float value) => AdminRules.Finite(value) ? Mathf.Clamp(value, -1f, 1f) : 0f;
    }
}
