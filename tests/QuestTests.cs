// J32-J35: story quests from the chapter list to the rewards.
using System.Linq;
using System.Reflection;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;
using static Tests.Player;
using Xunit.Abstractions;
using Game = GameHost.Game;

namespace Tests
{
	public class QuestTests
	{
		readonly ITestOutputHelper output;
		public QuestTests(ITestOutputHelper output) { this.output = output; }

		static Bundle Vfs(string key) { return Bundle.FromJson(Player.Me.Vfs[key].AsString("{}")); }
		static Bundle ActualQuest(int c, int q) { return Vfs("user_actual_quest" + c + "_" + q); }
		static Bundle Team(int id) { return Vfs("teams")[id]; }

		string Show()
		{
			string shown = Game.Show();
			output.WriteLine(shown);
			return shown;
		}

		static QuestItem QuestButton(int c, int q)
		{
			QuestListingMenu list = Object.FindObjectOfType<QuestListingMenu>();
			ChapterItem[] chapters = (ChapterItem[])typeof(QuestListingMenu).GetField("chapterItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
			return chapters[c].questItem[q];
		}

		// From home to the quest screen of the first chapter's quest q, as a player: the story list (its chapter
		// presentation on the first visit), the chapter header opened, and the button of the quest's row.
		static void OpenQuest(int q)
		{
			Tap("HomeMenu.GotoStory");
			if (MenuManager.Instance.CurrentMenu is ChapterDescription)
			{
				Tap("ChapterDescription.BackTrigger");
			}
			Tap("ChapterHeaderItem.OnPressed");
			Tap("QuestItem[questId=" + (q + 1) + "].action");
		}

		// An upgrade bought in the shop, reached from the confirm popup of quest 1.1, then back to its screen.
		static void BuyFromConfirm(string item)
		{
			Tap("QuestFightScreen.PrepareStartButton");
			Tap("PopupConfirmQuest.WantBuyItem", item);
			Tap("BuyPackMenu.OpenBuyItems", item);
			Tap("BuyItems.BuyItem");
			Tap("PopupGeneral.buttonLeft");
			Assert.Equal(1, Player.Balance(item));
			Tap("Footer.GotoStory", "true");
			Tap("QuestItem[questId=1].action");
		}

		static void StartQuest()
		{
			Tap("QuestFightScreen.PrepareStartButton");
			Tap("PopupConfirmQuest.StartQuest");
		}

		// Spends the 300 starting diamonds on a hero pack (the shop's own flow).
		static void SpendDiamonds()
		{
			Tap("HomeMenu.GotoPack");
			Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait(10000);
			Tap("NavigationManager.GotoHomeScreen");
			Player.ClosePopups();
		}

		[Fact]
		public void PickAChapterAndAQuest()
		{
			Player.StarterAtHome();
			Tap("HomeMenu.GotoStory");
			// The first visit presents the first chapter.
			Assert.Contains("Bandits roam the borderlands.", Show());
			Tap("ChapterDescription.BackTrigger");
			Assert.StartsWith("menu: QuestListingMenu", Show());
			Assert.False(QuestButton(0, 0).gameObject.activeInHierarchy);
			// The opened chapter shows its first quest, new; the next ones stay locked.
			Tap("ChapterHeaderItem.OnPressed");
			Assert.Contains("questTitle = The road", Show());
			Assert.True(QuestButton(0, 0).gameObject.activeInHierarchy && QuestButton(0, 0).notification.activeSelf);
			Assert.False(QuestButton(0, 1).gameObject.activeInHierarchy);
			// A long press presents the chapter.
			Tap("ChapterHeaderItem.OnLongPressed");
			Assert.Contains("chapterTitle = The borderlands", Show());
			Tap("ChapterDescription.BackTrigger");
			Tap("QuestItem[questId=1].action");

			string shown = Show();
			Assert.StartsWith("menu: QuestFightScreen", shown);
			Assert.Contains("HeaderQuestId = 1.1", shown);
			Assert.Contains("ChapterQuestTitle = The road", shown);
			// createQuest rolled the quest's enemies: created, not started.
			Assert.False(Vfs("user_quest")[0]["quests"][0]["subQuestMode"][0]["isInvalid"].AsBool());
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
		}

		[Fact]
		public void StartAQuestWithATeam()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			Tap("QuestFightScreen.PrepareStartButton");
			string shown = Show();
			Assert.Contains("popup: PopupConfirmQuest", shown);
			Assert.Contains("potionsStockLeft_0 = 3", shown);
			Tap("PopupConfirmQuest.StartQuest");

			shown = Show();
			Assert.DoesNotContain("popup:", shown);
			Assert.Contains("timers = 00:5", shown);
			// The team is out on the quest, which runs its two fights over one minute.
			Assert.True(Team(0)["isUsedForQuest"].AsBool());
			Bundle quest = ActualQuest(0, 0);
			Assert.True(quest["isRunning"].AsBool());
			Assert.Equal(2, quest["questDescription"].AsArray().Count);
			Assert.Equal(60000, quest["realEndTime"].AsLong() - quest["startTime"].AsLong());
		}

		[Fact]
		public void AnEmptyTeamCannotStartAQuest()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			// The team slider moves on to team 2 (empty): a start tapped while it slides is ignored.
			Game.Tap("ClampSlider.Next");
			Tap("QuestFightScreen.StartQuest");
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Tap("QuestFightScreen.SelectTeam", "true");
			StartQuest();

			string shown = Show();
			Assert.Contains("title = Empty team", shown);
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Assert.False(Team(1)["isUsedForQuest"].AsBool());
		}

		[Fact]
		public void AutoQuestAndAutoHealNeedTheirUpgrade()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			Tap("QuestFightScreen.PrepareStartButton");
			Tap("PopupConfirmQuest.ActiveAutoQuest", "true");
			Assert.Contains("title = Not unlocked", Show());
			Tap("PopupGeneral.buttonLeft");
			Tap("QuestFightScreen.PrepareStartButton");
			Tap("PopupConfirmQuest.AddPotion", "0");
			Assert.Contains("title = Not unlocked", Show());
			Assert.Equal(0, QuestManager.Instance.embeededPotions[0]);
		}

		[Fact]
		public void PotionsTakenAlongAreCappedByStockAndComeBackOnAbort()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			// Auto heal bought in the shop, reached from the confirm popup.
			BuyFromConfirm("auto_heal");

			Tap("QuestFightScreen.PrepareStartButton");
			for (int i = 0; i < 4; i++) Game.Tap("PopupConfirmQuest.AddPotion", "0");
			for (int i = 0; i < 2; i++) Game.Tap("PopupConfirmQuest.AddPotion", "2");
			string shown = Show();
			Assert.Contains("potionsEmbedded_0 = 3", shown);
			Assert.Contains("potionsStockLeft_0 = 0", shown);
			Assert.Contains("potionsEmbedded_2 = 1", shown);
			Tap("PopupConfirmQuest.StartQuest");
			Bundle quest = ActualQuest(0, 0);
			Assert.True(quest["isRunning"].AsBool());
			Assert.Equal(1, quest["autoHeal"].AsInt());
			Assert.Equal(3, quest["nbSmallPotions"].AsInt());
			Assert.Equal(1, quest["nbRevivePotions"].AsInt());
			Assert.Equal(0, Player.Balance("small_potion"));
			Assert.Equal(0, Player.Balance("revive_potion"));

			// Abort, confirmed: the team comes back with the potions.
			Tap("QuestFightScreen.AbortQuest");
			Assert.Contains("title = Abort the quest", Show());
			Tap("PopupGeneral.buttonLeft");
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Assert.False(Team(0)["isUsedForQuest"].AsBool());
			Assert.Equal(3, Player.Balance("small_potion"));
			Assert.Equal(1, Player.Balance("revive_potion"));
			Assert.Contains("potionsNumbers_0 = 3", Show());
		}

		[Fact]
		public void WatchHealAndSpeedUpARunningQuest()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			StartQuest();
			// The first fight replays to its result, and again on Replay.
			Tap("QuestFightScreen.ShowFight", "0");
			Game.Frames(600);
			string shown = Show();
			Assert.StartsWith("menu: FightMenu2", shown);
			Assert.Contains("textArea = 1.1-1 The road", shown);
			Assert.Contains("phaseText = Victory", shown);
			Game.Tap("FightMenu2.Replay");
			Game.Frames(30);
			Assert.DoesNotContain("phaseText = Victory", Show());
			Game.Frames(600);
			Assert.Contains("phaseText = Victory", Show());
			Tap("FightMenu2.BackTrigger");
			Assert.StartsWith("menu: QuestFightScreen", Show());

			// In the second fight the starter, hurt by the first, takes a small potion.
			while (QuestFightScreenSubQuest() < 1) Game.Frames(30);
			Assert.Contains("info1LineLife = 580/900", Show());
			Game.Tap("QuestFightScreen.SelectPotion", "0");
			Tap("QuestFightScreen.Heal", "0");
			Assert.Contains("info1LineLife = 850/900", Show());
			Assert.Equal(2, Player.Balance("small_potion"));
			Assert.Equal(850, ActualQuest(0, 0)["questDescription"][1]["characters"].AsArray().Single(ch => ch["isMercenary"].AsBool())["HP"].AsLong());

			// Fast forward over the whole quest: one diamond, then the result.
			Tap("QuestFightScreen.SpeedQuest");
			shown = Show();
			Assert.Contains("title = Fast forward", shown);
			Assert.Contains("textButtonRight = Whole quest (1)", shown);
			Tap("PopupGeneral.buttonRight");
			Assert.StartsWith("menu: QuestResultPage", Show());
			Assert.Equal(299, Player.Balance("diamonds"));
			Assert.True(ActualQuest(0, 0)["isInvalid"].AsBool());
		}

		int QuestFightScreenSubQuest()
		{
			return (int)typeof(QuestFightScreen).GetField("actualSubQuest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Object.FindObjectOfType<QuestFightScreen>());
		}

		// From the mission result, a tap on to its rewards, until their buttons show; each weapon found
		// shows first in its own popup, which a tap closes.
		void TapOnToRewards()
		{
			Game.Frames(120);
			Touch();
			for (int i = 0; i < 100 && !(MenuManager.Instance.CurrentMenu is QuestResultPageDrop page && page.doneButton.activeSelf && MenuManager.Instance.CurrentPopup == null); i++)
			{
				if (MenuManager.Instance.CurrentPopup is PopupFullWeapon) Game.Touch();
				Game.Frames(30);
			}
			Assert.StartsWith("menu: " + MenuManager.Instance.CurrentMenu.GetType().Name, Show());
			Assert.True(((QuestResultPageDrop)MenuManager.Instance.CurrentMenu).doneButton.activeSelf);
		}

		void ToRewards()
		{
			Tap("QuestFightScreen.CheckStatus");
			TapOnToRewards();
		}

		[Fact]
		public void CollectAWonQuestAndGoOnToTheNext()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			StartQuest();
			WatchQuest(1900);
			Tap("QuestFightScreen.CheckStatus");
			string shown = Show();
			Assert.StartsWith("menu: QuestResultPage", shown);
			Assert.Contains("defeatOrVictoryTitle = Victory", shown);
			Assert.Contains("textXPGained = +20", shown);
			Assert.Contains("nbEnemiesKilled = 2", shown);
			int gold = Player.Balance("gold");
			TapOnToRewards();
			shown = Show();
			Assert.StartsWith("menu: QuestResultPageDrop", shown);
			Assert.Contains("info1LineXP = +30", shown);
			Assert.Contains("quantityText = x 40", shown);

			// Watch the last fight again, then take the rewards: the next quest comes up.
			Tap("QuestResultPageDrop.Replay");
			Game.Frames(600);
			Assert.Contains("phaseText = Victory", Show());
			Tap("FightMenu2.BackTrigger");
			Assert.StartsWith("menu: QuestResultPageDrop", Show());
			Tap("QuestResultPageDrop.Done");
			shown = Show();
			Assert.StartsWith("menu: QuestFightScreen", shown);
			Assert.Contains("HeaderQuestId = 1.2", shown);
			Assert.Equal(gold + 40, Player.Balance("gold"));
			Assert.Equal(20, Player.Me.Balance["player_xp"].AsLong());
			Bundle quest = Vfs("user_quest")[0]["quests"][0];
			Assert.True(quest["isCompleted"].AsBool());
			Assert.Equal(3, quest["stars"].AsInt());
			Assert.False(Team(0)["isUsedForQuest"].AsBool());
			Assert.Equal(30, Vfs("mercenaries")["mercenaries"][0]["XP"].AsInt());

			// Back in the list, the quest shows its three stars and the next one is open.
			Tap("QuestFightScreen.BackTrigger");
			Assert.StartsWith("menu: QuestListingMenu", Show());
			Assert.True(QuestButton(0, 0).stars.All(star => star.transform.GetChild(0).gameObject.activeSelf));
			Assert.True(QuestButton(0, 1).gameObject.activeInHierarchy);
		}

		[Fact]
		public void RetryALostQuest()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			StartQuest();
			WatchQuest(1900);
			ToRewards();
			Tap("QuestResultPageDrop.Done");
			// Quest 1.2 is too much for the starter alone: fast forward to the defeat.
			StartQuest();
			Tap("QuestFightScreen.SpeedQuest");
			Tap("PopupGeneral.buttonRight");
			Assert.Contains("defeatOrVictoryTitle = Defeat", Show());
			Assert.False(ActualQuest(0, 1)["haveWin"].AsBool());
			TapOnToRewards();

			int diamonds = Player.Balance("diamonds");
			Tap("QuestResultPageDrop.Retry");
			string shown = Show();
			Assert.Contains("title = Defeat", shown);
			Assert.Contains("You have " + diamonds + " diamonds.", shown);
			Tap("PopupGeneral.buttonRight");
			// The lost fight is fought again, from now on, for one diamond.
			Assert.StartsWith("menu: QuestFightScreen", Show());
			Assert.Equal(diamonds - 1, Player.Balance("diamonds"));
			Bundle quest = ActualQuest(0, 1);
			Assert.True(quest["isRunning"].AsBool());
			Assert.True(quest["realEndTime"].AsLong() > GameServer.Now());
		}

		[Fact]
		public void RetryOrFastForwardWithoutDiamondsOffersThem()
		{
			Player.StarterAtHome();
			SpendDiamonds();
			Assert.Equal(0, Player.Balance("diamonds"));
			OpenQuest(0);
			StartQuest();
			Tap("QuestFightScreen.SpeedQuest");
			Assert.Contains("title = Not enough diamonds", Show());
			Tap("PopupGeneral.buttonRight");
			WatchQuest(1900);
			ToRewards();
			Tap("QuestResultPageDrop.Done");
			// Quest 1.2, lost: its retry asks for a diamond.
			StartQuest();
			WatchQuest(3700);
			ToRewards();
			Tap("QuestResultPageDrop.Retry");
			Tap("PopupGeneral.buttonRight");
			Assert.Contains("title = Not enough diamonds", Show());
			Assert.True(ActualQuest(0, 1)["isInvalid"].AsBool());
		}

		[Fact]
		public void AnAutoQuestEndsOnItsOwnResultPage()
		{
			Player.StarterAtHome();
			OpenQuest(0);
			BuyFromConfirm("auto_quest");
			Tap("QuestFightScreen.PrepareStartButton");
			Game.Tap("PopupConfirmQuest.autoQuestModeToggleOn");
			Tap("PopupConfirmQuest.StartQuest");
			Assert.Equal(1, ActualQuest(0, 0)["autoQuest"].AsInt());
			WatchQuest(1900);
			// One loop at level 1: the quest ends after it.
			string shown = Show();
			Assert.Contains("autoLoopMax = 1", shown);
			Assert.True(ActualQuest(0, 0)["isInvalid"].AsBool());
			Tap("QuestFightScreen.CheckStatus");
			Assert.Contains("defeatOrVictoryTitle = Victory", Show());
			TapOnToRewards();
			shown = Show();
			Assert.StartsWith("menu: AutoQuestResultPageDrop", shown);
			Assert.Contains("VICTORIES = 1/1", shown);
			Tap("AutoQuestResultPageDrop.Done");
			Assert.Contains("HeaderQuestId = 1.2", Show());
			Assert.True(Vfs("user_quest")[0]["quests"][0]["isCompleted"].AsBool());
		}

		[Fact]
		public void AnAutoQuestAtLevel4RunsTwoLoops()
		{
			Player.StarterAtHome();
			// Quests elsewhere brought the player to level 4 (stored on the server): two loops allowed.
			PlayerStore.AddPlayerXp(GameServer.Instance, Player.Me, 450);
			Player.Restart();
			OpenQuest(0);
			BuyFromConfirm("auto_quest");
			Tap("QuestFightScreen.PrepareStartButton");
			Game.Tap("PopupConfirmQuest.autoQuestModeToggleOn");
			Tap("PopupConfirmQuest.StartQuest");
			WatchQuest(1900);
			// The first loop over, the run goes on with the second.
			string shown = Show();
			Assert.Contains("nbQuest = 1", shown);
			Assert.Contains("autoLoopMax = 2", shown);
			Assert.True(ActualQuest(0, 0)["isRunning"].AsBool());
			WatchQuest(1900);
			Tap("QuestFightScreen.CheckStatus");
			Assert.Contains("defeatOrVictoryTitle = Victory", Show());
			TapOnToRewards();
			shown = Show();
			Assert.StartsWith("menu: AutoQuestResultPageDrop", shown);
			Assert.Contains("VICTORIES = 2/2", shown);
			// The two loops' gold together.
			int gold = Player.Balance("gold");
			Tap("AutoQuestResultPageDrop.Done");
			Assert.Equal(gold + 80, Player.Balance("gold"));
		}

		// J09: a rarity-4 weapon found in a quest at level 10 asks for a rating when the rewards are taken.
		[Fact]
		public void J09_ARareDropAtLevelTenAsksForARating()
		{
			Player.StarterAtHome();
			PlayerStore.AddPlayerXp(GameServer.Instance, Player.Me, 3200);
			// Each won fight drops a weapon, and chapter 1 features only the rarity-4 one.
			Player.Restart(() =>
			{
				Bundle weapons = Bundle.FromJson(GameServer.Instance.GameVfs["weapons"].AsString());
				foreach (Bundle weapon in weapons.AsArray())
					if (weapon["weapon_rarity"].AsString() != "rarity_04") weapon["chapter_featured"] = Bundle.CreateArray();
				GameServer.Instance.GameVfs["weapons"] = weapons.ToJson();
				GameServer.Instance.GameVfs["loot_quest_config"] = "{\"gold_per_enemy\":20,\"player_xp_per_enemy\":10,\"merc_xp_per_enemy\":15,\"weapon_drop_percent\":100}";
			});
			OpenQuest(0);
			StartQuest();
			WatchQuest(1900);
			ToRewards();
			Tap("QuestResultPageDrop.Done");
			Assert.Contains("popup: PopupEval", Show());
			Tap("PopupEval.OpenStorePage");
			Assert.EndsWith("&showAllReviews=true", Application.lastOpenedURL);
			Assert.True(Player.Me.Vfs["user_datas"]["EvalAccept"].AsBool());
			// Accepted: a later drop does not ask again.
			GameManager.Instance.willShowPopupEval = true;
			Assert.False(GameManager.Instance.willShowPopupEval);
		}
	}
}
