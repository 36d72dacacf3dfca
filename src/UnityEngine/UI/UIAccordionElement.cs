using System;
using System.Collections;

namespace UnityEngine.UI
{
    /// <summary>
    /// One element of a UIAccordion: switching isOn opens or closes it. startCallback runs when the
    /// transition starts and finishedCallback when it ends, after the accordion's transitionDuration
    /// for a Tween transition, at once for an Instant one.
    /// </summary>
    public class UIAccordionElement : Toggle
    {
        public Action startCallback;
        public Action finishedCallback;

        private bool m_Shown;
        private bool m_ShownIsOn;
        private IEnumerator m_Running;

        private void Update()
        {
            // The state at the first frame is the initial layout, not a transition.
            if (!m_Shown)
            {
                m_Shown = true;
                m_ShownIsOn = isOn;
                return;
            }
            if (isOn != m_ShownIsOn)
            {
                m_ShownIsOn = isOn;
                if (m_Running != null)
                {
                    StopCoroutine(m_Running);
                }
                m_Running = Transition();
                StartCoroutine(m_Running);
            }
        }

        private IEnumerator Transition()
        {
            if (startCallback != null)
            {
                startCallback();
            }
            UIAccordion accordion = gameObject.GetComponentInParent<UIAccordion>();
            if (accordion != null && accordion.transition == UIAccordion.Transition.Tween && accordion.transitionDuration > 0f)
            {
                yield return new WaitForSeconds(accordion.transitionDuration);
            }
            m_Running = null;
            if (finishedCallback != null)
            {
                finishedCallback();
            }
        }

        /// <summary>
        /// Brings the element to its current isOn at once: a running transition ends now, and a
        /// change not yet seen runs both callbacks.
        /// </summary>
        public void ForceRefresh()
        {
            bool pending = m_Running != null || (m_Shown && isOn != m_ShownIsOn);
            if (m_Running != null)
            {
                StopCoroutine(m_Running);
                m_Running = null;
            }
            else if (pending && startCallback != null)
            {
                startCallback();
            }
            m_Shown = true;
            m_ShownIsOn = isOn;
            if (pending && finishedCallback != null)
            {
                finishedCallback();
            }
        }
    }
}
