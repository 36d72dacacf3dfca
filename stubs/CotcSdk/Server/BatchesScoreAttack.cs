// Stand-in for the game's server-side score attack batches (the game server cannot be had): a paid run of ten
// fights in a row with one team (round 10: a boss), wounds kept between fights (potions heal), each won
// fight's reward taken before the next; points go to the board score_attack_<id>.
// State: Player.Data["score_attack"] (the config the client reads); fights in user keys score_attack_fight_<n>.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		// eSCORE_ATTACK_STATE (ScoreAttackManager.cs)
		const int SaInitial = 0, SaStarted = 2, SaEnded = 3;
		const long SaDurationMs = 600000;

		/// <summary>{code, score_attack_event, score_attack_config} of the running event (or of eventID); 505 when none.</summary>
		public Bundle batch_getScoreAttackEvent(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = input.Has("eventID") ? EventRun.EventById(this, "score_attack", input["eventID"].AsInt())
				: PlayerStore.RunningEvent(this, "score_attack", Now());
			if (ev.IsEmpty) return PlayerStore.Code(505);
			Bundle r = PlayerStore.Code(200);
			r["score_attack_event"] = ev;
			r["score_attack_config"] = ScoreAttackConfig(player, ev);
			return r;
		}

		/// <summary>Starts a run with the team for the score_attack price (gold, and its Battle_Point in lives): state STARTED, round
		/// 0, ten minutes for the time bonus. {code, score_attack_config, life, lostLifeDate, server_time}; 501 no
		/// gold, 504 no life, 602 no event.</summary>
		public Bundle batch_createScoreAttack(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			int teamId = input["teamId"].AsInt(-1);
			Bundle mercs = PlayerStore.Mercs(player);
			List<Bundle> members = PlayerStore.Teams(player)[teamId]["slots"].AsArray().Select(id => PlayerStore.ById(mercs, id.AsInt(-1))).Where(m => m != null).ToList();
			if (members.Count == 0) return PlayerStore.Code(500);
			Bundle price = PlayerStore.Expense(this, "score_attack");
			if (player.Balance["gold"].AsInt() < price["Gold"].AsInt()) return PlayerStore.Code(501);
			if (player.Balance["life"].AsInt() < Math.Max(1, price["Battle_Point"].AsInt())) return PlayerStore.Code(504);
			PlayerStore.Pay(player, price, 1);
			EventRun.LoseLives(player, price["Battle_Point"].AsInt());

			Bundle cfg = NewScoreAttackConfig(ev);
			cfg["state"] = SaStarted;
			cfg["teamId"] = teamId;
			cfg["endTime"] = now + SaDurationMs;
			cfg["team"] = Bundle.CreateArray(members.Select(m => EventRun.LifeEntry(player, m)).ToArray());
			player.Data["score_attack"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["score_attack_config"] = cfg.Clone();
			r["life"] = player.Balance["life"].AsInt();
			r["lostLifeDate"] = player.Vfs["user_lost_life_date"].AsLong();
			r["server_time"] = now;
			return r;
		}

		/// <summary>Fights the next round (level = round; round 10 a boss) with the team as its wounds left it. A win
		/// makes it the current round, its reward (Victory: 100 x round points, 20 x round gold; Time bonus: 50
		/// points within the ten minutes) waiting for takeRewardScoreAttack. {code, score_attack_config,
		/// fightDescription}; 517 while the last reward is not taken, 602.</summary>
		public Bundle batch_startScoreAttackFight(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle cfg = ScoreAttackConfig(player, ev);
			int round = cfg["round"].AsInt();
			if (cfg["state"].AsInt() != SaStarted || round >= 10) return PlayerStore.Code(508);
			if (round > 0 && !cfg["rewardsTaken"][round - 1].AsBool()) return PlayerStore.Code(517);
			int n = round + 1;

			Bundle mercs = PlayerStore.Mercs(player);
			List<int> slots = PlayerStore.Teams(player)[cfg["teamId"].AsInt()]["slots"].AsArray().Select(b => b.AsInt(-1)).ToList();
			List<Bundle> lives = new List<Bundle>();
			List<Fighter> fighters = new List<Fighter>();
			foreach (Bundle life in cfg["team"].AsArray()) {
				Bundle m = PlayerStore.ById(mercs, life["mercenaryID"].AsInt());
				if (m == null || !slots.Contains(m["ID"].AsInt())) continue;
				int slot = slots.IndexOf(m["ID"].AsInt());
				Fighter f = EventRun.MercFighter(this, player, m, slot, true, slot == 0, 1, 1);
				f.InitialHP = life["initialHP"].AsLong();
				f.HP = (long)Math.Floor(f.InitialHP * life["leftHP"].AsDouble());
				fighters.Add(f);
				lives.Add(life);
			}
			// As many enemies as the team has members, of the lowest rarity first (one rarity more every three
			// rounds); round 10's middle one is the boss (the pool's last character, two levels up, twice as strong).
			List<int> pool = EventRun.CommonCharacters(this);
			List<int> band = pool.Where(id => (PlayerStore.Character(this, id) ?? Bundle.CreateObject())["merc_rarity"].AsInt(1) <= 1 + (n - 1) / 3).ToList();
			if (band.Count == 0) band = pool;
			List<Fighter> enemies = new List<Fighter>();
			int count = Math.Max(1, lives.Count);
			for (int k = 0; k < count; k++) {
				bool boss = n == 10 && k == count / 2;
				enemies.Add(boss ? EventRun.CatalogueFighter(this, pool[pool.Count - 1], n + 2, 10 + k, 2, 2, 1)
					: EventRun.CatalogueFighter(this, band[PlayerStore.Rng.Next(band.Count)], n, 10 + k, 1, 1, 1));
			}
			Bundle fight = Fighter.Fight(fighters, enemies);
			EventRun.UpdateLives(lives, fighters);

			Bundle rewards = Bundle.CreateArray();
			if (fight["haveWin"].AsBool()) {
				cfg["round"] = n;
				cfg["rewardsTaken"][n - 1] = false;
				rewards.Add(EventRun.RewardRow("Victory", 100L * n, 20 * n));
				if (now <= cfg["endTime"].AsLong()) rewards.Add(EventRun.RewardRow("Time bonus", 50, 0));
			}
			Bundle record = EventRun.FightRecord(n, fight, slots, fighters, rewards, cfg["teamId"].AsInt(), 0);
			player.Vfs["score_attack_fight_" + n] = record;
			player.Data["score_attack"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["score_attack_config"] = cfg.Clone();
			r["fightDescription"] = record.Clone();
			return r;
		}

		/// <summary>Takes the current round's reward: its currencies credited, its rows added to the run's rewards,
		/// its points to totalPoints and the board; round 10 ends the run (state ENDED). {code,
		/// score_attack_config}; 517 when already taken.</summary>
		public Bundle batch_takeRewardScoreAttack(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", Now());
			Bundle cfg = ScoreAttackConfig(player, ev);
			int round = cfg["round"].AsInt();
			Bundle r;
			if (round == 0 || cfg["rewardsTaken"][round - 1].AsBool()) r = PlayerStore.Code(517);
			else {
				Bundle fight = player.Vfs["score_attack_fight_" + round];
				foreach (Bundle row in fight["rewards"].AsArray()) {
					EventRun.Credit(this, player, row);
					cfg["rewards"].Add(row.Clone());
					cfg["totalPoints"] = cfg["totalPoints"].AsLong() + row["cb_points"].AsLong();
				}
				cfg["rewardsTaken"][round - 1] = true;
				if (round >= 10) cfg["state"] = SaEnded;
				if (cfg["haveQuit"].AsInt() == 0) EventRun.PostScore(this, player, EventRun.Board("score_attack", cfg["ID"].AsInt()), cfg["totalPoints"].AsLong());
				player.Data["score_attack"] = cfg;
				r = PlayerStore.Code(200);
			}
			r["score_attack_config"] = cfg.Clone();
			return r;
		}

		/// <summary>Closes a finished run (state ENDED) so a new one can start. {code, score_attack_config}; 517
		/// when there is no finished run.</summary>
		public Bundle batch_takeRewardScoreAttackCompleted(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", Now());
			Bundle cfg = ScoreAttackConfig(player, ev);
			Bundle r = PlayerStore.Code(cfg["state"].AsInt() == SaEnded ? 200 : 517);
			if (cfg["state"].AsInt() == SaEnded) {
				cfg = NewScoreAttackConfig(ev);
				player.Data["score_attack"] = cfg;
			}
			r["score_attack_config"] = cfg.Clone();
			return r;
		}

		/// <summary>Uses a potion (0 small, 1 big, 2 revive) on a team mercenary. {code, score_attack_config,
		/// small_potion, big_potion, revive_potion}; 508 when it does not apply.</summary>
		public Bundle batch_healMercenaryInScoreAttack(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", Now());
			Bundle cfg = ScoreAttackConfig(player, ev);
			Bundle life = cfg["team"].AsArray().FirstOrDefault(l => l["mercenaryID"].AsInt() == input["mercenaryID"].AsInt());
			bool done = life != null && EventRun.UsePotion(player, life, input["potionType"].AsInt(-1));
			player.Data["score_attack"] = cfg;
			Bundle r = PlayerStore.Code(done ? 200 : 508);
			r["score_attack_config"] = cfg.Clone();
			EventRun.PutPotions(player, r);
			return r;
		}

		/// <summary>Gives the run up (not ranked further: haveQuit 1); a new one can start.</summary>
		public Bundle batch_abortScoreAttack(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "score_attack", Now());
			Bundle cfg = ScoreAttackConfig(player, ev);
			bool running = cfg["state"].AsInt() == SaStarted;
			cfg = NewScoreAttackConfig(ev);
			cfg["haveQuit"] = running ? 1 : 0;
			player.Data["score_attack"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["score_attack_config"] = cfg.Clone();
			return r;
		}

		/// <summary>The player's config for the event (a new one, state INITIAL, for another or no event).</summary>
		Bundle ScoreAttackConfig(Player player, Bundle ev) {
			Bundle cfg = player.Data["score_attack"];
			return cfg.Type == Bundle.DataType.Object && cfg["ID"].AsInt() == ev["score_id"].AsInt() ? cfg : NewScoreAttackConfig(ev);
		}

		static Bundle NewScoreAttackConfig(Bundle ev) {
			Bundle cfg = Bundle.CreateObject("ID", ev["score_id"].AsInt());
			cfg["state"] = SaInitial;
			cfg["round"] = 0;
			cfg["team"] = Bundle.CreateArray();
			cfg["teamId"] = 0;
			cfg["endTime"] = 0L;
			cfg["haveQuit"] = 0;
			cfg["rewards"] = Bundle.CreateArray();
			Bundle taken = Bundle.CreateArray();
			for (int i = 0; i < 10; i++) taken.Add(false);
			cfg["rewardsTaken"] = taken;
			cfg["totalPoints"] = 0L;
			return cfg;
		}
	}
}
