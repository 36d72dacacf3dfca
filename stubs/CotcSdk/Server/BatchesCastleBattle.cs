// Stand-in for the game's server-side castle battle batches (the game server cannot be had): a run of eight
// opponent teams (other stored players' favourite teams, else teams generated from the catalogue), fights
// worked out turn by turn from both teams' stats, points and win streaks, loops, and the leaderboard.
// State: user keys user_castle_battle_config / user_castle_battle_fight (JSON strings, as the client reads them).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		// Enumerators.ServerErrorCode values (src/Enumerators.cs).
		const int CbNoError = 200, CbNotEnoughLife = 504, CbNotEnoughDiamonds = 507, CbTeamNotExist = 511, CbRewardTimeout = 516;
		const long CbRefreshMs = 3600000, CbStreakMs = 600000;

		/// <summary>The running battle of the player, or new opponents when there is none, it ended its hour or
		/// forceRefresh: {code, value: CastleBattleConfig, point_boost_event (string), userBalance}; 511 when no
		/// castle battle event runs.</summary>
		public Bundle batch_createCastleBattle(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "castle_battle", now);
			if (ev.IsEmpty) return PlayerStore.Code(CbTeamNotExist);
			Bundle cfg = CastleConfig(player);
			bool same = cfg["ID"].AsInt() == ev["cb_id"].AsInt() && !cfg["isInvalid"].AsBool();
			if (!same || input["forceRefresh"].AsBool() || cfg["endTime"].AsLong() <= now) {
				Bundle next = NewCastleConfig(player, ev, now, same ? cfg["currentLoop"].AsInt() : 0);
				if (same) foreach (string k in new[] { "consecutiveWin", "winStreakCountFightWin", "winStreakStartTime", "teamId" }) next[k] = cfg[k];
				cfg = next;
				player.Vfs["user_castle_battle_config"] = cfg.ToJson();
			}
			Bundle r = PlayerStore.Code(CbNoError);
			r["value"] = cfg;
			r["point_boost_event"] = GameVfs["point_boost_event"].AsString("{\"days\":[]}");
			r["userBalance"] = player.Balance.Clone();
			return r;
		}

		/// <summary>Fights the chosen opponent team with the chosen team (allOut: +50% ATK per all_out quantity for
		/// its diamonds). A loss costs a life. {code, fightDescription (JSON string of CastleBattleFight),
		/// lostLifeDate}; 504 no life, 507 no diamonds, 511 no battle.</summary>
		public Bundle batch_startCastleBattleFight(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "castle_battle", now);
			Bundle cfg = CastleConfig(player);
			if (ev.IsEmpty || cfg["ID"].AsInt() != ev["cb_id"].AsInt() || cfg["isInvalid"].AsBool()) return PlayerStore.Code(CbTeamNotExist);
			int teamId = input["teamId"].AsInt(-1), opponentId = input["opponentId"].AsInt(-1);
			Bundle team = PlayerStore.Teams(player)[teamId];
			Bundle opponent = cfg["teams"][opponentId];
			Bundle mercs = PlayerStore.Mercs(player);
			List<int> slots = team["slots"].AsArray().Select(b => b.AsInt(-1)).ToList();
			if (opponent.IsEmpty || slots.All(id => PlayerStore.ById(mercs, id) == null)) return PlayerStore.Code(500);
			if (player.Balance["life"].AsInt() <= 0) return PlayerStore.Code(CbNotEnoughLife);
			double factor = 1;
			if (input["allOut"].AsBool()) {
				Bundle price = PlayerStore.Expense(this, "all_out");
				if (player.Balance["diamonds"].AsInt() < price["Diamond"].AsInt()) return PlayerStore.Code(CbNotEnoughDiamonds);
				PlayerStore.Credit(player, "diamonds", -price["Diamond"].AsInt());
				factor = 1 + 0.5 * Math.Max(1, price["Quantity"].AsInt());
			}

			// The win streak bonus the battle screen shows: from two wins within ten minutes, +5% ATK for each
			// two wins, HP one step behind on an even count and level with ATK on an odd one.
			int streakWins = now - cfg["winStreakStartTime"].AsLong() < CbStreakMs ? Math.Min(cfg["winStreakCountFightWin"].AsInt(), 8) : 0;
			double atkBonus = 0, hpBonus = 0;
			if (streakWins > 1) {
				atkBonus = 0.05 * (streakWins / 2);
				hpBonus = 0.05 * ((streakWins % 2 == 0 ? streakWins - 2 : streakWins - 1) / 2);
			}
			List<Fighter> fighters = new List<Fighter>();
			for (int i = 0; i < slots.Count; i++) {
				Bundle m = PlayerStore.ById(mercs, slots[i]);
				if (m == null) continue;
				Fighter f = EventRun.MercFighter(this, player, m, i, true, i == 0, 1, factor * (1 + atkBonus));
				f.HP = f.InitialHP = (long)Math.Floor(f.InitialHP * (1 + hpBonus));
				fighters.Add(f);
			}
			List<Fighter> enemies = new List<Fighter>();
			int k = 0;
			foreach (Bundle o in opponent["pool_opponents"].AsArray()) {
				Bundle ch = PlayerStore.Character(this, o["characterID"].AsInt()) ?? Bundle.CreateObject();
				long hp = o["HP"].AsLong() + o["weapon"]["HP"].AsLong();
				enemies.Add(new Fighter {
					InternalID = 5 + k++, CharacterID = o["characterID"].AsInt(), ID = o["ID"].AsInt(), HP = hp, InitialHP = hp,
					ATK = o["ATK"].AsInt() + o["weapon"]["ATK"].AsInt(), SPD = o["SPD"].AsInt(), IsLeader = o["isLeader"].AsBool(),
					Rarity = ch["merc_rarity"].AsInt(), Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(),
					WeaponCode = ch["weapon_code"].AsString(""), WeaponID = o["weapon"]["weaponID"].AsInt(-1),
				});
			}
			Bundle fight = Fighter.Fight(fighters, enemies);
			bool win = fight["haveWin"].AsBool();

			Bundle rewards = Bundle.CreateArray();
			opponent["haveFightAgainst"] = true;
			if (win) {
				opponent["isDefeated"] = true;
				cfg["consecutiveWin"] = cfg["consecutiveWin"].AsInt() + 1;
				cfg["consecutiveWinWithSameTeam"] = cfg["teamId"].AsInt() == teamId ? cfg["consecutiveWinWithSameTeam"].AsInt() + 1 : 1;
				bool streak = cfg["winStreakCountFightWin"].AsInt() > 0 && now - cfg["winStreakStartTime"].AsLong() < CbStreakMs;
				cfg["winStreakCountFightWin"] = streak ? cfg["winStreakCountFightWin"].AsInt() + 1 : 1;
				if (!streak) cfg["winStreakStartTime"] = now;
				cfg["revengeFightActivateAgainst"] = 0;
				if (cfg["currentLoop"].AsInt() > 0) {
					Bundle loop = EventRun.RewardRow("Loop multiplier", 0, 0);
					loop["parameter"] = cfg["currentLoopMultiplier"].AsDouble(1);
					rewards.Add(loop);
				}
				rewards.Add(EventRun.RewardRow("Victory", opponent["cb_points"].AsLong(), 20 * Math.Max(1, opponent["level"].AsInt())));
				int count = Math.Min(8, cfg["winStreakCountFightWin"].AsInt());
				if (count >= 2) rewards.Add(EventRun.RewardRow("Win streak", 20 * (count - 1), 0));
			}
			else {
				opponent["haveLostAgainst"] = true;
				cfg["revengeFightActivateAgainst"] = opponentId + 1;
				EventRun.LoseLives(player, 1);
			}
			cfg["teamId"] = teamId;
			Bundle record = EventRun.FightRecord(cfg["ID"].AsInt(), fight, slots, fighters, rewards, teamId, opponentId);
			player.Vfs["user_castle_battle_config"] = cfg.ToJson();
			player.Vfs["user_castle_battle_fight"] = record.ToJson();

			Bundle r = PlayerStore.Code(CbNoError);
			r["fightDescription"] = record.ToJson();
			r["lostLifeDate"] = player.Vfs["user_lost_life_date"].AsLong();
			return r;
		}

		/// <summary>Takes the last fight's rewards: its points (loop multiplier applied) go to the event total
		/// (property castleBattlePoints, board castleBattle_id), its currencies to the balance; a lost fight ends
		/// the win streak; all eight teams beaten starts the next loop with new opponents.
		/// {code, castleBattlePoints, userScore, tier, friendsInTop}; 516 when there is nothing to take.</summary>
		public Bundle batch_takeRewardCastleBattle(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle cfg = CastleConfig(player);
			Bundle fight = Bundle.FromJson(player.Vfs["user_castle_battle_fight"].AsString("{}"));
			if (!fight.Has("ID") || fight["isInvalid"].AsBool() || fight["ID"].AsInt() != cfg["ID"].AsInt()) return PlayerStore.Code(CbRewardTimeout);
			int eventId = cfg["ID"].AsInt();
			string pointsKey = "cb_points_" + eventId;
			bool reached = false;
			if (fight["haveWin"].AsBool()) {
				double mul = 1;
				long points = 0;
				foreach (Bundle row in fight["rewards"].AsArray()) {
					if (row["name"].AsString("").Contains("Loop multiplier")) mul = row["parameter"].AsDouble(1);
					points += row["cb_points"].AsLong();
					EventRun.Credit(this, player, row);
				}
				points = (long)(points * mul * fight["pointBoostMultiplier"].AsDouble(1));
				long before = player.Data[pointsKey].AsLong();
				player.Data[pointsKey] = before + points;
				reached = ParticipationRewards(player, eventId, before, before + points);
				EventRun.PostScore(this, player, EventRun.Board("castle_battle", eventId), player.Data[pointsKey].AsLong());
				PlayerStore.Credit(player, "CBFightWin", 1);
				PlayerStore.UpdateAchievements(this, player);
			}
			else cfg["winStreakCountFightWin"] = 0;
			if (cfg["teams"].AsArray().Count > 0 && cfg["teams"].AsArray().All(t => t["isDefeated"].AsBool())) {
				int loops = EventRun.Table(this, "castle_battle_match_making_params").Count;
				Bundle ev = EventRun.EventById(this, "castle_battle", eventId);
				Bundle next = NewCastleConfig(player, ev, Now(), Math.Min(cfg["currentLoop"].AsInt() + 1, Math.Max(0, loops - 1)));
				foreach (string k in new[] { "consecutiveWin", "winStreakCountFightWin", "winStreakStartTime", "teamId" }) next[k] = cfg[k];
				cfg = next;
			}
			fight["isInvalid"] = true;
			player.Properties["castleBattlePoints"] = player.Data[pointsKey].AsLong();
			player.Vfs["user_castle_battle_config"] = cfg.ToJson();
			player.Vfs["user_castle_battle_fight"] = fight.ToJson();

			Bundle r = PlayerStore.Code(CbNoError);
			r["castleBattlePoints"] = player.Data[pointsKey].AsLong();
			if (reached) r["inbox"] = Bundle.CreateObject("inbox", Bundle.CreateObject("messages", PlayerStore.Inbox(player).Clone()));
			EventRun.PutScore(this, player, "castle_battle", eventId, r);
			return r;
		}

		/// <summary>Sends to the inbox each "Participation reward level N" row of the event's reward table whose
		/// threshold (parameter) the points passed from before to after; true when there was one.</summary>
		bool ParticipationRewards(Player player, int eventId, long before, long after) {
			int rewardId = EventRun.EventById(this, "castle_battle", eventId)["cb_reward_id"].AsInt();
			bool any = false;
			foreach (Bundle row in EventRun.Table(this, "castle_battle_rewards")) {
				if (row["category"].AsString("") != "Castle battle" || row["cb_reward_id"].AsInt() != rewardId
					|| !row["name"].AsString("").StartsWith("Participation reward level ")) continue;
				long threshold = (long)row["parameter"].AsDouble();
				if (threshold <= before || threshold > after) continue;
				Bundle rewards = Bundle.CreateObject();
				foreach (string unit in EventRun.Currencies) if (row[unit].AsInt() > 0) rewards[unit] = row[unit].AsInt();
				Bundle msg = Bundle.CreateObject("type", "NEWS");
				msg["title"] = row["name"].AsString();
				msg["desc"] = "PARTICIPATION_REWARD_DESC";
				msg["from"] = "BraneBex";
				msg["link"] = "";
				msg["mercenary_id"] = InboxRules.HeldMerc(this, player, row["merc_id"].AsInt(-1));
				msg["weapon_id"] = InboxRules.HeldWeapon(this, player, row["weapon_id"].AsInt(-1));
				msg["rewards"] = rewards;
				PlayerStore.AddInbox(player, msg, Now(), 30 * PlayerStore.DayMs);
				any = true;
			}
			return any;
		}

		/// <summary>Closes the player's battle (the next createCastleBattle makes a new one).</summary>
		public Bundle batch_invalidateCastleBattle(Player player, Bundle input) {
			Bundle cfg = CastleConfig(player);
			if (cfg.Has("ID")) {
				cfg["isInvalid"] = true;
				player.Vfs["user_castle_battle_config"] = cfg.ToJson();
			}
			return PlayerStore.Code(CbNoError);
		}

		static Bundle CastleConfig(Player player) {
			Bundle cfg = Bundle.FromJson(player.Vfs["user_castle_battle_config"].AsString("{}"));
			return cfg.Type == Bundle.DataType.Object ? cfg : Bundle.CreateObject();
		}

		/// <summary>A new run against eight teams, for an hour (at most to the event's end).</summary>
		Bundle NewCastleConfig(Player player, Bundle ev, long now, int loop) {
			List<Bundle> mm = EventRun.Table(this, "castle_battle_match_making_params");
			Bundle c = Bundle.CreateObject("ID", ev["cb_id"].AsInt());
			foreach (string k in new[] { "consecutiveWin", "consecutiveWinWithSameTeam", "teamId", "consecutiveWinChain", "consecutiveWinSerie",
				"winStreakCountFightWin", "revengeFightActivateAgainst" })
				c[k] = 0;
			foreach (string k in new[] { "consecutiveWinChainStartTime", "consecutiveWinSerieStartTime", "winStreakStartTime" }) c[k] = 0L;
			c["teams"] = CastleTeams(player, loop);
			c["endTime"] = Math.Min(now + CbRefreshMs, ev["cb_end_date"].AsLong(long.MaxValue));
			c["isInvalid"] = false;
			c["currentLoop"] = loop;
			c["currentLoopMultiplier"] = loop < mm.Count ? mm[loop]["proc"].AsDouble(1) : 1.0;
			return c;
		}

		/// <summary>Eight opponent teams: other stored players' favourite teams (at random), the rest generated
		/// from the catalogue around the player's level and team size (the first ones one member short and of the
		/// lowest rarity), stronger and worth more points further on.</summary>
		Bundle CastleTeams(Player player, int loop) {
			List<Player> others = Players.Values.Where(p => p != player && FavouriteTeamMercs(p).Count > 0)
				.OrderBy(p => PlayerStore.Rng.Next()).Take(8).ToList();
			List<int> pool = EventRun.CommonCharacters(this);
			int level = player.Balance["level"].AsInt(1);
			Bundle mercs = PlayerStore.Mercs(player);
			int size = PlayerStore.Teams(player).AsArray().Select(t => t["slots"].AsArray().Count(id => PlayerStore.ById(mercs, id.AsInt(-1)) != null)).DefaultIfEmpty(0).Max();
			Bundle teams = Bundle.CreateArray();
			for (int i = 0; i < 8; i++) {
				Bundle t = Bundle.CreateObject();
				Bundle opponents = Bundle.CreateArray();
				if (i < others.Count) {
					Player o = others[i];
					t["level"] = o.Balance["level"].AsInt(1);
					t["playerName"] = o.Profile["displayName"].AsString("Guest");
					t["customId"] = EventRun.PlayerCode(o);
					Bundle weapons = PlayerStore.Weapons(o);
					int slot = 0;
					foreach (Bundle m in FavouriteTeamMercs(o)) {
						Bundle e = Bundle.CreateObject("ID", m["ID"].AsInt());
						foreach (string k in new[] { "characterID", "HP", "ATK", "SPD", "level" }) e[k] = m[k].AsInt();
						e["isLeader"] = slot++ == 0;
						Bundle w = PlayerStore.ById(weapons, m["userWeaponID"].AsInt(-1));
						Bundle we = Bundle.CreateObject("weaponID", w == null ? -1 : w["weaponID"].AsInt());
						we["HP"] = w == null ? 0 : w["HP"].AsInt();
						we["ATK"] = w == null ? 0 : w["ATK"].AsInt();
						we["procRate"] = w == null ? 0 : w["procRate"].AsInt();
						e["weapon"] = we;
						opponents.Add(e);
					}
				}
				else {
					int lv = Math.Max(1, level - 1 + i / 2 + loop);
					t["level"] = lv;
					t["playerName"] = "Mercenary band " + (i + 1);
					t["customId"] = "";
					List<int> band = pool.Where(id => (PlayerStore.Character(this, id) ?? Bundle.CreateObject())["merc_rarity"].AsInt(1) <= 1 + i / 2).ToList();
					if (band.Count == 0) band = pool;
					for (int n = 0; n < Math.Max(1, Math.Min(5, size - 1 + i / 3)); n++) {
						Bundle e = EventRun.CatalogueMerc(this, band[PlayerStore.Rng.Next(band.Count)], lv);
						e["ID"] = n + 1;
						e["isLeader"] = n == 0;
						Bundle we = Bundle.CreateObject("weaponID", -1);
						we["HP"] = 0;
						we["ATK"] = 0;
						we["procRate"] = 0;
						e["weapon"] = we;
						opponents.Add(e);
					}
				}
				t["isDefeated"] = false;
				t["haveLostAgainst"] = false;
				t["haveFightAgainst"] = false;
				t["cb_points"] = 100 + 25 * i;
				t["current_cb_points"] = 100 + 25 * i;
				t["pool_opponents"] = opponents;
				teams.Add(t);
			}
			return teams;
		}

		/// <summary>The mercenaries of a player's favourite team, leader first.</summary>
		static List<Bundle> FavouriteTeamMercs(Player p) {
			Bundle teams = PlayerStore.Teams(p);
			Bundle team = teams.AsArray().FirstOrDefault(t => t["isFavourite"].AsBool()) ?? teams[0];
			Bundle mercs = PlayerStore.Mercs(p);
			return team["slots"].AsArray().Select(id => PlayerStore.ById(mercs, id.AsInt(-1))).Where(m => m != null).ToList();
		}
	}
}
