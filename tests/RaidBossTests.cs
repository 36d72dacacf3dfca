// J37-J39: joining the raid boss event and setting the raid teams, attacking a boss (basic, super,
// ultra), sharing it, collecting its bonus, and the raid allies with their sharing points, through the screens'
// handlers. The other raid players are made on the server stand-in (another device's players).
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using UnityEngine;
using Xunit;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;
using static Tests.Player;

namespace Tests
{
	public class RaidBossTests
	{
		// A new player at home with the tutorial's team and the mercenaries of two recruit packs.
		internal static Gamer AtHomeWithMercenaries()
		{
			Player.AtHome();
			Tap("HomeMenu.GotoPack");
			Tap("BuyPackMenu.BuyTenRecruit");
			Tap("NavigationManager.GotoHomeScreen");
			return Player.Me;
		}

		// Joined through the join page, every mercenary in the first raid team: the boss list.
		static Gamer Joined()
		{
			Gamer me = AtHomeWithMercenaries();
			Tap("HomeMenu.GotoRaidBoss");
			Tap("RaidBossJoinPage.Join");
			Tap("PopupGeneral.buttonLeft");
			foreach (PersistentDatasManager.Mercenary m in PersistentDatasManager.Instance.mUserMercenaries)
				Game.Tap("CharactersListRaidBossSelect.AddRemoveMercenaryToTeam", m.ID.ToString());
			Tap("CharactersListRaidBossSelect.ConfirmTeam");
			return me;
		}

		// Another device's player, joined to the raid, his starter leading his favourite team.
		static Gamer OtherRaider(string name)
		{
			GameServer server = GameServer.Instance;
			Gamer other = server.NewPlayer();
			other.Profile["displayName"] = name;
			server.RunBatch(other.GamerId, "selectStarter", Bundle.CreateObject("characterID", 2));
			server.RunBatch(other.GamerId, "joinRaidBoss", Bundle.CreateObject());
			return other;
		}

		static Bundle Boss(Gamer owner)
		{
			return GameServer.Instance.State["raid_bosses"].AsArray().First(b => b["firstGamerID"].AsString() == owner.GamerId);
		}

		// An attack that lives do not cover is confirmed on the popup that offers minis or a diamond for it.
		static void Attack(string handler)
		{
			Tap("RaidBossDetails." + handler);
			if (Game.Show().Contains("popup: PopupGeneral")) Tap("PopupGeneral.buttonRight");
			Tap("RaidBossFight.SkipFight");
		}

		[Fact]
		public void JoiningCreditsTheJoinRewardsAndTheRaidTeamsNeedALeader()
		{
			Gamer me = AtHomeWithMercenaries();
			int gold = me.Balance["gold"].AsInt();
			Tap("HomeMenu.GotoRaidBoss");
			Assert.Contains("menu: RaidBossJoinPage", Game.Show());
			Assert.Contains("freeRewardGold = x500", Game.Show());

			Tap("RaidBossJoinPage.Join");
			Assert.Contains("menu: RaidBossList", Game.Show());
			Assert.Contains("HP = 30,000/0.03M", Game.Show());
			Assert.Contains("Choose your raid teams first.", Game.Show());
			Assert.Equal(1, me.Data["raid"]["state"].AsInt());
			Assert.Equal(gold + 500, me.Balance["gold"].AsInt());
			Assert.Equal(5, me.Balance["mini_diamonds"].AsInt());

			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("menu: CharactersListRaidBossSelect", Game.Show());
			Game.Tap("CharactersListRaidBossSelect.ClearTeam");
			Tap("CharactersListRaidBossSelect.ConfirmTeam");
			Assert.Contains("A team needs a leader in its first slot.", Game.Show());
			// Still the team joining gave: the favourite team, the tutorial's.
			int[] favourite = PlayerStore.Teams(me)[0]["slots"].AsArray().Select(b => b.AsInt()).Where(id => id != -1).ToArray();
			Assert.Equal(2, favourite.Length);
			Assert.Equal(favourite, me.Data["raid"]["team"][0].AsArray().Select(b => b.AsInt()).Where(id => id != -1).ToArray());

			Tap("PopupGeneral.buttonLeft");
			int[] ids = PersistentDatasManager.Instance.mUserMercenaries.Select(m => m.ID).Reverse().ToArray();
			foreach (int id in ids) Game.Tap("CharactersListRaidBossSelect.AddRemoveMercenaryToTeam", id.ToString());
			Tap("CharactersListRaidBossSelect.ConfirmTeam");
			Assert.Contains("menu: RaidBossList", Game.Show());
			Assert.Equal(ids, me.Data["raid"]["team"][0].AsArray().Select(b => b.AsInt()).Where(id => id != -1).ToArray());
		}

		[Fact]
		public void AttacksLowerTheBossThatIsSharedOnceFoughtAndItsBonusIsCollected()
		{
			Gamer me = Joined();
			Tap("ButtonRaidBossPrefab.Engage");
			Assert.Contains("menu: RaidBossDetails", Game.Show());
			Tap("RaidBossDetails.OpenGetHelp");
			Assert.Contains("Fight this boss once before sharing it.", Game.Show());
			Tap("PopupGeneral.Close");

			Attack("AttackBasic");
			Bundle boss = Boss(me);
			Assert.Equal(1, boss["nbFights"].AsInt());
			Assert.True(boss["HP"].AsLong() < 30000);
			Assert.Equal(4, me.Balance["life"].AsInt());
			Assert.Contains("HP = " + boss["HP"].AsLong().ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "/0.03", Game.Show());

			Tap("RaidBossDetails.OpenGetHelp");
			Tap("PopupGeneral.buttonRight");
			Assert.Equal("team", Boss(me)["shareType"].AsString());

			// Four lives left: the super attack takes three of them, the ultra one the last and four minis.
			Attack("AttackSuper");
			Assert.Equal(1, me.Balance["life"].AsInt());
			Tap("RaidBossDetails.AttackUltra");
			Assert.Contains("Not enough lives: attack for 4 minis?", Game.Show());
			Tap("PopupGeneral.buttonRight");
			Tap("RaidBossFight.SkipFight");
			Assert.Equal(0, me.Balance["life"].AsInt());
			Assert.Equal(1, me.Balance["mini_diamonds"].AsInt());
			int diamonds = me.Balance["diamonds"].AsInt();
			for (int i = 0; i < 20 && Boss(me)["HP"].AsLong() > 0; i++) Attack("AttackUltra");
			Assert.True(me.Balance["diamonds"].AsInt() < diamonds);
			Assert.Contains("HP = 0/0.03", Game.Show());
			Assert.Contains("finisherName = Guest", Game.Show());

			int gold = me.Balance["gold"].AsInt();
			long points = me.Data["raid"]["points"].AsLong();
			diamonds = me.Balance["diamonds"].AsInt();
			Tap("RaidBossDetails.Collect");
			Assert.Contains("popup: RaidBossRewards", Game.Show());
			Assert.Contains("totalPoints = 1,500", Game.Show());
			Assert.Equal(gold + 100, me.Balance["gold"].AsInt());
			Assert.Equal(diamonds + 5, me.Balance["diamonds"].AsInt());
			Assert.Equal(points + 1500, me.Data["raid"]["points"].AsLong());
			Assert.Contains(me.GamerId + "_1", me.Data["raid"]["collected"].AsArray().Select(b => b.AsString()));
		}

		[Fact]
		public void AnotherPlayersSharedBossIsAcceptedAndFoughtButOnlyItsFinderSharesIt()
		{
			Gamer me = Joined();
			Gamer other = OtherRaider("Bertha");
			GameServer.Instance.RunBatch(other.GamerId, "getRaidBossEvent", Bundle.CreateObject());
			GameServer.Instance.RunBatch(other.GamerId, "startRaidBossFight", In("boss_id", 1, "owner_id", other.GamerId));
			GameServer.Instance.RunBatch(other.GamerId, "shareBoss", In("boss_id", 1, "owner_id", other.GamerId, "share_with", "all"));

			Tap("RaidBossList.Refresh");
			string row = "ButtonRaidBossPrefab[ownerID=" + other.GamerId + "]";
			Tap(row + ".Accept");
			Assert.Contains(other.GamerId + "_1", me.Data["raid"]["accepted"].AsArray().Select(b => b.AsString()));
			Tap(row + ".Engage");
			Assert.Contains("menu: RaidBossDetails", Game.Show());

			Tap("RaidBossDetails.OpenGetHelp");
			Assert.Contains("Only the player who found this boss can share it.", Game.Show());
			Tap("PopupGeneral.Close");
			Attack("AttackBasic");
			Assert.Contains(Boss(other)["leaderboard"].AsArray(), e => e["gamerID"].AsString() == me.GamerId && e["damage"].AsLong() > 0);
			Assert.Equal(2, Boss(other)["nbFights"].AsInt());
		}

		[Fact]
		public void AnInvitedAllyJoinsTheRaidTeamAndHisDamageGivesSharingPoints()
		{
			Gamer me = Joined();
			Gamer other = OtherRaider("Bertha");
			// Allies already (the allies screens' part).
			me.Data["allies"] = Bundle.CreateObject("allies", Bundle.CreateArray(other.GamerId));
			other.Data["allies"] = Bundle.CreateObject("allies", Bundle.CreateArray(me.GamerId));

			// The list the page shows is kept across screens: a new device starts on the invitations.
			RaidBossAllies.menuState = RaidBossAllies.eRaidBossAlliesMenuState.INVITATION;
			Tap("NavigationManager.GotoHomeScreen");
			Tap("HomeMenu.GotoAlliesMenu");
			Tap("AlliesMenu.OpenRaidBossAllies");
			Assert.Contains("menu: RaidBossAllies", Game.Show());
			Assert.Contains("friendName = Bertha", Game.Show());
			Tap("RaidBossAlliesItemPrefab.OnInvite");
			Assert.Contains("title = Request sent", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains(GameServer.Instance.State["raid_requests"].AsArray(), q => q["gamerId"].AsString() == me.GamerId && q["withGamerId"].AsString() == other.GamerId);

			// She accepts on her device and fights her boss.
			Assert.Equal(200, GameServer.Instance.RunBatch(other.GamerId, "acceptOrDeclineInvitationForRaidBoss", In("state", "accept", "customId", EventRun.PlayerCode(me)))["code"].AsInt());
			Assert.Equal(me.GamerId, other.Data["raid"]["teamOwnerId"].AsString());
			GameServer.Instance.RunBatch(other.GamerId, "getRaidBossEvent", Bundle.CreateObject());
			GameServer.Instance.RunBatch(other.GamerId, "startRaidBossFight", In("boss_id", 1, "owner_id", other.GamerId));
			long damage = other.Data["raid"]["damage"].AsLong(), share = System.Convert.ToInt64(damage * 0.1);
			Assert.True(damage > 0);

			// Back home and to the boss list, which loads the raid again; her points show on the allies list
			// (invitations, requests, allies).
			Tap("RaidBossAllies.BackTrigger");
			Tap("AlliesMenu.BackTrigger");
			Tap("HomeMenu.GotoRaidBoss");
			Tap("PopupGenericEvent.WantToStart");
			Tap("RaidBossList.OpenAllies");
			Tap("RaidBossAllies.SwitchPendingToRequest");
			Tap("RaidBossAllies.SwitchPendingToRequest");
			Assert.Contains("allyPointsToClaimed = " + share.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Game.Show());
			long points = me.Data["raid"]["points"].AsLong();
			Tap("RaidBossAllies.ClaimSharingPoints");
			Assert.Equal(points + share, me.Data["raid"]["points"].AsLong());
			Assert.Equal(damage, me.Data["raid"]["claimed"][other.GamerId].AsLong());

			// Nothing new to claim: the points stay.
			GameServer.Instance.RunBatch(me.GamerId, "claimSharingPoints", In("allyGamerID", Bundle.CreateArray(other.GamerId)));
			Assert.Equal(points + share, me.Data["raid"]["points"].AsLong());

			Tap("RaidBossAlliesItemPrefab.OnDelete");
			Tap("PopupGeneral.buttonLeft");
			Assert.Equal(other.GamerId, other.Data["raid"]["teamOwnerId"].AsString());
		}

		static Bundle In(params object[] pairs)
		{
			Bundle b = Bundle.CreateObject();
			for (int i = 0; i < pairs.Length; i += 2)
				b[(string)pairs[i]] = pairs[i + 1] is Bundle v ? v : pairs[i + 1] is int n ? new Bundle(n) : new Bundle((string)pairs[i + 1]);
			return b;
		}
	}
}
