/*
 * Prompts the player to rate the game: accepting opens the store page, clears the pending-popup
 * flag and saves an EvalAccept flag in user data, while Cancel or back input hides the popup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupEval : Popup
    {
        public static string scene = "Popup_EVAL";

        public PopupEval(){
        }

        public override void Awake()
        {
            // Set before base.Awake runs, using the runtime type name.
            nameID = GetType().Name;
            base.Awake();
        }

        public void OpenStorePage(){
            Singleton<CotCManager>.Instance.OpenStorePage(true);
            Singleton<GameManager>.Instance.willShowPopupEval = false;
            // Saved right after, so the acceptance persists.
            Singleton<PersistentDatasManager>.Instance.userDatas["EvalAccept"] = true;
            Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
        }   

        public void Cancel(){
            Singleton<MenuManager>.Instance.HidePopup(this, false, null);
        }

        public override void BackTrigger()
        {
            // Back input is ignored until the popup is ready and while it is locked.
            if (isReady && !isLocked())
            {
                Cancel();
            }
        }
    }

} // Namespace BraneBex
