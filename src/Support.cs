/*
 * Support popup. Enter fills the user id field with the current gamer id from CotCManager, and
 * Send passes the typed message to Utility.EmailUs. BackTrigger hides the popup only once it is
 * ready and not locked.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    public class Support : Popup
    {
        public InputField userID;
        public TMP_InputField content;
        new public static string scene = "Popup_SUPPORT";

        public override void Awake()
        {
            nameID = typeof(Support).Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            // Filled on every Enter, so the id field always shows the currently logged-in gamer's
            // id.
            userID.text = Singleton<CotCManager>.Instance.Gamer.GamerId;
        }

        public void Send()
        {
            Utility.EmailUs(content.text);
        }

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
