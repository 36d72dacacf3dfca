using I2.Loc;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class RaidBossAlliesItemPrefab: FriendItemScript 
	{
        //---------------------------------------------
        // Public Variables
        //---------------------------------------------

        public GameObject buttonInvitation;
        public TMP_Text totalAllyPoints;
        public TMP_Text allyPointsToClaimed;
        public GameObject sharingInfos;
        public GameObject teamLeaderIcon;

        //---------------------------------------------
        // Liked Item Methods
        //---------------------------------------------

        public void OnDecline()
        {
			// Acts on allyCode, which this prefab inherits and is set from the list data; a
			// missing code is passed on to the manager unchanged.
			Singleton<RaidBossManager>.Instance.ChangeAllyState("refuse", allyCode);
		}

		public void OnDelete(){
			PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popup.buttonRight.gameObject.SetActive(true);
			popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_NO");
			popup.SetCallbackRight(() => {
					Singleton<MenuManager>.Instance.HidePopup(popup);
				});
			popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_YES");
			popup.buttonLeft.gameObject.SetActive(true);
			// The Yes button first hides the popup, then AddCallbackLeft appends the removal, so
			// both run on the left button.
			popup.SetCallbackLeft(() => {
					Singleton<MenuManager>.Instance.HidePopup(popup);
				});
			popup.AddCallbackLeft(() => {
					Singleton<RaidBossManager>.Instance.ChangeAllyState("remove", allyCode);
				});
			popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidAllies_Confirm_Delete_Title");
			popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidAllies_Confirm_Delete_Body");
			Singleton<MenuManager>.Instance.ShowPopup(popup);
		}

		public void OnAccept()
		{
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.SetInfos("", LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Team_Accept"), LocalizationManager.GetTermTranslation("UI/BTN_OK"), LocalizationManager.GetTermTranslation("UI/BTN_CANCEL"));
			popupScript.buttonLeft.gameObject.SetActive( true );
			popupScript.buttonRight.gameObject.SetActive( true );
			// Close and Cancel only hide the popup. Only the left button sends "accept".
			popupScript.SetCallbackClose(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
			popupScript.SetCallbackRight(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
			popupScript.SetCallbackLeft(OnAcceptOk);
			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}
		private void OnAcceptOk()
		{
			Singleton<RaidBossManager>.Instance.ChangeAllyState("accept", allyCode);
		}

		public void OnStartFight()
		{
            // Does nothing if no onShowInfos handler is assigned.
            if (onShowInfos != null)
            {
                onShowInfos(allyGamerId);
            }
		}

		public void OnInvite()
		{
			Singleton<RaidBossManager>.Instance.InviteAlly(allyCode);
        }

        public void OnCollect()
        {
            List<string> allies_gamerId = new List<string>();

            // Claims for this one ally only, through the same manager call as the page's claim-all
            // button.
            allies_gamerId.Add(allyGamerId);

            Singleton<RaidBossManager>.Instance.ClaimSharingPoints(allies_gamerId);
        }
    }
}
