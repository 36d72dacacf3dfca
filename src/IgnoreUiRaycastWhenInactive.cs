/*
 * UI raycast filter that lets this object take pointer hits only while it is active in the
 * hierarchy.
 */
namespace BraneBex
{
    using UnityEngine;
    using UnityEngine.UI;
    
    public class IgnoreUiRaycastWhenInactive : MonoBehaviour, ICanvasRaycastFilter
    {
        public IgnoreUiRaycastWhenInactive()
        {
        }

        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            return this.gameObject.activeInHierarchy;
        }
    }
}
