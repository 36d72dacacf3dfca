/*
 * Popup of general options whose buttons each open another popup or menu through MenuManager, or
 * hand off to a manager for chests, barracks, lives or logout. Opening a full menu (friends,
 * legals) also hides this popup, while the other buttons stack a popup on top of it. The
 * daily-event button is enabled on Enter from the daily login data and checked again, together
 * with its end date, when pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using static BraneBex.Utility;

namespace BraneBex
{
	public class GeneralMenu : Popup 
	{
        public Button dailyEvent;
        public static string scene = "Page_MENU";
        
        public override void Awake()
		{
            // nameID comes from the runtime type name and is set before base.Awake runs.
            nameID = GetType().Name;
            base.Awake();
        }
		
		public override void Enter()
		{
			base.Enter();

            // The button is usable only when daily login data exists and its daily_login_id is
            // nonzero; the end date is not checked here but in OpenDailyDetails.
            if (EventManager.Instance.mDailyLogin != null && EventManager.Instance.mDailyLogin["daily_login_id"] != 0)
            {
                dailyEvent.interactable = true;
            }
            else
            {
                dailyEvent.interactable = false;
            }
        }

        public void OpenPopupIncreaseChest()
        {
            GameManager.Instance.OpenPopupIncreaseChest();
        }

        public void OpenPopupIncreaseBarrack()
        {
            GameManager.Instance.OpenPopupIncreaseBarrack();
        }

        public void Logout()
        {
            CotCManager.Instance.Logout();
        }

        public void OpenFriends()
        {
            // The full menu is shown first and this popup is hidden afterwards.
            MenuManager.Instance.ShowMenu(typeof(AlliesMenu).Name);
            MenuManager.Instance.HidePopup(this);
        }

        public void OpenCredits()
        {
            MenuManager.Instance.ShowPopup(typeof(Credits).Name);
        }

        public void OpenLegals()
        {
            MenuManager.Instance.ShowMenu(typeof(PageLegals).Name);
            MenuManager.Instance.HidePopup(this);
        }

        public void OpenSupport()
        {
            MenuManager.Instance.ShowPopup(typeof(Support).Name);
        }

        public void OpenHelp()
        {
            MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name);
        }

        public void OpenAccount()
        {
            MenuManager.Instance.ShowPopup(typeof(AccountMenu).Name);
        }

        public void OpenBuyDiam()
        {
            MenuManager.Instance.ShowPopup(typeof(BuyDiamonds).Name);
        }

        public void OpenOptions()
        {
            MenuManager.Instance.ShowPopup(typeof(OptionsMenu).Name);
        }

        public void OpenDailyDetails()
        {
            if (EventManager.Instance.mDailyLogin != null && EventManager.Instance.mDailyLogin["daily_login_id"] != 0)
            {
                // dl_end_date is read as Unix time and compared with the UTC clock. An event that
                // has already ended disables the button instead of opening the popup, and missing
                // data or a zero id does the same.
                System.DateTime endDail = Utility.FromUnixTime((long)EventManager.Instance.mDailyLogin["dl_end_date"]);
                if (endDail > System.DateTime.UtcNow)
                {
                    MenuManager.Instance.ShowPopup(typeof(PopupDailyLoginAll).Name);
                }
                else
                {
                    dailyEvent.interactable = false;
                }
            }
            else
            {
                dailyEvent.interactable = false;
            }
        }

        public void OpenBuyLife()
        {
            CastleBattleManager.Instance.OpenPopupBuyLife();

        }

        public void OpenReferral()
        {
            MenuManager.Instance.ShowPopup(typeof(GodFather).Name);
        }       

        public override void BackTrigger()
        {
            base.BackTrigger();
        }
    }
}
