/*
 * Lets a UI element drag its parent window across the canvas, and brings that window to the front
 * when pressed.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ToyBox
{
    public sealed class DragBox : MonoBehaviour, IDragHandler, IPointerDownHandler
    {
        private RectTransform window;
        private Canvas canvas;

        private void Awake()
        {
            // Assumes this object's parent is the window and the window's parent holds the Canvas.
            window = transform.parent.GetComponent<RectTransform>();
            canvas = window.parent.GetComponent<Canvas>();
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Pointer delta is in screen pixels, so dividing by the canvas scale keeps the window
            // under the cursor: a delta of 20 at scale 2 moves it 10 units.
            window.anchoredPosition += eventData.delta / canvas.scaleFactor;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            window.SetAsLastSibling();
        }
    }
}
