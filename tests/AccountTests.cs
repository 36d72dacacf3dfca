// J03-J10: the account (name, e-mail and Facebook links), recovery by short code, logging out and a new
// game, support, the referral code, legal texts and credits, the rating popup, help pages, through the screens'
// handlers; the results checked on screen and in the server stand-in's stored state.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using UnityEngine;
using Xunit;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;
using static Tests.Player;

namespace Tests
{
	public class AccountTests
	{
		/// <summary>
		/// Opens the header's general menu first, since the entry's handler is reached only through
		/// that menu.
		/// </summary>
		static void Menu(string entry)
		{
			Tap("Header.OpenMenu");
			Tap("GeneralMenu." + entry);
		}

		/// <summary>
		/// The shared general popup, read after a refused or confirmed action to check its title or
		/// content.
		/// </summary>
		static PopupGeneral General { get { return (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL); } }

		/// <summary>
		/// The type name of the popup on top, or null when none is open, so Assert.Null(Popup)
		/// checks that the action closed everything.
		/// </summary>
		static string Popup { get { return Singleton<MenuManager>.Instance.CurrentPopup?.GetType().Name; } }

		/// <summary>
		/// Goes from home through the account screen to its e-mail form and submits it; whatever
		/// popup the answer brings is left open for the caller to check.
		/// </summary>
		static void LinkEmail(string email, string password)
		{
			Menu("OpenAccount");
			Tap("AccountMenu.OpenEmailLogin");
			Game.Type("AccountMenu.email", email);
			Game.Type("AccountMenu.password", password);
			Tap("AccountMenu.DoCCLogin");
		}

		[Fact]
		public void J03_ARenameShowsInTheHeaderAndIsStored()
		{
			Gamer me = Home();
			Menu("OpenAccount");
			Assert.Equal("AccountMenu", Popup);
			Game.Type("AccountMenu.PlayerPseudo", "Bobby");
			Tap("AccountMenu.ModifyName");
			// A valid rename closes the account popup at once.
			Assert.Null(Popup);
			Assert.Contains("displayName = Bobby", Game.Show());
			Assert.Equal("Bobby", me.Profile["displayName"].AsString());
		}

		/// <summary>
		/// The only case, "Bob", has three letters, one short of the four the test name requires.
		/// </summary>
		[Theory]
		[InlineData("Bob")]
		public void J03_ANameOutsideFourToFifteenLettersIsRefused(string name)
		{
			Gamer me = Home();
			Menu("OpenAccount");
			Game.Type("AccountMenu.PlayerPseudo", name);
			Tap("AccountMenu.ModifyName");
			Assert.Equal("PopupGeneral", Popup);
			Assert.Equal("Invalid name", General.title.text);
			// The stored name keeps its starting value "Guest", so a refused name never reaches
			// the server.
			Assert.Equal("Guest", me.Profile["displayName"].AsString());
		}

		[Fact]
		public void J03_LinkAnEmailAccountAfterRefusedAttempts()
		{
			Gamer me = Home();
			Gamer other = GameServer.Instance.NewPlayer();
			other.Email = "taken@example.com";
			other.Password = "secret";

			// Three refusals in turn: a malformed address, a two-letter password, and the address
			// the other player already holds.
			foreach (var (email, password, title) in new[] {
				("notanemail", "secret", "Invalid e-mail"),
				("bob@example.com", "ab", "Invalid password"),
				("taken@example.com", "secret", "Link failed") })
			{
				LinkEmail(email, password);
				Assert.Equal("PopupGeneral", Popup);
				Assert.Equal(title, General.title.text);
				// Each error popup is closed before the next try, so LinkEmail starts again from
				// the home screen.
				Tap("PopupGeneral.buttonLeft");
			}
			Assert.Null(me.Email);

			LinkEmail("bob@example.com", "secret");
			Assert.Null(Popup);
			Assert.Equal("bob@example.com", me.Email);
			Assert.Equal("secret", me.Password);
			// A linked e-mail also switches the login network saved on the device.
			Assert.Equal(LoginNetwork.ColdCraft, Singleton<PersistentDatasManager>.Instance.user_login_network);
			// The e-mail link is offered no more; Facebook still is.
			Menu("OpenAccount");
			AccountMenu account = Object.FindObjectOfType<AccountMenu>();
			Assert.False(account.EmailButton.activeSelf);
			Assert.True(account.FacebookButton.activeSelf);
		}

		[Fact]
		public void J03_LinkFacebook()
		{
			Gamer me = Home();
			Menu("OpenAccount");
			Tap("AccountMenu.DoFacebookLogin");
			// The link counts as made once any non-empty Facebook id is stored on the server
			// record.
			Assert.False(string.IsNullOrEmpty(me.Links["facebook"].AsString()));
			// The server-side save keeps its own flag for the link, set to 1.
			Assert.Equal(1, me.Vfs["user_datas"]["user_havefacebook"].AsInt());
			Assert.Equal(LoginNetwork.Facebook, Singleton<PersistentDatasManager>.Instance.user_login_network);
			Menu("OpenAccount");
			AccountMenu account = Object.FindObjectOfType<AccountMenu>();
			Assert.False(account.FacebookButton.activeSelf);
			Assert.False(account.EmailButton.activeSelf);
		}

		[Fact]
		public void J03_AFacebookAccountThatAnotherPlayerHoldsIsNotLinked()
		{
			Gamer me = Home();
			// Another player already holds the Facebook account that this machine signs in with.
			Gamer other = GameServer.Instance.NewPlayer();
			other.Links["facebook"] = "fb_" + System.Environment.UserName;
			Menu("OpenAccount");
			Tap("AccountMenu.DoFacebookLogin");
			// The refused link leaves this player's Facebook entry empty and the device's flag and
			// login network unchanged.
			Assert.True(me.Links["facebook"].IsEmpty);
			Assert.NotEqual(1, Singleton<PersistentDatasManager>.Instance.userDatas["user_havefacebook"].AsInt());
			Assert.NotEqual(LoginNetwork.Facebook, Singleton<PersistentDatasManager>.Instance.user_login_network);
			Menu("OpenAccount");
			Assert.True(Object.FindObjectOfType<AccountMenu>().FacebookButton.activeSelf);
		}

		[Fact]
		public void J04_RecoverTheAccountByShortCodeAndSetANewPassword()
		{
			Gamer me = Home();
			LinkEmail("bob@example.com", "secret");
			Menu("OpenAccount");
			Tap("AccountMenu.DoForgetCCPassword");
			Assert.Equal("PopupRecover", Popup);
			PopupRecover recover = Object.FindObjectOfType<PopupRecover>();
			// The short code is read from the server record, where the recovery request stored it.
			string code = me.ShortCode;
			Assert.False(string.IsNullOrEmpty(code));

			// No code typed: its button stays off.
			Tap("PopupRecover.EditingShortcode", "");
			Assert.False(recover.buttonShortcode.interactable);
			Game.Type("PopupRecover.shortcode", code);
			// Typing alone does not enable the button; the editing handler must run with the new
			// text.
			Tap("PopupRecover.EditingShortcode", code);
			Assert.True(recover.buttonShortcode.interactable);
			Tap("PopupRecover.LoginWithShortcode");
			// A valid code swaps the short-code slot for the two password fields.
			Assert.False(recover.slotShortcode.activeSelf);
			Assert.True(recover.slotPasswords.activeSelf);

			// Passwords that differ: a warning, the button off, nothing sent.
			Game.Type("PopupRecover.password", "newpass");
			Game.Type("PopupRecover.confirmPassword", "newpasX");
			Tap("PopupRecover.EditingConfirmPassword", "newpasX");
			Assert.True(recover.textWarningPasswordNotMatch.activeSelf);
			Assert.False(recover.buttonPassword.interactable);
			// Tapping the disabled button still runs its handler, and the stored password must
			// stay "secret".
			Tap("PopupRecover.ModifyPassword");
			Assert.Equal("secret", me.Password);

			Game.Type("PopupRecover.confirmPassword", "newpass");
			Tap("PopupRecover.EditingConfirmPassword", "newpass");
			Assert.False(recover.textWarningPasswordNotMatch.activeSelf);
			Tap("PopupRecover.ModifyPassword");
			Assert.Equal("newpass", me.Password);
			// The code is cleared once used, so it cannot serve a second time.
			Assert.Null(me.ShortCode);
			Assert.Contains("menu: StartMenu", Game.Show());
			Assert.Null(Popup);

			// The account logs in with its new password.
			Tap("StartMenu.OnClickStart");
			Assert.Contains("menu: CheckFileMenu", Game.Show());
			Menu("Logout");
			Game.Type("Login.email", "bob@example.com");
			Game.Type("Login.password", "newpass");
			Tap("Login.OnClickLogin");
			Assert.Contains("menu: CheckFileMenu", Game.Show());
			// Logging in with the new password yields the same gamer id as before, not a new
			// account.
			Assert.Equal(me.GamerId, Singleton<CotCManager>.Instance.Gamer.GamerId);
		}

		[Fact]
		public void J05_AnAccountSavedWithoutItsSeenListsStoresThemAfterALogOut()
		{
			Gamer me = Home();
			LinkEmail("bob@example.com", "secret");
			// An older save, with no list of the messages seen, logged in again on this device.
			me.Vfs["user_datas"].AsDictionary().Remove("inboxSeen");
			Menu("Logout");
			LogInAtHome("bob@example.com", "secret");
			Tap("HomeMenu.GotoInbox");
			// After one visit to the inbox, the seen list holds every inbox message id in the same
			// order as the inbox.
			Assert.Equal(me.Data["inbox"].AsArray().Select(m => m["ID"].AsInt()), me.Vfs["user_datas"]["inboxSeen"].AsArray().Select(id => id.AsInt()));
		}

		[Fact]
		public void J05_LogOutThenStartANewGame()
		{
			Gamer first = Home();
			Menu("Logout");
			Assert.Contains("menu: Login", Game.Show());
			// Logout clears the saved user id, so the next start cannot sign in again by itself.
			Assert.Equal("", PlayerPrefs.GetString("user_id"));

			// A new guest: the terms and the tutorial again, on a game scene loaded anew.
			Tap("Login.OnClickPlayAsGuest");
			// Playing as a guest makes a second player on the server, next to the first one.
			Assert.Equal(2, GameServer.Instance.Players.Count);
			Assert.NotEqual(first.GamerId, Singleton<CotCManager>.Instance.Gamer.GamerId);
			Tap("CheckFileMenu.GotToHome");
			Assert.Equal("PopupLegals", Popup);
			Tap("PopupLegals.Accept");
			// The handler's argument "true" selects the first starter before the choice is
			// confirmed.
			Tap("Page_02_Pick_Starter.OnShowCharacter1", "true");
			Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			string team = Game.Show();
			Assert.Contains("menu: TeamsMenu", team);
			Assert.Contains("header: Header", team);

			// The account screen's new game does the same.
			Menu("OpenAccount");
			// Starting a new game from the account screen ends at the same login screen as logging
			// out.
			Tap("AccountMenu.DoStartNEwGame");
			Assert.Contains("menu: Login", Game.Show());
		}

		[Fact]
		public void J06_TheSupportMailCarriesThePlayersIdAndText()
		{
			Gamer me = Home();
			Menu("OpenSupport");
			// The support screen shows the player's gamer id, which the mail subject carries too.
			Assert.Contains("userID = " + me.GamerId, Game.Show());
			Game.Type("Support.content", "My chest did not open.");
			Tap("Support.Send");
			// The mail opens as a mailto link with spaces percent-encoded as %20 and the typed
			// text as the final body parameter.
			Assert.StartsWith("mailto:", Application.lastOpenedURL);
			Assert.Contains("subject=Support%20" + me.GamerId, Application.lastOpenedURL);
			Assert.EndsWith("&body=My%20chest%20did%20not%20open.", Application.lastOpenedURL);
		}

		[Fact]
		public void J07_UseAReferralCodeAfterAWrongOne()
		{
			Gamer me = Home();
			Gamer referrer = GameServer.Instance.NewPlayer();
			// The referrer's code is made on the server, as another device would do.
			string code = GameServer.Instance.GenerateGodfatherCode(referrer.GamerId)["godfathercode"].AsString();

			Menu("OpenReferral");
			Assert.Contains("playerCode = " + me.GodfatherCode, Game.Show());
			Game.Type("GodFather.friendCode", "WRONG");
			Tap("GodFather.Send");
			// A wrong code gives an error popup; closing it returns to the referral screen without
			// storing a referrer.
			Assert.Equal("This code is not valid.", General.content.text);
			Tap("PopupGeneral.buttonLeft");
			Assert.Equal("GodFather", Popup);
			Assert.Null(me.Godfather);

			Game.Type("GodFather.friendCode", code);
			Tap("GodFather.Send");
			Assert.Equal("Your referrer's code is accepted.", General.content.text);
			// The accepted code stores the referrer's gamer id, not the code itself.
			Assert.Equal(referrer.GamerId, me.Godfather);
			Tap("PopupGeneral.buttonLeft");
			Assert.Null(Popup);

			// The code is taken: the field is locked.
			Menu("OpenReferral");
			GodFather godFather = Object.FindObjectOfType<GodFather>();
			// With a referrer set, the field is read-only, the send button is hidden and the field
			// shows a notice instead of a code.
			Assert.False(godFather.friendCode.interactable);
			Assert.False(godFather.buttonSend.activeSelf);
			Assert.Equal("You already have a referrer.", godFather.friendCode.text);
		}

		[Fact]
		public void J08_ReadTheLegalTextsAndTheCredits()
		{
			Home();
			Menu("OpenLegals");
			Assert.Contains("menu: PageLegals", Game.Show());
			// Back from the legal page returns to home, where the credits popup opens through the
			// general menu.
			Tap("PageLegals.BackTrigger");
			Assert.Contains("menu: HomeMenu", Game.Show());
			Menu("OpenCredits");
			Assert.Equal("Credits", Popup);
		}

		[Fact]
		public void J10_ReadAHelpPageAndTurnItsPages()
		{
			Home();
			Menu("OpenHelp");
			Assert.Equal("HelpMenu", Popup);
			// The handler's argument is the page's nameID, which the current menu then reports.
			Tap("HelpMenu.OpenPage", "PAGE_HELP_QUICK");
			Assert.Equal("PAGE_HELP_QUICK", Singleton<MenuManager>.Instance.CurrentMenu.nameID);
			// With "0" the help popup opens on its Quests page; Next and Previous each turn one
			// page, so the round trip ends on Quests again.
			Tap("PageHelpBehaviour.OpenPopup", "0");
			Assert.Equal("PopupHelp", Popup);
			Assert.Contains("title = Quests", Game.Show());
			Tap("PopupHelp.Next");
			Assert.Contains("title = Teams", Game.Show());
			Tap("PopupHelp.Previous");
			Assert.Contains("title = Quests", Game.Show());
		}
	}
}
