// Starts the game as the host does, on a data folder of its own, and acts through the screens' handlers.
using System;
using System.IO;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public static class Player
	{
		// A device opening the game; a new data folder is a new device.
		public static string Start(string dataFolder = null)
		{
			dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "branebex-test-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("BRANEBEX_DATA", dataFolder);
			EngineLoop.Reset();
			GameServer.Reset();
			Game.Boot();
			Game.Wait();
			return dataFolder;
		}

		// A new player at the home screen: a guest through the whole tutorial, as its screens lead (fights
		// skipped, the draw and results tapped through). The player owns the starter and the tutorial's
		// premium recruit, both in team 0; the first two quests are done.
		public static string AtHome()
		{
			string dataFolder = Start();
			Game.Tap("Login.OnClickPlayAsGuest");
			Game.Wait();
			Game.Tap("CheckFileMenu.GotToHome");
			Game.Wait();
			Game.Tap("PopupLegals.Accept");
			Game.Wait();
			// The intro, its lost fight, then the first of the three starters.
			Game.Tap("Page_02_Pick_Starter.HideIntro");
			Game.Wait();
			Game.Tap("FightMenu2.SkipFight");
			Game.Wait();
			Game.Tap("Page_02_Pick_Starter.HideTuto");
			Game.Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			Game.Wait();
			// The team screen sends to the packs: the premium recruit, its draw, the recruit's sheet.
			Game.Tap("Footer.GoToPack", "true");
			Game.Wait();
			Game.Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Game.Touch();
			Game.Wait();
			Game.Touch();
			Game.Wait();
			Game.Tap("CharacterDetailsMenu.BackTrigger");
			Game.Wait();
			// The team button: the team is filled and goes on the first quest, whose fight ends it.
			Game.Tap("Footer.GoToCharBox", "true");
			Game.Wait();
			Game.Tap("CharBoxMenu.NavToCharactersTeam");
			Game.Wait();
			Game.Tap("TeamsMenu.HideTuto");
			Game.Tap("TeamsMenu.AutoAssignTeam");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			Game.Tap("FightMenu2.SkipFight");
			Game.Wait();
			QuestResults();
			Game.Tap("QuestResultPageDrop.Done");
			Game.Wait();
			// Quest 2, fast-forwarded, its results and the replay of its fight.
			Game.Tap("QuestFightScreen.HideContextualTuto");
			Game.Tap("QuestFightScreen.PrepareStartButton");
			Game.Wait();
			Game.Tap("QuestFightScreen.SpeedQuest");
			Game.Wait();
			Game.Tap("PopupGeneral.buttonRight");
			Game.Wait();
			QuestResults();
			Game.Tap("QuestResultPageDrop.Replay");
			Game.Wait();
			Game.Tap("FightMenu2.SkipFight");
			Game.Wait();
			Game.Tap("QuestResultPageDrop.Done");
			Game.Wait();
			// Quest 3's hint ends the tutorial.
			Game.Tap("QuestFightScreen.HideContextualTuto");
			Game.Tap("QuestFightScreen.GotoHome");
			Game.Wait();
			return dataFolder;
		}

		// A quest's results: the stars and XP count up until a tap takes the rewards; the rewards page then
		// opens the chests, and a new weapon shows full screen until a tap.
		public static void QuestResults()
		{
			for (int i = 0; i < 20 && !Game.Show().Contains("menu: QuestResultPageDrop"); i++)
			{
				Game.Frames(30);
				Game.Touch();
				Game.Wait();
			}
			for (int i = 0; i < 15; i++)
			{
				Game.Frames(30);
				if (Game.Show().Contains("popup: PopupFullWeapon"))
				{
					Game.Touch();
					Game.Wait();
				}
			}
		}
	}
}
