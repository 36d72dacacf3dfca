// Stand-in for the game's server-side raid boss batches (the game server cannot be had): joining the raid,
// three raid teams, bosses (each joined player always has one of his own alive; shared with the raid team
// or everyone), attacks of 1/3/5 lives worked out turn by turn against the boss's stats, bonuses to collect
// from dead bosses, raid teams of up to five players (invitations), sharing points, and the boards
// raid_boss_<id> and raid_boss_<id>_hidden.
// State: Player.Data["raid"] (the player's part), GameServer.State["raid_bosses"] and ["raid_requests"].
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		const int RaidTeamMax = 5, RaidRequestsMax = 10;
		const long RaidFleeMs = 8 * 3600000L, RaidBreakMs = 600000;

		/// <summary>{code, raid_boss_event, raid_boss_config {state, boss_list, team, favouriteRaidBossTeam,
		/// teamOwnerId}, sharing_points, currentTime} of the running raid (or of raid_boss_id / eventID); 505 when none.</summary>
		public Bundle batch_getRaidBossEvent(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = Now();
			int id = input["raid_boss_id"].AsInt(input["eventID"].AsInt());
			Bundle ev = id != 0 ? EventRun.EventById(this, "raid_boss", id) : PlayerStore.RunningEvent(this, "raid_boss", now);
			if (ev.IsEmpty) {
				Bundle none = PlayerStore.Code(505);
				none["currentTime"] = now;
				return none;
			}
			return RaidEventAnswer(player, ev, input["newBossList"].AsBool(), now);
		}

		/// <summary>Joins the running raid: its join rewards credited, the favourite team as first raid team.
		/// {code, team, favouriteRaidBossTeam}; 602 when that raid does not run.</summary>
		public Bundle batch_joinRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty || (input.Has("eventID") && input["eventID"].AsInt() != ev["raid_id"].AsInt())) return PlayerStore.Code(602);
			Bundle data = RaidData(player, ev);
			if (data["state"].AsInt() != 1) {
				data["state"] = 1;
				foreach (var kv in ev["join_rewards"].AsDictionary()) PlayerStore.Credit(player, kv.Key, kv.Value.AsInt());
				Bundle fav = PlayerStore.Teams(player).AsArray().FirstOrDefault(t => t["isFavourite"].AsBool()) ?? PlayerStore.Teams(player)[0];
				data["team"][0] = PlayerStore.IntArray(fav["slots"].AsArray().Select(b => b.AsInt(-1)));
			}
			Bundle r = PlayerStore.Code(200);
			r["team"] = data["team"].Clone();
			r["favouriteRaidBossTeam"] = data["favouriteRaidBossTeam"].AsInt();
			return r;
		}

		/// <summary>Sets the raid teams ([[10 ids, -1 empty]...]; the same character may come twice: the raid's
		/// team screen neither stops nor reports it) and the favourite one; 500 for a mercenary the player does
		/// not have.</summary>
		public Bundle batch_selectMercenariesForRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle data = RaidData(player, ev);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle teams = Bundle.CreateArray();
			foreach (Bundle t in input["mercenariesIDs"].AsArray()) {
				List<int> ids = t.AsArray().Select(b => b.AsInt(-1)).ToList();
				List<Bundle> chosen = ids.Where(id => id != -1).Select(id => PlayerStore.ById(mercs, id)).ToList();
				if (chosen.Any(m => m == null)) return PlayerStore.Code(500);
				teams.Add(PlayerStore.IntArray(ids));
			}
			if (teams.AsArray().Count > 0) data["team"] = teams;
			data["favouriteRaidBossTeam"] = Math.Max(0, Math.Min(input["favouriteTeamIndex"].AsInt(), data["team"].AsArray().Count - 1));
			return PlayerStore.Code(200);
		}

		/// <summary>Keeps a boss shared with the player in his list. {code, boss}; 701 dead, 702 fled.</summary>
		public Bundle batch_acceptBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			Bundle data = RaidData(player, ev);
			Bundle boss = FindBoss(input["raid_id"].AsInt(), input["owner_id"].AsString(), input["boss_id"].AsInt());
			int code = BossRefusal(boss, Now());
			if (code != 200) return PlayerStore.Code(code);
			if (!data["accepted"].AsArray().Any(k => k.AsString() == BossKey(boss))) data["accepted"].Add(BossKey(boss));
			Bundle r = PlayerStore.Code(200);
			r["boss"] = BossView(player, data, boss);
			return r;
		}

		/// <summary>The owner shares his boss with his raid team ("team") or everyone ("all"). {code, bossObject};
		/// 701 dead, 702 fled, 500 not his boss.</summary>
		public Bundle batch_shareBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			Bundle data = RaidData(player, ev);
			Bundle boss = FindBoss(input["raid_id"].AsInt(), input["owner_id"].AsString(), input["boss_id"].AsInt());
			int code = BossRefusal(boss, Now());
			if (code != 200) return PlayerStore.Code(code);
			string with = input["share_with"].AsString("");
			if (boss["firstGamerID"].AsString() != player.GamerId || (with != "team" && with != "all")) return PlayerStore.Code(500);
			boss["shareType"] = with;
			Bundle r = PlayerStore.Code(200);
			r["bossObject"] = BossView(player, data, boss);
			return r;
		}

		/// <summary>Attacks a boss with the favourite raid team: strength 0/1/2 costs 1/3/5 lives (missing lives
		/// paid one mini diamond each, else one diamond) and multiplies ATK by the event's strength_atk_bonus_N,
		/// its combo bonus (combo half or full) and its rising-break bonus (break gauge filled); the combo grows
		/// by combo_strength_N. The damage lowers the boss, adds to the
		/// player's points (boards raid_boss_id and _hidden) and to the boss's leaderboard. {code, fightDescription,
		/// currentTime, bossObject, user_lost_life_date, balance}; 602 no raid, 701 dead, 702 fled, 704 empty team,
		/// 507 cannot pay.</summary>
		public Bundle batch_startRaidBossFight(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			long now = Now();
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", now);
			if (ev.IsEmpty || ev["raid_id"].AsInt() != input["raid_id"].AsInt(ev["raid_id"].AsInt())) return PlayerStore.Code(602);
			Bundle data = RaidData(player, ev);
			Bundle boss = FindBoss(ev["raid_id"].AsInt(), input["owner_id"].AsString(), input["boss_id"].AsInt());
			int code = BossRefusal(boss, now);
			if (code != 200) return PlayerStore.Code(code);

			int strength = Math.Max(0, Math.Min(2, input["attack_strength"].AsInt()));
			int lives = new[] { 1, 3, 5 }[strength];
			int fromLives = Math.Min(lives, Math.Max(0, player.Balance["life"].AsInt())), rest = lives - fromLives;
			string payUnit = rest == 0 ? null : player.Balance["mini_diamonds"].AsInt() >= rest ? "mini_diamonds" : player.Balance["diamonds"].AsInt() >= 1 ? "diamonds" : "";
			if (payUnit == "") return PlayerStore.Code(507);

			Bundle mercs = PlayerStore.Mercs(player);
			int teamIndex = input["favouriteTeamIndex"].AsInt(data["favouriteRaidBossTeam"].AsInt());
			List<int> slots = data["team"][teamIndex].AsArray().Select(b => b.AsInt(-1)).ToList();
			if (slots.All(id => PlayerStore.ById(mercs, id) == null)) {
				Bundle fav = PlayerStore.Teams(player).AsArray().FirstOrDefault(t => t["isFavourite"].AsBool()) ?? PlayerStore.Teams(player)[0];
				slots = fav["slots"].AsArray().Select(b => b.AsInt(-1)).ToList();
			}
			if (slots.All(id => PlayerStore.ById(mercs, id) == null)) return PlayerStore.Code(704);

			Bundle bonus = ev["bonus_config"];
			double factor = bonus["strength_atk_bonus_" + (strength + 1)].AsDouble(lives);
			if (boss["combo"].AsDouble() >= bonus["combo_max_value"].AsDouble(100)) factor *= bonus["combo_100_atk_bonus"].AsDouble(1);
			else if (boss["combo"].AsDouble() >= bonus["combo_max_value"].AsDouble(100) / 2) factor *= bonus["combo_50_atk_bonus"].AsDouble(1);
			if (boss["breakEndDate"].AsLong() > now) factor *= bonus["rib_atk_bonus"].AsDouble(1);
			List<Fighter> fighters = new List<Fighter>();
			for (int i = 0; i < slots.Count; i++) {
				Bundle m = PlayerStore.ById(mercs, slots[i]);
				if (m != null) fighters.Add(EventRun.MercFighter(this, player, m, i, true, i == 0, 1, factor));
			}
			Bundle ch = PlayerStore.Character(this, boss["characterID"].AsInt()) ?? Bundle.CreateObject();
			Fighter bossFighter = new Fighter {
				InternalID = 10, CharacterID = boss["characterID"].AsInt(), ID = boss["ID"].AsInt(), EnemyID = 2, HP = boss["HP"].AsLong(),
				InitialHP = boss["initialHP"].AsLong(), ATK = boss["ATK"].AsInt(), SPD = boss["SPD"].AsInt(), Rarity = ch["merc_rarity"].AsInt(),
				Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(), WeaponCode = ch["weapon_code"].AsString(""),
			};
			long before = bossFighter.HP;
			Bundle fight = Fighter.Fight(fighters, new List<Fighter> { bossFighter });
			long damage = before - Math.Max(0, bossFighter.HP);

			EventRun.LoseLives(player, fromLives);
			if (payUnit != null) PlayerStore.Credit(player, payUnit, payUnit == "diamonds" ? -1 : -rest);
			boss["HP"] = Math.Max(0, bossFighter.HP);
			boss["lastDamage"] = damage;
			if (boss["firstDamage"].AsLong() == 0) boss["firstDamage"] = damage;
			boss["nbFights"] = boss["nbFights"].AsInt() + 1;
			boss["combo"] = Math.Min(bonus["combo_max_value"].AsInt(100), boss["combo"].AsInt() + bonus["combo_strength_" + (strength + 1)].AsInt(lives));
			boss["breakValue"] = boss["breakValue"].AsLong() + damage;
			if (boss["breakValue"].AsLong() >= boss["breakValueMax"].AsLong()) {
				boss["breakValue"] = 0L;
				boss["breakEndDate"] = now + RaidBreakMs;
			}
			if (boss["HP"].AsLong() == 0) boss["finisherGamerID"] = player.GamerId;
			Bundle entry = boss["leaderboard"].AsArray().FirstOrDefault(e => e["gamerID"].AsString() == player.GamerId);
			if (entry == null) {
				entry = Bundle.CreateObject("gamerID", player.GamerId);
				entry["damage"] = 0L;
				boss["leaderboard"].Add(entry);
			}
			entry["displayName"] = player.Profile["displayName"].AsString("Guest");
			entry["damage"] = entry["damage"].AsLong() + damage;
			boss["leaderboard"].AsArray().Sort((a, b) => b["damage"].AsLong().CompareTo(a["damage"].AsLong()));
			data["damage"] = data["damage"].AsLong() + damage;
			data["points"] = data["points"].AsLong() + damage;
			PostRaidScore(player, ev, data);

			Bundle r = PlayerStore.Code(200);
			r["fightDescription"] = EventRun.FightRecord(boss["ID"].AsInt(), fight, slots, fighters, Bundle.CreateArray(), teamIndex, 0);
			r["currentTime"] = now;
			r["bossObject"] = BossView(player, data, boss);
			r["user_lost_life_date"] = player.Vfs["user_lost_life_date"].AsLong();
			r["balance"] = player.Balance.Clone();
			return r;
		}

		/// <summary>{code, bossObject} as the boss is now; 701 when there is no such boss.</summary>
		public Bundle batch_refreshOneRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			Bundle data = RaidData(player, ev);
			Bundle boss = FindBoss(input["eventID"].AsInt(), input["ownerID"].AsString(), input["bossID"].AsInt());
			if (boss == null) return PlayerStore.Code(701);
			Bundle r = PlayerStore.Code(200);
			r["bossObject"] = BossView(player, data, boss);
			return r;
		}

		/// <summary>The bonus of a dead boss the player fought: its points to the player's raid score (the hidden
		/// "bossReward" row), gold and player XP by its level; the one who finished it gets the "Finisher Bonus"
		/// row: the points x1.5 and 5 diamonds. {code, rewards [CastleBattleFightRewards], lootWeaponID};
		/// 502 alive or never fought, 517 already collected, 701 no such boss.</summary>
		public Bundle batch_collectRaidBossBonus(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			Bundle data = RaidData(player, ev);
			Bundle boss = FindBoss(input["raid_id"].AsInt(), input["owner_id"].AsString(), input["boss_id"].AsInt());
			if (boss == null) return PlayerStore.Code(701);
			if (data["collected"].AsArray().Any(k => k.AsString() == BossKey(boss))) return PlayerStore.Code(517);
			if (boss["HP"].AsLong() > 0 || !boss["leaderboard"].AsArray().Any(e => e["gamerID"].AsString() == player.GamerId && e["damage"].AsLong() > 0))
				return PlayerStore.Code(502);
			int level = boss["level"].AsInt(1);
			long points = boss["points"].AsLong();
			double factor = 1;
			Bundle rewards = Bundle.CreateArray();
			Bundle row = EventRun.RewardRow("bossReward", points, 100 * level);
			row["category"] = "Raid Boss";
			row["player_xp"] = 10 * level;
			rewards.Add(row);
			if (boss["finisherGamerID"].AsString() == player.GamerId) {
				Bundle fin = EventRun.RewardRow("Finisher Bonus", 0, 0);
				fin["category"] = "Raid Boss";
				fin["parameter"] = 1.5;
				fin["diamonds"] = 5;
				rewards.Add(fin);
				factor = 1.5;
			}
			foreach (Bundle rw in rewards.AsArray()) EventRun.Credit(this, player, rw);
			data["collected"].Add(BossKey(boss));
			data["points"] = data["points"].AsLong() + (long)(points * factor);
			PostRaidScore(player, ev, data);
			Bundle r = PlayerStore.Code(200);
			r["rewards"] = rewards;
			r["lootWeaponID"] = -1;
			return r;
		}

		/// <summary>Adds a tenth of the boss damage the listed raid teammates made since the last claim to the
		/// player's points. {code, userScore, tier, friendsInTop}; 517 when there is nothing to claim.</summary>
		public Bundle batch_claimSharingPoints(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle data = RaidData(player, ev);
			HashSet<string> asked = new HashSet<string>(input["allyGamerID"].AsArray().Select(b => b.AsString()));
			long gain = 0;
			foreach (Player mate in RaidTeamMates(this, player).Where(p => asked.Contains(p.GamerId))) {
				long damage = mate.Data["raid"]["damage"].AsLong();
				gain += Convert.ToInt64((damage - data["claimed"][mate.GamerId].AsLong()) * 0.1);
				data["claimed"][mate.GamerId] = damage;
			}
			if (gain <= 0) return PlayerStore.Code(517);
			data["points"] = data["points"].AsLong() + gain;
			PostRaidScore(player, ev, data);
			Bundle r = PlayerStore.Code(200);
			EventRun.PutScore(this, player, "raid_boss", ev["raid_id"].AsInt(), r);
			return r;
		}

		/// <summary>Invites a player (by code) into the player's raid team. 502 unknown, 705 only the team's owner
		/// invites, 402 already invited or already a teammate, 405 that player invited you already, 703 that player
		/// is in another team, 403 too many invitations, 700 team full.</summary>
		public Bundle batch_inviteAllyForRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty) return PlayerStore.Code(602);
			Bundle data = RaidData(player, ev);
			Player other = EventRun.FindByCode(this, input["customId"].AsString());
			if (other == null || other == player) return PlayerStore.Code(502);
			Bundle otherData = RaidData(other, ev);
			Bundle requests = RaidRequests();
			int raidId = ev["raid_id"].AsInt();
			if (data["teamOwnerId"].AsString() != player.GamerId) return PlayerStore.Code(705);
			if (otherData["teamOwnerId"].AsString() == player.GamerId || FindRequest(raidId, player, other) != null) return PlayerStore.Code(402);
			if (FindRequest(raidId, other, player) != null) return PlayerStore.Code(405);
			if (otherData["teamOwnerId"].AsString() != other.GamerId || RaidTeamMates(this, other).Any()) return PlayerStore.Code(703);
			if (requests.AsArray().Count(q => q["raid_id"].AsInt() == raidId && q["gamerId"].AsString() == player.GamerId) >= RaidRequestsMax) return PlayerStore.Code(403);
			if (RaidTeamMates(this, player).Count() + 1 >= RaidTeamMax) return PlayerStore.Code(700);
			Bundle q2 = Bundle.CreateObject("raid_id", raidId);
			q2["ownerCustomId"] = EventRun.PlayerCode(player);
			q2["withCustomId"] = EventRun.PlayerCode(other);
			q2["gamerId"] = player.GamerId;
			q2["withGamerId"] = other.GamerId;
			requests.Add(q2);
			return PlayerStore.Code(200);
		}

		/// <summary>{code, allies, allies_pending, allies_request, allies_details} of the player's raid team and
		/// invitations.</summary>
		public Bundle batch_loadAlliesRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty) ev = EventRun.EventById(this, "raid_boss", input["eventID"].AsInt());
			return RaidAllies(player, ev);
		}

		/// <summary>accept: joins the team of the player who invited (by code); remove: drops the invitation either
		/// way, or the teammate (the owner removes a member, a member leaves his owner). 502 no such invitation or
		/// player, 700 team full, 703 the player already leads a team with members.</summary>
		public Bundle batch_acceptOrDeclineInvitationForRaidBoss(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle ev = PlayerStore.RunningEvent(this, "raid_boss", Now());
			if (ev.IsEmpty) return PlayerStore.Code(602);
			int raidId = ev["raid_id"].AsInt();
			Bundle data = RaidData(player, ev);
			Player other = EventRun.FindByCode(this, input["customId"].AsString());
			if (other == null) return PlayerStore.Code(502);
			Bundle otherData = RaidData(other, ev);
			Bundle requests = RaidRequests();
			if (input["state"].AsString("") == "accept") {
				Bundle q = FindRequest(raidId, other, player);
				if (q == null) return PlayerStore.Code(502);
				if (RaidTeamMates(this, other).Count() + 1 >= RaidTeamMax) return PlayerStore.Code(700);
				if (RaidTeamMates(this, player).Any()) return PlayerStore.Code(703);
				data["teamOwnerId"] = otherData["teamOwnerId"].AsString(other.GamerId);
				requests.AsArray().Remove(q);
				return PlayerStore.Code(200);
			}
			Bundle invitation = FindRequest(raidId, other, player) ?? FindRequest(raidId, player, other);
			if (invitation != null) requests.AsArray().Remove(invitation);
			else if (data["teamOwnerId"].AsString() == player.GamerId && otherData["teamOwnerId"].AsString() == player.GamerId) otherData["teamOwnerId"] = other.GamerId;
			else if (data["teamOwnerId"].AsString() == other.GamerId) data["teamOwnerId"] = player.GamerId;
			else return PlayerStore.Code(502);
			return PlayerStore.Code(200);
		}

		/// <summary>The players (not this one) in the same raid team: same raid and team owner.</summary>
		public static IEnumerable<Player> RaidTeamMates(GameServer server, Player player) {
			Bundle data = player.Data["raid"];
			if (data.Type != Bundle.DataType.Object) return Enumerable.Empty<Player>();
			return server.Players.Values.Where(p => p != player && p.Data["raid"]["raid_id"].AsInt() == data["raid_id"].AsInt()
				&& p.Data["raid"]["teamOwnerId"].AsString() == data["teamOwnerId"].AsString()).ToList();
		}

		/// <summary>The answer of getRaidBossEvent; a joined player of a running raid gets a new boss of his own
		/// when he has none alive.</summary>
		Bundle RaidEventAnswer(Player player, Bundle ev, bool newList, long now) {
			Bundle data = RaidData(player, ev);
			int raidId = ev["raid_id"].AsInt();
			Bundle bosses = RaidBosses();
			if (data["state"].AsInt() == 1 && ev["rb_end_date"].AsLong(long.MaxValue) > now
				&& !bosses.AsArray().Any(b => b["raid_id"].AsInt() == raidId && b["firstGamerID"].AsString() == player.GamerId && BossRefusal(b, now) == 200))
				bosses.Add(NewBoss(player, ev, data, now));

			Bundle list = Bundle.CreateArray();
			foreach (Bundle b in bosses.AsArray().Where(b => b["raid_id"].AsInt() == raidId)) {
				string owner = b["firstGamerID"].AsString();
				bool mine = owner == player.GamerId, fought = b["leaderboard"].AsArray().Any(e => e["gamerID"].AsString() == player.GamerId);
				bool visible = mine || data["accepted"].AsArray().Any(k => k.AsString() == BossKey(b)) || b["shareType"].AsString() == "all"
					|| (b["shareType"].AsString() == "team" && FindPlayer(owner)?.Data["raid"]["teamOwnerId"].AsString() == data["teamOwnerId"].AsString());
				if (!visible || data["collected"].AsArray().Any(k => k.AsString() == BossKey(b))) continue;
				if (!mine && !fought && BossRefusal(b, now) != 200) continue;
				list.Add(BossView(player, data, b));
			}
			Bundle cfg = Bundle.CreateObject("state", data["state"].AsInt());
			cfg["boss_list"] = list;
			cfg["team"] = data["team"].Clone();
			cfg["favouriteRaidBossTeam"] = data["favouriteRaidBossTeam"].AsInt();
			cfg["teamOwnerId"] = data["teamOwnerId"].AsString();

			Bundle sharing = Bundle.CreateArray();
			foreach (Player mate in RaidTeamMates(this, player)) {
				Bundle s = Bundle.CreateObject("gamerId", mate.GamerId);
				s["bossPoints"] = mate.Data["raid"]["damage"].AsLong();
				s["totalPoints"] = mate.Data["raid"]["points"].AsLong();
				s["claimed"] = data["claimed"][mate.GamerId].AsLong();
				sharing.Add(s);
			}
			Bundle r = PlayerStore.Code(200);
			r["raid_boss_event"] = ev;
			r["raid_boss_config"] = cfg;
			r["sharing_points"] = sharing;
			r["currentTime"] = now;
			return r;
		}

		/// <summary>The answer of loadAlliesRaidBoss (also refreshGameDatas' raid_allies).</summary>
		Bundle RaidAllies(Player player, Bundle ev) {
			Bundle allies = Bundle.CreateArray(), pending = Bundle.CreateArray(), sent = Bundle.CreateArray(), details = Bundle.CreateArray();
			List<Player> named = new List<Player>();
			if (!ev.IsEmpty) {
				int raidId = ev["raid_id"].AsInt();
				Bundle data = RaidData(player, ev);
				Player owner = FindPlayer(data["teamOwnerId"].AsString()) ?? player;
				foreach (Player mate in RaidTeamMates(this, player)) {
					Player with = mate == owner ? player : mate;
					Bundle a = Bundle.CreateObject("ownerCustomId", EventRun.PlayerCode(owner));
					a["withCustomId"] = EventRun.PlayerCode(with);
					a["ownerGamerId"] = owner.GamerId;
					a["withGamerId"] = mate.GamerId;
					a["gamerId"] = mate.GamerId;
					allies.Add(a);
					named.Add(mate);
				}
				foreach (Bundle q in RaidRequests().AsArray().Where(q => q["raid_id"].AsInt() == raidId)) {
					Bundle e = Bundle.CreateObject("ownerCustomId", q["ownerCustomId"].AsString());
					e["withCustomId"] = q["withCustomId"].AsString();
					e["gamerId"] = q["gamerId"].AsString();
					if (q["withGamerId"].AsString() == player.GamerId) { pending.Add(e); named.Add(FindPlayer(q["gamerId"].AsString())); }
					else if (q["gamerId"].AsString() == player.GamerId) { sent.Add(e); named.Add(FindPlayer(q["withGamerId"].AsString())); }
				}
			}
			foreach (Player p in named.Where(p => p != null).Distinct()) {
				List<Bundle> team = FavouriteTeamMercs(p);
				Bundle d = Bundle.CreateObject("customId", EventRun.PlayerCode(p));
				d["gamerId"] = p.GamerId;
				d["displayName"] = p.Profile["displayName"].AsString("Guest");
				d["level"] = p.Balance["level"].AsInt(1);
				d["leaderLevel"] = team.Count > 0 ? team[0]["level"].AsInt() : 1;
				d["character_icon_id"] = team.Count > 0 ? team[0]["characterID"].AsInt() : 1;
				d["date"] = p.CreatedAt;
				details.Add(d);
			}
			Bundle r = PlayerStore.Code(200);
			r["allies"] = allies;
			r["allies_pending"] = pending;
			r["allies_request"] = sent;
			r["allies_details"] = details;
			return r;
		}

		/// <summary>The player's part of the raid (made, state 0, for another raid; kept only for the running one).</summary>
		Bundle RaidData(Player player, Bundle ev) {
			Bundle data = player.Data["raid"];
			if (data.Type == Bundle.DataType.Object && data["raid_id"].AsInt() == ev["raid_id"].AsInt()) return data;
			data = Bundle.CreateObject("raid_id", ev["raid_id"].AsInt());
			data["state"] = 0;
			Bundle teams = Bundle.CreateArray();
			for (int i = 0; i < 3; i++) teams.Add(PlayerStore.IntArray(new[] { -1, -1, -1, -1, -1 }));
			data["team"] = teams;
			data["favouriteRaidBossTeam"] = 0;
			data["teamOwnerId"] = player.GamerId;
			data["damage"] = 0L;
			data["points"] = 0L;
			data["claimed"] = Bundle.CreateObject();
			data["accepted"] = Bundle.CreateArray();
			data["collected"] = Bundle.CreateArray();
			data["next_boss_id"] = 1;
			if (!ev.IsEmpty && PlayerStore.RunningEvent(this, "raid_boss", Now())["raid_id"].AsInt() == ev["raid_id"].AsInt()) player.Data["raid"] = data;
			return data;
		}

		Bundle NewBoss(Player player, Bundle ev, Bundle data, long now) {
			int id = data["next_boss_id"].AsInt(1);
			data["next_boss_id"] = id + 1;
			int level = Math.Max(ev["level"].AsInt(1), player.Balance["level"].AsInt(1));
			Bundle m = EventRun.CatalogueMerc(this, ev["boss_character_id"].AsInt(EventRun.CommonCharacters(this).Last()), level);
			Bundle b = Bundle.CreateObject("ID", id);
			b["raid_id"] = ev["raid_id"].AsInt();
			b["firstGamerID"] = player.GamerId;
			b["characterID"] = m["characterID"].AsInt();
			b["level"] = level;
			b["HP"] = m["HP"].AsLong();
			b["initialHP"] = m["HP"].AsLong();
			b["ATK"] = m["ATK"].AsInt();
			b["SPD"] = m["SPD"].AsInt();
			b["bossType"] = "private";
			b["shareType"] = "private";
			b["fleeTimeEnd"] = Math.Min(now + RaidFleeMs, ev["rb_end_date"].AsLong(long.MaxValue));
			b["breakEndDate"] = 0L;
			b["breakValue"] = 0L;
			b["breakValueMax"] = Math.Max(1, m["HP"].AsLong() / 5);
			b["combo"] = 0;
			b["lastDamage"] = 0L;
			b["firstDamage"] = 0L;
			b["nbFights"] = 0;
			b["points"] = 1000L * level;
			b["finisherGamerID"] = "";
			b["leaderboard"] = Bundle.CreateArray();
			return b;
		}

		/// <summary>200 for a boss that can be fought, 701 none or dead, 702 fled.</summary>
		static int BossRefusal(Bundle boss, long now) {
			if (boss == null || boss["HP"].AsLong() <= 0) return 701;
			return boss["fleeTimeEnd"].AsLong() < now ? 702 : 200;
		}

		static string BossKey(Bundle boss) { return boss["firstGamerID"].AsString() + "_" + boss["ID"].AsInt(); }

		Bundle FindBoss(int raidId, string ownerId, int bossId) {
			return RaidBosses().AsArray().FirstOrDefault(b => (raidId == 0 || b["raid_id"].AsInt() == raidId) && b["firstGamerID"].AsString() == ownerId && b["ID"].AsInt() == bossId);
		}

		/// <summary>A boss as the client lists it: with ownerName, accepted and collected for this player.</summary>
		Bundle BossView(Player player, Bundle data, Bundle boss) {
			Bundle v = boss.Clone();
			Player owner = FindPlayer(boss["firstGamerID"].AsString());
			v["ownerName"] = owner == null ? "Guest" : owner.Profile["displayName"].AsString("Guest");
			v["accepted"] = owner == player || data["accepted"].AsArray().Any(k => k.AsString() == BossKey(boss));
			v["collected"] = data["collected"].AsArray().Any(k => k.AsString() == BossKey(boss));
			return v;
		}

		void PostRaidScore(Player player, Bundle ev, Bundle data) {
			EventRun.PostScore(this, player, EventRun.Board("raid_boss", ev["raid_id"].AsInt()), data["points"].AsLong());
			EventRun.PostScore(this, player, EventRun.Board("raid_boss_hidden", ev["raid_id"].AsInt()), data["points"].AsLong());
		}

		Bundle RaidBosses() {
			if (State["raid_bosses"].Type != Bundle.DataType.Array) State["raid_bosses"] = Bundle.CreateArray();
			return State["raid_bosses"];
		}

		Bundle RaidRequests() {
			if (State["raid_requests"].Type != Bundle.DataType.Array) State["raid_requests"] = Bundle.CreateArray();
			return State["raid_requests"];
		}

		/// <summary>The invitation of `from` to `to` in a raid, or null.</summary>
		Bundle FindRequest(int raidId, Player from, Player to) {
			return RaidRequests().AsArray().FirstOrDefault(q => q["raid_id"].AsInt() == raidId && q["gamerId"].AsString() == from.GamerId && q["withGamerId"].AsString() == to.GamerId);
		}
	}
}
