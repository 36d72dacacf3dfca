/*
 * Popup paging through localized help entries. The static helpCategory and helpIndex, set by
 * callers such as PageHelpBehaviour before showing, form term keys like "Help/<category>_Title_NN"
 * and "_Body_NN". Next and Previous change the index and redraw. Each arrow is shown only when the
 * neighbouring title term translates to a non-empty string.
 */
using UnityEngine;
using TMPro;
using I2.Loc;

namespace BraneBex
{
    public class PopupHelp : Popup
    {
        new public static string scene = "Popup_HELP";
        public TMP_Text title;
        public TMP_Text body;
        /// <summary>
        /// Static, so the last index viewed persists between openings unless a caller resets it.
        /// </summary>
        public static int helpIndex = 0;
        public GameObject btnNext;
        public GameObject btnPrevious;
        public static string helpCategory = "QUICK";

        public override void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            UpdateContent();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            // Example: category "QUICK" and index 3 read "Help/QUICK_Title_03" and
            // "Help/QUICK_Body_03".
            title.text = LocalizationManager.GetTermTranslation("Help/" + helpCategory + "_Title_" + helpIndex.ToString("D2"));
            body.text = LocalizationManager.GetTermTranslation("Help/" + helpCategory + "_Body_" + helpIndex.ToString("D2"));


            string loc = LocalizationManager.GetTermTranslation("Help/" + helpCategory + "_Title_" + (helpIndex + 1).ToString("D2"));
            // An empty translation for the next title hides the Next arrow, so paging stops at the
            // last entry.
            if (loc == string.Empty)
            {
                btnNext.SetActive(false);
            }
            else
            {
                btnNext.SetActive(true);
            }

            // At index 0 this asks for "_Title_-01", so Previous shows only if such a term
            // translates to non-empty text.
            loc = LocalizationManager.GetTermTranslation("Help/" + helpCategory + "_Title_" + (helpIndex - 1).ToString("D2"));
            if (loc == string.Empty)
            {
                btnPrevious.SetActive(false);
            }
            else
            {
                btnPrevious.SetActive(true);
            }
        }

        public void Next()
        {
            helpIndex++;
            UpdateContent();
        }

        public void Previous()
        {
            helpIndex--;
            UpdateContent();
        }

        /// <summary>
        /// Ignored until the popup is ready and while it is locked; otherwise it only hides the
        /// popup.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
