using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BraneBex
{
    /// <summary>
    /// Base of the character and weapon tiles: a pointer held down for durationThreshold seconds
    /// fires onLongPress once; subclasses read longPressTriggered on pointer up to tell a tap from a
    /// long press.
    /// </summary>
    public class LongPressEventTrigger : MonoBehaviour
    {
        public float durationThreshold = 1.0f;

        public UnityEvent onLongPress = new UnityEvent();

        /// <summary>
        /// Set when onLongPress fired for the current press; cleared on the next pointer down.
        /// </summary>
        public bool longPressTriggered = false;

        private bool isPointerDown = false;
        private float timePressStarted;

        protected virtual void Awake()
        {
        }

        private void Update()
        {
            if (isPointerDown && !longPressTriggered && Time.time - timePressStarted >= durationThreshold)
            {
                longPressTriggered = true;
                onLongPress.Invoke();
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            timePressStarted = Time.time;
            isPointerDown = true;
            longPressTriggered = false;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            isPointerDown = false;
        }
    }
}
