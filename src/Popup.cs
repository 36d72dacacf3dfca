namespace BraneBex
{
    /// <summary>
    /// A menu stacked above the current page; back closes it.
    /// </summary>
    public class Popup : Menu
    {
        /// <summary>
        /// Values of the animator's TransitionIndex parameter for a popup.
        /// </summary>
        public enum POPUP_BEHAVIOUR
        {
            POP_OUT = 0,
            SLIDE_UP_OUT_DOWN = 1
        }

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
            {
                return;
            }

            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
