using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using CotcSdk;

namespace BraneBex
{
	/// <summary>
	/// First screen of a player with no stored login (or whose auto-login failed): play as a
	/// guest, log in to an e-mail account, or get one back with a reset code. A login goes on to
	/// the data loading (CheckFileMenu), which starts once CotCManager has a Gamer.
	/// </summary>
	public class Login : Page
	{
		/// <summary>
		/// E-mail and password of an e-mail account
		/// </summary>
		public InputField email;
		public InputField password;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();
			email.text = string.Empty;
			password.text = string.Empty;
		}

		/// <summary>
		/// [UI Callback] Plays without an account: the stored guest session if there is one, else
		/// a new guest.
		/// </summary>
		public void OnClickPlayAsGuest()
		{
			// No password: CotCManager does not try an e-mail login.
			Singleton<PersistentDatasManager>.Instance.user_password = string.Empty;
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<CotCManager>.Instance.ConnectPlayer(CbkLogin);
		}

		/// <summary>
		/// [UI Callback] Logs in to the e-mail account typed; it is then kept for the next starts.
		/// </summary>
		public void OnClickLogin()
		{
			string mail = email.text.Trim();
			if (!mail.IsValid())
			{
				ShowError("PopUps/Email_Invalid_Title", "PopUps/Email_Invalid_Body");
				return;
			}
			if (password.text.Length < 3)
			{
				ShowError("PopUps/Password_Invalid_Title", "PopUps/Password_Invalid_Body");
				return;
			}

			// CotCManager logs in the e-mail account set here and stores its session.
			PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
			datas.user_id = mail;
			datas.user_password = password.text;
			datas.user_login_network = LoginNetwork.ColdCraft;
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<CotCManager>.Instance.ConnectPlayer(CbkLogin);
		}

		/// <summary>
		/// [UI Callback] Mails a reset code for the e-mail typed; PopupRecover then takes the code
		/// and a new password.
		/// </summary>
		public void OnClickForgotPassword()
		{
			string mail = email.text.Trim();
			if (!mail.IsValid())
			{
				ShowError("PopUps/Email_Invalid_Title", "PopUps/Email_Invalid_Body");
				return;
			}
			// The account got back is this e-mail one.
			Singleton<PersistentDatasManager>.Instance.user_id = mail;
			Singleton<CotCManager>.Instance.ForgetPassword(mail);
		}

		/// <summary>
		/// CheckFileMenu is shown by ConnectPlayer on success.
		/// </summary>
		private void CbkLogin(bool success)
		{
			Singleton<MenuManager>.Instance.UnlockMenu();
			if (!success)
			{
				// A refused password must not be tried again by the next login.
				Singleton<PersistentDatasManager>.Instance.user_password = string.Empty;
				ShowError("PopUps/Login_Failed_Title", "PopUps/Login_Failed_Body");
			}
		}

		private void ShowError(string title, string body)
		{
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text = LocalizationManager.GetTermTranslation(title);
			popupScript.content.text = LocalizationManager.GetTermTranslation(body);
			popupScript.buttonRight.gameObject.SetActive(false);
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
			popupScript.SetCallbackLeft(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}

		/// <summary>
		/// Nothing before the first screen.
		/// </summary>
		public override void BackTrigger()
		{
		}
	}
}
