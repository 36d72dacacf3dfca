// Stand-in for the game's server-side tower gates batches (the game server cannot be had): the player picks
// five mercenaries and a friend's leader, then climbs loops of ten rounds (round 10: the gatekeeper), the
// team keeping its wounds between rounds (potions heal), three defeats allowed per loop. Each loop's reward
// row of the reward table is kept until taken; points go to the board tower_gates_<id>.
// State: Player.Data["tower_gates"] (the config the client reads); fights in user keys tower_gates_fight_<round>.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		// eTOWER_GATES_STATE (TowerGatesManager.cs)
		const int TgInitial = 0, TgNewLoop = 1, TgCreated = 2, TgStarted = 3, TgEnded = 4, TgDefeated = 5;
		const long TgQuickLoopMs = 600000;

		/// <summary>{code, tower_gates_event, tower_gates_config} of the running event (or of eventID); 505 when none.</summary>
		public Bundle batch_towerGates_getEvent(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = input.Has("eventID") ? EventRun.EventById(this, "tower_gates", input["eventID"].AsInt())
				: PlayerStore.RunningEvent(this, "tower_gates", Now());
			if (ev.IsEmpty) return PlayerStore.Code(505);
			Bundle r = PlayerStore.Code(200);
			r["tower_gates_event"] = ev;
			r["tower_gates_config"] = TowerGatesConfig(player, ev);
			return r;
		}

		/// <summary>Sets the five mercenaries (slot 0 the leader) at full life; 800 for the same character or
		/// evolution line twice, 602 when no event runs.</summary>
		public Bundle batch_towerGates_selectMercenaries(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", Now());
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle mercs = PlayerStore.Mercs(player);
			List<int> ids = input["mercenariesIDs"].AsArray().Select(b => b.AsInt(-1)).ToList();
			List<Bundle> chosen = ids.Where(id => id != -1).Select(id => PlayerStore.ById(mercs, id)).ToList();
			if (ids.Count == 0 || ids[0] == -1 || chosen.Any(m => m == null)) return PlayerStore.Code(500);
			if (EventRun.RelatedMercs(this, chosen)) return PlayerStore.Code(800);
			Bundle cfg = TowerGatesConfig(player, ev);
			Bundle team = Bundle.CreateArray(), lives = Bundle.CreateArray();
			foreach (Bundle m in chosen) {
				team.Add(TowerGatesMember(player, m));
				lives.Add(EventRun.LifeEntry(player, m));
			}
			cfg["team"] = team;
			cfg["teamLife"] = lives;
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["config"] = cfg.Clone();
			return r;
		}

		/// <summary>Other players to borrow a leader from (at most allies_tg_slots, 15 when 0), at random; a
		/// wandering hero from the catalogue when the player is alone.</summary>
		public Bundle batch_towerGates_getAlliesRandomList(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int max = player.Balance["allies_tg_slots"].AsInt();
			if (max <= 0) max = 15;
			Bundle allies = Bundle.CreateArray();
			foreach (Player o in Players.Values.Where(p => p != player && FavouriteTeamMercs(p).Count > 0).OrderBy(p => PlayerStore.Rng.Next()).Take(max)) {
				Bundle leader = FavouriteTeamMercs(o)[0];
				Bundle a = Bundle.CreateObject("customId", EventRun.PlayerCode(o));
				a["displayName"] = o.Profile["displayName"].AsString("Guest");
				a["gamerId"] = o.GamerId;
				a["level"] = o.Balance["level"].AsInt(1);
				Bundle l = Bundle.CreateObject("characterID", leader["characterID"].AsInt());
				l["level"] = leader["level"].AsInt();
				a["leader"] = l;
				allies.Add(a);
			}
			if (allies.AsArray().Count == 0) allies.Add(WanderingHero(player));
			Bundle r = PlayerStore.Code(200);
			r["allies"] = allies;
			return r;
		}

		/// <summary>Borrows that player's leader (or the wandering hero) for the run; the friend can be picked
		/// again a day later (the wandering hero, no player, at once). A run that was not going starts its first
		/// loop (state NEWLOOP).</summary>
		public Bundle batch_towerGates_selectFriend(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle cfg = TowerGatesConfig(player, ev);
			if (cfg["team"].AsArray().Count == 0) return PlayerStore.Code(500);
			string code = input["customId"].AsString("");
			Player friend = FindPlayer(input["gamerId"].AsString()) ?? EventRun.FindByCode(this, code);
			Bundle member;
			bool borrowed = friend != null && friend != player && FavouriteTeamMercs(friend).Count > 0;
			if (borrowed) {
				member = TowerGatesMember(friend, FavouriteTeamMercs(friend)[0]);
				member["gamerId"] = friend.GamerId;
				cfg["friendTeamLife"] = Bundle.CreateArray(EventRun.LifeEntry(friend, FavouriteTeamMercs(friend)[0]));
			}
			else {
				Bundle hero = WanderingHero(player);
				Bundle m = EventRun.CatalogueMerc(this, hero["leader"]["characterID"].AsInt(), hero["leader"]["level"].AsInt());
				member = PlayerStore.NewMerc(this, new Player(), m["characterID"].AsInt(), "friend");
				member["ID"] = 0;
				member["level"] = m["level"].AsInt();
				member["HP"] = m["HP"].AsLong();
				member["ATK"] = m["ATK"].AsInt();
				member["gamerId"] = hero["gamerId"].AsString();
				Bundle life = Bundle.CreateObject("mercenaryID", 0);
				life["initialHP"] = m["HP"].AsLong();
				life["leftHP"] = 1.0;
				cfg["friendTeamLife"] = Bundle.CreateArray(life);
			}
			member["isLeader"] = false;
			cfg["friendTeam"] = Bundle.CreateArray(member);
			if (borrowed) {
				Bundle picks = Bundle.CreateArray();
				foreach (Bundle p in cfg["friendsPicks"].AsArray()) if (p["customId"].AsString("") != code) picks.Add(p);
				Bundle pick = Bundle.CreateObject("customId", code);
				pick["nextPick"] = now + PlayerStore.DayMs;
				picks.Add(pick);
				cfg["friendsPicks"] = picks;
			}
			if (cfg["state"].AsInt() == TgInitial || cfg["state"].AsInt() > TgDefeated) {
				cfg["state"] = TgNewLoop;
				cfg["loop"] = 1;
				cfg["totalPoints"] = 0L;
				cfg["rewards"] = Bundle.CreateArray();
				cfg["perfectBonus"] = 0;
			}
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["config"] = cfg.Clone();
			return r;
		}

		/// <summary>Opens the loop waiting to start (state NEWLOOP) for a life: round 1, team at full life.
		/// Any other state is answered as it is. {code, config, life, lostLifeDate, server_time}; 504, 602.</summary>
		public Bundle batch_towerGates_create(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle cfg = TowerGatesConfig(player, ev);
			int code = 200;
			if (cfg["state"].AsInt() == TgNewLoop) code = StartTowerGatesLoop(player, ev, cfg, now);
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(code);
			r["config"] = cfg.Clone();
			r["life"] = player.Balance["life"].AsInt();
			r["lostLifeDate"] = player.Vfs["user_lost_life_date"].AsLong();
			r["server_time"] = now;
			return r;
		}

		/// <summary>Fights the current round with the team and the friend as their wounds left them. A win scores
		/// 100 x round x loop points and moves to the next round (round 10 won ends the loop, state ENDED, its
		/// reward row kept, +500 when no defeat); a defeat counts one (three, or the gatekeeper, end the loop:
		/// state DEFEATED) and the team is healed for the next try. {code, tower_gates_config, fightDescription,
		/// userScore, tier, friendsInTop}; 602.</summary>
		public Bundle batch_towerGates_startFight(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle cfg = TowerGatesConfig(player, ev);
			int state = cfg["state"].AsInt();
			if (state != TgCreated && state != TgStarted) return PlayerStore.Code(508);
			int round = cfg["round"].AsInt(1), loop = cfg["loop"].AsInt(1);

			List<Bundle> lives = cfg["teamLife"].AsArray().Concat(cfg["friendTeamLife"].AsArray()).ToList();
			List<Bundle> members = cfg["team"].AsArray().Concat(cfg["friendTeam"].AsArray()).ToList();
			List<Fighter> fighters = new List<Fighter>();
			for (int i = 0; i < members.Count && i < lives.Count; i++) {
				Bundle m = members[i];
				Player owner = i < cfg["team"].AsArray().Count ? player : FindPlayer(m["gamerId"].AsString()) ?? new Player();
				Fighter f = EventRun.MercFighter(this, owner, m, i, true, i == 0, 1, 1);
				f.InitialHP = lives[i]["initialHP"].AsLong();
				f.HP = (long)Math.Floor(f.InitialHP * lives[i]["leftHP"].AsDouble());
				fighters.Add(f);
			}
			double hpFactor = 1 + ev["hp_value_increase"].AsDouble() * (loop - 1), atkFactor = 1 + ev["atk_value_increase"].AsDouble() * (loop - 1);
			int level = round + 2 * (loop - 1);
			List<int> pool = EventRun.CommonCharacters(this);
			List<Fighter> enemies = new List<Fighter>();
			if (round >= 10) {
				enemies.Add(EventRun.CatalogueFighter(this, pool[PlayerStore.Rng.Next(pool.Count)], level, 10, 1, hpFactor, atkFactor));
				enemies.Add(EventRun.CatalogueFighter(this, ev["gatekeeper_id"].AsInt(pool[0]), level, 11, 2, hpFactor, atkFactor));
				enemies.Add(EventRun.CatalogueFighter(this, pool[PlayerStore.Rng.Next(pool.Count)], level, 12, 1, hpFactor, atkFactor));
			}
			else
				for (int k = 0; k < 3; k++)
					enemies.Add(EventRun.CatalogueFighter(this, pool[PlayerStore.Rng.Next(pool.Count)], level, 10 + k, 1, hpFactor, atkFactor));
			Bundle fight = Fighter.Fight(fighters, enemies);
			bool win = fight["haveWin"].AsBool();
			EventRun.UpdateLives(lives, fighters);

			cfg["state"] = TgStarted;
			cfg["haveWinLastRound"] = win;
			if (win) {
				long points = 100L * round * loop;
				AddLoopPoints(cfg, "Round " + round, "W", points);
				if (round >= 10) {
					if (cfg["teamDefeats"].AsInt() == 0) {
						cfg["perfectBonus"] = cfg["perfectBonus"].AsInt() + 1;
						AddLoopPoints(cfg, "Perfect", "B", 500);
					}
					cfg["state"] = TgEnded;
					Bundle row = TowerGatesLoopRow(ev, loop);
					if (row != null) cfg["rewards"].Add(row.Clone());
				}
				else cfg["round"] = round + 1;
				EventRun.PostScore(this, player, EventRun.Board("tower_gates", cfg["ID"].AsInt()), cfg["totalPoints"].AsLong());
			}
			else {
				cfg["teamDefeats"] = cfg["teamDefeats"].AsInt() + 1;
				if (cfg["teamDefeats"].AsInt() >= 3 || round >= 10) cfg["state"] = TgDefeated;
				else foreach (Bundle l in lives) l["leftHP"] = 1.0;
			}
			Bundle record = EventRun.FightRecord(round, fight, cfg["team"].AsArray().Select(m => m["ID"].AsInt()), fighters, Bundle.CreateArray(), 0, 0);
			player.Vfs["tower_gates_fight_" + round] = record;
			player.Data["tower_gates"] = cfg;

			Bundle r = PlayerStore.Code(200);
			r["tower_gates_config"] = cfg.Clone();
			r["fightDescription"] = record.Clone();
			EventRun.PutScore(this, player, "tower_gates", cfg["ID"].AsInt(), r);
			return r;
		}

		/// <summary>Uses a potion (0 small, 1 big, 2 revive) on a mercenary of the team or of the friend team, or
		/// (3, mercenaryID -1) the fitting potions on everyone. {code, tower_gates_config, small_potion, big_potion,
		/// revive_potion}; 508 when nothing was healed.</summary>
		public Bundle batch_towerGates_healMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", Now());
			Bundle cfg = TowerGatesConfig(player, ev);
			int potion = input["potionType"].AsInt(-1);
			bool done;
			if (potion == 3 || input["mercenaryID"].AsInt(-1) == -1)
				done = EventRun.UsePotionsOnAll(player, cfg["teamLife"].AsArray().Concat(cfg["friendTeamLife"].AsArray()).ToList());
			else {
				Bundle lives = input["teamType"].AsString("team") == "friendTeam" ? cfg["friendTeamLife"] : cfg["teamLife"];
				Bundle life = lives.AsArray().FirstOrDefault(l => l["mercenaryID"].AsInt() == input["mercenaryID"].AsInt());
				done = life != null && EventRun.UsePotion(player, life, potion);
			}
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(done ? 200 : 508);
			r["tower_gates_config"] = cfg.Clone();
			EventRun.PutPotions(player, r);
			return r;
		}

		/// <summary>Gives the run up: back to team choice, the kept rewards lost.</summary>
		public Bundle batch_towerGates_abort(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", Now());
			Bundle cfg = TowerGatesConfig(player, ev);
			ResetTowerGates(cfg);
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["tower_gates_config"] = cfg.Clone();
			return r;
		}

		/// <summary>After a round's result: a lost loop (DEFEATED) ends the run, its kept loop rewards credited;
		/// otherwise nothing changes. {code, tower_gates_config, userScore, tier, friendsInTop}.</summary>
		public Bundle batch_towerGates_takeReward(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", Now());
			Bundle cfg = TowerGatesConfig(player, ev);
			if (cfg["state"].AsInt() == TgDefeated) {
				foreach (Bundle row in cfg["rewards"].AsArray()) EventRun.Credit(this, player, CurrenciesOnly(row));
				ResetTowerGates(cfg);
			}
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(200);
			r["tower_gates_config"] = cfg.Clone();
			EventRun.PutScore(this, player, "tower_gates", cfg["ID"].AsInt(), r);
			return r;
		}

		/// <summary>After a won loop: rolls the loop's mercenary and weapon drop (the row's rate, + Fight Inc Drop
		/// per round, + Perfect Inc Drop per perfect loop) into the player's lists; take: the kept rewards are
		/// credited and the run ends; else the next loop opens for a life (504 without one, the loop then waits in
		/// NEWLOOP). {code, tower_gates_config, mercenaries [ids], weapons [ids], life, lostLifeDate}; 602.</summary>
		public Bundle batch_towerGates_takeRewardCompleted(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "tower_gates", now);
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle cfg = TowerGatesConfig(player, ev);
			if (cfg["state"].AsInt() != TgEnded) return PlayerStore.Code(508);
			Bundle droppedMercs = Bundle.CreateArray(), droppedWeapons = Bundle.CreateArray();
			Bundle row = TowerGatesLoopRow(ev, cfg["loop"].AsInt(1));
			if (row != null && PlayerStore.Rng.NextDouble() < cfg["tierOneDrop"]["currentLoopDropRate"].AsDouble()) {
				Bundle drop = EventRun.RewardRow("", 0, 0);
				drop["merc_id"] = row["merc_id"].AsInt(-1);
				drop["weapon_id"] = row["weapon_id"].AsInt(-1);
				EventRun.Credit(this, player, drop);
				if (drop["merc_id"].AsInt() > 0) droppedMercs.Add(drop["merc_id"].AsInt());
				if (drop["weapon_id"].AsInt() > 0) droppedWeapons.Add(drop["weapon_id"].AsInt());
			}
			int code = 200;
			if (input["take"].AsBool() || cfg["loop"].AsInt() >= 10) {
				foreach (Bundle kept in cfg["rewards"].AsArray()) EventRun.Credit(this, player, CurrenciesOnly(kept));
				ResetTowerGates(cfg);
			}
			else {
				cfg["loop"] = cfg["loop"].AsInt() + 1;
				cfg["state"] = TgNewLoop;
				code = StartTowerGatesLoop(player, ev, cfg, now);
			}
			player.Data["tower_gates"] = cfg;
			Bundle r = PlayerStore.Code(code);
			r["tower_gates_config"] = cfg.Clone();
			r["mercenaries"] = droppedMercs;
			r["weapons"] = droppedWeapons;
			r["life"] = player.Balance["life"].AsInt();
			r["lostLifeDate"] = player.Vfs["user_lost_life_date"].AsLong();
			return r;
		}

		/// <summary>The player's config for the event (a new one, state INITIAL, for another or no event).</summary>
		Bundle TowerGatesConfig(Player player, Bundle ev) {
			Bundle cfg = player.Data["tower_gates"];
			if (cfg.Type == Bundle.DataType.Object && cfg["ID"].AsInt() == ev["event_id"].AsInt()) return cfg;
			cfg = Bundle.CreateObject("ID", ev["event_id"].AsInt());
			foreach (string k in new[] { "team", "teamLife", "friendTeam", "friendTeamLife", "friendsPicks", "loopPointsInfo", "rewards" })
				cfg[k] = Bundle.CreateArray();
			cfg["loop"] = 1;
			cfg["totalPoints"] = 0L;
			cfg["perfectBonus"] = 0;
			ResetTowerGates(cfg);
			return cfg;
		}

		/// <summary>Back to team choice (state INITIAL), team and friend kept.</summary>
		static void ResetTowerGates(Bundle cfg) {
			cfg["state"] = TgInitial;
			cfg["round"] = 0;
			cfg["loop"] = 1;
			cfg["teamDefeats"] = 0;
			cfg["haveWinLastRound"] = false;
			cfg["loopPoints"] = 0L;
			cfg["loopPointsInfo"] = Bundle.CreateArray();
			cfg["quickLoopBonusEnd"] = 0L;
			cfg["rewards"] = Bundle.CreateArray();
			Bundle drop = Bundle.CreateObject("currentLoopDropRate", 0);
			drop["nextLoopDropRate"] = 0;
			drop["merc_id"] = -1;
			drop["weapon_id"] = -1;
			cfg["tierOneDrop"] = drop;
		}

		/// <summary>A loop waiting in NEWLOOP starts for a life (504 without): round 1, lives full, drop rates.</summary>
		int StartTowerGatesLoop(Player player, Bundle ev, Bundle cfg, long now) {
			if (player.Balance["life"].AsInt() <= 0) return 504;
			EventRun.LoseLives(player, 1);
			int loop = cfg["loop"].AsInt(1);
			cfg["state"] = TgCreated;
			cfg["round"] = 1;
			cfg["teamDefeats"] = 0;
			cfg["haveWinLastRound"] = false;
			cfg["loopPoints"] = 0L;
			cfg["loopPointsInfo"] = Bundle.CreateArray();
			cfg["quickLoopBonusEnd"] = now + TgQuickLoopMs;
			foreach (Bundle l in cfg["teamLife"].AsArray().Concat(cfg["friendTeamLife"].AsArray())) l["leftHP"] = 1.0;
			Bundle row = TowerGatesLoopRow(ev, loop), next = TowerGatesLoopRow(ev, loop + 1);
			Bundle drop = Bundle.CreateObject("currentLoopDropRate", TowerGatesDropRate(ev, cfg, row));
			drop["nextLoopDropRate"] = TowerGatesDropRate(ev, cfg, next);
			drop["merc_id"] = row == null ? -1 : row["merc_id"].AsInt(-1);
			drop["weapon_id"] = row == null ? -1 : row["weapon_id"].AsInt(-1);
			cfg["tierOneDrop"] = drop;
			return 200;
		}

		/// <summary>The "Regular Rewards loop N" row of the event's reward table, or null.</summary>
		Bundle TowerGatesLoopRow(Bundle ev, int loop) {
			return EventRun.Table(this, "tower_gates_rewards").FirstOrDefault(r => r["reward_id"].AsInt() == ev["reward_id"].AsInt()
				&& r["name"].AsString("") == "Regular Rewards loop " + loop);
		}

		/// <summary>The chance of a loop's drop after its ten rounds: the row's rate + 9 x Fight Inc Drop +
		/// perfect loops x Perfect Inc Drop, at most 1.</summary>
		double TowerGatesDropRate(Bundle ev, Bundle cfg, Bundle row) {
			if (row == null) return 0;
			List<Bundle> table = EventRun.Table(this, "tower_gates_rewards");
			Func<string, double> rate = name => table.FirstOrDefault(r => r["reward_id"].AsInt() == ev["reward_id"].AsInt() && r["name"].AsString("") == name)?["parameter"].AsDouble() ?? 0;
			return Math.Min(1.0, row["parameter"].AsDouble() + 9 * rate("Fight Inc Drop") + cfg["perfectBonus"].AsInt() * rate("Perfect Inc Drop"));
		}

		static void AddLoopPoints(Bundle cfg, string name, string type, long points) {
			cfg["loopPoints"] = cfg["loopPoints"].AsLong() + points;
			cfg["totalPoints"] = cfg["totalPoints"].AsLong() + points;
			Bundle info = Bundle.CreateObject("local", name);
			info["type"] = type;
			info["value"] = points.ToString();
			cfg["loopPointsInfo"].Add(info);
		}

		/// <summary>A reward row without its mercenary and weapon (those are the loop's drop).</summary>
		static Bundle CurrenciesOnly(Bundle row) {
			Bundle c = row.Clone();
			c["merc_id"] = -1;
			c["weapon_id"] = -1;
			return c;
		}

		/// <summary>A tower gates team member: the mercenary record with its weapon under weaponData.</summary>
		static Bundle TowerGatesMember(Player owner, Bundle merc) {
			Bundle m = merc.Clone();
			Bundle w = PlayerStore.ById(PlayerStore.Weapons(owner), merc["userWeaponID"].AsInt(-1));
			if (w != null) m["weaponData"] = w.Clone();
			return m;
		}

		/// <summary>The ally offered when no other player has a team: a pack character at the player's level.</summary>
		Bundle WanderingHero(Player player) {
			List<int> pool = EventRun.CommonCharacters(this);
			Bundle a = Bundle.CreateObject("customId", "HERO");
			a["displayName"] = "Wandering hero";
			a["gamerId"] = "";
			a["level"] = player.Balance["level"].AsInt(1);
			Bundle l = Bundle.CreateObject("characterID", pool[pool.Count - 1]);
			l["level"] = player.Balance["level"].AsInt(1);
			a["leader"] = l;
			return a;
		}
	}
}
