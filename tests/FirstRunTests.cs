// A new player's first start (J01: login as a guest, the data loading, the Start button), the
// tutorial (J02: the starter, then on through its screens to the home screen) and the return of the same
// device, which logs the same player in again.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraneBex;
using Bundle = CotcSdk.Bundle;
using CotcSdk.Server;
using GameHost;
using Xunit;
using static Tests.Player;

namespace Tests
{
	public class FirstRunTests
	{
		static List<Bundle> Mercenaries()
		{
			return Bundle.FromJson(Me.Vfs["mercenaries"].AsString())["mercenaries"].AsArray();
		}

		static bool StartButtonShown()
		{
			CheckFileMenu menu = UnityEngine.Object.FindObjectOfType<CheckFileMenu>();
			return menu != null && menu.btnStart.gameObject.activeInHierarchy;
		}

		[Fact]
		public void ANewPlayersStartLoadsTheDataUpToTheStartButton()
		{
			Player.Start();
			Assert.StartsWith("menu: Login", Game.Show());
			Game.Tap("Login.OnClickPlayAsGuest");
			// The loading screen counts the load steps on its bar until the Start button shows.
			List<string> progress = new List<string>();
			for (int i = 0; i < 600 && !StartButtonShown(); i++)
			{
				Game.Frames(1);
				progress.AddRange(Game.Show().Split('\n').Where(l => l.Contains("Progress = ") && !progress.Contains(l)));
			}
			Assert.True(StartButtonShown());
			Assert.True(progress.Count(l => Regex.IsMatch(l, @"Progress = .*\b(\d+) / (\d+)$")) >= 3, string.Join("\n", progress));
			string start = Game.Show();
			Assert.StartsWith("menu: CheckFileMenu", start);
			Assert.DoesNotContain("Progress = ", start);
			Assert.Contains("displayName = Guest", start);
			Assert.Contains("diamond = " + N(Me.Balance["diamonds"].AsInt()), start);
			// The server made the guest's account and its game data.
			Assert.Single(GameServer.Instance.Players);
			Assert.True(Me.Vfs.Has("user_datas") && Me.Vfs.Has("teams") && Me.Properties.Has("start_date"));

			// Start: the terms first, then the tutorial's first screen.
			Tap("CheckFileMenu.GotToHome");
			Assert.Contains("popup: PopupLegals", Game.Show());
			Tap("PopupLegals.Accept");
			Assert.StartsWith("menu: Page_02_Pick_Starter", Game.Show());
		}

		[Fact]
		public void TheTutorialsStarterIsKeptOnceAndShownInTheTeam()
		{
			AtTutorial();
			Tap("Page_02_Pick_Starter.HideIntro");
			Assert.StartsWith("menu: FightMenu2", Game.Show());
			Tap("FightMenu2.SkipFight");
			Game.Tap("Page_02_Pick_Starter.HideTuto");
			Game.Tap("Page_02_Pick_Starter.OnShowCharacter3", "true");
			Assert.Contains("mercName = Cael", Game.Show());
			Game.Tap("Page_02_Pick_Starter.OnShowCharacter2", "true");
			Assert.Contains("mercName = Bryn", Game.Show());
			// A double tap: the second pick is answered "already chosen" (508), which the screen takes as done.
			Game.Tap("Page_02_Pick_Starter.ValidateSelectStarter");
			Game.Tap("Page_02_Pick_Starter.OnShowCharacter3", "true");
			Tap("Page_02_Pick_Starter.ValidateSelectStarter");

			Bundle starter = Assert.Single(Mercenaries());
			Assert.Equal(2, starter["characterID"].AsInt());
			Assert.Equal("starter", starter["baseDrop"].AsString());
			Assert.Equal(starter["ID"].AsInt(), Bundle.FromJson(Me.Vfs["teams"].AsString())[0]["slots"][0].AsInt());
			string team = Game.Show();
			Assert.StartsWith("menu: TeamsMenu", team);
			Assert.Contains("currentTeamHP = " + N(starter["HP"].AsInt()), team);
			Assert.Contains("currentTeamATK = " + N(starter["ATK"].AsInt()), team);
			// The team screen moved the tutorial on to the premium recruit (step 4), on the server too.
			Assert.Equal(4, Me.Properties["tuto_step"].AsInt());
		}

		[Fact]
		public void TheTutorialEndsAtHomeWithThePlayerInTheHeader()
		{
			Player.AtHome();
			string home = Game.Show();
			Assert.StartsWith("menu: HomeMenu", home);
			Assert.Contains("displayName = Guest", home);
			Assert.Contains("level = 1", home);
			Assert.Contains("gold = ", home);
			// The premium recruit is the tutorial's gift: the starting diamonds are still there.
			Assert.Contains("diamond = " + N(Me.Balance["diamonds"].AsInt()), home);
			Assert.Equal(300, Me.Balance["diamonds"].AsInt());
			// The tutorial's end (step 13) is stored and posted.
			Assert.Equal(13, Me.Properties["tuto_step"].AsInt());
			Assert.Equal(1, Me.Balance["tutorial"].AsInt());
			// The starter and the recruit, both in team 0; quests 1 and 2 are done.
			List<Bundle> mercenaries = Mercenaries();
			Assert.Equal(new[] { "hero", "starter" }, mercenaries.Select(m => m["baseDrop"].AsString()).OrderBy(s => s));
			Bundle slots = Bundle.FromJson(Me.Vfs["teams"].AsString())[0]["slots"];
			Assert.All(mercenaries, m => Assert.Contains(m["ID"].AsInt(), slots.AsArray().Select(s => s.AsInt())));
			Bundle quests = Bundle.FromJson(Me.Vfs["user_quest"].AsString())[0]["quests"];
			Assert.True(quests[0]["isCompleted"].AsBool() && quests[1]["isCompleted"].AsBool());
		}

		[Fact]
		public void ASecondStartLogsTheSamePlayerInAndGoesHome()
		{
			string data = Player.AtHome();
			string gamerId = CotCManager.Instance.Gamer.GamerId;
			Player.Start(data);
			string start = Game.Show();
			Assert.StartsWith("menu: CheckFileMenu", start);
			Assert.Equal(gamerId, CotCManager.Instance.Gamer.GamerId);
			Assert.Single(GameServer.Instance.Players);
			Tap("CheckFileMenu.GotToHome");
			string home = Game.Show();
			Assert.StartsWith("menu: HomeMenu", home);
			Assert.Contains("displayName = Guest", home);
			Assert.Contains("gold = " + N(Me.Balance["gold"].AsInt()), home);
			Assert.Contains("diamond = " + N(Me.Balance["diamonds"].AsInt()), home);
		}

		[Fact]
		public void AStoredLoginTheServerRefusesShowsTheConnectionPopupThenLogin()
		{
			string data = Player.Start();
			Tap("Login.OnClickPlayAsGuest");
			// The server has lost the account (its state is gone): the device's stored login fails.
			File.Delete(Path.Combine(data, "server.json"));
			Player.Start(data);
			// The connection popup (its only way out is its close button), not the loading screen.
			string popup = Game.Show();
			Assert.Contains("popup: PopupGeneral", popup);
			Assert.DoesNotContain("menu: CheckFileMenu", popup);
			Assert.Empty(GameServer.Instance.Players);
			Tap("PopupGeneral.closeButton");
			Assert.StartsWith("menu: Login", Game.Show());
		}
	}
}
