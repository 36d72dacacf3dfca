// Jobs J11-J19: the home screen and its navigation, the video ad reward, daily login / daily rush / promo list,
// the events list and announcements, end-of-event rewards, featured-weapon chests, leaderboards and reward
// tables, lives refill and chest/barrack capacity.
using System.Linq;
using BraneBex;
using Bundle = CotcSdk.Bundle;
using CotcSdk.Server;
using GameHost;
using Xunit;

namespace Tests
{
	public class HomeTests
	{
		static CotcSdk.Server.Player Me()
		{
			return GameServer.Instance.FindPlayer(CotCManager.Instance.Gamer.GamerId);
		}

		static int Balance(string unit)
		{
			return Me().Balance[unit].AsInt();
		}

		static string N(int value)
		{
			return value.ToString("N00", Utility.GetCurrentCultureInfo());
		}

		// The same device opened again (the server keeps what it stored): the player comes back to the home screen.
		static void Reboot(string dataFolder)
		{
			GameServer.Instance.Save();
			Player.Start(dataFolder);
			Game.Tap("CheckFileMenu.GotToHome");
			Game.Wait();
		}

		// A score on a leaderboard, as the event batches store it.
		static Bundle Score(long score, int characterID, int level)
		{
			Bundle entry = Bundle.CreateObject();
			entry["score"] = score;
			entry["info"] = "{\"characterID\":" + characterID + ",\"level\":" + level + "}";
			entry["timestamp"] = 1500000000000L;
			return entry;
		}

		// A new player closes the day's login reward and its calendar.
		static void CloseDailyLogin()
		{
			Game.Tap("PopupDailyLogin.BackTrigger");
			Game.Wait();
			Game.Tap("PopupDailyLoginAll.BackTrigger");
			Game.Wait();
		}

		[Fact]
		public void HomeShowsThePlayerAndNavigates()
		{
			Player.AtHome();
			string home = Game.Show();
			Assert.Contains("menu: HomeMenu", home);
			Assert.Contains("displayName = Guest", home);
			Assert.Contains("diamond = " + N(Balance("diamonds")), home);
			// The hero carousel shows the favourite team's mercenaries.
			Assert.Contains("mercLevel = ", home);

			Game.Tap("HomeMenu.GotoMoreEvents");
			Game.Wait();
			Assert.Contains("menu: EventsMenu", Game.Show());
			Game.Tap("Footer.GotoHomeScreen", "true");
			Game.Wait();
			Assert.Contains("menu: HomeMenu", Game.Show());
			Game.Tap("HomeMenu.GotoAchievements");
			Game.Wait();
			Assert.Contains("menu: AchievementsMenu", Game.Show());
			Game.Tap("Footer.GoToCharBox", "true");
			Game.Wait();
			Assert.Contains("menu: CharBoxMenu", Game.Show());
			Game.Tap("Footer.GotoHomeScreen", "true");
			Game.Wait();
			Game.Tap("Header.OpenMenu");
			Game.Wait();
			Assert.Contains("popup: GeneralMenu", Game.Show());
			Game.Tap("GeneralMenu.OpenOptions");
			Game.Wait();
			Assert.Contains("popup: OptionsMenu", Game.Show());
		}

		[Fact]
		public void VideoAdCreditsTheVideoReward()
		{
			Player.AtHome();
			int gold = Balance("gold");
			Game.Tap("HomeMenu.PlayVideoAds");
			Game.Wait();
			Assert.Contains("content = You won 200 gold.", Game.Show());
			Assert.Equal(gold + 200, Balance("gold"));
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Contains("gold = " + N(gold + 200), Game.Show());
		}

		[Fact]
		public void VideoAdWithoutAVideoRewardGivesNothing()
		{
			// The catalogue has no "Video Watching" reward when this device starts the game.
			Player.Start();
			Bundle kept = Bundle.CreateArray();
			foreach (Bundle row in Bundle.FromJson(GameServer.Instance.GameVfs["castle_battle_rewards"].AsString()).AsArray())
				if (row["category"].AsString() != "Video") kept.Add(row);
			GameServer.Instance.GameVfs["castle_battle_rewards"] = kept.ToJson();
			Game.Tap("Login.OnClickPlayAsGuest");
			Game.Wait();
			UnityEngine.PlayerPrefs.SetInt("tuto_step", 13);
			Game.Tap("CheckFileMenu.GotToHome");
			Game.Wait();
			Game.Tap("PopupLegals.Accept");
			Game.Wait();
			CloseDailyLogin();
			int gold = Balance("gold");
			Game.Tap("HomeMenu.PlayVideoAds");
			Game.Wait();
			Assert.DoesNotContain("You won", Game.Show());
			Assert.Equal(gold, Balance("gold"));
		}

		[Fact]
		public void DailyLoginGivesOneRewardADay()
		{
			string data = Player.AtHome();
			Assert.Contains("popup: PopupDailyLogin", Game.Show());
			Assert.Contains("slotDailyBonus/quantity = x300", Game.Show());
			Assert.Equal("{\"current_day_id\":1}", Me().Vfs["user_daily_login_success"].AsString());
			Game.Tap("PopupDailyLogin.BackTrigger");
			Game.Wait();
			string calendar = Game.Show();
			Assert.Contains("popup: PopupDailyLoginAll", calendar);
			Assert.Contains("bonusContainer/Child4/quantity = x50", calendar);

			// Back the same day: no second reward.
			Reboot(data);
			Assert.DoesNotContain("PopupDailyLogin", Game.Show());
			Assert.Equal("{\"current_day_id\":1}", Me().Vfs["user_daily_login_success"].AsString());

			// The next day: the second day's reward.
			int potions = Balance("small_potion");
			Me().Data["daily_login"]["day"] = Me().Data["daily_login"]["day"].AsLong() - 1;
			Reboot(data);
			Assert.Contains("slotDailyBonus/quantity = x2", Game.Show());
			Assert.Equal("{\"current_day_id\":2}", Me().Vfs["user_daily_login_success"].AsString());
			Assert.Equal(potions + 2, Balance("small_potion"));
		}

		[Fact]
		public void DailyRushAndPromoList()
		{
			Player.AtHome();
			CloseDailyLogin();
			Game.Tap("HomeMenu.OpenDailyRush");
			Game.Wait();
			string rush = Game.Show();
			Assert.Contains("popup: PopupDailyRush", rush);
			Assert.Contains("dailyRushRegularDropChanceText = x2.0", rush);
			Assert.Contains("nextDailyRushGoldIncreaseText = x3.0", rush);
			Assert.Equal(1, Me().Vfs["user_datas"]["daily_rush_id"].AsInt());

			Game.Tap("PopupDailyRush.BackTrigger");
			Game.Wait();
			Game.Tap("Footer.GotoHomeScreen", "true");
			Game.Wait();
			Game.Tap("HomeMenu.OpenPromoList");
			Game.Wait();
			Assert.Contains("popup: PopupPromoList", Game.Show());
			Game.Tap("PopupPromoList.OpenDailyDetails");
			Game.Wait();
			Assert.Contains("popup: PopupDailyLoginAll", Game.Show());
		}

		[Fact]
		public void EventsAreListedAndAnnounced()
		{
			Player.AtHome();
			CloseDailyLogin();
			// The first unseen running event is announced on its own.
			Assert.Contains("textTitle = Castle battle", Game.Show());
			Assert.Equal(1, Me().Vfs["user_datas"]["castle_battle_Viewed_ID"].AsInt());

			Game.Tap("PopupGenericEvent.BackTrigger");
			Game.Wait();
			Game.Tap("HomeMenu.GotoMoreEvents");
			Game.Wait();
			string events = Game.Show();
			Assert.Contains("towerGates/textEnd = Ends in", events);
			Assert.Contains("questDrop/textEnd = No event running", events);
			Game.Tap("EventsMenu.GotoTowerGates");
			Game.Wait();
			Assert.Contains("textTitle = Tower gates", Game.Show());
			Assert.Equal(1, Me().Vfs["user_datas"]["tower_gates_Viewed_ID"].AsInt());
		}

		[Fact]
		public void AnEventRowWithoutEventSaysSo()
		{
			Player.AtHome();
			CloseDailyLogin();
			Game.Tap("HomeMenu.GotoMoreEvents");
			Game.Wait();
			Game.Tap("EventsMenu.OpenQuestDrop");
			Game.Wait();
			Assert.Contains("title = No event", Game.Show());
		}

		[Fact]
		public void EndedEventRewardsAreGrantedAndShownOnce()
		{
			string data = Player.AtHome();
			CloseDailyLogin();
			// The player had the best score of the ended castle battle 9 (seed), ahead of another player.
			CotcSdk.Server.Player rival = GameServer.Instance.NewPlayer();
			Bundle board = Bundle.CreateObject();
			board[Me().GamerId] = Score(1500, 9, 1);
			board[rival.GamerId] = Score(900, 8, 1);
			GameServer.Instance.Scores["castleBattle_9"] = board;

			Reboot(data);
			string popup = Game.Show();
			Assert.Contains("popup: PopupCastleBattleEndRewards", popup);
			Assert.Contains("textRank = 1", popup);
			Assert.Contains("textScore = 1,500", popup);
			Assert.Contains("gold x2000", popup);
			Bundle message = Me().Data["inbox"].AsArray().Single(m => m["title"].AsString() == "Event rewards");
			Assert.Equal(2000, message["rewards"]["gold"].AsInt());
			Assert.Equal(9, Me().Vfs["user_datas"]["castle_battle_EndViewed_ID"].AsInt());

			Game.Tap("PopupCastleBattleEndRewards.GotoLeaderboard");
			Game.Wait();
			Assert.Contains("menu: LeaderboardMenu", Game.Show());

			// Seen: not again, and not granted twice.
			Reboot(data);
			Assert.DoesNotContain("PopupCastleBattleEndRewards", Game.Show());
			Assert.Single(Me().Data["inbox"].AsArray(), m => m["title"].AsString() == "Event rewards");
		}

		[Fact]
		public void FeaturedWeaponChestsOpenForTheirPrice()
		{
			Player.AtHome();
			CloseDailyLogin();
			Game.Tap("HomeMenu.OpenWeaponFeatured");
			Game.Wait();
			string chests = Game.Show();
			Assert.Contains("weaponName = Dragon bow", chests);
			Assert.Contains("costWoodChest = 500", chests);
			Assert.Contains("costGoldChest = 50", chests);

			int gold = Balance("gold"), diamonds = Balance("diamonds"), owned = PlayerStore.Weapons(Me()).AsArray().Count;
			Game.Tap("PopupChestRewards.OpenChest", "wood");
			Game.Wait();
			Assert.Contains("content = Open it now for 500 gold?", Game.Show());
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Contains("popup: PopupFullChestReward", Game.Show());
			Assert.Equal(gold - 500 + 200, Balance("gold"));
			Assert.Equal(1, Me().Balance["OpenWoodChests"].AsInt());
			Assert.Equal(owned + 1, PlayerStore.Weapons(Me()).AsArray().Count);
			Game.Tap("PopupFullChestReward.BackTrigger");
			Game.Wait();
			Game.Tap("PopupFullChestReward.BackTrigger");
			Game.Wait();
			Assert.Contains("amountGoldText = 200", Game.Show());
			Game.Tap("PopupAllChestRewards.BackTrigger");
			Game.Wait();
			Assert.Contains("gold = " + N(gold - 300), Game.Show());

			// Back home (the refresh announced the next event meanwhile).
			Game.Tap("Footer.GotoHomeScreen", "true");
			Game.Wait();
			Game.Tap("HomeMenu.OpenWeaponFeatured");
			Game.Wait();
			Game.Tap("PopupChestRewards.OpenChest", "gold");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Equal(diamonds - 50, Balance("diamonds"));
			Assert.Equal(5, Balance("emerald"));
			Assert.Contains(PlayerStore.Weapons(Me()).AsArray(), w => w["weaponID"].AsInt() == 6);
		}

		[Fact]
		public void AGoldChestWithoutDiamondsOffersTheShop()
		{
			Player.AtHome();
			CloseDailyLogin();
			Me().Balance["diamonds"] = 20;
			int owned = PlayerStore.Weapons(Me()).AsArray().Count;
			Game.Tap("HomeMenu.OpenWeaponFeatured");
			Game.Wait();
			Game.Tap("PopupChestRewards.OpenChest", "gold");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Contains("title = Not enough diamonds", Game.Show());
			Assert.Equal(20, Balance("diamonds"));
			Assert.Equal(owned, PlayerStore.Weapons(Me()).AsArray().Count);
		}

		[Fact]
		public void LeaderboardAndRewardTiers()
		{
			Player.AtHome();
			CloseDailyLogin();
			Bundle board = Bundle.CreateObject();
			board[Me().GamerId] = Score(1200, 9, 3);
			foreach (var (name, score) in new[] { ("Rival Ana", 2500L), ("Rival Bo", 800L) })
			{
				CotcSdk.Server.Player rival = GameServer.Instance.NewPlayer();
				rival.Profile["displayName"] = name;
				board[rival.GamerId] = Score(score, 8, 5);
			}
			GameServer.Instance.Scores["castleBattle_1"] = board;

			Game.Tap("HomeMenu.GotoArena");
			Game.Wait();
			Game.Tap("PopupGenericEvent.GotoLeaderboard");
			Game.Wait();
			string leaderboard = Game.Show();
			Assert.Contains("menu: LeaderboardMenu", leaderboard);
			Assert.Contains("rank = 2", leaderboard);
			Assert.Contains("leaderboard/Child1/BASE_NAME/TEXT = Rival Ana", leaderboard);
			Assert.Contains("leaderboard/Child2/VALUE_PTS = 1,200", leaderboard);
			Assert.Contains("leaderboard/Child3/BASE_NAME/TEXT = Rival Bo", leaderboard);

			Game.Tap("LeaderboardMenu.ShowRewards");
			Game.Wait();
			string tiers = Game.Show();
			Assert.Contains("menu: CastleBattleRewardsList", tiers);
			Assert.Contains("list/Child7/GameObject/ICON_REWARD/TEXT_QTY = x400", tiers);
			Game.Tap("CastleBattleRewardsList.ShowParticipationRewards");
			Game.Wait();
			Assert.Contains("popup: PopupToNextLevel", Game.Show());
		}

		[Fact]
		public void LivesRefillForDiamonds()
		{
			string data = Player.AtHome();
			CloseDailyLogin();
			Game.Tap("Header.OpenPopupLife");
			Game.Wait();
			Assert.Contains("content = Your hearts are already full.", Game.Show());

			Me().Balance["life"] = 2;
			Me().Vfs["user_lost_life_date"] = GameServer.Now();
			Reboot(data);
			int diamonds = Balance("diamonds");
			Assert.Contains("refillLivesTime = ", Game.Show());
			Game.Tap("Header.OpenPopupLife");
			Game.Wait();
			Assert.Contains("content = Refill all your hearts? You have " + diamonds + " diamonds and 0 mini diamonds.", Game.Show());
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Assert.Equal(5, Balance("life"));
			Assert.Equal(diamonds - 10, Balance("diamonds"));
			string header = Game.Show();
			Assert.Contains("diamond = " + N(diamonds - 10), header);
			Assert.DoesNotContain("refillLivesTime", header);
		}

		[Fact]
		public void LivesWithoutDiamondsLeadToTheShop()
		{
			string data = Player.AtHome();
			CloseDailyLogin();
			Me().Balance["life"] = 2;
			Me().Balance["diamonds"] = 0;
			Me().Vfs["user_lost_life_date"] = GameServer.Now();
			Reboot(data);
			Game.Tap("Header.OpenPopupLife");
			Game.Wait();
			Assert.Contains("textButtonRight = Get diamonds", Game.Show());
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Assert.Contains("popup: BuyDiamonds", Game.Show());
			Assert.Equal(2, Balance("life"));
		}

		[Fact]
		public void ChestAndBarrackCapacityIncrease()
		{
			Player.AtHome();
			CloseDailyLogin();
			int diamonds = Balance("diamonds"), weapons = Balance("max_weapons"), mercenaries = Balance("max_mercenaries");
			Game.Tap("Header.OpenMenu");
			Game.Wait();
			Game.Tap("GeneralMenu.OpenPopupIncreaseChest");
			Game.Wait();
			Assert.Contains("title = Weapon chest", Game.Show());
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Equal(weapons + 5, Balance("max_weapons"));
			Assert.Equal(diamonds - 50, Balance("diamonds"));
			Assert.Contains("diamond = " + N(diamonds - 50), Game.Show());

			Game.Tap("Header.OpenMenu");
			Game.Wait();
			Game.Tap("GeneralMenu.OpenPopupIncreaseBarrack");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Equal(mercenaries + 5, Balance("max_mercenaries"));
			Assert.Equal(diamonds - 100, Balance("diamonds"));
			Game.Tap("Header.OpenProfil");
			Game.Wait();
			Assert.Contains("nbWeapons = " + PlayerStore.Weapons(Me()).AsArray().Count + "/" + (weapons + 5), Game.Show());
		}

		[Fact]
		public void CapacityWithoutDiamondsOffersTheShop()
		{
			Player.AtHome();
			CloseDailyLogin();
			int weapons = Balance("max_weapons");
			Me().Balance["diamonds"] = 20;
			Game.Tap("Header.OpenMenu");
			Game.Wait();
			Game.Tap("GeneralMenu.OpenPopupIncreaseChest");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Contains("title = Not enough diamonds", Game.Show());
			Assert.Equal(weapons, Balance("max_weapons"));
			Assert.Equal(20, Balance("diamonds"));
		}
	}
}
