// Starts the game as the host does, on a data folder of its own, and acts through the screens' handlers.
using System;
using System.IO;
using System.Linq;
using BraneBex;
using Bundle = CotcSdk.Bundle;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;
using Gamer = CotcSdk.Server.Player;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public static class Player
	{
		static string device;

		// A device opening the game; a new data folder is a new device. A change to the server's state made by
		// onServer is there before the game starts.
		public static string Start(string dataFolder = null, Action onServer = null)
		{
			dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "branebex-test-" + Guid.NewGuid().ToString("N"));
			device = dataFolder;
			Environment.SetEnvironmentVariable("BRANEBEX_DATA", dataFolder);
			EngineLoop.Reset();
			GameServer.Reset();
			onServer?.Invoke();
			Game.Boot();
			Game.Wait();
			return dataFolder;
		}

		// A new device's guest past the loading and the terms: the tutorial's first screen.
		public static string AtTutorial()
		{
			string dataFolder = Start();
			Tap("Login.OnClickPlayAsGuest");
			Tap("CheckFileMenu.GotToHome");
			Tap("PopupLegals.Accept");
			return dataFolder;
		}

		// A new player at the home screen: a guest through the whole tutorial, as its screens lead (fights
		// skipped, the draw and results tapped through). The player owns the starter and the tutorial's
		// premium recruit, both in team 0; the first two quests are done.
		public static string AtHome()
		{
			string dataFolder = AtTutorial();
			// The intro, its lost fight, then the first of the three starters.
			Tap("Page_02_Pick_Starter.HideIntro");
			Tap("FightMenu2.SkipFight");
			Game.Tap("Page_02_Pick_Starter.HideTuto");
			Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			// The team screen sends to the packs: the premium recruit, its draw, the recruit's sheet.
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Tap("PopupGeneral.buttonRight");
			Touch();
			Touch();
			Tap("CharacterDetailsMenu.BackTrigger");
			// The team button: the team is filled and goes on the first quest, whose fight ends it.
			Tap("Footer.GoToCharBox", "true");
			Tap("CharBoxMenu.NavToCharactersTeam");
			Game.Tap("TeamsMenu.HideTuto");
			Tap("TeamsMenu.AutoAssignTeam");
			Tap("PopupGeneral.buttonRight");
			Tap("FightMenu2.SkipFight");
			QuestResults();
			Tap("QuestResultPageDrop.Done");
			// Quest 2, fast-forwarded, its results and the replay of its fight.
			Game.Tap("QuestFightScreen.HideContextualTuto");
			Tap("QuestFightScreen.PrepareStartButton");
			Tap("QuestFightScreen.SpeedQuest");
			Tap("PopupGeneral.buttonRight");
			QuestResults();
			Tap("QuestResultPageDrop.Replay");
			Tap("FightMenu2.SkipFight");
			Tap("QuestResultPageDrop.Done");
			// Quest 3's hint ends the tutorial.
			Game.Tap("QuestFightScreen.HideContextualTuto");
			Tap("QuestFightScreen.GotoHome");
			return dataFolder;
		}

		// An e-mail account logged in again on the login screen (after a log out), past the terms to home, the
		// popups home opens by itself closed.
		public static void LogInAtHome(string email, string password)
		{
			Game.Type("Login.email", email);
			Game.Type("Login.password", password);
			Tap("Login.OnClickLogin");
			Tap("CheckFileMenu.GotToHome");
			Tap("PopupLegals.Accept");
			ClosePopups();
		}

		// A new player at home (AtHome), the popups home opens by itself (daily login, events) closed.
		public static Gamer Home()
		{
			AtHome();
			ClosePopups();
			return Me;
		}

		// A new player at home whose quest line is untouched, for the story quests' tests (the tutorial's end
		// completes quests 1.1 and 1.2, which those tests play): the first starter picked on the tutorial's first
		// screen leads team 0 alone; the rest of the tutorial is marked done on the device and on the server, as
		// its end stores it; the popups home opens closed.
		public static Gamer StarterAtHome()
		{
			AtTutorial();
			Game.Tap("Page_02_Pick_Starter.OnShowCharacter1", "true");
			Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			PlayerPrefs.SetInt("tuto_step", 13);
			Me.Properties["tuto_step"] = 13;
			Tap("NavigationManager.GotoHomeScreen");
			ClosePopups();
			return Me;
		}

		// The same device opened again (the server keeps what it stored): the player comes back to the home screen.
		public static void Restart(Action onServer = null)
		{
			GameServer.Instance.Save();
			Start(device, onServer);
			Tap("CheckFileMenu.GotToHome");
		}

		// The stored record of the player logged in on this device.
		public static Gamer Me { get { return GameServer.Instance.FindPlayer(CotCManager.Instance.Gamer.GamerId); } }

		public static int Balance(string unit) { return Me.Balance[unit].AsInt(); }

		// A fight started by that handler, skipped to its result.
		public static void Fight(string handler)
		{
			Tap(handler);
			// The fight opens once the server has answered and its page is shown: the skip waits for it.
			for (int i = 0; i < 20 && !(MenuManager.Instance.CurrentMenu is FightMenu2 && MenuManager.Instance.CurrentMenu.isReady); i++) Game.Frames(15);
			Tap("FightMenu2.SkipFight");
			// A skip tapped while the page still settles is lost, as a finger's would be: tap again.
			for (int i = 0; i < 3 && MenuManager.Instance.CurrentMenu is FightMenu2 && MenuManager.Instance.CurrentPopup == null; i++)
			{
				Game.Frames(30);
				Tap("FightMenu2.SkipFight");
			}
		}

		// Frames on a running quest's screen: each fight that opens by itself as the team reaches it is skipped to
		// its result, which leaves it for the quest's screen again.
		public static void WatchQuest(int frames)
		{
			int end = EngineLoop.Frame + frames;
			while (EngineLoop.Frame < end)
			{
				Game.Frames(Math.Min(30, end - EngineLoop.Frame));
				if (MenuManager.Instance.CurrentMenu is FightMenu2) Tap("FightMenu2.SkipFight");
			}
			// A fight that was opening as the time ran out.
			Game.Wait();
			if (MenuManager.Instance.CurrentMenu is FightMenu2) Tap("FightMenu2.SkipFight");
		}

		// A finger on the screen, and the frames until its answers have come.
		public static void Touch()
		{
			Game.Touch();
			Game.Wait();
		}

		// A tap, and the frames until its answers have come.
		public static void Tap(string target, params string[] args)
		{
			Game.Tap(target, args);
			Game.Wait();
		}

		// The back key on each popup until none is left (the daily login, the events home opens by itself).
		public static void ClosePopups()
		{
			for (int i = 0; i < 8 && MenuManager.Instance.CurrentPopup != null; i++)
			{
				MenuManager.Instance.CurrentPopup.BackTrigger();
				Game.Wait();
			}
		}

		// A number as the screens write it.
		public static string N(long value) { return value.ToString("N0", Utility.GetCurrentCultureInfo()); }

		// A message from another sender (the rewards as JSON, or none), as the server's inbox holds it.
		public static Bundle Message(string type, string rewardsJson = null)
		{
			Bundle msg = Bundle.CreateObject("type", type);
			msg["title"] = "WELCOME";
			msg["desc"] = "WELCOME_DESC";
			msg["from"] = "Support";
			msg["link"] = "";
			if (rewardsJson != null) msg["rewards"] = Bundle.FromJson(rewardsJson);
			return msg;
		}

		// The message put in the server's inbox of the player: the client sees it when its inbox next comes back.
		public static void Send(Bundle msg) { PlayerStore.AddInbox(Me, msg, PlayerStore.Now(), PlayerStore.DayMs); }

		// Into the inbox from home, past the overview of new achievement rewards and the first-visit tip.
		public static void OpenInbox()
		{
			Tap("HomeMenu.GotoInbox");
			if (UnityEngine.Object.FindObjectOfType<InboxMenuList>().rewardOverviewPopup.activeSelf) Tap("InboxMenuList.HidePopupRewardOverview");
			if (Game.Show().Contains("title = " + I2.Loc.LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_HELP_TIPS"))) Tap("PopupGeneral.buttonRight");
		}

		// Accept all until the server's inbox is empty (the client sees a message put in the stored state when its
		// inbox comes back from an acceptance).
		public static void AcceptAllInbox()
		{
			PopupInboxFilter.sortActif = "ALL";
			Tap("NavigationManager.GotoHomeScreen");
			OpenInbox();
			for (int i = 0; i < 3 && PlayerStore.Inbox(Me).AsArray().Count > 0; i++)
			{
				if (UnityEngine.Object.FindObjectOfType<InboxMenuList>().rewardOverviewPopup.activeSelf) Tap("InboxMenuList.HidePopupRewardOverview");
				Tap("InboxMenuList.AcceptAll");
				Tap("PopupInboxAcceptAll.AcceptAll");
			}
		}

		// A pack's draw: a tap on the screen after each reveal, until the page leaves.
		public static void WatchDraw()
		{
			for (int i = 0; i < 20 && Game.Show().StartsWith("menu: PackDrawAnim"); i++)
				Touch();
		}

		// A quest's results: the stars and XP count up until a tap takes the rewards; the rewards page then
		// opens the chests, and a new weapon shows full screen until a tap.
		public static void QuestResults()
		{
			for (int i = 0; i < 20 && !Game.Show().Contains("menu: QuestResultPageDrop"); i++)
			{
				Game.Frames(30);
				Touch();
			}
			for (int i = 0; i < 15; i++)
			{
				Game.Frames(30);
				if (Game.Show().Contains("popup: PopupFullWeapon"))
					Touch();
			}
		}
	}
}
