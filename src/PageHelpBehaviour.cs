/*
 * Page listing help entries for one category. OpenPopup writes the inspector-set category and the
 * chosen index into PopupHelp's static fields before showing PopupHelp, because PopupHelp builds
 * its localization keys from those statics in UpdateContent.
 */
using UnityEngine;
using I2.Loc;

namespace BraneBex
{
    public class PageHelpBehaviour : Popup
    {
        [Tooltip("la category genre Things_To_Know")]
        public string helpCategory = string.Empty;

        public void OpenPopup(int helpIndex)
        {
            PopupHelp.helpCategory = helpCategory;
            PopupHelp.helpIndex = helpIndex;
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupHelp).Name, false);
        }

        public override void BackTrigger()
        {
            base.BackTrigger();
        }
    }
}
