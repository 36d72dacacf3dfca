/*
 * Referral popup that shows the player's own referral code and takes a friend's code. Enter sends
 * two requests, one for a generated code and one for the current godfather, and each result
 * updates the form when it arrives; if a godfather is returned, the entry controls are locked.
 * Send submits the friend code, shows an error popup on HTTP 400 and a success popup on success.
 * The success popup's buttons reload mercenaries and inbox. Other failures open Support through
 * WaitForConnection and report to Crashlytics.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CotcSdk;
using I2.Loc;

namespace BraneBex
{
	public class GodFather : Popup {
        public InputField playerCode;
		public TMP_InputField friendCode;
		public GameObject buttonSend;
		public GameObject labelEnterFriendCode;
		public GameObject labelAlreadyAccept;
		public GameObject labelRewardsDesc;

		public override void Awake () {
			nameID = GetType ().Name;
			base.Awake ();
		}

		public override void Enter () {
			base.Enter ();
            // This text stays until GenerateCode completes, and it remains if the call fails.
            playerCode.text = "Generated Code";

            // Catch logs the error, passes opening Support to WaitForConnection and reports to
            // Crashlytics. Done receives the code on success.
            Singleton<CotCManager>.Instance.Gamer.Godfather.GenerateCode().Catch((ex) => {
				var exept = (CotcException)ex;
				Utility.LogError("Failed: " + exept.ErrorCode + " (" + exept.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection( delegate {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSdk.CotcSettings.Instance.Environments [CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Generate God Father Code", string.Empty + exept.ErrorCode + " " + exept.Message, exept.StackTrace);
			}).Done((result) => {
                playerCode.text = result;
			});

			Singleton<CotCManager>.Instance.Gamer.Godfather.GetGodfather().Catch((ex) => {
				var exept = (CotcException)ex;
				Utility.LogError("Failed: " + exept.ErrorCode + " (" + exept.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(delegate {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSdk.CotcSettings.Instance.Environments [CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get God Father", string.Empty + exept.ErrorCode + " " + exept.Message, exept.StackTrace);
			}).Done((GamerInfo result) => {
				// A non-null GamerId means a godfather was returned, so the field shows a message
				// and sending is disabled. Otherwise the form is enabled.
				if (result.GamerId != null) {
					friendCode.text = LocalizationManager.GetTermTranslation("UI/Send_Referral_Body_05");
					friendCode.interactable = false;
					buttonSend.SetActive (false);
					labelEnterFriendCode.SetActive (false);
					labelAlreadyAccept.SetActive (true);
					labelRewardsDesc.SetActive (false);
				} else {
					friendCode.interactable = true;
					buttonSend.SetActive (true);
					labelEnterFriendCode.SetActive (true);
					labelAlreadyAccept.SetActive (false);
					labelRewardsDesc.SetActive (true);
				}
			});
		}

		public void Send() {
			// Sends the typed text as it is, with no trimming and no empty check.
			Singleton<CotCManager>.Instance.Gamer.Godfather.UseCode(friendCode.text).Catch((ex) => {
				var exept = (CotcException)ex;
				Utility.LogError("Failed: " + exept.ErrorCode + " (" + exept.HttpStatusCode + ")");
				// HTTP 400 is treated as a rejected code: it plays an error sound and shows a
				// general popup whose button and close action both reopen this popup. No
				// Crashlytics report is sent.
				if (exept.HttpStatusCode == 400) {
					Singleton<SoundManager>.Instance.PlaySingle(Singleton<GameManager>.Instance.SFXError);
					var popupErrorReferral = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupErrorReferral.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Send_Referral_Title"), LocalizationManager.GetTermTranslation("PopUps/Send_Referral_Body_07"), "YES", "NO");
					popupErrorReferral.buttonRight.gameObject.SetActive(false);
					popupErrorReferral.buttonLeft.gameObject.SetActive(true);
					popupErrorReferral.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Button");
					popupErrorReferral.SetCallbackLeft(delegate {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(GodFather).Name, true);
					});
					popupErrorReferral.SetCallbackClose(delegate {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(GodFather).Name, true);
					});
					Singleton<MenuManager>.Instance.ShowPopup(popupErrorReferral, true);
				} else {
					Singleton<GameManager>.Instance.WaitForConnection( delegate {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});
					Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSdk.CotcSettings.Instance.Environments [CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " God Father Send", string.Empty + exept.ErrorCode + " " + exept.Message, exept.StackTrace);
				}
			}).Done((result) => {
				// On success the form is locked as in Enter. The popup ends up showing the
				// Send_Referral_Body_06 term because that content is assigned last.
				if (result.Successful) {
					var popupSuccessPopup = ((PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
					popupSuccessPopup.title.text = LocalizationManager.GetTermTranslation("PopUps/Send_Referral_Title");
					popupSuccessPopup.content.text = LocalizationManager.GetTermTranslation("Notifications/Referal_Reward_Received");
					popupSuccessPopup.buttonRight.gameObject.SetActive(false);
					popupSuccessPopup.buttonLeft.gameObject.SetActive(true);
					popupSuccessPopup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
					popupSuccessPopup.SetCallbackLeft(UpdateAfterReward);
					popupSuccessPopup.SetCallbackClose(UpdateAfterReward);
					popupSuccessPopup.content.text = LocalizationManager.GetTermTranslation("PopUps/Send_Referral_Body_06");
					Singleton<MenuManager>.Instance.ShowPopup(popupSuccessPopup, true);
					friendCode.text = LocalizationManager.GetTermTranslation("PopUps/Send_Referral_Body_05");
					friendCode.interactable = false;
					buttonSend.SetActive (false);
					labelEnterFriendCode.SetActive (false);
					labelAlreadyAccept.SetActive (true);
					labelRewardsDesc.SetActive (false);
				} else {
					// An unsuccessful result only calls WaitForConnection, with no callback.
					Singleton<GameManager>.Instance.WaitForConnection(null);
				}
			});
		}

		/// <summary>
		/// Hides the popup, queues both reload functions, then starts the queue.
		/// </summary>
		private void UpdateAfterReward() {
			Singleton<MenuManager>.Instance.HidePopup(this);
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserMercenaries);
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
			Singleton<ResourceManager>.Instance.StartLoadFunctionQueue();
		}

		public override void BackTrigger () {
			// Back presses are ignored while the popup isn't ready or is locked.
			if (!isReady || isLocked ()) {
				return;
			}
			Singleton<MenuManager>.Instance.HidePopup(this);
		}
		public static string scene = "Popup_REFERRAL";
	}
}
