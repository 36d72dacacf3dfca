// J36: the castle battle arena through its screens' handlers: opponents, a won fight and its rewards,
// lost fights, retries and the lives refill.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using UnityEngine;
using Xunit;
using static Tests.Player;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;

namespace Tests
{
	public class ArenaTests
	{
		// A new player in the arena; onServer runs on the server stand-in before the arena opens.
		static Gamer InTheArena(System.Action<Gamer> onServer = null)
		{
			Player.AtHome();
			Gamer gamer = Player.Me;
			onServer?.Invoke(gamer);
			Tap("HomeMenu.GotoArena");
			Tap("PopupGenericEvent.WantToStart");
			return gamer;
		}

		static Bundle Config(Gamer gamer) { return Bundle.FromJson(gamer.Vfs["user_castle_battle_config"].AsString("{}")); }

		[Fact]
		public void AWonFightsPointsAndGoldAreTakenAndItsParticipationRewardsSent()
		{
			Gamer gamer = InTheArena();
			string arena = Game.Show();
			Assert.Contains("menu: CastleBattleMenu", arena);
			Assert.Contains("opponentName = Mercenary band 1", arena);
			Assert.Equal(8, Config(gamer)["teams"].AsArray().Count);
			int gold = gamer.Balance["gold"].AsInt();

			// The first band: one common mercenary of the starter's level, which the tutorial's team beats.
			Fight("CastleBattleMenu.Fight");
			string result = Game.Show();
			Assert.Contains("popup: PopupCastleBattleFightResult", result);
			Assert.Contains("totalPoints = 100", result);

			Tap("PopupCastleBattleFightResult.TakeRewards");
			string participation = Game.Show();
			Assert.Contains("popup: PopupParticipationRewards", participation);
			Assert.Contains("rewards/points = 100", participation);
			Assert.Equal(100, gamer.Data["cb_points_1"].AsLong());
			Assert.Equal(100, gamer.Properties["castleBattlePoints"].AsLong());
			Assert.Equal(100, GameServer.Instance.Scores["castleBattle_1"][gamer.GamerId]["score"].AsLong());
			Assert.Equal(gold + 20, gamer.Balance["gold"].AsInt());
			Assert.Equal(1, gamer.Balance["CBFightWin"].AsInt());
			Assert.True(Config(gamer)["teams"][0]["isDefeated"].AsBool());
			// The participation levels passed (level 1 at 10 points) wait in the inbox, one message each.
			Assert.Contains("Participation reward level 1", gamer.Data["inbox"].AsArray().Select(m => m["title"].AsString()));

			// A tap skips the popup's steps, the next one closes it.
			for (int i = 0; i < 3 && Game.Show().Contains("popup: PopupParticipationRewards"); i++)
			{
				Tap("PopupParticipationRewards.BackTrigger");
			}
			string next = Game.Show();
			Assert.Contains("menu: CastleBattleMenu", next);
			Assert.Contains("opponentName = Mercenary band 2", next);
			Assert.Contains("cbPoints = 100", next);
		}

		[Fact]
		public void LostFightsCostLivesUntilTheyAreRefilledAndGivingUpEndsTheStreak()
		{
			// The battle made on the server before the arena opens, its seventh band's mercenaries turned into
			// character 20 (30000 HP, 400 ATK), which beats the tutorial's team every time.
			Gamer gamer = InTheArena(g =>
			{
				GameServer.Instance.RunBatch(g.GamerId, "createCastleBattle", Bundle.CreateObject());
				Bundle config = Config(g);
				foreach (Bundle o in config["teams"][6]["pool_opponents"].AsArray())
					foreach (var stat in EventRun.CatalogueMerc(GameServer.Instance, 20, o["level"].AsInt()).AsDictionary()) o[stat.Key] = stat.Value;
				g.Vfs["user_castle_battle_config"] = config.ToJson();
			});
			// A swipe to the seventh band.
			UnityEngine.Object.FindObjectOfType<CastleBattleMenu>().opponentClampSlider.Select(6);
			Game.Wait();
			Assert.Contains("opponentName = Mercenary band 7", Game.Show());

			Fight("CastleBattleMenu.Fight");
			Assert.Contains("popup: PopupCastleBattleDefeated", Game.Show());
			Assert.Equal(4, gamer.Balance["life"].AsInt());
			Assert.Equal(7, Config(gamer)["revengeFightActivateAgainst"].AsInt());

			// Retrying the same band until no life is left: the fifth retry asks for a refill.
			for (int i = 0; i < 4; i++)
			{
				Tap("PopupCastleBattleDefeated.Retry");
				Assert.Contains("opponentName = Mercenary band 7", Game.Show());
				Fight("CastleBattleMenu.Fight");
				Assert.Contains("popup: PopupCastleBattleDefeated", Game.Show());
			}
			Assert.Equal(0, gamer.Balance["life"].AsInt());
			Tap("PopupCastleBattleDefeated.Retry");
			Assert.Contains("title = Refill hearts", Game.Show());

			int diamonds = gamer.Balance["diamonds"].AsInt();
			Tap("PopupGeneral.buttonRight");
			Assert.Equal(5, gamer.Balance["life"].AsInt());
			Assert.Equal(diamonds - 10, gamer.Balance["diamonds"].AsInt());
			Assert.Equal(0, gamer.Vfs["user_lost_life_date"].AsLong());

			Fight("CastleBattleMenu.Fight");
			Game.Tap("PopupCastleBattleDefeated.WantQuit");
			Tap("PopupCastleBattleDefeated.Quit");
			Assert.Contains("menu: CastleBattleMenu", Game.Show());
			Assert.True(Bundle.FromJson(gamer.Vfs["user_castle_battle_fight"].AsString())["isInvalid"].AsBool());
			Assert.Equal(0, Config(gamer)["winStreakCountFightWin"].AsInt());
			Assert.Equal(0, gamer.Data["cb_points_1"].AsLong());
		}

		[Fact]
		public void AQuickFightNeedsTheUpgrade()
		{
			Gamer gamer = InTheArena();
			Tap("CastleBattleMenu.Fight", "true");
			Assert.Contains("title = Quick fight", Game.Show());
			Assert.False(gamer.Vfs.Has("user_castle_battle_fight") && Bundle.FromJson(gamer.Vfs["user_castle_battle_fight"].AsString("{}")).Has("ID"));
			Assert.Equal(5, gamer.Balance["life"].AsInt());
		}
	}
}
