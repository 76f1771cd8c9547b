// Stands in for UnityEngine.UI's LayoutElement and GraphicRaycaster, plain data holders.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }
}
