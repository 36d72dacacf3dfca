/*
 * Row view for one ally, pending request or blacklisted player. Its buttons become
 * AlliesManager.ChangeAllyFriendship calls with an action word and the row's allyCode. Delete and
 * blacklist first go through a yes/no confirmation on the shared general popup, while decline and
 * accept act at once.
 */
using System;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;

namespace BraneBex
{
	public class FriendItemScript : MonoBehaviour
	{
		public Button buttonDecline;
		public Button buttonDelete;
		public Button buttonAccept;
		public Button buttonBlacklist;

		public Button buttonTchat;
		public GameObject notifTchat;
		public TMP_Text notifTchatCount;

		public TMP_Text lastLogin;
		public ButtonCharacterList iconCharacter;
		public TMP_Text friendName;
		public TMP_Text friendRank;
		public FriendsMenu mFriendsMenu;


		/// <summary>
		/// The button handlers read both codes, so they must be assigned before the row is used.
		/// allyCode identifies the player for friendship changes and chat, and allyGamerId is
		/// handed to the infos callback.
		/// </summary>
		public String allyCode{ get; set; }
		public String allyGamerId { get; set; }
		public Action<string> onShowInfos;
        void Start ()
        {

        }

		public void EnableForBlacklistState()
		{
			if(buttonBlacklist != null)
				buttonBlacklist.gameObject.SetActive(true);
		}

		//Boutons
		public void OnDecline()
		{
			Singleton<AlliesManager>.Instance.ChangeAllyFriendship("refuse",allyCode);
		}

		public void OnDelete()
		{
			PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			// The general popup is shared, so every caption and callback is set again on each
			// call. The No button only closes it.
			popup.buttonRight.gameObject.SetActive(true);
			popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_NO");
			popup.SetCallbackRight(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popup);
			});
			
			popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_YES");
			popup.buttonLeft.gameObject.SetActive(true);
			// Yes first gets the hide callback and then, through AddCallbackLeft, the remove
			// request, so confirming closes the popup and asks for removal.
			popup.SetCallbackLeft(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popup);
			});
			popup.AddCallbackLeft(() =>
			{
				Singleton<AlliesManager>.Instance.ChangeAllyFriendship("remove", allyCode);
			});
			popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Delete_Title");
			popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Delete_Body");

			Singleton<MenuManager>.Instance.ShowPopup(popup);
		}

		public void OnBlacklist()
		{
			PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popup.buttonRight.gameObject.SetActive(true);
			popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_NO");
			popup.SetCallbackRight(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popup);
			});

			popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_YES");
			popup.buttonLeft.gameObject.SetActive(true);
			popup.SetCallbackLeft(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popup);
			});
			popup.AddCallbackLeft(() =>
			{
				Singleton<AlliesManager>.Instance.ChangeAllyFriendship("blacklist", allyCode);
			});
			popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Blacklist_Body");
			popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Blacklist_Title");

			Singleton<MenuManager>.Instance.ShowPopup(popup);
		}

		public void OnAccept()
		{
			Singleton<AlliesManager>.Instance.ChangeAllyFriendship("accept",allyCode);
		}
		
		public void OnStartFight()
		{
			// Does nothing when no infos handler has been attached.
			if(onShowInfos != null)
				onShowInfos(allyGamerId);
		}
		
		public void OnTchat()
		{
			// Opens chat keyed by allyCode, not gamerId, and hides this row's unread badge right
			// away.
			Singleton<TchatManager>.Instance.InitTchatWith(allyCode);
			notifTchat.SetActive(false);
		}
	}
}
