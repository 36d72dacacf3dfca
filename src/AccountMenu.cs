/*
 * Shows the account popup, where a connected player sets a display name and attaches Facebook or
 * email and password credentials, and where a disconnected player logs in. Enter fetches the
 * display name from the server profile and then calls UpdateContent, which picks the visible
 * buttons and containers from three things: whether a Gamer exists, the stored login network, and
 * the "user_havefacebook" flag in userDatas. The Facebook and email callbacks link or convert the
 * account through the CotC SDK. On success they update the persisted data and end in ModifyName,
 * which saves the name and closes the popup. Each failure reuses the shared general popup with
 * localized text and a single OK button.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using I2.Loc;
using BraneBex;
using CotcSdk;
using CotcSdk.FacebookIntegration;



namespace BraneBex
{
  public class AccountMenu : Popup
  {
    /// <summary>
    /// Reference to email input field for user login screen
    /// </summary>
    public InputField email;

    /// <summary>
    /// Reference to password input field for user login screen
    /// </summary>
    public InputField password;

    /// <summary>
    /// A container with all login new account elements
    /// </summary>
    public GameObject EmailLoginContainer;

    /// <summary>
    /// Input field holding the player's display name
    /// </summary>
    public InputField PlayerPseudo;

    /// <summary>
    /// Button to log in with Facebook
    /// </summary>
    public GameObject FacebookButton;

    /// <summary>
    /// Button to open the email login options
    /// </summary>
    public GameObject EmailButton;

    /// <summary>
    /// Text explaining why the player should log in
    /// </summary>
    public GameObject TextExplainLogin;

    /// <summary>
    /// Label of the login / save name button
    /// </summary>
    public Text TextLoginButtonAnonyme;

    /// <summary>
    /// A container with the display name elements
    /// </summary>
    public GameObject containerPseudo;
    #region Callback functions


    public override void Awake()
    {
      // nameID becomes the runtime type name, "AccountMenu", set before base.Awake runs. This
      // matches the typeof(X).Name keys that MenuManager lookups use elsewhere, such as
      // GetMenu(typeof(BuyDiamonds).Name).
      nameID = GetType().Name;
      base.Awake();
    }
    public override void Leave()
    {
      base.Leave();
      // Clearing the fields on leave keeps a typed name, email or password from showing up the
      // next time the popup opens.
      PlayerPseudo.text = string.Empty;
      email.text = string.Empty;
      password.text = string.Empty;
    }
    public override void Enter()
    {
      /// When the popup menu shows up
      base.Enter();
      // The profile is requested only when the SDK is running and a Gamer is connected. If the
      // request completes after UpdateContent has run, its displayName replaces the locally stored
      // user_name that UpdateContent writes into the same field.
      if (CotCManager.Instance.cotcRunning && CotCManager.Instance.Gamer != null )
      {
        CotCManager.Instance.Gamer.Profile.Get().Done((GamerProfile profil) => {
          PlayerPseudo.text = (string)profil["displayName"];
        });                        
      }else
      {
        PlayerPseudo.text = string.Empty;
      }
      
      UpdateContent();
    }

    public override void UpdateContent()
    {
      base.UpdateContent();
      // UpdateContent first sets every element to a default for the connected state or the
      // disconnected state, then hides or shows individual elements according to the login
      // network.
      LoginNetwork user_login_network = PersistentDatasManager.Instance.user_login_network;

      if (CotCManager.Instance.Gamer != null)
      {
        EmailLoginContainer.SetActive(false);
        FacebookButton.SetActive(true);
        EmailButton.SetActive(true);
        TextExplainLogin.SetActive(true);
        PlayerPseudo.text = PersistentDatasManager.Instance.user_name;
        // The flag defaults to 0 when the key is absent, and the stored value is cast to int. Only
        // the value 1 counts as a linked Facebook account.
        int haveFacebook = 0;
        if(PersistentDatasManager.Instance.userDatas.Has("user_havefacebook"))
        {
          haveFacebook = (int)PersistentDatasManager.Instance.userDatas["user_havefacebook"];
        }

        // Worked case for a connected player: network ColdCraft with haveFacebook 0 shows the
        // Facebook button, hides the email button and the explanation text, and labels the button
        // "SAVE NAME". Network Facebook, or haveFacebook 1, hides both login buttons.
        if(user_login_network == LoginNetwork.Facebook || haveFacebook == 1)
        {
          FacebookButton.SetActive(false);
          EmailButton.SetActive(false);
        }
        if(user_login_network == LoginNetwork.ColdCraft)
        {
          EmailButton.SetActive(false);
        }

        if(user_login_network == LoginNetwork.ColdCraft || haveFacebook == 1 ||user_login_network == LoginNetwork.Facebook)
        {
          TextExplainLogin.SetActive(false);
        }
        containerPseudo.SetActive(true);
        TextLoginButtonAnonyme.text = "SAVE NAME";

      }else
      {
        // When disconnected, at most one login route is shown. A Facebook network shows only the
        // Facebook button, a ColdCraft network shows only the email button, and any other network
        // shows the name container with a "LOGIN" label.
        EmailLoginContainer.SetActive(false);
        FacebookButton.SetActive(false);
        EmailButton.SetActive(false);
        TextExplainLogin.SetActive(false);
        containerPseudo.SetActive(false);
        if(user_login_network == LoginNetwork.Facebook)
        {
          FacebookButton.SetActive(true);
        }
        else if(user_login_network == LoginNetwork.ColdCraft)
        {
          EmailButton.SetActive(true);
        }else
        {
          containerPseudo.SetActive(true);
          TextLoginButtonAnonyme.text = "LOGIN";
        }

      }

    }


    #endregion


    #region Button Callbacks

    /// <summary>
    /// [UI Callback] When the players click on the email login options
    /// </summary>
    public void OpenEmailLogin()
    {
      // The email form and the name container are shown exclusively; CloseEmailLogin reverses
      // this.
      EmailLoginContainer.SetActive(true);
      containerPseudo.SetActive(false);
    }
    public void CloseEmailLogin()
    {
      EmailLoginContainer.SetActive(false);
      containerPseudo.SetActive(true);
    }
    /// <summary>
    /// [UI Callback] Try to log in the player with Facebook
    /// </summary>
    public void DoFacebookLogin ()
		{

			// Linking and converting both act on the current Gamer, so without a connection the
			// method logs an error and does nothing.
			if (CotCManager.Instance.Gamer == null) { Utility.LogError("Trying to convert account for a disconnect user"); return; }

			LoginNetwork user_login_network = PersistentDatasManager.Instance.user_login_network;
			
			// The flag is read the same way as in UpdateContent, so a Facebook login is attempted
			// only when the flag is not 1.
			int haveFacebook = 0;
			if(PersistentDatasManager.Instance.userDatas.Has("user_havefacebook"))
			{
				haveFacebook = (int)PersistentDatasManager.Instance.userDatas["user_havefacebook"];
			}

			if (user_login_network == LoginNetwork.Facebook)
			{
			}
			else if (user_login_network != LoginNetwork.Facebook)
			{
				// An email account that has no Facebook link gets Facebook linked to it as an
				// extra credential, and the stored login network stays ColdCraft.
				if(user_login_network == LoginNetwork.ColdCraft && haveFacebook != 1)
				{

					CotcFacebookIntegration cotcFB = FindObjectOfType<CotcFacebookIntegration>();
					// The Facebook login requests these three permissions; the returned token
					// supplies the user id and token string passed to the CotC account call.
					cotcFB.LoginToFacebook(new List<string>() { "public_profile", "email", "user_friends" })
					.Catch(ex=>
					{
						CotcException cotcEx = ex as CotcException;                            
						Utility.LogError("Failed to login: "+cotcEx.ErrorCode+" ("+cotcEx.HttpStatusCode+")");  
						PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
						popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Title");
						popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Body");
						popupScript.buttonRight.gameObject.SetActive(false);
						popupScript.buttonLeft.gameObject.SetActive(true);
						popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
						popupScript.SetCallbackLeft(() =>
							{
								MenuManager.Instance.HidePopup(popupScript);
							});
						MenuManager.Instance.ShowPopup(popupScript);

					})
					.Then (aToken => {
						string fbId = aToken.UserId;
						string fbToken = aToken.TokenString;
						return Singleton<CotCManager>.Instance.Gamer.Account.Link (LoginNetwork.Facebook, fbId, fbToken);
					})
						.Done(result =>
					{
						// Setting the flag to 1 hides the Facebook button on the next
						// UpdateContent. ModifyName then saves the current name field, or shows
						// the name error popup if its length is out of range.
						PersistentDatasManager.Instance.userDatas["user_havefacebook"] = 1;
						ModifyName();
					});   
				}else if(haveFacebook != 1)
				{

					// Any other network without a Facebook link has the account converted to
					// Facebook, so the stored login network also becomes Facebook on success.
					CotcFacebookIntegration cotcFB = FindObjectOfType<CotcFacebookIntegration>();
					cotcFB.LoginToFacebook(new List<string>() { "public_profile", "email", "user_friends" })
					.Catch(ex=>
					{
						CotcException cotcEx = ex as CotcException;                            
						Utility.LogError("Failed to login: "+cotcEx.ErrorCode+" ("+cotcEx.HttpStatusCode+")");  
						PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
						popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Title");
						popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Body");
						popupScript.buttonRight.gameObject.SetActive(false);
						popupScript.buttonLeft.gameObject.SetActive(true);
						popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
						popupScript.SetCallbackLeft(() =>
							{
								MenuManager.Instance.HidePopup(popupScript);
							});
						MenuManager.Instance.ShowPopup(popupScript);

					})
						.Then (aToken => {
						string fbId = aToken.UserId;
						string fbToken = aToken.TokenString;
						return Singleton<CotCManager>.Instance.Gamer.Account.Convert(LoginNetwork.Facebook, fbId, fbToken);
					})
						.Done(result =>
					{
						PersistentDatasManager.Instance.user_login_network = LoginNetwork.Facebook; 
						PersistentDatasManager.Instance.userDatas["user_havefacebook"] = 1;
						ModifyName();
					});  
				}
			
			}


		}

		/// <summary>
		/// [UI Callback] Try to log in the player with email and password if available
		/// </summary>
		public void DoCCLogin ()
		{
			if (CotCManager.Instance.Gamer == null) { Utility.LogError("Trying to convert account for a disconnect user"); return;}
			// The locals shadow the input-field members, so this.email and this.password are used
			// to read the fields.
			string email = this.email.text;
			string password = this.password.text;

			// Validation stops at the first failure. The email goes through the IsValid string
			// extension, and a password shorter than three characters is rejected: "ab" fails and
			// "abc" passes.
			if(!email.IsValid())
			{
				PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Email_Invalid_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Email_Invalid_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popupScript.SetCallbackLeft(() =>
					{
						MenuManager.Instance.HidePopup(popupScript);
					});
				MenuManager.Instance.ShowPopup(popupScript);
				return;
			}

			if(password.Length<3)
			{
				PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Password_Invalid_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Password_Invalid_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popupScript.SetCallbackLeft(() =>
					{
						MenuManager.Instance.HidePopup(popupScript);
					});
				MenuManager.Instance.ShowPopup(popupScript);
				return;
			}

			LoginNetwork user_login_network = PersistentDatasManager.Instance.user_login_network;
			// A conversion to an email account happens only when the stored network is neither
			// ColdCraft nor Facebook.
			if (user_login_network == LoginNetwork.ColdCraft)
			{
			}else if (user_login_network != LoginNetwork.Facebook)
			{
					Singleton<CotCManager>.Instance.Gamer.Account.Convert(LoginNetwork.ColdCraft, email, password).Catch(ex=>
					{
						CotcException cotcEx = ex as CotcException;                            
						Utility.LogError("Failed to login: "+cotcEx.ErrorCode+" ("+cotcEx.HttpStatusCode+")");  
						PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
						popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Title");
						popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Facebook_Link_Account_Error_Body");
						popupScript.buttonRight.gameObject.SetActive(false);
						popupScript.buttonLeft.gameObject.SetActive(true);
						popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
						popupScript.SetCallbackLeft(() =>
							{
								MenuManager.Instance.HidePopup(popupScript);
							});
						MenuManager.Instance.ShowPopup(popupScript);
					})
					.Done(result =>
					{
						// On success the credentials and the ColdCraft network are stored and
						// saved before ModifyName runs.
						PersistentDatasManager.Instance.user_id = email;
						PersistentDatasManager.Instance.user_password = password;
						PersistentDatasManager.Instance.user_login_network = LoginNetwork.ColdCraft;
						PersistentDatasManager.Instance.save();
						ModifyName();
					});
			}
		}

    /// <summary>
    /// [UI Callback] Ask for a password reset for the stored email
    /// </summary>
    public void DoForgetCCPassword ()
    {
      // The reset uses the stored user_id, which DoCCLogin sets on success, not the text in the
      // email field.
      string email = PersistentDatasManager.Instance.user_id;
      Singleton<CotCManager>.Instance.ForgetPassword(email);
    }

    private void CbkLogin(bool success)
    {	
      // On success the start menu is shown; otherwise GameManager waits for a connection with no
      // callback.
      if (success)
      {	
	      MenuManager.Instance.ShowMenu(typeof(StartMenu).Name);
      }
      else
      {
          GameManager.Instance.WaitForConnection(null);
      }
    }

    /// <summary>
    /// [UI Callback] Log out to start a new game
    /// </summary>
	  public void DoStartNEwGame()
	  {
      Singleton<CotCManager>.Instance.Logout();
	  }

    /// <summary>
    /// Redirect to the Help menu.
    /// </summary>
    public void OpenHelp()
    {
      MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name);
    }
    /// <summary>
    /// [UI Callback] Save the player's display name, or log in if not connected.
    /// </summary>
    public void ModifyName()
    {
      if(CotCManager.Instance.Gamer != null)
      {
        // A name must be 4 to 15 characters long: "abc" (3) is rejected, "abcd" (4) is accepted
        // and a 16-character name is rejected.
        if(PlayerPseudo.text.Length >3 && PlayerPseudo.text.Length <16)
        {
          Bundle b = Bundle.CreateObject();
          b["displayName"] = PlayerPseudo.text;
          // The server profile is updated first; the local name, both saves, hiding the popup and
          // refreshing the menus happen only once the request succeeds.
          CotCManager.Instance.Gamer.Profile.Set(b).Catch(ex=>
          {
            CotcException cotcEx = ex as CotcException;                            
            Utility.LogError("Failed to login: "+cotcEx.ErrorCode+" ("+cotcEx.HttpStatusCode+")");
          })
          .Done(result =>
          {
            PersistentDatasManager.Instance.user_name = PlayerPseudo.text;
            PersistentDatasManager.Instance.save();
            PersistentDatasManager.Instance.SaveUserDatas();
            MenuManager.Instance.HidePopup();
            MenuManager.Instance.UpdateContent();
          });
        }else
        {
            PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
            popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/UserName_Invalid_Title");
            popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/UserName_Invalid_Body");
            popupScript.buttonRight.gameObject.SetActive(false);
            popupScript.buttonLeft.gameObject.SetActive(true);
            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
            popupScript.SetCallbackLeft(() =>
              {
                MenuManager.Instance.HidePopup(popupScript);
              });
            MenuManager.Instance.ShowPopup(popupScript); 
        }
      }else
      {
        // With no Gamer the button acts as a login, and MenuManager's UpdateContentCbk is passed
        // as the completion callback.
        Singleton<CotCManager>.Instance.DoLogin(Singleton<MenuManager>.Instance.UpdateContentCbk);
      }
    }
    


    #endregion   

    public static string scene = "Page_ACCOUNT_MENU";

    public override void BackTrigger()
    {
      // On Leave the popup
      base.BackTrigger();
    }
  }
}
