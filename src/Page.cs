using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// A full-screen menu: only one is current at a time, and back returns to the page it was
    /// opened from.
    /// </summary>
    public class Page : Menu
    {
        public ParticleSystem[] particleSystems = new ParticleSystem[0];

        /// <summary>
        /// Frame rate the list pages fall back to once scrolling stops.
        /// </summary>
        public int menuTargetFPS = 30;

        public override void BackTrigger()
        {
            if (!isReady || isLocked() || lastMenu == string.Empty)
            {
                return;
            }

            Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
        }
    }
}
