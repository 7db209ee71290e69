/*
 * Lets the player drag a panel. Its position is kept in LocalPreferences as fractions of the
 * parent's size, and Apply turns those into the window's anchors. Each drag step adds the pointer
 * movement to the fractions, and preferences are saved once when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Ellavex.Beastferry
{
    internal sealed class PanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal RectTransform Window;
        private Vector2 previous;

        public void OnBeginDrag(PointerEventData data)
        {
            // Stores the pointer in parent-local space as the starting point for the first delta.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Window.parent, data.position, data.pressEventCamera, out previous);
        }

        public void OnDrag(PointerEventData data)
        {
            var parent = (RectTransform)Window.parent;
            Vector2 pointer;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, data.position, data.pressEventCamera, out pointer))
                return;
            var current = LocalPreferences.Current;
            // Dividing by the parent size keeps the stored position in fractions.
            current.windowX += (pointer.x - previous.x) / parent.rect.width;
            current.windowY += (pointer.y - previous.y) / parent.rect.height;
            previous = pointer;
            Apply(Window, true);
        }

        public void OnEndDrag(PointerEventData data) => LocalPreferences.Save();

        internal static void Apply(RectTransform window, bool remember = false)
        {
            var parent = (RectTransform)window.parent;
            var current = LocalPreferences.Current;
            // X stays half the scaled width away from each edge, and Y stays at least the full
            // scaled height above the bottom. A 400-wide window in a 1600-wide parent keeps X
            // between .125 and .875.
            var marginX = Mathf.Min(.49f, window.rect.width * window.localScale.x * .5f / Mathf.Max(1f, parent.rect.width));
            var marginY = Mathf.Min(.99f, window.rect.height * window.localScale.y / Mathf.Max(1f, parent.rect.height));
            var position = new Vector2(Mathf.Clamp(current.windowX, marginX, 1f - marginX), Mathf.Clamp(current.windowY, marginY, 1f));
            window.anchorMin = window.anchorMax = position;
            window.anchoredPosition = Vector2.zero;
            // Writing back the clamped value stops movement past an edge from building up during a
            // drag.
            if (remember) { current.windowX = position.x; current.windowY = position.y; }
        }
    }
}
