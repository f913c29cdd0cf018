// Stand-in for UnityEngine.EventSystems: UI base behaviour and raycast results (no raycasters exist here).
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
