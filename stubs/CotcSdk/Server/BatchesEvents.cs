// Stand-in for the game's server-side event batches (the game server cannot be had): leaderboard infos
// (getLeaderboardInfos), end-of-event rewards (takeRewardsEventEnded, also put in refreshGameDatas with the
// running tower gates / score attack / raid boss blocks), and the helpers the castle battle, tower gates,
// score attack and raid boss batches share (fighters, fight records, reward rows, lives, scores).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		/// <summary>{code, userScore:{score,rank}, tier, friendsInTop, nbPlayersTotal} of the board of an event
		/// (userScore without "score" when unranked); 505 for an unknown event type.</summary>
		public Bundle batch_getLeaderboardInfos(Player player, Bundle input) {
			string board = EventRun.Board(input["eventType"].AsString(""), input["eventID"].AsInt());
			if (board == null) return PlayerStore.Code(505);
			Bundle r = PlayerStore.Code(200);
			EventRun.PutScore(this, player, input["eventType"].AsString(""), input["eventID"].AsInt(), r);
			return r;
		}

		/// <summary>Grants the tier rewards of the ended events of a type (into the inbox) and answers the last
		/// granted one: {code:200, event_id, msg, rank, tier, score, (the event under its key)}, or 505 with
		/// event_id -1 when the player has none.</summary>
		public Bundle batch_takeRewardsEventEnded(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			string type = input["eventType"].AsString("");
			if (EventRun.EventKeys(type) == null) return EventRun.NothingEnded();
			return EndedRewards(player, type);
		}

		/// <summary>For each ended event of the type that the player scored in and has not been rewarded for:
		/// an inbox message with the reward row of the player's tier (and the event's tier mercenary and weapon).
		/// Returns the last rewarded event of that type (kept, so the client can show it once).</summary>
		public Bundle EndedRewards(Player player, string type) {
			string[] keys = EventRun.EventKeys(type);
			long now = GameServer.Now();
			foreach (Bundle ev in Seed["events"][type].AsArray()) {
				int id = ev[keys[0]].AsInt();
				string tag = type + "_" + id;
				if (ev[keys[1]].AsLong(long.MaxValue) > now || player.Data["ended_granted"].AsArray().Any(x => x.AsString() == tag)) continue;
				List<Bundle> ranking = Ranking(EventRun.Board(type, id));
				int rank = ranking.FindIndex(e => e["gamer_id"].AsString() == player.GamerId) + 1;
				if (rank == 0) continue;
				if (player.Data["ended_granted"].Type != Bundle.DataType.Array) player.Data["ended_granted"] = Bundle.CreateArray();
				player.Data["ended_granted"].Add(tag);
				int tier = EventRun.Tier(this, type, ev, rank, ranking.Count);
				Bundle rewards = Bundle.CreateObject();
				Bundle row = EventRun.TierRow(this, type, ev, tier);
				if (row != null)
					foreach (string unit in EventRun.Currencies) if (row[unit].AsInt() > 0) rewards[unit] = row[unit].AsInt();
				Bundle msg = Bundle.CreateObject("type", "NEWS");
				msg["title"] = "Event rewards";
				msg["desc"] = "EVENT_REWARDS_DESC";
				msg["from"] = "BraneBex";
				msg["link"] = "";
				msg["mercenary_id"] = InboxRules.HeldMerc(this, player, ev["merc_id_tier" + tier].AsInt(-1));
				msg["weapon_id"] = InboxRules.HeldWeapon(this, player, ev["weapon_id_tier" + tier].AsInt(-1));
				msg["rewards"] = rewards;
				PlayerStore.AddInbox(player, msg, now, 30 * PlayerStore.DayMs);
				Bundle r = PlayerStore.Code(200);
				r["event_id"] = id;
				r["msg"] = "";
				r["rank"] = rank;
				r["tier"] = tier;
				r["score"] = ranking[rank - 1]["score"]["score"].AsLong();
				r[keys[2]] = ev.Clone();
				player.Data["ended_" + type] = r;
			}
			return player.Data["ended_" + type].IsEmpty ? EventRun.NothingEnded() : player.Data["ended_" + type].Clone();
		}

		/// <summary>The event parts of refreshGameDatas this file's events add: tower_gates, score_attack,
		/// raid_boss (with raid_allies) for the running events, and the *_ended_rewards already granted.</summary>
		public void PutEventBlocks(Player player, Bundle datas, long now) {
			Bundle tg = PlayerStore.RunningEvent(this, "tower_gates", now);
			if (!tg.IsEmpty) {
				Bundle b = PlayerStore.Code(200);
				b["tower_gates_event"] = tg;
				b["tower_gates_config"] = TowerGatesConfig(player, tg);
				datas["tower_gates"] = b;
			}
			Bundle sa = PlayerStore.RunningEvent(this, "score_attack", now);
			if (!sa.IsEmpty) {
				Bundle b = PlayerStore.Code(200);
				b["score_attack_event"] = sa;
				b["score_attack_config"] = ScoreAttackConfig(player, sa);
				datas["score_attack"] = b;
			}
			Bundle rb = PlayerStore.RunningEvent(this, "raid_boss", now);
			if (!rb.IsEmpty) {
				Bundle b = RaidEventAnswer(player, rb, false, now);
				b.AsDictionary().Remove("currentTime");
				datas["raid_boss"] = b;
				datas["raid_allies"] = RaidAllies(player, rb);
			}
			foreach (string type in new[] { "castle_battle", "tower_gates", "score_attack", "raid_boss" }) {
				Bundle ended = EndedRewards(player, type);
				if (ended["event_id"].AsInt(-1) != -1) datas[type + "_ended_rewards"] = ended;
			}
		}
	}

	/// <summary>What the event batches share.</summary>
	public static class EventRun {
		/// <summary>The balance units a reward row or an inbox message can credit.</summary>
		public static readonly string[] Currencies = { "gold", "revive_potion", "small_potion", "big_potion", "ore_copper", "ore_bronze",
			"ore_silver", "ore_platinum", "diamonds", "mini_diamonds", "red_star", "green_star", "red_tonic", "emerald" };

		public static Bundle NothingEnded() {
			Bundle r = PlayerStore.Code(505);
			r["event_id"] = -1;
			r["msg"] = "no ended event to reward";
			return r;
		}

		/// <summary>{id key, end date key, key of the event in ended-rewards answers} of an event type.</summary>
		public static string[] EventKeys(string type) {
			switch (type) {
				case "castle_battle": return new[] { "cb_id", "cb_end_date", "castle_battle" };
				case "tower_gates": return new[] { "event_id", "end_date", "tower_gates_event" };
				case "score_attack": return new[] { "score_id", "sa_end_date", "score_attack_event" };
				case "raid_boss": return new[] { "raid_id", "rb_end_date", "raid_boss_event" };
				default: return null;
			}
		}

		/// <summary>The leaderboard of an event (server.md §3), or null for an unknown type.</summary>
		public static string Board(string type, int id) {
			switch (type) {
				case "castle_battle": return "castleBattle_" + id;
				case "tower_gates": return "tower_gates_" + id;
				case "score_attack": return "score_attack_" + id;
				case "raid_boss": return "raid_boss_" + id;
				case "raid_boss_hidden": return "raid_boss_" + id + "_hidden";
				default: return null;
			}
		}

		public static Bundle EventById(GameServer server, string type, int id) {
			string[] keys = EventKeys(type);
			return server.Seed["events"][type].AsArray().FirstOrDefault(e => e[keys[0]].AsInt() == id)?.Clone() ?? Bundle.Empty;
		}

		/// <summary>The first tier k whose "rank tier #k" row covers the rank: ranks up to ceil(total x parameter / 100)
		/// (CastleBattleRewardsList); 8 (Enumerators.CastleBattleTier.BRONZE) when none does.</summary>
		public static int Tier(GameServer server, string type, Bundle ev, int rank, int total) {
			for (int k = 1; k < 8; k++)
				if (Math.Ceiling(total * ((TierRow(server, type, ev, k)?["parameter"].AsFloat() ?? 0) / 100)) >= rank) return k;
			return 8;
		}

		/// <summary>The "rank tier #N" reward row of the event's reward table, or null.</summary>
		public static Bundle TierRow(GameServer server, string type, Bundle ev, int tier) {
			bool tg = type == "tower_gates";
			string category = type == "castle_battle" ? "Castle battle" : type == "tower_gates" ? "Tower Gates" : type == "score_attack" ? "Score Attack" : "Raid Boss";
			string idKey = tg ? "reward_id" : "cb_reward_id";
			int rewardId = tg ? ev["reward_id"].AsInt() : ev["cb_reward_id"].AsInt();
			return Table(server, tg ? "tower_gates_rewards" : "castle_battle_rewards")
				.FirstOrDefault(r => r["category"].AsString("") == category && r[idKey].AsInt() == rewardId && r["requirement"].AsString("") == "rank tier #" + tier);
		}

		public static List<Bundle> Table(GameServer server, string key) {
			return Bundle.FromJson(server.GameVfs[key].AsString("[]")).AsArray();
		}

		/// <summary>Puts userScore {score, rank} (empty when unranked), tier (8 when unranked), friendsInTop
		/// (raid teammates ranked above) and nbPlayersTotal of a board into r.</summary>
		public static void PutScore(GameServer server, Player player, string type, int id, Bundle r) {
			List<Bundle> ranking = server.Ranking(Board(type, id));
			int rank = ranking.FindIndex(e => e["gamer_id"].AsString() == player.GamerId) + 1;
			Bundle score = Bundle.CreateObject();
			if (rank > 0) {
				score["score"] = ranking[rank - 1]["score"]["score"].AsLong();
				score["rank"] = rank;
			}
			HashSet<string> mates = new HashSet<string>(GameServer.RaidTeamMates(server, player).Select(p => p.GamerId));
			r["userScore"] = score;
			type = type.Replace("_hidden", "");
			r["tier"] = rank > 0 ? Tier(server, type, EventById(server, type, id), rank, ranking.Count) : 8;
			r["friendsInTop"] = rank > 0 ? ranking.Take(rank - 1).Count(e => mates.Contains(e["gamer_id"].AsString())) : 0;
			r["nbPlayersTotal"] = ranking.Count;
		}

		/// <summary>Records a score with the leaderboard info the client reads ({"characterID","level"} of the
		/// player's favourite team leader).</summary>
		public static void PostScore(GameServer server, Player player, string board, long value) {
			Bundle team = PlayerStore.Teams(player).AsArray().FirstOrDefault(t => t["isFavourite"].AsBool()) ?? PlayerStore.Teams(player)[0];
			Bundle leader = PlayerStore.ById(PlayerStore.Mercs(player), team["slots"][0].AsInt(-1));
			Bundle info = Bundle.CreateObject("characterID", leader == null ? 1 : leader["characterID"].AsInt());
			info["level"] = leader == null ? 1 : leader["level"].AsInt();
			server.PostScore(board, player, value, info.ToJson());
		}

		/// <summary>The player's code shown to others (customId), as getFavoriteTeam gives it.</summary>
		public static string PlayerCode(Player p) { return p.GodfatherCode ?? p.GamerId; }

		public static Player FindByCode(GameServer server, string code) {
			if (string.IsNullOrEmpty(code)) return null;
			return server.Players.Values.FirstOrDefault(p => PlayerCode(p) == code || p.GamerId == code);
		}

		/// <summary>Takes lives (after the refill); the refill countdown starts when the lives were full.</summary>
		public static void LoseLives(Player p, int n) {
			if (n <= 0) return;
			if (p.Balance["life"].AsInt() >= p.Balance["max_life"].AsInt() || p.Vfs["user_lost_life_date"].AsLong() <= 0)
				p.Vfs["user_lost_life_date"] = GameServer.Now();
			PlayerStore.Credit(p, "life", -n);
		}

		/// <summary>Adds a reward row's currencies, player XP, mercenary and weapon to the player.</summary>
		public static void Credit(GameServer server, Player p, Bundle row) {
			foreach (string unit in Currencies) PlayerStore.Credit(p, unit, row[unit].AsInt());
			if (row["player_xp"].AsLong() > 0) PlayerStore.AddPlayerXp(server, p, row["player_xp"].AsLong());
			if (row["merc_id"].AsInt(-1) > 0) {
				Bundle mercs = PlayerStore.Mercs(p);
				mercs.Add(PlayerStore.NewMerc(server, p, row["merc_id"].AsInt(), "event"));
				PlayerStore.SetMercs(p, mercs);
			}
			if (row["weapon_id"].AsInt(-1) > 0) {
				Bundle weapons = PlayerStore.Weapons(p);
				weapons.Add(PlayerStore.NewWeapon(server, p, row["weapon_id"].AsInt()));
				PlayerStore.SetWeapons(p, weapons);
			}
		}

		/// <summary>A CastleBattleFightRewards row (every member set, whole numbers).</summary>
		public static Bundle RewardRow(string name, long points, int gold) {
			Bundle r = Bundle.CreateObject("cb_reward_id", 0);
			r["category"] = "";
			r["name"] = name;
			r["requirement"] = "";
			r["parameter"] = 0;
			r["cb_points"] = points;
			foreach (string unit in Currencies) r[unit] = 0;
			r["gold"] = gold;
			r["player_xp"] = 0;
			r["merc_id"] = -1;
			r["weapon_id"] = -1;
			return r;
		}

		/// <summary>A fighter from a mercenary record of its owner (weapon stats added), at a part of its life.</summary>
		public static Fighter MercFighter(GameServer server, Player owner, Bundle merc, int internalId, bool isMercenary, bool leader, double lifePart, double atkFactor) {
			Bundle ch = PlayerStore.Character(server, merc["characterID"].AsInt()) ?? Bundle.CreateObject();
			Bundle w = PlayerStore.ById(PlayerStore.Weapons(owner), merc["userWeaponID"].AsInt(-1));
			long hp = merc["HP"].AsLong() + (w == null ? 0 : w["HP"].AsLong());
			return new Fighter {
				InternalID = internalId, CharacterID = merc["characterID"].AsInt(), ID = merc["ID"].AsInt(), IsMercenary = isMercenary,
				HP = (long)Math.Floor(hp * lifePart), InitialHP = hp, ATK = (int)((merc["ATK"].AsInt() + (w == null ? 0 : w["ATK"].AsInt())) * atkFactor),
				SPD = merc["SPD"].AsInt(), Rarity = ch["merc_rarity"].AsInt(), Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(),
				IsLeader = leader, WeaponCode = ch["weapon_code"].AsString(""), WeaponID = w == null ? -1 : w["weaponID"].AsInt(),
			};
		}

		/// <summary>A catalogue character at a level (stats as the mercenaries grow), times the factors.</summary>
		public static Fighter CatalogueFighter(GameServer server, int characterId, int level, int internalId, int enemyId, double hpFactor, double atkFactor) {
			Bundle m = CatalogueMerc(server, characterId, level);
			Bundle ch = PlayerStore.Character(server, characterId) ?? Bundle.CreateObject();
			long hp = (long)(m["HP"].AsLong() * hpFactor);
			return new Fighter {
				InternalID = internalId, CharacterID = characterId, ID = internalId, EnemyID = enemyId, HP = hp, InitialHP = hp,
				ATK = (int)(m["ATK"].AsInt() * atkFactor), SPD = m["SPD"].AsInt(), Rarity = ch["merc_rarity"].AsInt(),
				Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(), WeaponCode = ch["weapon_code"].AsString(""),
				EnemyXp = level,
			};
		}

		/// <summary>{characterID, level, HP, ATK, SPD} of a catalogue character at a level.</summary>
		public static Bundle CatalogueMerc(GameServer server, int characterId, int level) {
			Bundle ch = PlayerStore.Character(server, characterId) ?? Bundle.CreateObject();
			Bundle gain = Bundle.FromJson(server.GameVfs["mercenary_xp_level_up"].AsString("{}"))["MercenaryGainPerLevelUp"][ch["class_id"].AsInt(1) - 1];
			Bundle m = Bundle.CreateObject("characterID", characterId);
			m["level"] = level;
			m["HP"] = ch["merc_base_hp"].AsInt() + (level - 1) * gain["merc_hp_increase"].AsInt();
			m["ATK"] = ch["merc_base_atk"].AsInt() + (level - 1) * gain["merc_atk_increase"].AsInt();
			m["SPD"] = ch["merc_base_spd"].AsInt();
			return m;
		}

		/// <summary>The characters players can own (the pack pools of the seed), for generated enemies.</summary>
		public static List<int> CommonCharacters(GameServer server) {
			List<int> ids = server.Seed["packs"].AsDictionary().Values.SelectMany(v => v.AsArray()).Select(b => b.AsInt()).Distinct().ToList();
			return ids.Count > 0 ? ids : new List<int> { 1 };
		}

		/// <summary>A CastleBattleFight record (also used for tower gates, score attack and raid fights).</summary>
		public static Bundle FightRecord(int id, Bundle fight, IEnumerable<int> order, List<Fighter> mercs, Bundle rewards, int teamId, int opponentId) {
			Bundle f = Bundle.CreateObject("ID", id);
			f["haveWin"] = fight["haveWin"].AsBool();
			f["pointBoostMultiplier"] = 1;
			f["teamId"] = teamId;
			f["opponentId"] = opponentId;
			f["mercenariesOrder"] = PlayerStore.IntArray(order);
			Bundle d = Bundle.CreateObject();
			foreach (string k in new[] { "nbTurns", "characters", "skillsPassive", "preemptivePhase", "principalPhase", "resultEnemies" }) d[k] = fight[k];
			f["fightDescription"] = d;
			f["resultCharacters"] = Bundle.CreateArray(mercs.Select(m => m.Char()).ToArray());
			f["rewards"] = rewards;
			f["isInvalid"] = false;
			return f;
		}

		/// <summary>{mercenaryID, initialHP, leftHP (part 0..1)} of a mercenary with its weapon.</summary>
		public static Bundle LifeEntry(Player owner, Bundle merc) {
			Bundle w = PlayerStore.ById(PlayerStore.Weapons(owner), merc["userWeaponID"].AsInt(-1));
			Bundle l = Bundle.CreateObject("mercenaryID", merc["ID"].AsInt());
			l["initialHP"] = merc["HP"].AsLong() + (w == null ? 0 : w["HP"].AsLong());
			l["leftHP"] = 1.0;
			return l;
		}

		/// <summary>Uses a potion (0 small: +30%, 1 big: +60%, both on a living wounded mercenary; 2 revive: a
		/// fallen one back at 50%) on a life entry; false when it does not apply or none is left.</summary>
		public static bool UsePotion(Player p, Bundle life, int potionType) {
			string unit = potionType == 0 ? "small_potion" : potionType == 1 ? "big_potion" : potionType == 2 ? "revive_potion" : null;
			double left = life["leftHP"].AsDouble();
			bool dead = Math.Floor(life["initialHP"].AsDouble() * left) <= 0;
			if (unit == null || p.Balance[unit].AsInt() <= 0) return false;
			if (potionType == 2 ? !dead : dead || left >= 1) return false;
			PlayerStore.Credit(p, unit, -1);
			life["leftHP"] = potionType == 2 ? 0.5 : Math.Min(1.0, left + (potionType == 0 ? 0.3 : 0.6));
			return true;
		}

		/// <summary>Potion 3: a revive for each fallen one, then a big (else small) potion for each wounded one.</summary>
		public static bool UsePotionsOnAll(Player p, IEnumerable<Bundle> lives) {
			bool any = false;
			foreach (Bundle l in lives) any |= UsePotion(p, l, 2) || UsePotion(p, l, 1) || UsePotion(p, l, 0);
			return any;
		}

		/// <summary>Sets each life entry's leftHP from the fighter made from it (same order) after a fight.</summary>
		public static void UpdateLives(List<Bundle> lives, List<Fighter> fighters) {
			for (int i = 0; i < lives.Count && i < fighters.Count; i++)
				lives[i]["leftHP"] = fighters[i].InitialHP > 0 ? Math.Max(0, fighters[i].HP) / (double)fighters[i].InitialHP : 0.0;
		}

		/// <summary>The potion counts the heal answers carry.</summary>
		public static void PutPotions(Player p, Bundle r) {
			foreach (string unit in new[] { "small_potion", "big_potion", "revive_potion" }) r[unit] = p.Balance[unit].AsInt();
		}

		/// <summary>True when the mercenaries hold the same character or two of one evolution line.</summary>
		public static bool RelatedMercs(GameServer server, List<Bundle> mercs) {
			List<int> lines = mercs.Select(m => EvolutionLine(server, m["characterID"].AsInt())).ToList();
			return lines.Distinct().Count() != lines.Count;
		}

		/// <summary>The last evolution of a character (next_evo followed to the end).</summary>
		static int EvolutionLine(GameServer server, int id) {
			for (int i = 0; i < 10; i++) {
				Bundle ch = PlayerStore.Character(server, id);
				if (ch == null || ch["next_evo"].AsInt(id) == id || ch["next_evo"].AsInt() <= 0) break;
				id = ch["next_evo"].AsInt();
			}
			return id;
		}
	}
}
