// Issue 14, jobs J32-J35 of shared/jobs.md: story quests from the chapter list to the rewards.
using System.Linq;
using System.Reflection;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Game = GameHost.Game;

namespace Tests
{
	public class QuestTests
	{
		readonly ITestOutputHelper output;
		public QuestTests(ITestOutputHelper output) { this.output = output; }

		static CotcSdk.Server.Player Gamer { get { return GameServer.Instance.Players.Values.Single(); } }
		static Bundle Vfs(string key) { return Bundle.FromJson(Gamer.Vfs[key].AsString("{}")); }
		static Bundle ActualQuest(int c, int q) { return Vfs("user_actual_quest" + c + "_" + q); }
		static Bundle Team(int id) { return Vfs("teams")[id]; }
		static int Stock(string unit) { return Gamer.Balance[unit].AsInt(); }

		string Show()
		{
			string shown = Game.Show();
			output.WriteLine(shown);
			return shown;
		}

		// A new player whose starter, picked on the tutorial's first screen, leads team 0; the rest of the
		// tutorial marked done (on the device and on the server, as its end does); at home, popups closed.
		static void StarterAtHome()
		{
			Player.Start();
			Game.Tap("Login.OnClickPlayAsGuest");
			Game.Wait();
			Game.Tap("CheckFileMenu.GotToHome");
			Game.Wait();
			Game.Tap("PopupLegals.Accept");
			Game.Wait();
			Game.Tap("Page_02_Pick_Starter.OnShowCharacter1", "true");
			Game.Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			Game.Wait();
			PlayerPrefs.SetInt("tuto_step", 13);
			Gamer.Properties["tuto_step"] = 13;
			Game.Tap("NavigationManager.GotoHomeScreen");
			Game.Wait();
			ClosePopups();
		}

		// The back key on each popup until none is left.
		static void ClosePopups()
		{
			for (int i = 0; i < 5 && MenuManager.Instance.CurrentPopup != null; i++)
			{
				Game.Tap(MenuManager.Instance.CurrentPopup.GetType().Name + ".BackTrigger");
				Game.Wait();
			}
		}

		static QuestItem QuestButton(int c, int q)
		{
			QuestListingMenu list = Object.FindObjectOfType<QuestListingMenu>();
			ChapterItem[] chapters = (ChapterItem[])typeof(QuestListingMenu).GetField("chapterItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
			return chapters[c].questItem[q];
		}

		// From home to the quest screen of chapter c quest q, as a player: the story list (its chapter
		// presentation on the first visit), the chapter header opened, and the quest's button.
		static void OpenQuest(int c, int q)
		{
			Game.Tap("HomeMenu.GotoStory");
			Game.Wait();
			if (MenuManager.Instance.CurrentMenu is ChapterDescription)
			{
				Game.Tap("ChapterDescription.BackTrigger");
				Game.Wait();
			}
			Game.Tap("ChapterHeaderItem.OnPressed");
			Game.Wait();
			// The opened chapter shows its quests when the list is drawn again: after its presentation.
			Game.Tap("ChapterHeaderItem.OnLongPressed");
			Game.Wait();
			Game.Tap("ChapterDescription.BackTrigger");
			Game.Wait();
			QuestItem item = QuestButton(c, q);
			Assert.True(item.gameObject.activeInHierarchy && item.action.interactable);
			item.action.onClick.Invoke();
			Game.Wait();
		}

		static void StartQuest()
		{
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.StartQuest");
			Game.Wait();
		}

		// Spends the 300 starting diamonds on a hero pack (the shop's own flow).
		static void SpendDiamonds()
		{
			Game.Tap("HomeMenu.GotoPack");
			Game.Wait();
			Game.Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait(10000);
			Game.Tap("NavigationManager.GotoHomeScreen");
			Game.Wait();
			ClosePopups();
		}

		[Fact]
		public void PickAChapterAndAQuest()
		{
			StarterAtHome();
			Game.Tap("HomeMenu.GotoStory");
			Game.Wait();
			// The first visit presents the first chapter.
			Assert.Contains("Bandits roam the borderlands.", Show());
			Game.Tap("ChapterDescription.BackTrigger");
			Game.Wait();
			Assert.StartsWith("menu: QuestListingMenu", Show());
			Assert.False(QuestButton(0, 0).gameObject.activeInHierarchy);
			Game.Tap("ChapterHeaderItem.OnPressed");
			Game.Wait();
			Game.Tap("ChapterHeaderItem.OnLongPressed");
			Game.Wait();
			Assert.Contains("chapterTitle = The borderlands", Show());
			Game.Tap("ChapterDescription.BackTrigger");
			Game.Wait();
			// The opened chapter shows its first quest, new; the next ones stay locked.
			Assert.True(QuestButton(0, 0).gameObject.activeInHierarchy && QuestButton(0, 0).notification.activeSelf);
			Assert.False(QuestButton(0, 1).gameObject.activeInHierarchy);
			QuestButton(0, 0).action.onClick.Invoke();
			Game.Wait();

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
			StarterAtHome();
			OpenQuest(0, 0);
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			string shown = Show();
			Assert.Contains("popup: PopupConfirmQuest", shown);
			Assert.Contains("potionsStockLeft_0 = 3", shown);
			Game.Tap("PopupConfirmQuest.StartQuest");
			Game.Wait();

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
			StarterAtHome();
			OpenQuest(0, 0);
			// The team slider moves on to team 2 (empty): a start tapped while it slides is ignored.
			Game.Tap("ClampSlider.Next");
			Game.Tap("QuestFightScreen.StartQuest");
			Game.Wait();
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Game.Tap("QuestFightScreen.SelectTeam", "true");
			Game.Wait();
			StartQuest();

			string shown = Show();
			Assert.Contains("title = Empty team", shown);
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Assert.False(Team(1)["isUsedForQuest"].AsBool());
		}

		[Fact]
		public void AutoQuestAndAutoHealNeedTheirUpgrade()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.ActiveAutoQuest", "true");
			Game.Wait();
			Assert.Contains("title = Not unlocked", Show());
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.AddPotion", "0");
			Game.Wait();
			Assert.Contains("title = Not unlocked", Show());
			Assert.Equal(0, QuestManager.Instance.embeededPotions[0]);
		}

		[Fact]
		public void PotionsTakenAlongAreCappedByStockAndComeBackOnAbort()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			// Auto heal bought in the shop, reached from the confirm popup.
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.WantBuyItem", "auto_heal");
			Game.Wait();
			Game.Tap("BuyPackMenu.OpenBuyItems", "auto_heal");
			Game.Wait();
			Game.Tap("BuyItems.BuyItem");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Equal(1, Stock("auto_heal"));
			Game.Tap("Footer.GotoStory", "true");
			Game.Wait();
			QuestButton(0, 0).action.onClick.Invoke();
			Game.Wait();

			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			for (int i = 0; i < 4; i++) Game.Tap("PopupConfirmQuest.AddPotion", "0");
			for (int i = 0; i < 2; i++) Game.Tap("PopupConfirmQuest.AddPotion", "2");
			string shown = Show();
			Assert.Contains("potionsEmbedded_0 = 3", shown);
			Assert.Contains("potionsStockLeft_0 = 0", shown);
			Assert.Contains("potionsEmbedded_2 = 1", shown);
			Game.Tap("PopupConfirmQuest.StartQuest");
			Game.Wait();
			Bundle quest = ActualQuest(0, 0);
			Assert.True(quest["isRunning"].AsBool());
			Assert.Equal(1, quest["autoHeal"].AsInt());
			Assert.Equal(3, quest["nbSmallPotions"].AsInt());
			Assert.Equal(1, quest["nbRevivePotions"].AsInt());
			Assert.Equal(0, Stock("small_potion"));
			Assert.Equal(0, Stock("revive_potion"));

			// Abort, confirmed: the team comes back with the potions.
			Game.Tap("QuestFightScreen.AbortQuest");
			Game.Wait();
			Assert.Contains("title = Abort the quest", Show());
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.False(ActualQuest(0, 0)["isRunning"].AsBool());
			Assert.False(Team(0)["isUsedForQuest"].AsBool());
			Assert.Equal(3, Stock("small_potion"));
			Assert.Equal(1, Stock("revive_potion"));
			Assert.Contains("potionsNumbers_0 = 3", Show());
		}

		[Fact]
		public void WatchHealAndSpeedUpARunningQuest()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			StartQuest();
			// The first fight replays to its result, and again on Replay.
			Game.Tap("QuestFightScreen.ShowFight", "0");
			Game.Wait();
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
			Game.Tap("FightMenu2.BackTrigger");
			Game.Wait();
			Assert.StartsWith("menu: QuestFightScreen", Show());

			// In the second fight the starter, hurt by the first, takes a small potion.
			while (QuestFightScreenSubQuest() < 1) Game.Frames(30);
			Assert.Contains("info1LineLife = 580/900", Show());
			Game.Tap("QuestFightScreen.SelectPotion", "0");
			Game.Tap("QuestFightScreen.Heal", "0");
			Game.Wait();
			Assert.Contains("info1LineLife = 850/900", Show());
			Assert.Equal(2, Stock("small_potion"));
			Assert.Equal(850, ActualQuest(0, 0)["questDescription"][1]["characters"].AsArray().Single(ch => ch["isMercenary"].AsBool())["HP"].AsLong());

			// Fast forward over the whole quest: one diamond, then the result.
			Game.Tap("QuestFightScreen.SpeedQuest");
			Game.Wait();
			shown = Show();
			Assert.Contains("title = Fast forward", shown);
			Assert.Contains("textButtonRight = Whole quest (1)", shown);
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Assert.StartsWith("menu: QuestResultPage", Show());
			Assert.Equal(299, Stock("diamonds"));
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
			Game.Touch();
			Game.Wait();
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
			Game.Tap("QuestFightScreen.CheckStatus");
			Game.Wait();
			TapOnToRewards();
		}

		[Fact]
		public void CollectAWonQuestAndGoOnToTheNext()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			StartQuest();
			Game.Frames(1900);
			Game.Tap("QuestFightScreen.CheckStatus");
			Game.Wait();
			string shown = Show();
			Assert.StartsWith("menu: QuestResultPage", shown);
			Assert.Contains("defeatOrVictoryTitle = Victory", shown);
			Assert.Contains("textXPGained = +20", shown);
			Assert.Contains("nbEnemiesKilled = 2", shown);
			int gold = Stock("gold");
			TapOnToRewards();
			shown = Show();
			Assert.StartsWith("menu: QuestResultPageDrop", shown);
			Assert.Contains("info1LineXP = +30", shown);
			Assert.Contains("quantityText = x 40", shown);

			// Watch the last fight again, then take the rewards: the next quest comes up.
			Game.Tap("QuestResultPageDrop.Replay");
			Game.Wait();
			Game.Frames(600);
			Assert.Contains("phaseText = Victory", Show());
			Game.Tap("FightMenu2.BackTrigger");
			Game.Wait();
			Assert.StartsWith("menu: QuestResultPageDrop", Show());
			Game.Tap("QuestResultPageDrop.Done");
			Game.Wait();
			shown = Show();
			Assert.StartsWith("menu: QuestFightScreen", shown);
			Assert.Contains("HeaderQuestId = 1.2", shown);
			Assert.Equal(gold + 40, Stock("gold"));
			Assert.Equal(20, Gamer.Balance["player_xp"].AsLong());
			Bundle quest = Vfs("user_quest")[0]["quests"][0];
			Assert.True(quest["isCompleted"].AsBool());
			Assert.Equal(3, quest["stars"].AsInt());
			Assert.False(Team(0)["isUsedForQuest"].AsBool());
			Assert.Equal(30, Vfs("mercenaries")["mercenaries"][0]["XP"].AsInt());

			// Back in the list, the quest shows its three stars and the next one is open.
			Game.Tap("QuestFightScreen.BackTrigger");
			Game.Wait();
			Assert.StartsWith("menu: QuestListingMenu", Show());
			Assert.True(QuestButton(0, 0).stars.All(star => star.transform.GetChild(0).gameObject.activeSelf));
			Assert.True(QuestButton(0, 1).gameObject.activeInHierarchy);
		}

		[Fact]
		public void RetryALostQuest()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			StartQuest();
			Game.Frames(1900);
			ToRewards();
			Game.Tap("QuestResultPageDrop.Done");
			Game.Wait();
			// Quest 1.2 is too much for the starter alone: fast forward to the defeat.
			StartQuest();
			Game.Tap("QuestFightScreen.SpeedQuest");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Assert.Contains("defeatOrVictoryTitle = Defeat", Show());
			Assert.False(ActualQuest(0, 1)["haveWin"].AsBool());
			TapOnToRewards();

			int diamonds = Stock("diamonds");
			Game.Tap("QuestResultPageDrop.Retry");
			Game.Wait();
			string shown = Show();
			Assert.Contains("title = Defeat", shown);
			Assert.Contains("You have " + diamonds + " diamonds.", shown);
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			// The lost fight is fought again, from now on, for one diamond.
			Assert.StartsWith("menu: QuestFightScreen", Show());
			Assert.Equal(diamonds - 1, Stock("diamonds"));
			Bundle quest = ActualQuest(0, 1);
			Assert.True(quest["isRunning"].AsBool());
			Assert.True(quest["realEndTime"].AsLong() > GameServer.Now());
		}

		[Fact]
		public void RetryOrFastForwardWithoutDiamondsOffersThem()
		{
			StarterAtHome();
			SpendDiamonds();
			Assert.Equal(0, Stock("diamonds"));
			OpenQuest(0, 0);
			StartQuest();
			Game.Tap("QuestFightScreen.SpeedQuest");
			Game.Wait();
			Assert.Contains("title = Not enough diamonds", Show());
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Game.Frames(1900);
			ToRewards();
			Game.Tap("QuestResultPageDrop.Done");
			Game.Wait();
			// Quest 1.2, lost: its retry asks for a diamond.
			StartQuest();
			Game.Frames(3700);
			ToRewards();
			Game.Tap("QuestResultPageDrop.Retry");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Assert.Contains("title = Not enough diamonds", Show());
			Assert.True(ActualQuest(0, 1)["isInvalid"].AsBool());
		}

		[Fact]
		public void AnAutoQuestEndsOnItsOwnResultPage()
		{
			StarterAtHome();
			OpenQuest(0, 0);
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.WantBuyItem", "auto_quest");
			Game.Wait();
			Game.Tap("BuyPackMenu.OpenBuyItems", "auto_quest");
			Game.Wait();
			Game.Tap("BuyItems.BuyItem");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonLeft");
			Game.Wait();
			Assert.Equal(1, Stock("auto_quest"));
			Game.Tap("Footer.GotoStory", "true");
			Game.Wait();
			QuestButton(0, 0).action.onClick.Invoke();
			Game.Wait();
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("PopupConfirmQuest.autoQuestModeToggleOn");
			Game.Tap("PopupConfirmQuest.StartQuest");
			Game.Wait();
			Assert.Equal(1, ActualQuest(0, 0)["autoQuest"].AsInt());
			Game.Frames(1900);
			// One loop at level 1: the quest ends after it, its count shown on the quest screen.
			string shown = Show();
			Assert.Contains("nbQuestWin = 1", shown);
			Assert.Contains("autoLoopMax = 1", shown);
			Game.Tap("QuestFightScreen.CheckStatus");
			Game.Wait();
			Assert.Contains("defeatOrVictoryTitle = Victory", Show());
			TapOnToRewards();
			shown = Show();
			Assert.StartsWith("menu: AutoQuestResultPageDrop", shown);
			Assert.Contains("VICTORIES = 1/1", shown);
			Game.Tap("AutoQuestResultPageDrop.Done");
			Game.Wait();
			Assert.Contains("HeaderQuestId = 1.2", Show());
			Assert.True(Vfs("user_quest")[0]["quests"][0]["isCompleted"].AsBool());
		}
	}
}
