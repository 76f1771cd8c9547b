// Stands in for UnityEngine.EventSystems (UIBehaviour, PointerEventData, the pointer handler interfaces and the scene's
// EventSystem, which sends them).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    // The scene's event system: each frame the topmost raycast target under the mouse pointer gets the pointer's enter and
    // exit (it and its parents), and while Mouse0 is held and the pointer moves, the drag handler pressed on gets begin,
    // drag (with the pointer's move since the last frame) and, once Mouse0 is let go, end.
    public class EventSystem : UIBehaviour
    {
        private readonly PointerEventData m_Data = new PointerEventData();
        private Vector2 m_Last;
        private GameObject m_Hovered;
        private GameObject m_Pressed;
        private bool m_Dragging;

        public void Update()
        {
            Vector2 pointer = Input.mousePosition;
            m_Data.delta = pointer - m_Last;
            m_Last = pointer;
            GameObject hit = Raycast(pointer);
            if (hit != m_Hovered)
            {
                List<GameObject> before = Chain(m_Hovered), after = Chain(hit);
                foreach (GameObject go in before) if (!after.Contains(go)) foreach (IPointerExitHandler h in Handlers<IPointerExitHandler>(go)) h.OnPointerExit(m_Data);
                foreach (GameObject go in after) if (!before.Contains(go)) foreach (IPointerEnterHandler h in Handlers<IPointerEnterHandler>(go)) h.OnPointerEnter(m_Data);
                m_Hovered = hit;
            }
            if (Input.GetKeyDown(KeyCode.Mouse0)) m_Pressed = Chain(hit).Find(go => Handlers<IDragHandler>(go).Count > 0);
            if (m_Pressed == null) return;
            if (!Input.GetKey(KeyCode.Mouse0))
            {
                if (m_Dragging) foreach (IEndDragHandler h in Handlers<IEndDragHandler>(m_Pressed)) h.OnEndDrag(m_Data);
                m_Pressed = null;
                m_Dragging = false;
                return;
            }
            if (m_Data.delta == Vector2.zero) return;
            if (!m_Dragging) foreach (IBeginDragHandler h in Handlers<IBeginDragHandler>(m_Pressed)) h.OnBeginDrag(m_Data);
            m_Dragging = true;
            foreach (IDragHandler h in Handlers<IDragHandler>(m_Pressed)) h.OnDrag(m_Data);
        }

        // The raycast target drawn last (lowest in the hierarchy) whose rectangle holds the pointer.
        private static GameObject Raycast(Vector2 pointer)
        {
            GameObject top = null;
            string topOrder = null;
            Vector3[] corners = new Vector3[4];
            foreach (UI.Graphic graphic in FindObjectsByType<UI.Graphic>(FindObjectsSortMode.None))
            {
                RectTransform rt = graphic.transform as RectTransform;
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || rt == null) continue;
                rt.GetWorldCorners(corners);
                if (pointer.x < corners[0].x || pointer.x > corners[2].x || pointer.y < corners[0].y || pointer.y > corners[2].y) continue;
                string order = "";
                for (Transform t = rt; t != null; t = t.parent) order = t.GetSiblingIndex().ToString("D5") + "/" + order;
                if (topOrder == null || string.CompareOrdinal(order, topOrder) > 0) { top = graphic.gameObject; topOrder = order; }
            }
            return top;
        }

        // The object's enabled components that handle the event.
        private static List<T> Handlers<T>(GameObject go)
        {
            List<T> handlers = new List<T>();
            foreach (T h in go.GetComponents<T>()) if (!(h is Behaviour b) || b.isActiveAndEnabled) handlers.Add(h);
            return handlers;
        }

        // The object and its parents.
        private static List<GameObject> Chain(GameObject go)
        {
            List<GameObject> chain = new List<GameObject>();
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }
    }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class PointerEventData
    {
        public Vector2 delta;
    }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
