// J41: the score attack through its screens' handlers: a run with a team, its rounds and their rewards,
// potions between rounds, the final result, and giving up.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Xunit;
using static Tests.Player;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;

namespace Tests
{
	public class ScoreAttackTests
	{
		// The event's popup, opened from the events page.
		static Gamer AtTheEvent()
		{
			Player.AtHome();
			Gamer gamer = Player.Me;
			Tap("HomeMenu.GotoMoreEvents");
			Tap("EventsMenu.GotoScoreAttack");
			Tap("PopupGenericEvent.WantToStart");
			return gamer;
		}

		static Bundle Run(Gamer gamer) { return gamer.Data["score_attack"]; }

		[Fact]
		public void ARoundsRewardIsTakenItsWoundsHealedAndTheRunGivenUp()
		{
			Gamer gamer = AtTheEvent();
			Assert.Contains("costText = A score attack costs 1.", Game.Show());
			Tap("ScoreAttackSelectTeam.CreateScoreAttack");
			Assert.Contains("menu: ScoreAttackMain", Game.Show());
			Assert.Equal(2, Run(gamer)["state"].AsInt());
			Assert.Equal(4, gamer.Balance["life"].AsInt());
			int gold = gamer.Balance["gold"].AsInt();

			// Round 1: one common mercenary of level 1 (as many as the team has), which the tutorial's team beats.
			Fight("ScoreAttackMain.Fight");
			string result = Game.Show();
			Assert.Contains("popup: PopupScoreAttackResult", result);
			Assert.Contains("totalPoints = 150", result);
			Tap("PopupScoreAttackResult.TakeRewards");
			string map = Game.Show();
			Assert.Contains("currentScore = 150", map);
			Assert.Contains("currentBattleNumber = 2", map);
			Assert.Equal(150, Run(gamer)["totalPoints"].AsLong());
			Assert.True(Run(gamer)["rewardsTaken"][0].AsBool());
			Assert.Equal(gold + 20, gamer.Balance["gold"].AsInt());
			Assert.Equal(150, GameServer.Instance.Scores["score_attack_1"][gamer.GamerId]["score"].AsLong());

			// The starter came out wounded: a small potion gives back 30% of its life.
			double left = Run(gamer)["team"][0]["leftHP"].AsDouble();
			Assert.True(left < 1);
			int potions = gamer.Balance["small_potion"].AsInt();
			Game.Tap("ScoreAttackMain.SelectPotion", "0");
			Tap("ScoreAttackMain.Heal", "0");
			Assert.Equal(System.Math.Min(1, left + 0.3), Run(gamer)["team"][0]["leftHP"].AsDouble(), 6);
			Assert.Equal(potions - 1, gamer.Balance["small_potion"].AsInt());
			Assert.Contains("potionsNumbers_0 = " + (potions - 1), Game.Show());

			Tap("ScoreAttackMain.Abort");
			Assert.Contains("title = Quit the score attack", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("menu: HomeMenu", Game.Show());
			Assert.Equal(0, Run(gamer)["state"].AsInt());
			Assert.Equal(1, Run(gamer)["haveQuit"].AsInt());
			Assert.Equal(150, GameServer.Instance.Scores["score_attack_1"][gamer.GamerId]["score"].AsLong());
		}

		[Fact]
		public void TenWonRoundsEndWithTheFinalResult()
		{
			Gamer gamer = AtTheEvent();
			// A veteran's starter (the game's own way to one takes weeks of quests): every round is won.
			Bundle mercs = Bundle.FromJson(gamer.Vfs["mercenaries"].AsString());
			mercs["mercenaries"][0]["HP"] = 20000;
			mercs["mercenaries"][0]["ATK"] = 3000;
			gamer.Vfs["mercenaries"] = mercs.ToJson();
			Tap("ScoreAttackSelectTeam.CreateScoreAttack");

			for (int round = 1; round <= 10; round++)
			{
				Fight("ScoreAttackMain.Fight");
				Assert.Contains("popup: PopupScoreAttackResult", Game.Show());
				Tap("PopupScoreAttackResult.TakeRewards");
			}
			string final = Game.Show();
			Assert.Contains("popup: ScoreAttackFinalResult", final);
			// 100 points a round number, and 50 more for each round within the ten minutes.
			Assert.Contains("totalPoints = 6,000", final);
			Assert.Equal(3, Run(gamer)["state"].AsInt());

			Tap("ScoreAttackFinalResult.TakeRewards");
			Assert.Contains("menu: LeaderboardMenu", Game.Show());
			Assert.Equal(0, Run(gamer)["state"].AsInt());
			Assert.Equal(6000, GameServer.Instance.Scores["score_attack_1"][gamer.GamerId]["score"].AsLong());
		}

		[Fact]
		public void AnEmptyTeamStartsNoRun()
		{
			Gamer gamer = AtTheEvent();
			// A swipe to team 2, which has no member.
			UnityEngine.Object.FindObjectOfType<ScoreAttackSelectTeam>().clampSlider.Select(1);
			Game.Wait();
			Tap("ScoreAttackSelectTeam.CreateScoreAttack");
			Assert.Contains("title = Empty team", Game.Show());
			Assert.NotEqual(2, Run(gamer)["state"].AsInt());
			Assert.Equal(5, gamer.Balance["life"].AsInt());
		}
	}
}
