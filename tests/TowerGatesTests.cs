// J40: the tower gates run through the screens' handlers: the team and a friend's leader, gate after
// gate (TowerGatesFight, skipped to its result), potions, the loop's rewards taken, or the defeats that end the
// run and its restart. The friend is another device's player made on the server stand-in.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using Xunit;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;
using static Tests.Player;

namespace Tests
{
	public class TowerGatesTests
	{
		// Another device's player whose starter, leading his favourite team, has grown to that level (the
		// stats the catalogue gives it).
		static Gamer Veteran(string name, int level)
		{
			GameServer server = GameServer.Instance;
			Gamer other = server.NewPlayer();
			other.Profile["displayName"] = name;
			server.RunBatch(other.GamerId, "selectStarter", Bundle.CreateObject("characterID", 2));
			Bundle mercs = PlayerStore.Mercs(other);
			Bundle grown = EventRun.CatalogueMerc(server, 2, level);
			foreach (string key in new[] { "level", "HP", "ATK" }) mercs[0][key] = grown[key];
			PlayerStore.SetMercs(other, mercs);
			return other;
		}

		static Bundle Run(Gamer me) { return me.Data["tower_gates"]; }

		// From home to the tower with the starter and the recruits (one of a kind each) and the first friend
		// offered; a team without its leader is refused on the way.
		static void Enter(Gamer me)
		{
			Tap("HomeMenu.GotoTowerGates");
			Tap("PopupGenericEvent.WantToStart");
			Assert.Contains("menu: TowerGatesSelectTeam", Game.Show());
			Game.Tap("TowerGatesSelectTeam.ClearTeam");
			Tap("TowerGatesSelectTeam.ConfirmTeam");
			Assert.Contains("A team needs a leader in its first slot.", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			foreach (PersistentDatasManager.Mercenary m in PersistentDatasManager.Instance.mUserMercenaries.GroupBy(m => m.characterID).Select(g => g.First()))
				Game.Tap("TowerGatesSelectTeam.AddRemoveMercenaryToTeam", m.ID.ToString());
			Tap("TowerGatesSelectTeam.ConfirmTeam");
			Assert.Contains("menu: TowerGatesSelectFriend", Game.Show());
		}

		// One gate: the fight, skipped to its result popup.
		static string Fight()
		{
			Tap("TowerGatesMain.Fight");
			Tap("TowerGatesFight.SkipFight");
			return Game.Show();
		}

		[Fact]
		public void AFriendsLeaderHelpsThroughTheTenGatesAndTheLoopsRewardsAreTaken()
		{
			Gamer me = RaidBossTests.AtHomeWithMercenaries();
			Gamer friend = Veteran("Bertha", 300);
			Enter(me);
			Assert.Contains("friendName = Bertha", Game.Show());
			int lives = me.Balance["life"].AsInt();
			Tap("FriendItemScript.buttonAccept");
			Assert.Contains("menu: TowerGatesMain", Game.Show());
			Assert.Contains("currentLoopNumber = Loop 1", Game.Show());
			Assert.Equal(2, Run(me)["state"].AsInt());
			Assert.Equal(friend.GamerId, Run(me)["friendTeam"][0]["gamerId"].AsString());
			Assert.Equal(lives - 1, me.Balance["life"].AsInt());

			Tap("TowerGatesMain.Fight", "true");
			Assert.Contains("Buy the quick fight upgrade in the shop to skip the fights.", Game.Show());
			Tap("PopupGeneral.buttonRight");

			bool healed = false;
			for (int gate = 0; gate < 15 && Run(me)["state"].AsInt() != 4; gate++)
			{
				string result = Fight();
				Assert.Contains(Run(me)["haveWinLastRound"].AsBool() ? "popup: PopupTowerGatesVictory" : "popup: PopupTowerGatesDefeated", result);
				Tap(Run(me)["haveWinLastRound"].AsBool() ? "PopupTowerGatesVictory.Continue" : "PopupTowerGatesDefeated.Continue");
				// The marker stands on the gate to fight next.
				if (Run(me)["state"].AsInt() != 4)
					Assert.Contains("currentBattleNumber = " + Run(me)["round"].AsInt() + "\n", Game.Show());
				// The first wounded (small potion) or fallen (revive) mercenary is cared for between two gates.
				int slot = Run(me)["teamLife"].AsArray().FindIndex(l => l["leftHP"].AsDouble() < 1);
				if (!healed && slot >= 0 && Run(me)["state"].AsInt() != 4)
				{
					bool fallen = Run(me)["teamLife"][slot]["leftHP"].AsDouble() * Run(me)["teamLife"][slot]["initialHP"].AsDouble() < 1;
					string potion = fallen ? "revive_potion" : "small_potion";
					int potions = me.Balance[potion].AsInt();
					double life = Run(me)["teamLife"][slot]["leftHP"].AsDouble();
					Tap("TowerGatesMain.SelectPotion", fallen ? "2" : "0");
					Tap("TowerGatesMain.Heal", slot.ToString());
					Assert.Equal(potions - 1, me.Balance[potion].AsInt());
					Assert.True(Run(me)["teamLife"][slot]["leftHP"].AsDouble() > life);
					healed = true;
				}
			}
			Assert.True(healed);
			Assert.Equal(4, Run(me)["state"].AsInt());
			Assert.Contains("popup: PopupTowerGatesEnded", Game.Show());
			Assert.Contains("totalLoopValue = " + Run(me)["loopPoints"].AsLong().ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Game.Show());
			Assert.Single(Run(me)["rewards"].AsArray());
			Assert.True(EventRunBoard(me) > 0);

			Bundle kept = Run(me)["rewards"][0];
			int gold = me.Balance["gold"].AsInt();
			Tap("PopupTowerGatesEnded.ShowRewards");
			Tap("PopupTowerGatesEnded.TakeRewards");
			Assert.Equal(gold + kept["gold"].AsInt(), me.Balance["gold"].AsInt());
			Assert.Equal(0, Run(me)["state"].AsInt());
			Assert.Contains("menu: LeaderboardMenu", Game.Show());

			// A new run the same day: her leader is lent once a day.
			Tap("NavigationManager.GotoHomeScreen");
			Tap("HomeMenu.GotoTowerGates");
			Tap("PopupGenericEvent.WantToStart");
			Tap("TowerGatesSelectTeam.ConfirmTeam");
			Assert.Contains("lastLogin = 23 hr(s)", Game.Show());
			Tap("FriendItemScript.buttonAccept");
			Assert.Contains("menu: TowerGatesSelectFriend", Game.Show());
			Assert.Equal(0, Run(me)["state"].AsInt());
		}

		[Fact]
		public void ThreeDefeatsEndTheLoopAndTheRunRestartsAtTheTeamChoice()
		{
			Gamer me = RaidBossTests.AtHomeWithMercenaries();
			Enter(me);
			Assert.Contains("friendName = Wandering hero", Game.Show());
			Tap("FriendItemScript.buttonAccept");
			Assert.Contains("menu: TowerGatesMain", Game.Show());

			for (int gate = 0; gate < 15 && Run(me)["state"].AsInt() != 5; gate++)
			{
				string result = Fight();
				if (Run(me)["state"].AsInt() == 5) break;
				Tap(result.Contains("PopupTowerGatesVictory") ? "PopupTowerGatesVictory.Continue" : "PopupTowerGatesDefeated.Continue");
				// A defeat that leaves tries heals the team for the next one.
				if (!Run(me)["haveWinLastRound"].AsBool())
					Assert.All(Run(me)["teamLife"].AsArray(), l => Assert.Equal(1.0, l["leftHP"].AsDouble()));
			}
			Assert.Equal(5, Run(me)["state"].AsInt());
			Assert.Contains("popup: PopupTowerGatesDefeated", Game.Show());

			Tap("PopupTowerGatesDefeated.Restart");
			Assert.Contains("menu: TowerGatesSelectTeam", Game.Show());
			Assert.Equal(0, Run(me)["state"].AsInt());
			Assert.Equal(0, Run(me)["round"].AsInt());

			// The same team, and the wandering hero again at once (he is no player lending his leader).
			Tap("TowerGatesSelectTeam.ConfirmTeam");
			Tap("FriendItemScript.buttonAccept");
			Assert.Contains("menu: TowerGatesMain", Game.Show());
			Assert.Equal(2, Run(me)["state"].AsInt());
		}

		static long EventRunBoard(Gamer me)
		{
			return GameServer.Instance.Ranking("tower_gates_1").First(e => e["gamer_id"].AsString() == me.GamerId)["score"]["score"].AsLong();
		}
	}
}
