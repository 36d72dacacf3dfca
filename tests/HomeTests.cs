// Jobs J11-J19: the home screen and its navigation, the video ad reward, daily login / daily rush / promo list,
// the events list and announcements, end-of-event rewards, featured-weapon chests, leaderboards and reward
// tables, lives refill and chest/barrack capacity.
using System.Linq;
using BraneBex;
using Bundle = CotcSdk.Bundle;
using CotcSdk.Server;
using GameHost;
using Xunit;
using static Tests.Player;

namespace Tests
{
	public class HomeTests
	{
		// A score on a leaderboard, as the event batches store it.
		static Bundle Score(long score, int characterID, int level)
		{
			Bundle entry = Bundle.CreateObject();
			entry["score"] = score;
			// The info field is JSON text, not a nested bundle; built from two ints, it needs no
			// escaping.
			entry["info"] = "{\"characterID\":" + characterID + ",\"level\":" + level + "}";
			// A fixed timestamp keeps every entry the same from one run to the next.
			entry["timestamp"] = 1500000000000L;
			return entry;
		}

		// A new player closes the day's login reward and its calendar.
		static void CloseDailyLogin()
		{
			// Closing the day's reward opens the calendar, so both taps are needed, in this order.
			Tap("PopupDailyLogin.BackTrigger");
			Tap("PopupDailyLoginAll.BackTrigger");
		}

		[Fact]
		public void HomeShowsThePlayerAndNavigates()
		{
			Player.AtHome();
			string home = Game.Show();
			Assert.Contains("menu: HomeMenu", home);
			Assert.Contains("displayName = Guest", home);
			// N formats a number as the screen shows it, for example 1500 as "1,500".
			Assert.Contains("diamond = " + N(Balance("diamonds")), home);
			// The hero carousel shows the favourite team's mercenaries.
			Assert.Contains("mercLevel = ", home);

			Tap("HomeMenu.GotoMoreEvents");
			Assert.Contains("menu: EventsMenu", Game.Show());
			Tap("Footer.GotoHomeScreen", "true");
			Assert.Contains("menu: HomeMenu", Game.Show());
			Tap("HomeMenu.GotoAchievements");
			Assert.Contains("menu: AchievementsMenu", Game.Show());
			Tap("Footer.GoToCharBox", "true");
			Assert.Contains("menu: CharBoxMenu", Game.Show());
			Tap("Footer.GotoHomeScreen", "true");
			Tap("Header.OpenMenu");
			Assert.Contains("popup: GeneralMenu", Game.Show());
			Tap("GeneralMenu.OpenOptions");
			Assert.Contains("popup: OptionsMenu", Game.Show());
		}

		[Fact]
		public void VideoAdCreditsTheVideoReward()
		{
			Player.AtHome();
			int gold = Balance("gold");
			Tap("HomeMenu.PlayVideoAds");
			Assert.Contains("content = You won 200 gold.", Game.Show());
			Assert.Equal(gold + 200, Balance("gold"));
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("gold = " + N(gold + 200), Game.Show());
		}

		[Fact]
		public void VideoAdWithoutAVideoRewardGivesNothing()
		{
			// The catalogue has no "Video Watching" reward when this device starts the game again.
			Player.AtHome();
			// The action runs on the server before the game opens again, so the game reads the
			// edited catalogue at start.
			Restart(() =>
			{
				Bundle kept = Bundle.CreateArray();
				// Every row whose category is "Video" is dropped; all other rows are kept in their
				// order.
				foreach (Bundle row in Bundle.FromJson(GameServer.Instance.GameVfs["castle_battle_rewards"].AsString()).AsArray())
					if (row["category"].AsString() != "Video") kept.Add(row);
				GameServer.Instance.GameVfs["castle_battle_rewards"] = kept.ToJson();
			});
			// The restarted game can show popups that would otherwise take the next tap.
			ClosePopups();
			int gold = Balance("gold");
			Tap("HomeMenu.PlayVideoAds");
			Assert.DoesNotContain("You won", Game.Show());
			Assert.Equal(gold, Balance("gold"));
		}

		[Fact]
		public void DailyLoginGivesOneRewardADay()
		{
			Player.AtHome();
			Assert.Contains("popup: PopupDailyLogin", Game.Show());
			Assert.Contains("slotDailyBonus/quantity = x300", Game.Show());
			// The first login of a new player stores day 1 on the server.
			Assert.Equal("{\"current_day_id\":1}", Me.Vfs["user_daily_login_success"].AsString());
			Tap("PopupDailyLogin.BackTrigger");
			string calendar = Game.Show();
			Assert.Contains("popup: PopupDailyLoginAll", calendar);
			Assert.Contains("bonusContainer/Child4/quantity = x50", calendar);

			// Back the same day: no second reward.
			Restart();
			// Same day, same stored day id: the server gives nothing more.
			Assert.DoesNotContain("PopupDailyLogin", Game.Show());
			Assert.Equal("{\"current_day_id\":1}", Me.Vfs["user_daily_login_success"].AsString());

			// The next day: the second day's reward.
			int potions = Balance("small_potion");
			// Moving the stored day back by one makes the next start count as a new day, so the
			// reward moves on to day 2 (two small potions).
			Me.Data["daily_login"]["day"] = Me.Data["daily_login"]["day"].AsLong() - 1;
			Restart();
			Assert.Contains("slotDailyBonus/quantity = x2", Game.Show());
			Assert.Equal("{\"current_day_id\":2}", Me.Vfs["user_daily_login_success"].AsString());
			Assert.Equal(potions + 2, Balance("small_potion"));
		}

		[Fact]
		public void DailyRushAndPromoList()
		{
			Player.AtHome();
			CloseDailyLogin();
			Tap("HomeMenu.OpenDailyRush");
			string rush = Game.Show();
			Assert.Contains("popup: PopupDailyRush", rush);
			Assert.Contains("dailyRushRegularDropChanceText = x2.0", rush);
			Assert.Contains("nextDailyRushGoldIncreaseText = x3.0", rush);
			// Opening the daily rush stores its id, 1 here.
			Assert.Equal(1, Me.Vfs["user_datas"]["daily_rush_id"].AsInt());

			Tap("PopupDailyRush.BackTrigger");
			Tap("Footer.GotoHomeScreen", "true");
			Tap("HomeMenu.OpenPromoList");
			Assert.Contains("popup: PopupPromoList", Game.Show());
			Tap("PopupPromoList.OpenDailyDetails");
			Assert.Contains("popup: PopupDailyLoginAll", Game.Show());
		}

		[Fact]
		public void EventsAreListedAndAnnounced()
		{
			Player.AtHome();
			CloseDailyLogin();
			// The first unseen running event is announced on its own.
			Assert.Contains("textTitle = Castle battle", Game.Show());
			// The stored viewed ID keeps this event from being announced again on a later start.
			Assert.Equal(1, Me.Vfs["user_datas"]["castle_battle_Viewed_ID"].AsInt());

			Tap("PopupGenericEvent.BackTrigger");
			Tap("HomeMenu.GotoMoreEvents");
			string events = Game.Show();
			Assert.Contains("towerGates/textEnd = Ends in", events);
			Assert.Contains("questDrop/textEnd = No event running", events);
			Tap("EventsMenu.GotoTowerGates");
			Assert.Contains("textTitle = Tower gates", Game.Show());
			Assert.Equal(1, Me.Vfs["user_datas"]["tower_gates_Viewed_ID"].AsInt());
		}

		[Fact]
		public void AnEventRowWithoutEventSaysSo()
		{
			Player.AtHome();
			CloseDailyLogin();
			Tap("HomeMenu.GotoMoreEvents");
			Tap("EventsMenu.OpenQuestDrop");
			Assert.Contains("title = No event", Game.Show());
		}

		[Fact]
		public void EndedEventRewardsAreGrantedAndShownOnce()
		{
			Player.AtHome();
			CloseDailyLogin();
			// The player had the best score of the ended castle battle 9 (seed), ahead of another player.
			CotcSdk.Server.Player rival = GameServer.Instance.NewPlayer();
			Bundle board = Bundle.CreateObject();
			board[Me.GamerId] = Score(1500, 9, 1);
			board[rival.GamerId] = Score(900, 8, 1);
			// The board's name is the event's name plus its ID, 9 for the ended battle.
			GameServer.Instance.Scores["castleBattle_9"] = board;

			// End rewards are looked for at start, so the game must open again to find the new
			// board.
			Restart();
			string popup = Game.Show();
			Assert.Contains("popup: PopupCastleBattleEndRewards", popup);
			Assert.Contains("textRank = 1", popup);
			Assert.Contains("textScore = 1,500", popup);
			Assert.Contains("gold x2000", popup);
			Bundle message = Me.Data["inbox"].AsArray().Single(m => m["title"].AsString() == "Event rewards");
			Assert.Equal(2000, message["rewards"]["gold"].AsInt());
			// This stored ID is what stops a second grant: the second restart below checks both
			// the popup and the inbox.
			Assert.Equal(9, Me.Vfs["user_datas"]["castle_battle_EndViewed_ID"].AsInt());

			Tap("PopupCastleBattleEndRewards.GotoLeaderboard");
			Assert.Contains("menu: LeaderboardMenu", Game.Show());

			// Seen: not again, and not granted twice.
			Restart();
			Assert.DoesNotContain("PopupCastleBattleEndRewards", Game.Show());
			Assert.Single(Me.Data["inbox"].AsArray(), m => m["title"].AsString() == "Event rewards");
		}

		[Fact]
		public void AReadyWoodChestOpensFreeAndItsTimerStartsAgain()
		{
			Player.AtHome();
			CloseDailyLogin();
			// The wood chest was last opened long ago (stored state): it is ready, so its video button opens it with no ad.
			Me.Vfs["user_datas"]["lastTimeOpen_wood_chest"] = 1;
			Restart();
			Tap("HomeMenu.OpenWeaponFeatured");
			int gold = Balance("gold");
			Tap("PopupChestRewards.OpenChestWithAds", "wood");
			Assert.Contains("popup: PopupFullChestReward", Game.Show());
			Assert.Equal(gold + 200, Balance("gold"));
			// The open stores the current time, which restarts the chest's timer.
			Assert.True(Me.Data["lastTimeOpen_wood_chest"].AsLong() > 1);
			// A free open counts as a plain open, not as an ads open.
			Assert.False(Me.Data.Has("lastTimeOpen_wood_ads_chest"));
		}

		[Fact]
		public void FeaturedWeaponChestsOpenForTheirPrice()
		{
			Player.AtHome();
			CloseDailyLogin();
			Tap("HomeMenu.OpenWeaponFeatured");
			string chests = Game.Show();
			Assert.Contains("weaponName = Dragon bow", chests);
			Assert.Contains("costWoodChest = 500", chests);
			Assert.Contains("costGoldChest = 50", chests);

			int gold = Balance("gold"), diamonds = Balance("diamonds"), owned = PlayerStore.Weapons(Me).AsArray().Count;
			Tap("PopupChestRewards.OpenChest", "wood");
			Assert.Contains("content = Open it now for 500 gold?", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("popup: PopupFullChestReward", Game.Show());
			// The wood chest costs 500 gold and gives 200 back: 300 less in all, as the header
			// shows below.
			Assert.Equal(gold - 500 + 200, Balance("gold"));
			Assert.Equal(1, Me.Balance["OpenWoodChests"].AsInt());
			Assert.Equal(owned + 1, PlayerStore.Weapons(Me).AsArray().Count);
			Tap("PopupFullChestReward.BackTrigger");
			// The first back tap does not leave the reward screen; a second one is needed before
			// the summary of all chest rewards shows.
			Tap("PopupFullChestReward.BackTrigger");
			Assert.Contains("amountGoldText = 200", Game.Show());
			Tap("PopupAllChestRewards.BackTrigger");
			Assert.Contains("gold = " + N(gold - 300), Game.Show());

			// Back home (the refresh announced the next event meanwhile).
			Tap("Footer.GotoHomeScreen", "true");
			Tap("HomeMenu.OpenWeaponFeatured");
			Tap("PopupChestRewards.OpenChest", "gold");
			Tap("PopupGeneral.buttonLeft");
			Assert.Equal(diamonds - 50, Balance("diamonds"));
			Assert.Equal(5, Balance("emerald"));
			Assert.Contains(PlayerStore.Weapons(Me).AsArray(), w => w["weaponID"].AsInt() == 6);
		}

		[Fact]
		public void AGoldChestWithoutDiamondsOffersTheShop()
		{
			Player.AtHome();
			CloseDailyLogin();
			// 20 diamonds is below the gold chest's price of 50.
			Me.Balance["diamonds"] = 20;
			int owned = PlayerStore.Weapons(Me).AsArray().Count;
			Tap("HomeMenu.OpenWeaponFeatured");
			Tap("PopupChestRewards.OpenChest", "gold");
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("title = Not enough diamonds", Game.Show());
			Assert.Equal(20, Balance("diamonds"));
			Assert.Equal(owned, PlayerStore.Weapons(Me).AsArray().Count);
		}

		[Fact]
		public void LeaderboardAndRewardTiers()
		{
			Player.AtHome();
			CloseDailyLogin();
			Bundle board = Bundle.CreateObject();
			board[Me.GamerId] = Score(1200, 9, 3);
			// One rival above the player and one below, so the player ranks 2 and sits in the
			// second row.
			foreach (var (name, score) in new[] { ("Rival Ana", 2500L), ("Rival Bo", 800L) })
			{
				CotcSdk.Server.Player rival = GameServer.Instance.NewPlayer();
				rival.Profile["displayName"] = name;
				board[rival.GamerId] = Score(score, 8, 5);
			}
			// Board 1 is the running castle battle, the one the arena opens.
			GameServer.Instance.Scores["castleBattle_1"] = board;

			Tap("HomeMenu.GotoArena");
			Tap("PopupGenericEvent.GotoLeaderboard");
			string leaderboard = Game.Show();
			Assert.Contains("menu: LeaderboardMenu", leaderboard);
			Assert.Contains("rank = 2", leaderboard);
			Assert.Contains("leaderboard/Child1/BASE_NAME/TEXT = Rival Ana", leaderboard);
			Assert.Contains("leaderboard/Child2/VALUE_PTS = 1,200", leaderboard);
			Assert.Contains("leaderboard/Child3/BASE_NAME/TEXT = Rival Bo", leaderboard);

			Tap("LeaderboardMenu.ShowRewards");
			string tiers = Game.Show();
			Assert.Contains("menu: CastleBattleRewardsList", tiers);
			Assert.Contains("list/Child7/GameObject/ICON_REWARD/TEXT_QTY = x400", tiers);
			Tap("CastleBattleRewardsList.ShowParticipationRewards");
			Assert.Contains("popup: PopupToNextLevel", Game.Show());
		}

		[Fact]
		public void LivesRefillForDiamonds()
		{
			Player.AtHome();
			CloseDailyLogin();
			Tap("Header.OpenPopupLife");
			Assert.Contains("content = Your hearts are already full.", Game.Show());

			// Fewer than full hearts plus a lost-life date make the header show a refill timer.
			Me.Balance["life"] = 2;
			Me.Vfs["user_lost_life_date"] = GameServer.Now();
			Restart();
			int diamonds = Balance("diamonds");
			Assert.Contains("refillLivesTime = ", Game.Show());
			Tap("Header.OpenPopupLife");
			Assert.Contains("content = Refill all your hearts? You have " + diamonds + " diamonds and 0 mini diamonds.", Game.Show());
			Tap("PopupGeneral.buttonRight");
			Assert.Equal(5, Balance("life"));
			// Refilling from 2 hearts to 5 costs 10 diamonds.
			Assert.Equal(diamonds - 10, Balance("diamonds"));
			string header = Game.Show();
			Assert.Contains("diamond = " + N(diamonds - 10), header);
			Assert.DoesNotContain("refillLivesTime", header);
		}

		[Fact]
		public void LivesWithoutDiamondsLeadToTheShop()
		{
			Player.AtHome();
			CloseDailyLogin();
			Me.Balance["life"] = 2;
			// With no diamonds, the right button leads to the shop instead of refilling.
			Me.Balance["diamonds"] = 0;
			Me.Vfs["user_lost_life_date"] = GameServer.Now();
			Restart();
			Tap("Header.OpenPopupLife");
			Assert.Contains("textButtonRight = Get diamonds", Game.Show());
			Tap("PopupGeneral.buttonRight");
			Assert.Contains("popup: BuyDiamonds", Game.Show());
			Assert.Equal(2, Balance("life"));

			// The general menu's refill offers the same shortcut.
			Restart();
			Tap("Header.OpenMenu");
			Tap("GeneralMenu.OpenBuyLife");
			Tap("PopupGeneral.buttonRight");
			Assert.Contains("popup: BuyDiamonds", Game.Show());
			Assert.Equal(2, Balance("life"));
		}

		[Fact]
		public void ChestAndBarrackCapacityIncrease()
		{
			Player.AtHome();
			CloseDailyLogin();
			int diamonds = Balance("diamonds"), weapons = Balance("max_weapons"), mercenaries = Balance("max_mercenaries");
			Tap("Header.OpenMenu");
			Tap("GeneralMenu.OpenPopupIncreaseChest");
			Assert.Contains("title = Weapon chest", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			// Each increase adds 5 places for 50 diamonds.
			Assert.Equal(weapons + 5, Balance("max_weapons"));
			Assert.Equal(diamonds - 50, Balance("diamonds"));
			Assert.Contains("diamond = " + N(diamonds - 50), Game.Show());

			Tap("Header.OpenMenu");
			Tap("GeneralMenu.OpenPopupIncreaseBarrack");
			Tap("PopupGeneral.buttonLeft");
			Assert.Equal(mercenaries + 5, Balance("max_mercenaries"));
			// Two increases at 50 each: 100 diamonds in all.
			Assert.Equal(diamonds - 100, Balance("diamonds"));
			Tap("Header.OpenProfil");
			// The profile shows owned weapons over the raised capacity.
			Assert.Contains("nbWeapons = " + PlayerStore.Weapons(Me).AsArray().Count + "/" + (weapons + 5), Game.Show());
		}

		[Fact]
		public void CapacityWithoutDiamondsOffersTheShop()
		{
			Player.AtHome();
			CloseDailyLogin();
			int weapons = Balance("max_weapons");
			// 20 diamonds is below the price of 50, so neither capacity nor diamonds may change.
			Me.Balance["diamonds"] = 20;
			Tap("Header.OpenMenu");
			Tap("GeneralMenu.OpenPopupIncreaseChest");
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("title = Not enough diamonds", Game.Show());
			Assert.Equal(weapons, Balance("max_weapons"));
			Assert.Equal(20, Balance("diamonds"));
		}
	}
}
