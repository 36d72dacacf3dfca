/*
 * Holds accordion settings: how sections transition, how long it takes, and whether all can be
 * open at once. The component requires a vertical layout group, content size fitter and toggle
 * group on the same object.
 */
using UnityEngine;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(VerticalLayoutGroup)), RequireComponent(typeof(ContentSizeFitter)), RequireComponent(typeof(ToggleGroup))]
    public class UIAccordion : MonoBehaviour
    {
        /// <summary>
        /// Instant switches sections at once; Tween animates them over transitionDuration.
        /// </summary>
        public enum Transition { Instant, Tween }

        [SerializeField]
        private Transition m_Transition;
        public bool allowOpenAll;
        [SerializeField]
        private float m_TransitionDuration = 0.3f;

        public Transition transition
        {
            get
            {
                return m_Transition;
            }
            set
            {
                m_Transition = value;
            }
        }

        /// <summary>
        /// Defaults to 0.3 through the serialized field.
        /// </summary>
        public float transitionDuration
        {
            get
            {
                return m_TransitionDuration;
            }
            set
            {
                m_TransitionDuration = value;
            }
        }
    }
}
