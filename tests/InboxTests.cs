// Jobs J45 and J46 (shared/jobs.md): the inbox (accept one, accept all, filter, full barrack or chest) and the
// achievements list, through their screens' handlers. Messages come from the server's welcome inbox or are put
// in the stored state from another sender; the client sees those when its inbox next reloads (accepting a
// message brings back the server's inbox).
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Xunit;
using Game = GameHost.Game;
using static Tests.Player;

namespace Tests
{
	public class InboxTests
	{
		static string T(string term) { return I2.Loc.LocalizationManager.GetTermTranslation(term); }

		static void AtHome()
		{
			Home();
			PopupInboxFilter.sortActif = "ALL";
			AchievementsFilterPopup.sortActif.Clear();
		}

		static int Messages() { return PlayerStore.Inbox(Me).AsArray().Count; }

		static ButtonInboxPrefab Row(int messageId)
		{
			return UnityEngine.Object.FindObjectsOfType<ButtonInboxPrefab>().Single(r => r.gameObject.activeInHierarchy && r.messageID == messageId);
		}

		// The server's welcome message (500 gold), claimed from its row.
		static void AcceptWelcome()
		{
			Row(1).Accept(); Game.Wait();
			Tap("PopupClaim.Accept");
		}

		[Fact]
		public void MessagesAreAcceptedOneAndAll()
		{
			AtHome();
			int known = Messages();
			Send(Message("NEWS", "{\"diamonds\":50}"));
			Send(Message("NEWS", "{\"red_star\":2}"));
			int gold = Balance("gold"), stars = Balance("red_star");
			int diamonds = Balance("diamonds") + PlayerStore.Inbox(Me).AsArray().Sum(m => m["rewards"]["diamonds"].AsInt());
			OpenInbox();
			Assert.Contains("nbTotal = " + known, Game.Show());
			Assert.Contains("title = " + T("News/WELCOME"), Game.Show());

			// The welcome message: its claim popup, then its gold; the two others arrive with the inbox sent back.
			Row(1).Accept(); Game.Wait();
			Assert.Contains("popup: PopupClaim", Game.Show());
			Assert.Contains("qtyReward = x500", Game.Show());
			Tap("PopupClaim.Accept");
			Assert.Contains("nbTotal = " + (known + 1), Game.Show());
			Assert.Equal(gold + 500, Balance("gold"));

			Tap("InboxMenuList.AcceptAll");
			Assert.Contains("popup: PopupInboxAcceptAll", Game.Show());
			Assert.Contains("= x2", Game.Show());
			Tap("PopupInboxAcceptAll.AcceptAll");
			Assert.Contains("nbTotal = 0", Game.Show());
			Assert.Equal(diamonds, Balance("diamonds"));
			Assert.Equal(stars + 2, Balance("red_star"));
			Assert.Empty(PlayerStore.Inbox(Me).AsArray());
		}

		[Fact]
		public void TheFilterShowsOneTypeOfMessage()
		{
			AtHome();
			Bundle weapon = Message("WEAPONS", null);
			weapon["weapon_id"] = InboxRules.HeldWeapon(GameServer.Instance, Me, 5);
			Send(weapon);
			Send(Message("NEWS", "{\"gold\":100}"));
			try
			{
				OpenInbox();
				AcceptWelcome();
				Assert.Contains("nbVisible = " + Messages(), Game.Show());
				Tap("InboxMenuList.OpenFilter");
				Assert.Contains("popup: PopupInboxFilter", Game.Show());
				Tap("PopupInboxFilter.ActiveSort", "WEAPONS");
				Tap("PopupInboxFilter.Validate");
				Assert.Contains("filterText = WEAP", Game.Show());
				Assert.Contains("nbVisible = 1", Game.Show());
				Assert.Contains("nbTotal = " + Messages(), Game.Show());
				Assert.Contains("title = " + T("Weapons/weapon_name_05"), Game.Show());
			}
			finally { PopupInboxFilter.sortActif = "ALL"; }
		}

		[Fact]
		public void AFullBarrackKeepsTheNewMercenaryInTheInbox()
		{
			AtHome();
			// A barrack with no room left (stored state): the mercenary recruited waits in the inbox.
			Me.Balance["max_mercenaries"] = PlayerStore.Mercs(Me).AsArray().Count(m => m["isActivated"].AsBool());
			Tap("HomeMenu.GotoPack");
			Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Tap("PopupGeneral.buttonRight");
			WatchDraw();
			Bundle hero = PlayerStore.Mercs(Me).AsArray().Last();
			Assert.False(hero["isActivated"].AsBool());
			Bundle held = PlayerStore.Inbox(Me).AsArray().Single(m => m["type"].AsString() == "CHARACTERS");
			Assert.Equal(hero["ID"].AsInt(), held["mercenary_id"].AsInt());

			Tap("NavigationManager.GotoHomeScreen");
			OpenInbox();
			Assert.Contains("title = " + T("Mercenaries/merc_name_" + hero["characterID"].AsInt().ToString("D2")), Game.Show());
			Row(held["ID"].AsInt()).Accept(); Game.Wait();
			Assert.Contains("title = " + T("PopUps/Barrack_Full_Warning_Title"), Game.Show());
			Assert.False(PlayerStore.Mercs(Me).AsArray().Last()["isActivated"].AsBool());

			// Room made (more slots for diamonds, from the warning): accepted, the mercenary joins the barrack.
			Tap("PopupGeneral.buttonLeft");
			Tap("PopupGeneral.buttonLeft");
			Row(held["ID"].AsInt()).Accept(); Game.Wait();
			Assert.True(PlayerStore.Mercs(Me).AsArray().Last()["isActivated"].AsBool());
			Assert.DoesNotContain(PlayerStore.Inbox(Me).AsArray(), m => m["type"].AsString() == "CHARACTERS");
		}

		[Fact]
		public void AFullChestWarnsAndAcceptAllLeavesTheWeapon()
		{
			AtHome();
			Bundle weapon = Message("WEAPONS", null);
			weapon["weapon_id"] = InboxRules.HeldWeapon(GameServer.Instance, Me, 5);
			Send(weapon);
			Send(Message("NEWS", "{\"gold\":100}"));
			Me.Balance["max_weapons"] = 0;
			OpenInbox();
			AcceptWelcome();
			Row(weapon["ID"].AsInt()).Accept(); Game.Wait();
			Assert.Contains("title = " + T("PopUps/Chest_Full_Warning_Title"), Game.Show());

			// Accept all takes the gold and leaves the weapon that has no room.
			int gold = Balance("gold");
			Tap("InboxMenuList.AcceptAll");
			Tap("PopupInboxAcceptAll.AcceptAll");
			Assert.Equal(gold + 100, Balance("gold"));
			Assert.Equal(weapon["ID"].AsInt(), PlayerStore.Inbox(Me).AsArray().Single()["ID"].AsInt());
			Assert.Contains("nbTotal = 1", Game.Show());
		}

		[Fact]
		public void AcceptAllDoesNothingForNewsWithoutReward()
		{
			AtHome();
			Send(Message("NEWS", null));
			// Everything else accepted: the news comes back alone with the inbox.
			OpenInbox();
			Tap("InboxMenuList.AcceptAll");
			Tap("PopupInboxAcceptAll.AcceptAll");
			Assert.Equal("NEWS", PlayerStore.Inbox(Me).AsArray().Single()["type"].AsString());
			Tap("InboxMenuList.AcceptAll");
			Assert.DoesNotContain("popup: PopupInboxAcceptAll", Game.Show());
			Assert.Equal(1, Messages());
		}

		[Fact]
		public void AchievementsAreListedByCategoryAndTheirRewardComesByInbox()
		{
			AtHome();
			try
			{
				// One open achievement a kind: the quests' and the chests'.
				Tap("HomeMenu.GotoAchievements");
				Assert.Contains("textAchievementDesc = Open 5 wood chests.", Game.Show());
				Assert.Contains("nbAchievements = 2", Game.Show());
				Assert.Matches("textAchievementDesc = Clear [0-9]+ quests?\\.", Game.Show());
				Tap("AchievementsMenu.OpenFilters");
				Tap("AchievementsFilterPopup.SwapSort", "Chest");
				Tap("AchievementsFilterPopup.Validate");
				Assert.Contains("filterText = ONE", Game.Show());
				Assert.DoesNotMatch("Clear [0-9]+ quest", Game.Show());
				Assert.Contains("textAchievementName = " + T("Achievements/open_wood_chest_5"), Game.Show());
				Assert.Contains("textNbRewards = x10", Game.Show());
			}
			finally { AchievementsFilterPopup.sortActif.Clear(); }

			// Four chests opened before (stored state); the fifth, with an ad, reaches the achievement.
			Me.Balance["OpenWoodChests"] = 4;
			Tap("NavigationManager.GotoHomeScreen");
			Tap("HomeMenu.OpenWeaponFeatured");
			Tap("PopupChestRewards.OpenChestWithAds", "wood");
			Bundle reward = PlayerStore.Inbox(Me).AsArray().Single(m => m["title"].AsString() == "open_wood_chest_5");
			Assert.Equal("ACHIEVEMENTS", reward["type"].AsString());

			int emerald = Balance("emerald");
			Tap("NavigationManager.GotoHomeScreen");
			OpenInbox();
			AcceptWelcome();
			Assert.Contains("listContainerRewardOverview/prefabLineReward(Clone) = Open 5 wood chests.", Game.Show());
			Tap("InboxMenuList.HidePopupRewardOverview");
			Row(reward["ID"].AsInt()).Accept(); Game.Wait();
			Tap("PopupClaim.Accept");
			Assert.Equal(emerald + 10, Balance("emerald"));
		}
	}
}
