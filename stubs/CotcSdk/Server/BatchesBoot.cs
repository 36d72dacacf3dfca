// Stand-in for the game's server-side batches (the game server cannot be had): the boot/resync payload
// (refreshGameDatas), the inbox, team selection, the starter choice, character packs, the story quests
// (create, start with a plain turn-by-turn fight, speed up, invalidate, take the rewards, abort) and the
// event getters. Answers are computed from the input, the seed catalogue (seed.json) and the stored player.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		#region boot and account
		/// <summary>The boot/resync payload: the player's key/values, balance, properties, inbox,
		/// catalogues and the running events. A new player's stored state is created first.</summary>
		Bundle batch_refreshGameDatas(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = PlayerStore.Now();
			Bundle dailyLogin = DailyLogin(player, now);
			Bundle datas = Bundle.CreateObject();
			datas["code"] = 200;
			FriendsDailyFight(player);
			datas["fs"] = player.Vfs.Clone();
			datas["balance"] = player.Balance.Clone();
			datas["properties"] = player.Properties.Clone();
			datas["inbox"] = Bundle.CreateObject("inbox", Bundle.CreateObject("messages", PlayerStore.Inbox(player).Clone()));

			Bundle kvs = Bundle.CreateObject();
			foreach (string key in new[] { "characters", "weapons", "skills_passive", "skills", "expenses", "loot_quest_config",
				"castle_battle_rewards", "castle_battle_match_making_params", "tower_gates_rewards", "red_tonic_config",
				"point_boost_event", "speed_quest", "time_battle_point", "max_inbox" })
				if (GameVfs.Has(key)) kvs[key] = GameVfs[key].Clone();
			datas["game_kvs"] = kvs;

			Bundle rush = batch_getQuestDailyRush(player, input);
			if (rush.AsArray().Count > 0) datas["daily_rush"] = rush;
			PutRunningEvent(datas, "daily_login", "daily_login", dailyLogin);
			PutRunningEvent(datas, "weapon_featured", "weapon_featured", PlayerStore.RunningEvent(this, "weapon_featured", now));
			PutRunningEvent(datas, "special_shop", "specials", PlayerStore.RunningEvent(this, "specials", now));
			PutRunningEvent(datas, "starter_promo", "starter_pack", PlayerStore.RunningEvent(this, "starter_pack", now));
			PutRunningEvent(datas, "no_potions_quests", "no_potions_quests", PlayerStore.RunningEvent(this, "no_potions_quests", now));
			PutRunningEvent(datas, "quest_drop", "quest_drop_event", PlayerStore.RunningEvent(this, "quest_drop_event", now));
			PutRunningEvent(datas, "emerald_drop", "emerald_drop", PlayerStore.RunningEvent(this, "emerald_drop", now));
			PutRunningEvent(datas, "gold_gacha", "gold_gacha", PlayerStore.RunningEvent(this, "gold_gacha", now));
			PutRunningEvent(datas, "power_warps", "power_warps", PlayerStore.RunningEvent(this, "power_warps", now));
			PutRunningEvent(datas, "weapon_xp_boost", "weapon_xp_boost", PlayerStore.RunningEvent(this, "weapon_xp_boost", now));
			PutRunningEvent(datas, "super_quest", "super_quest", PlayerStore.RunningEvent(this, "super_quest", now));
			Bundle hero = PlayerStore.RunningEvent(this, "hero_pack_featuring", now);
			if (!hero.IsEmpty) datas["hero_pack_featuring"] = hero;
			Bundle heroDay = PlayerStore.RunningEvent(this, "hero_day", now);
			if (!heroDay.IsEmpty) datas["hero_day"] = heroDay;
			Bundle castle = PlayerStore.RunningEvent(this, "castle_battle", now);
			if (!castle.IsEmpty) datas["castle_battle"] = castle;
			PutEventBlocks(player, datas, now);
			datas["allies_friendship"] = AlliesFriendship(player);
			datas["currentTime"] = now;
			return Bundle.CreateObject("datas", datas);
		}

		static void PutRunningEvent(Bundle datas, string block, string key, Bundle ev) {
			if (!ev.IsEmpty) datas[block] = Bundle.CreateObject(key, ev);
		}

		Bundle batch_checkNews(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle r = PlayerStore.Code(200);
			r["inbox"] = Bundle.CreateObject("messages", PlayerStore.Inbox(player).Clone());
			return r;
		}

		/// <summary>Grants the given messages (InboxRules.Accept: their currencies, the mercenary or weapon they hold)
		/// and deletes them; one whose mercenary or weapon finds the barrack or chest full stays.</summary>
		Bundle batch_acceptInboxMessage(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			List<int> ids = new List<int>();
			if (input["messageIDs"].Type == Bundle.DataType.Array) ids.AddRange(input["messageIDs"].AsArray().Select(b => b.AsInt()));
			else ids.Add(input["messageIDs"].AsInt());

			Bundle inbox = PlayerStore.Inbox(player);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle weapons = PlayerStore.Weapons(player);
			Bundle kept = Bundle.CreateArray();
			foreach (Bundle msg in inbox.AsArray())
				if (!ids.Contains(msg["ID"].AsInt()) || !InboxRules.Accept(player, msg, mercs, weapons)) kept.Add(msg);
			player.Data["inbox"] = kept;
			PlayerStore.SetMercs(player, mercs);
			PlayerStore.SetWeapons(player, weapons);
			PlayerStore.UpdateAchievements(this, player);

			Bundle r = PlayerStore.Code(200);
			r["inbox"] = Bundle.CreateObject("messages", kept.Clone());
			r["mercenaries"] = player.Vfs["mercenaries"].Clone();
			r["weapons"] = player.Vfs["weapons"].Clone();
			r["balance"] = player.Balance.Clone();
			return r;
		}

		/// <summary>Search indexing of the account: nothing to index in the stand-in; the client reads a bare boolean.</summary>
		Bundle batch_indexPlayerAccountInES(Player player, Bundle input) {
			return new Bundle(true);
		}

		/// <summary>Gives back the lives refilled since the last lost one; the client reads a bare boolean.</summary>
		Bundle batch_checkPlayerLife(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			return new Bundle(true);
		}

		/// <summary>Another player's card: name, level, code and favourite team (no token).</summary>
		Bundle gameBatch_getFavoriteTeam(Bundle input) {
			Player other = FindPlayer(input["gamerId"].AsString());
			Bundle r = Bundle.CreateObject();
			if (other == null) return r;
			PlayerStore.Ensure(this, other);
			r["displayName"] = other.Profile["displayName"].AsString("");
			r["level"] = other.Balance["level"].AsInt(1).ToString();
			r["customId"] = other.GodfatherCode ?? other.GamerId;
			Bundle mercs = PlayerStore.Mercs(other);
			Bundle list = Bundle.CreateArray();
			Bundle team = PlayerStore.Teams(other).AsArray().FirstOrDefault(t => t["isFavourite"].AsBool()) ?? PlayerStore.Teams(other)[0];
			int slot = 0;
			foreach (Bundle id in team["slots"].AsArray()) {
				Bundle m = PlayerStore.ById(mercs, id.AsInt());
				if (m != null) {
					Bundle e = Bundle.CreateObject();
					e["characterID"] = m["characterID"].AsInt();
					e["level"] = m["level"].AsInt();
					e["isLeader"] = slot == 0;
					list.Add(e);
				}
				slot++;
			}
			r["team"] = Bundle.CreateObject("mercenaries", list);
			return r;
		}
		#endregion

		#region teams, starter, packs
		/// <summary>Creates the chosen starter as the first mercenary and puts it in team 0 as leader (508 once chosen).</summary>
		Bundle batch_selectStarter(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int characterId = input["characterID"].AsInt();
			Bundle ch = PlayerStore.Character(this, characterId);
			if (ch == null || ch["starter_character"].AsInt() != 1) return PlayerStore.Code(500);
			if (player.Data["starter"].AsInt() != 0) return PlayerStore.Code(508);

			Bundle mercs = PlayerStore.Mercs(player);
			Bundle merc = PlayerStore.NewMerc(this, player, characterId, "starter");
			mercs.Add(merc);
			PlayerStore.SetMercs(player, mercs);
			Bundle teams = PlayerStore.Teams(player);
			teams[0]["slots"][0] = merc["ID"].AsInt();
			PlayerStore.SetTeams(player, teams);
			PlayerStore.UpdateLeaders(player);
			player.Data["starter"] = characterId;
			return PlayerStore.Code(200);
		}

		Bundle batch_selectMercenaryForTeam(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle teams = PlayerStore.Teams(player);
			Bundle team = teams[input["teamId"].AsInt(-1)];
			int slot = input["slotId"].AsInt(-1), mercId = input["mercenaryId"].AsInt(-1);
			if (team.IsEmpty || slot < 0 || slot > 4) return PlayerStore.Code(500);
			if (mercId != -1 && PlayerStore.ById(PlayerStore.Mercs(player), mercId) == null) return PlayerStore.Code(500);
			List<int> slots = team["slots"].AsArray().Select(b => b.AsInt()).ToList();
			// A mercenary already in the team moves to the new slot.
			for (int i = 0; i < 5; i++) if (mercId != -1 && slots[i] == mercId) slots[i] = -1;
			slots[slot] = mercId;
			return StoreTeamSlots(player, teams, team, slots);
		}

		Bundle batch_selectMercenariesForTeam(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle teams = PlayerStore.Teams(player);
			Bundle team = teams[input["teamID"].AsInt(-1)];
			List<int> slots = input["mercenariesIDs"].AsArray().Select(b => b.AsInt(-1)).ToList();
			if (team.IsEmpty || slots.Count != 5) return PlayerStore.Code(500);
			Bundle mercs = PlayerStore.Mercs(player);
			if (slots.Any(id => id != -1 && PlayerStore.ById(mercs, id) == null)) return PlayerStore.Code(500);
			if (slots.Where(id => id != -1).Distinct().Count() != slots.Count(id => id != -1)) return PlayerStore.Code(800);
			return StoreTeamSlots(player, teams, team, slots);
		}

		/// <summary>Fills the team with the strongest mercenaries whose total cost fits max_team_cost, leaving out
		/// the ones the client would refuse: another team's leader and the members of a team on a quest.</summary>
		Bundle batch_autoSelectMercenariesForTeam(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle teams = PlayerStore.Teams(player);
			Bundle team = teams[input["teamId"].AsInt(-1)];
			if (team.IsEmpty) return PlayerStore.Code(500);
			int maxCost = player.Properties["max_team_cost"].AsInt(20), cost = 0;
			HashSet<int> refused = ItemRules.MercsOnQuest(teams);
			foreach (Bundle t in teams.AsArray()) if (t["ID"].AsInt() != team["ID"].AsInt()) refused.Add(t["slots"][0].AsInt(-1));
			List<int> slots = new List<int>();
			foreach (Bundle m in PlayerStore.Mercs(player).AsArray().Where(m => m["isActivated"].AsBool() && !refused.Contains(m["ID"].AsInt()))
				.OrderByDescending(m => m["ATK"].AsLong() * 10 + m["HP"].AsLong())) {
				int c = PlayerStore.Character(this, m["characterID"].AsInt())["merc_cost"].AsInt();
				if (slots.Count == 5 || cost + c > maxCost) continue;
				cost += c;
				slots.Add(m["ID"].AsInt());
			}
			while (slots.Count < 5) slots.Add(-1);
			return StoreTeamSlots(player, teams, team, slots);
		}

		Bundle batch_clearTeam(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle teams = PlayerStore.Teams(player);
			Bundle team = teams[input["teamId"].AsInt(-1)];
			if (team.IsEmpty) return PlayerStore.Code(500);
			return StoreTeamSlots(player, teams, team, new List<int> { -1, -1, -1, -1, -1 });
		}

		Bundle batch_selectFavouriteTeam(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle teams = PlayerStore.Teams(player);
			int index = input["slotId"].AsInt(-1);
			if (teams[index].IsEmpty) return PlayerStore.Code(500);
			for (int i = 0; i < teams.AsArray().Count; i++) teams[i]["isFavourite"] = i == index;
			PlayerStore.SetTeams(player, teams);
			PlayerStore.UpdateLeaders(player);
			return PlayerStore.Code(200);
		}

		/// <summary>Stores the team's slots unless their cost is over max_team_cost (518).</summary>
		Bundle StoreTeamSlots(Player player, Bundle teams, Bundle team, List<int> slots) {
			Bundle mercs = PlayerStore.Mercs(player);
			int cost = slots.Select(id => PlayerStore.ById(mercs, id)).Where(m => m != null)
				.Sum(m => PlayerStore.Character(this, m["characterID"].AsInt())["merc_cost"].AsInt());
			if (cost > player.Properties["max_team_cost"].AsInt(20)) return PlayerStore.Code(518);
			team["slots"] = PlayerStore.IntArray(slots);
			PlayerStore.SetTeams(player, teams);
			PlayerStore.UpdateLeaders(player);
			return PlayerStore.Code(200);
		}

		/// <summary>Draws characters from the pack (recruit: gold, hero: diamonds, the tutorial's first free) and adds them as new mercenaries.</summary>
		Bundle batch_buyCharacter(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			string pack = input["pack"].AsString("");
			int nbPacks = Math.Max(1, input["nbPacks"].AsInt(1));
			Bundle pool = Seed["packs"][pack];
			if (pool.AsArray().Count == 0) return PlayerStore.Code(500);
			Bundle price = PlayerStore.Expense(this, pack == "hero" ? "Hero Pack x1" : "Recruit Pack x1");
			// The tutorial's premium recruit (its step 5, SHOW_ANIM_TIRAGE) is on the house, as its speed-ups are.
			bool tutorialRecruit = pack == "hero" && nbPacks == 1 && player.Properties["tuto_step"].AsInt() == 5;
			int code = tutorialRecruit ? 200 : PlayerStore.Pay(player, price, nbPacks);
			if (code != 200) return PlayerStore.Code(code);

			Bundle mercs = PlayerStore.Mercs(player);
			HashSet<int> seen = new HashSet<int>(mercs.AsArray().Select(m => m["characterID"].AsInt()));
			Bundle ids = Bundle.CreateArray(), seenFlags = Bundle.CreateArray();
			for (int i = 0; i < nbPacks; i++) {
				int characterId = pool[PlayerStore.Rng.Next(pool.AsArray().Count)].AsInt();
				ids.Add(characterId);
				seenFlags.Add(seen.Contains(characterId) ? 1 : 0);
				seen.Add(characterId);
				InboxRules.GiveMerc(this, player, mercs, characterId, pack);
			}
			PlayerStore.SetMercs(player, mercs);
			Bundle r = PlayerStore.Code(200);
			r["characterIDs"] = ids;
			r["charactersSeen"] = seenFlags;
			return r;
		}
		#endregion

		#region quests
		/// <summary>All quests, actual quests and loots.</summary>
		Bundle batch_getQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle r = PlayerStore.Code(200);
			r["quests"] = PlayerStore.UserQuests(player);
			Bundle actual = Bundle.CreateArray(), loots = Bundle.CreateArray();
			for (int c = 0; c < 10; c++) {
				Bundle a = Bundle.CreateArray(), l = Bundle.CreateArray();
				for (int q = 0; q < 5; q++) {
					a.Add(QuestRun.NextLoops(this, player, c, q));
					l.Add(PlayerStore.Loots(player, c, q));
				}
				actual.Add(Bundle.CreateObject("actualQuests", a));
				loots.Add(Bundle.CreateObject("actualQuestLoots", l));
			}
			r["actual_quests"] = actual;
			r["actual_quest_loots"] = loots;
			return r;
		}

		/// <summary>Rolls the enemies of the quest in the asked mode (state CREATED). A quest already created in
		/// that mode, running, or waiting for its rewards is left as it is.</summary>
		Bundle batch_createQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1), mode = input["mode"].AsInt() == 1 ? 1 : 0;
			Bundle quests = PlayerStore.UserQuests(player);
			Bundle quest = quests[c]["quests"][q];
			if (quest.IsEmpty) return PlayerStore.Code(500);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			bool busy = actual["isRunning"].AsBool() || actual["isInvalid"].AsBool();
			bool created = !quest["subQuestMode"][actual["questMode"].AsInt()]["isInvalid"].AsBool();
			if (!busy && !(created && actual["questMode"].AsInt() == mode)) {
				foreach (Bundle m in quest["subQuestMode"].AsArray()) m["isInvalid"] = true;
				quest["subQuestMode"][mode] = PlayerStore.RollQuestMode(this, c, q, mode, PlayerStore.Now());
				actual = PlayerStore.DefaultActualQuest();
				actual["questMode"] = mode;
				PlayerStore.SetUserQuests(player, quests);
				PlayerStore.SetActualQuest(player, c, q, actual);
				PlayerStore.SetLoots(player, c, q, PlayerStore.DefaultLoots());
			}
			Bundle r = PlayerStore.Code(200);
			r["actual_quest"] = actual;
			r["quests"] = quests;
			return r;
		}

		/// <summary>Sends the team on the created quest: takes the potions and red tonic along, fights every
		/// sub-quest in turn (stopping at the first lost one) and schedules them over the quest's duration.</summary>
		Bundle batch_startQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1), teamId = input["teamId"].AsInt(-1);
			int mode = input["questMode"].AsInt() == 1 ? 1 : 0;
			Bundle quests = PlayerStore.UserQuests(player);
			Bundle quest = quests[c]["quests"][q];
			Bundle teams = PlayerStore.Teams(player);
			Bundle team = teams[teamId];
			if (quest.IsEmpty || team.IsEmpty) return PlayerStore.Code(500);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			Bundle questMode = quest["subQuestMode"][mode];
			if (actual["isRunning"].AsBool() || actual["isInvalid"].AsBool() || questMode["isInvalid"].AsBool()
				|| actual["questMode"].AsInt() != mode || team["isUsedForQuest"].AsBool())
				return PlayerStore.Code(508);
			Bundle mercs = PlayerStore.Mercs(player);
			List<Bundle> members = team["slots"].AsArray().Select(id => PlayerStore.ById(mercs, id.AsInt())).Where(m => m != null).ToList();
			if (members.Count == 0) return PlayerStore.Code(500);
			// A mercenary already out on another quest cannot go twice.
			HashSet<int> away = new HashSet<int>(teams.AsArray().Where(t => t["isUsedForQuest"].AsBool())
				.SelectMany(t => t["slots"].AsArray().Select(id => id.AsInt())));
			if (members.Any(m => away.Contains(m["ID"].AsInt()))) return PlayerStore.Code(508);

			int small = PlayerStore.Take(player, "small_potion", input["small_potion"].AsInt());
			int big = PlayerStore.Take(player, "big_potion", input["big_potion"].AsInt());
			int revive = PlayerStore.Take(player, "revive_potion", input["revive_potion"].AsInt());
			int tonic = PlayerStore.Take(player, "red_tonic", input["red_tonic"].AsInt());
			long now = PlayerStore.Now();

			actual = QuestRun.Play(this, player, team, members, questMode, quest["questDuration"].AsLong(), c,
				input["autoHeal"].AsInt() == 1, new[] { small, big, revive }, tonic > 0, now);
			actual["questMode"] = mode;
			actual["autoQuest"] = input["autoQuest"].AsInt();
			actual["autoHeal"] = input["autoHeal"].AsInt();
			actual["nbSmallPotions"] = small;
			actual["nbBigPotions"] = big;
			actual["nbRevivePotions"] = revive;
			actual["redTonic"] = tonic;
			if (actual["autoQuest"].AsInt() == 1) {
				// Loop zero: no loop done nor won yet.
				actual["nbQuest"] = 0;
				actual["nbQuestWin"] = 0;
			}

			team["isUsedForQuest"] = true;
			team["chapterId"] = c;
			team["questId"] = q;
			PlayerStore.SetTeams(player, teams);
			PlayerStore.SetActualQuest(player, c, q, actual);
			player.Data["quest_team_" + c + "_" + q] = teamId;
			Bundle r = PlayerStore.Code(200);
			r["actual_quest"] = actual;
			r["quests"] = quests;
			return r;
		}

		/// <summary>Moves the running quest forward to its end (instantFinish) or to the end of the current
		/// sub-quest, for one diamond (mini diamonds first) per started 6 minutes; free during the tutorial.</summary>
		Bundle batch_speedQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			if (!actual["isRunning"].AsBool()) return PlayerStore.Code(508);
			long now = PlayerStore.Now(), start = actual["startTime"].AsLong(), end = actual["realEndTime"].AsLong();
			long target = end;
			if (!input["instantFinish"].AsBool()) {
				long t = start;
				foreach (Bundle sub in actual["questDescription"].AsArray()) {
					t += sub["duration"].AsLong();
					if (t > now) { target = t; break; }
				}
			}
			long shift = Math.Max(0, target - now);
			int cost = (int)Math.Ceiling(shift / 360000.0);
			if (player.Properties["tuto_step"].AsInt() >= 13) {
				int mini = Math.Min(cost, player.Balance["mini_diamonds"].AsInt());
				if (player.Balance["diamonds"].AsInt() < cost - mini) return PlayerStore.Code(507);
				PlayerStore.Credit(player, "mini_diamonds", -mini);
				PlayerStore.Credit(player, "diamonds", -(cost - mini));
			}
			// The whole schedule moves back, so the sub-quest durations still add up to the quest time.
			actual["firstStartTime"] = actual["firstStartTime"].AsLong() - shift;
			actual["startTime"] = start - shift;
			actual["endTime"] = actual["endTime"].AsLong() - shift;
			actual["realEndTime"] = end - shift;
			PlayerStore.SetActualQuest(player, c, q, actual);
			Bundle r = PlayerStore.Code(200);
			r["actual_quest"] = actual;
			r["quests"] = PlayerStore.UserQuests(player);
			r["mini_diamonds"] = player.Balance["mini_diamonds"].AsInt();
			r["diamonds"] = player.Balance["diamonds"].AsInt();
			return r;
		}

		/// <summary>Ends a quest whose time is over: works out its loots and leaves it waiting for takeRewardQuest.</summary>
		Bundle batch_invalidateQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1);
			Bundle actual = QuestRun.NextLoops(this, player, c, q);
			Bundle r;
			if (actual["isRunning"].AsBool() && input["stopAutoQuest"].AsBool() && actual["nbQuest"].AsInt() > 0) {
				// An auto run stopped after some loops: their loots (stored) are the result.
				actual["isRunning"] = false;
				actual["isInvalid"] = true;
				PlayerStore.SetActualQuest(player, c, q, actual);
				r = PlayerStore.Code(200);
			}
			else if (actual["isRunning"].AsBool() && actual["realEndTime"].AsLong() <= PlayerStore.Now()) {
				PlayerStore.SetLoots(player, c, q, QuestRun.Loots(this, player, c, q, actual));
				actual["isRunning"] = false;
				actual["isInvalid"] = true;
				PlayerStore.SetActualQuest(player, c, q, actual);
				r = PlayerStore.Code(200);
			}
			else r = PlayerStore.Code(actual["isInvalid"].AsBool() ? 200 : 508);
			r["actual_quest"] = actual;
			r["actual_quest_loots"] = PlayerStore.Loots(player, c, q);
			return r;
		}

		/// <summary>Credits the loots of an ended quest (gold, XP, levels, mercenary XP, weapons, leftover potions),
		/// marks the quest done with its stars and frees the team. wantAchievementsInfos only previews.</summary>
		Bundle batch_takeRewardQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			if (!actual["isInvalid"].AsBool()) return PlayerStore.Code(508);
			Bundle loots = PlayerStore.Loots(player, c, q);
			bool win = actual["haveWin"].AsBool() || actual["autoQuest"].AsInt() == 1 && actual["nbQuestWin"].AsInt() > 0;
			int mode = actual["questMode"].AsInt();
			string counter = mode == 1 ? "ClearQuestExpert" : "ClearQuest";

			Bundle r = PlayerStore.Code(200);
			r["weaponsSeen"] = PlayerStore.IntArray(PlayerStore.Weapons(player).AsArray().Select(w => w["weaponID"].AsInt()).Distinct());
			r["achievementsTriggered"] = PlayerStore.AchievementsCrossed(this, player, counter, win ? 1 : 0);
			r["wantInfosOnly"] = input["wantAchievementsInfos"].AsBool();
			if (input["wantAchievementsInfos"].AsBool()) return r;

			PlayerStore.Credit(player, "gold", loots["gold"].AsInt());
			PlayerStore.Credit(player, "gold_collected", loots["gold"].AsInt());
			PlayerStore.AddPlayerXp(this, player, loots["player_xp"].AsLong());
			if (win) PlayerStore.Credit(player, counter, 1);
			PlayerStore.UpdateAchievements(this, player);
			PlayerStore.Credit(player, "small_potion", actual["nbSmallPotions"].AsInt() - PlayerStore.PotionsUsed(actual, 0));
			PlayerStore.Credit(player, "big_potion", actual["nbBigPotions"].AsInt() - PlayerStore.PotionsUsed(actual, 1));
			PlayerStore.Credit(player, "revive_potion", actual["nbRevivePotions"].AsInt() - PlayerStore.PotionsUsed(actual, 2));

			Bundle mercs = PlayerStore.Mercs(player);
			foreach (Bundle reward in loots["mercenaryRewards"].AsArray()) {
				Bundle m = PlayerStore.ById(mercs, reward["ID"].AsInt());
				if (m != null) PlayerStore.GiveMercXp(this, m, reward["XP"].AsDouble());
			}
			PlayerStore.SetMercs(player, mercs);
			Bundle weapons = PlayerStore.Weapons(player);
			foreach (Bundle id in loots["weaponIDs"].AsArray()) weapons.Add(PlayerStore.NewWeapon(this, player, id.AsInt()));
			PlayerStore.SetWeapons(player, weapons);

			Bundle quests = PlayerStore.UserQuests(player);
			Bundle quest = quests[c]["quests"][q];
			if (win) {
				quest["isCompleted"] = true;
				quest["stars"] = Math.Max(quest["stars"].AsInt(), loots["stars"].AsInt());
				quests[c]["isCompleted"] = quests[c]["quests"].AsArray().All(x => x["isCompleted"].AsBool());
			}
			quest["subQuestMode"][mode]["isInvalid"] = true;
			PlayerStore.SetUserQuests(player, quests);
			PlayerStore.SetActualQuest(player, c, q, PlayerStore.DefaultActualQuest());
			PlayerStore.SetLoots(player, c, q, PlayerStore.DefaultLoots());
			PlayerStore.FreeTeam(player, c, q);

			r["mercenaries"] = PlayerStore.Mercs(player);
			r["weapons"] = PlayerStore.Weapons(player);
			r["max_team_cost"] = player.Properties["max_team_cost"].AsInt(20);
			return r;
		}

		/// <summary>Stops a quest. A manual quest, or an auto quest before its first loop is done, goes back to
		/// CREATED with its potions returned; an auto quest with loops done is ended with their loots (the loop
		/// under way is dropped), its loots and state sent back.</summary>
		Bundle batch_abortQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1);
			Bundle actual = QuestRun.NextLoops(this, player, c, q);
			bool auto = actual["autoQuest"].AsInt() == 1 && actual["nbQuest"].AsInt() > 0;
			if (!actual["isRunning"].AsBool() && !(auto && actual["isInvalid"].AsBool())) return PlayerStore.Code(508);
			Bundle r = PlayerStore.Code(200);
			if (auto) {
				actual["realEndTime"] = Math.Min(actual["realEndTime"].AsLong(), PlayerStore.Now());
				actual["isRunning"] = false;
				actual["isInvalid"] = true;
				PlayerStore.SetActualQuest(player, c, q, actual);
				r["actual_quest"] = actual;
				r["actual_quest_loots"] = PlayerStore.Loots(player, c, q);
			}
			else {
				PlayerStore.Credit(player, "small_potion", actual["nbSmallPotions"].AsInt());
				PlayerStore.Credit(player, "big_potion", actual["nbBigPotions"].AsInt());
				PlayerStore.Credit(player, "revive_potion", actual["nbRevivePotions"].AsInt());
				Bundle reset = PlayerStore.DefaultActualQuest();
				reset["questMode"] = actual["questMode"].AsInt();
				PlayerStore.SetActualQuest(player, c, q, reset);
				PlayerStore.FreeTeam(player, c, q);
			}
			return r;
		}
		#endregion

		#region event getters
		/// <summary>The running and coming daily rushes, as a bare array.</summary>
		Bundle batch_getQuestDailyRush(Player player, Bundle input) {
			long now = PlayerStore.Now();
			Bundle r = Bundle.CreateArray();
			foreach (Bundle ev in Seed["events"]["daily_rush"].AsArray())
				if (ev["dr_end_date"].AsLong() > now) r.Add(ev.Clone());
			return r;
		}

		Bundle batch_getDailyLogin(Player player, Bundle input) {
			Bundle r = PlayerStore.Code(200);
			Bundle ev = DailyLogin(player, PlayerStore.Now());
			if (!ev.IsEmpty) r["daily_login"] = ev;
			return r;
		}

		/// <summary>The running event of the asked type (weapon_featured, weapon_xp_boost, quest_drop_event,
		/// emerald_drop, power_warps, gold_gacha, super_quest) under its own name; absent when none runs.</summary>
		Bundle batch_getEvent(Player player, Bundle input) {
			string type = input["eventType"].AsString("");
			return EventGetterAnswer(type, PlayerStore.RunningEvent(this, type, PlayerStore.Now()));
		}

		Bundle batch_getHeroPackFeaturing(Player player, Bundle input) {
			long now = PlayerStore.Now();
			Bundle r = EventGetterAnswer("hero_pack_featuring", PlayerStore.RunningEvent(this, "hero_pack_featuring", now));
			Bundle day = PlayerStore.RunningEvent(this, "hero_day", now);
			if (!day.IsEmpty) r["hero_day"] = day;
			return r;
		}

		Bundle batch_getSpecialsShop(Player player, Bundle input) {
			return EventGetterAnswer("specials", PlayerStore.RunningEvent(this, "specials", PlayerStore.Now()));
		}

		Bundle batch_getStarterPackPromo(Player player, Bundle input) {
			return EventGetterAnswer("starter_pack", PlayerStore.RunningEvent(this, "starter_pack", PlayerStore.Now()));
		}

		Bundle batch_getNoPotionsQuests(Player player, Bundle input) {
			return EventGetterAnswer("no_potions_quests", PlayerStore.RunningEvent(this, "no_potions_quests", PlayerStore.Now()));
		}

		/// <summary>The running castle battle (CastleBattleEvent), or cb_id 0 when none runs.</summary>
		Bundle batch_getCastleBattle(Player player, Bundle input) {
			long now = PlayerStore.Now();
			Bundle ev = PlayerStore.RunningEvent(this, "castle_battle", now);
			if (input.Has("eventID"))
				ev = Seed["events"]["castle_battle"].AsArray().FirstOrDefault(e => e["cb_id"].AsInt() == input["eventID"].AsInt())?.Clone() ?? Bundle.Empty;
			if (ev.IsEmpty) ev = Bundle.CreateObject("cb_id", 0);
			ev["code"] = 200;
			return ev;
		}

		static Bundle EventGetterAnswer(string key, Bundle ev) {
			Bundle r = PlayerStore.Code(200);
			if (!ev.IsEmpty) r[key] = ev;
			return r;
		}
		#endregion
	}

	/// <summary>The plain fight the server works out: every living fighter, fastest first (mercenaries first
	/// on a tie), hits the first living opponent for its ATK, turn after turn, until one side is down
	/// (30 turns at most, then the mercenaries lose).</summary>
	public class Fighter {
		public int InternalID, CharacterID, ID, EnemyID, Rarity, Profession, Faction, WeaponID = -1;
		public bool IsMercenary, IsLeader;
		public long HP, InitialHP, LastDamage;
		public int ATK, SPD, LastDamageBy = -1;
		public string WeaponCode = "";
		public double EnemyXp, TotalAttack, TotalDamage, MaxAttack;

		public Bundle Char() {
			Bundle c = Target();
			c["enemyID"] = EnemyID;
			c["initialHP"] = InitialHP;
			c["initialATK"] = ATK;
			c["initialSPD"] = SPD;
			c["rarity"] = Rarity;
			c["inactiveRound"] = 0;
			c["isLeader"] = IsLeader;
			c["weaponCode"] = WeaponCode;
			c["weaponID"] = WeaponID;
			c["skillIDs"] = Bundle.CreateArray();
			c["skillProcs"] = Bundle.CreateArray();
			c["skillSize"] = 1;
			c["profession"] = Profession;
			c["faction"] = Faction;
			c["skillsCountTrigger"] = Bundle.CreateArray();
			c["haveCounterAttack"] = false;
			c["haveSwitchStats"] = false;
			c["weapon_set"] = 0;
			c["weapon_pskill_id"] = Bundle.CreateArray();
			c["enemy_xp"] = EnemyXp;
			foreach (string k in new[] { "buffCoefHP", "debuffCoefHP", "buffCoefATK", "debuffCoefATK", "buffIncHP", "debuffIncHP", "buffIncATK", "debuffIncATK" })
				c[k] = 0;
			c["skillTiming"] = Bundle.CreateArray();
			c["totalAttack"] = TotalAttack;
			c["totalDamage"] = TotalDamage;
			c["maxAttack"] = MaxAttack;
			return c;
		}

		public Bundle Target() {
			Bundle t = Bundle.CreateObject();
			t["ID"] = ID;
			t["characterID"] = CharacterID;
			t["internalID"] = InternalID;
			t["isMercenary"] = IsMercenary;
			t["HP"] = HP;
			t["buffHP"] = InitialHP;
			t["ATK"] = ATK;
			t["SPD"] = SPD;
			t["lastDamage"] = LastDamage;
			t["lastDamageByIndex"] = LastDamageBy;
			foreach (string k in new[] { "isMindControlled", "skillsInactiveTurn", "isInactiveTurn", "reducePhysicalDamage", "reduceMagicalDamage",
				"haveExtraAction", "poisonTurn", "poisonEffect", "haveFocusDealDamage", "reduceDamage", "recoverHPEachTurn", "immunityPoison",
				"immunityMindControl", "immunityTechnicalShield", "immunityDisable", "weaponSkillInactiveTurn", "immunityDebuffHP", "immunityDispell" })
				t[k] = 0;
			return t;
		}

		/// <summary>One fight (ActualSubQuest fields characters..haveWin, without duration and loot).</summary>
		/// <summary>The enemies of a quest's fight (a sub-quest's "enemies"), from the catalogue.</summary>
		public static List<Fighter> Enemies(GameServer server, Bundle sub) {
			List<Fighter> enemies = new List<Fighter>();
			int k = 0;
			foreach (Bundle e in sub["enemies"].AsArray()) {
				Bundle ch = PlayerStore.Character(server, e["characterID"].AsInt());
				enemies.Add(new Fighter {
					InternalID = 5 + k++, CharacterID = e["characterID"].AsInt(), ID = e["ID"].AsInt(), EnemyID = e["enemyID"].AsInt(),
					HP = e["HP"].AsLong(), InitialHP = e["HP"].AsLong(), ATK = e["ATK"].AsInt(), SPD = e["SPD"].AsInt(),
					Rarity = ch["merc_rarity"].AsInt(), Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(),
					WeaponCode = ch["weapon_code"].AsString(""), EnemyXp = e["enemy_xp"].AsDouble(),
				});
			}
			return enemies;
		}

		public static Bundle Fight(List<Fighter> mercs, List<Fighter> enemies) {
			Bundle fight = Bundle.CreateObject();
			Bundle characters = Bundle.CreateArray();
			foreach (Fighter f in enemies.Concat(mercs)) characters.Add(f.Char());
			Bundle turns = Bundle.CreateArray();
			int turn = 0;
			while (mercs.Any(f => f.HP > 0) && enemies.Any(f => f.HP > 0) && turn < 30) {
				turn++;
				Bundle attacks = Bundle.CreateArray();
				foreach (Fighter a in mercs.Concat(enemies).OrderByDescending(f => f.SPD).ThenBy(f => f.IsMercenary ? 0 : 1).ThenBy(f => f.InternalID).ToList()) {
					if (a.HP <= 0) continue;
					Fighter d = (a.IsMercenary ? enemies : mercs).FirstOrDefault(f => f.HP > 0);
					if (d == null) break;
					long damage = Math.Min(a.ATK, d.HP);
					d.HP -= damage;
					d.LastDamage = a.ATK;
					d.LastDamageBy = a.InternalID;
					d.TotalDamage += damage;
					a.TotalAttack += damage;
					a.MaxAttack = Math.Max(a.MaxAttack, damage);
					Bundle attack = Bundle.CreateObject();
					attack["ID"] = a.ID;
					attack["characterID"] = a.CharacterID;
					attack["internalID"] = a.InternalID;
					attack["skills"] = Bundle.CreateArray();
					attack["attackTargets"] = Bundle.CreateArray(d.Target());
					attack["counterAttack"] = Bundle.CreateArray();
					attacks.Add(attack);
				}
				Bundle t = Bundle.CreateObject();
				t["turn"] = turn;
				t["principalPhaseTurn"] = attacks;
				turns.Add(t);
			}
			fight["nbTurns"] = turn;
			fight["characters"] = characters;
			fight["skillsPassive"] = Bundle.CreateArray();
			fight["preemptivePhase"] = Bundle.CreateArray();
			fight["principalPhase"] = turns;
			fight["resultEnemies"] = Bundle.CreateArray(enemies.Select(f => f.Char()).ToArray());
			fight["haveWin"] = enemies.All(f => f.HP <= 0);
			return fight;
		}
	}

	/// <summary>A story quest run: the team against each sub-quest of the quest mode, and its loots.</summary>
	public static class QuestRun {
		public static Bundle Play(GameServer server, Player player, Bundle team, List<Bundle> members, Bundle questMode, long duration,
			int chapter, bool autoHeal, int[] potions, bool redTonic, long now) {
			Bundle tonic = redTonic ? Bundle.FromJson(server.GameVfs["red_tonic_config"].AsString("{}")) : Bundle.CreateObject();
			Bundle weapons = PlayerStore.Weapons(player);
			List<Fighter> mercs = new List<Fighter>();
			List<int> slots = team["slots"].AsArray().Select(b => b.AsInt()).ToList();
			foreach (Bundle m in members) {
				Bundle ch = PlayerStore.Character(server, m["characterID"].AsInt());
				Bundle w = PlayerStore.ById(weapons, m["userWeaponID"].AsInt(-1));
				long hp = (m["HP"].AsLong() + (w == null ? 0 : w["HP"].AsLong())) * tonic["mercHpMultiplier"].AsInt(1);
				mercs.Add(new Fighter {
					InternalID = slots.IndexOf(m["ID"].AsInt()), CharacterID = m["characterID"].AsInt(), ID = m["ID"].AsInt(), IsMercenary = true,
					HP = hp, InitialHP = hp, ATK = (m["ATK"].AsInt() + (w == null ? 0 : w["ATK"].AsInt())) * tonic["mercAtkMultiplier"].AsInt(1),
					SPD = m["SPD"].AsInt(), Rarity = ch["merc_rarity"].AsInt(), Profession = ch["class_id"].AsInt(), Faction = ch["faction"].AsInt(),
					IsLeader = slots.IndexOf(m["ID"].AsInt()) == 0, WeaponCode = ch["weapon_code"].AsString(""),
					WeaponID = w == null ? -1 : w["weaponID"].AsInt(),
				});
			}
			List<Bundle> subs = questMode["subQuest"].AsArray();
			Bundle lootConfig = Bundle.FromJson(server.GameVfs["loot_quest_config"].AsString("{}"));
			List<Bundle> catalogue = Bundle.FromJson(server.GameVfs["weapons"].AsString("[]")).AsArray()
				.Where(w => w["chapter_featured"].AsArray().Any(x => x.AsInt() == chapter + 1)).ToList();
			int[] left = (int[])potions.Clone();

			Bundle description = Bundle.CreateArray();
			long elapsed = 0;
			int killed = 0;
			bool win = true;
			for (int i = 0; i < subs.Count && win; i++) {
				Bundle heals = Bundle.CreateArray();
				if (autoHeal && i > 0) Heal(mercs, left, heals);
				List<Fighter> enemies = Fighter.Enemies(server, subs[i]);
				Bundle sub = Fighter.Fight(mercs, enemies);
				long d = i < subs.Count - 1 ? duration / subs.Count : duration - elapsed;
				elapsed += d;
				killed += enemies.Count(f => f.HP <= 0);
				win = sub["haveWin"].AsBool();
				sub["duration"] = d;
				sub["charactersHeal"] = heals;
				sub["lootWeaponID"] = win && catalogue.Count > 0 && PlayerStore.Rng.Next(100) < lootConfig["weapon_drop_percent"].AsInt()
					? catalogue[PlayerStore.Rng.Next(catalogue.Count)]["weapon_id"].AsInt() : -1;
				sub["oneMoreATK"] = 0;
				sub["oneMoreHP"] = 0;
				description.Add(sub);
			}

			Bundle actual = PlayerStore.DefaultActualQuest();
			actual["isRunning"] = true;
			actual["firstStartTime"] = now;
			actual["startTime"] = now;
			actual["endTime"] = now + elapsed;
			actual["realEndTime"] = now + elapsed;
			actual["mercenariesOrder"] = PlayerStore.IntArray(slots);
			actual["questDescription"] = description;
			actual["haveWin"] = win;
			actual["resultCharacters"] = Bundle.CreateArray(mercs.Select(f => f.Char()).ToArray());
			actual["nbQuestWin"] = win ? 1 : 0;
			actual["nbKilled"] = killed;
			return actual;
		}

		/// <summary>Before a fight: a revive potion (half life) for each fallen mercenary, then a big (60%) or
		/// small (30%) potion for each one under half life, while potions are left.</summary>
		static void Heal(List<Fighter> mercs, int[] left, Bundle heals) {
			foreach (Fighter f in mercs) {
				int type = f.HP <= 0 ? (left[2] > 0 ? 2 : -1) : f.HP * 2 < f.InitialHP ? (left[1] > 0 ? 1 : left[0] > 0 ? 0 : -1) : -1;
				if (type < 0) continue;
				left[type]--;
				double part = type == 2 ? 0.5 : type == 1 ? 0.6 : 0.3;
				long before = f.HP;
				f.HP = Math.Min(f.InitialHP, f.HP + (long)(f.InitialHP * part));
				Bundle h = Bundle.CreateObject();
				h["ID"] = f.ID;
				h["internalID"] = f.InternalID;
				h["characterID"] = f.CharacterID;
				h["potionType"] = type;
				h["nbPotions"] = 1;
				// What the potion gave: the client shows HP - this before the heal (QuestFightScreen.AutoHealMercenary).
				h["HP"] = (int)(f.HP - before);
				heals.Add(h);
			}
		}

		/// <summary>The loots of a played quest: gold and player XP per enemy killed (times the enemy's level,
		/// doubled in expert mode), the XP of the killed enemies for each mercenary, the dropped weapons, stars;
		/// with a red tonic, the XP times red_tonic_config's playerXPMultiplier and mercXPMultiplier.</summary>
		public static Bundle Loots(GameServer server, Player player, int c, int q, Bundle actual) {
			Bundle config = Bundle.FromJson(server.GameVfs["loot_quest_config"].AsString("{}"));
			Bundle tonic = actual["redTonic"].AsInt() > 0 ? Bundle.FromJson(server.GameVfs["red_tonic_config"].AsString("{}")) : Bundle.CreateObject();
			Bundle quest = server.Seed["quests"][c]["quests"][q];
			int level = quest["level"].AsInt(1) * (actual["questMode"].AsInt() == 1 ? config["expert_multiplier"].AsInt(2) : 1);
			int killed = actual["nbKilled"].AsInt();
			double enemyXp = 0;
			Bundle loots = PlayerStore.DefaultLoots();
			foreach (Bundle sub in actual["questDescription"].AsArray()) {
				foreach (Bundle e in sub["resultEnemies"].AsArray()) if (e["HP"].AsLong() <= 0) enemyXp += e["enemy_xp"].AsDouble();
				if (sub["lootWeaponID"].AsInt(-1) != -1) {
					loots["weaponIDs"].Add(sub["lootWeaponID"].AsInt());
					loots["oneMoreATKs"].Add(0);
					loots["oneMoreHPs"].Add(0);
				}
			}
			enemyXp *= tonic["mercXPMultiplier"].AsInt(1);
			long xp = (long)config["player_xp_per_enemy"].AsInt() * level * killed * tonic["playerXPMultiplier"].AsInt(1);
			loots["gold"] = config["gold_per_enemy"].AsInt() * level * killed;
			loots["player_xp"] = xp;
			loots["level"] = PlayerStore.PlayerLevel(server, player.Balance["player_xp"].AsLong() + xp) - player.Balance["level"].AsInt(1);
			loots["team"] = player.Data["quest_team_" + c + "_" + q].AsInt();

			Bundle mercs = PlayerStore.Mercs(player);
			Bundle rewards = Bundle.CreateArray();
			List<Bundle> result = actual["resultCharacters"].AsArray();
			foreach (Bundle rc in result) {
				Bundle m = PlayerStore.ById(mercs, rc["ID"].AsInt());
				if (m != null) rewards.Add(MercReward(server, m, enemyXp));
			}
			loots["mercenaryRewards"] = rewards;
			loots["totalMercenaryXP"] = enemyXp * rewards.AsArray().Count;
			int alive = result.Count(rc => rc["HP"].AsLong() > 0);
			loots["stars"] = !actual["haveWin"].AsBool() ? 0 : alive == result.Count ? 3 : alive * 2 >= result.Count ? 2 : 1;
			return loots;
		}

		/// <summary>What the given XP makes of a mercenary (its level ups and stats after them).</summary>
		static Bundle MercReward(GameServer server, Bundle m, double xp) {
			Bundle after = m.Clone();
			PlayerStore.GiveMercXp(server, after, xp);
			Bundle r = Bundle.CreateObject();
			r["ID"] = m["ID"].AsInt();
			r["levelUp"] = after["level"].AsInt() - m["level"].AsInt();
			r["ATK"] = after["ATK"].AsInt();
			r["HP"] = after["HP"].AsInt();
			r["SPD"] = after["SPD"].AsInt();
			r["XP"] = xp;
			r["XPPreviousLevelUp"] = after["XPPreviousLevelUp"].AsInt();
			r["XPNextLevelUp"] = after["XPNextLevelUp"].AsInt();
			return r;
		}

		/// <summary>The auto run of a quest, brought up to now: each loop over is counted (nbQuest, nbQuestWin)
		/// and its loots added to the stored ones; the run starts again at the loop's end (same enemies, with
		/// the potions and red tonics left) while the player's level allows more loops (nb_auto_quest of
		/// player_xp_level_up, as the client reads it), else it ends, waiting for takeRewardQuest.</summary>
		public static Bundle NextLoops(GameServer server, Player player, int c, int q) {
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			if (actual["autoQuest"].AsInt() != 1 || !actual["isRunning"].AsBool() || actual["realEndTime"].AsLong() > PlayerStore.Now()) return actual;
			Bundle levels = Bundle.FromJson(server.GameVfs["player_xp_level_up"].AsString("[]"));
			int loops = levels[player.Balance["level"].AsInt(1) - 1]["nb_auto_quest"].AsInt(1);
			Bundle quest = PlayerStore.UserQuests(player)[c]["quests"][q];
			Bundle team = PlayerStore.Teams(player)[player.Data["quest_team_" + c + "_" + q].AsInt()];
			Bundle mercs = PlayerStore.Mercs(player);
			List<Bundle> members = team["slots"].AsArray().Select(id => PlayerStore.ById(mercs, id.AsInt())).Where(m => m != null).ToList();
			while (actual["isRunning"].AsBool() && actual["realEndTime"].AsLong() <= PlayerStore.Now()) {
				PlayerStore.SetLoots(player, c, q, AddLoots(server, player, PlayerStore.Loots(player, c, q), Loots(server, player, c, q, actual)));
				actual["nbQuest"] = actual["nbQuest"].AsInt() + 1;
				actual["nbQuestWin"] = actual["nbQuestWin"].AsInt() + (actual["haveWin"].AsBool() ? 1 : 0);
				if (actual["nbQuest"].AsInt() >= loops) {
					actual["isRunning"] = false;
					actual["isInvalid"] = true;
					break;
				}
				int[] left = { actual["nbSmallPotions"].AsInt() - PlayerStore.PotionsUsed(actual, 0),
					actual["nbBigPotions"].AsInt() - PlayerStore.PotionsUsed(actual, 1), actual["nbRevivePotions"].AsInt() - PlayerStore.PotionsUsed(actual, 2) };
				int tonics = Math.Max(0, actual["redTonic"].AsInt() - 1);
				Bundle next = Play(server, player, team, members, quest["subQuestMode"][actual["questMode"].AsInt()], quest["questDuration"].AsLong(), c,
					actual["autoHeal"].AsInt() == 1, left, tonics > 0, actual["realEndTime"].AsLong());
				foreach (string k in new[] { "firstStartTime", "questMode", "autoQuest", "autoHeal", "nbQuest", "nbQuestWin" }) next[k] = actual[k];
				next["nbSmallPotions"] = left[0];
				next["nbBigPotions"] = left[1];
				next["nbRevivePotions"] = left[2];
				next["redTonic"] = tonics;
				actual = next;
			}
			PlayerStore.SetActualQuest(player, c, q, actual);
			return actual;
		}

		/// <summary>The loots of one more loop added to those of the loops before: gold, XP (and the levels it
		/// makes), weapons, mercenary XP (their level ups worked out on the sum), the best stars.</summary>
		static Bundle AddLoots(GameServer server, Player player, Bundle total, Bundle more) {
			more["gold"] = total["gold"].AsInt() + more["gold"].AsInt();
			more["player_xp"] = total["player_xp"].AsLong() + more["player_xp"].AsLong();
			more["level"] = PlayerStore.PlayerLevel(server, player.Balance["player_xp"].AsLong() + more["player_xp"].AsLong()) - player.Balance["level"].AsInt(1);
			more["stars"] = Math.Max(total["stars"].AsInt(), more["stars"].AsInt());
			more["totalMercenaryXP"] = total["totalMercenaryXP"].AsDouble() + more["totalMercenaryXP"].AsDouble();
			foreach (string k in new[] { "weaponIDs", "oneMoreATKs", "oneMoreHPs" })
				more[k] = Bundle.CreateArray(total[k].AsArray().Concat(more[k].AsArray()).ToArray());
			Bundle mercs = PlayerStore.Mercs(player), rewards = Bundle.CreateArray();
			foreach (Bundle r in more["mercenaryRewards"].AsArray()) {
				Bundle before = PlayerStore.ById(total["mercenaryRewards"], r["ID"].AsInt());
				rewards.Add(MercReward(server, PlayerStore.ById(mercs, r["ID"].AsInt()), r["XP"].AsDouble() + (before == null ? 0 : before["XP"].AsDouble())));
			}
			more["mercenaryRewards"] = rewards;
			return more;
		}
	}

	/// <summary>The player's stored game state (gamer key/values as the client reads them, balance, properties,
	/// Data) and the catalogue look-ups the batches share.</summary>
	public static class PlayerStore {
		public const long DayMs = 24L * 3600 * 1000;
		public static readonly Random Rng = new Random();
		static readonly string[] rarityNames = { "common", "rare", "epic", "legendary" };

		public static long Now() { return GameServer.Now(); }

		public static Bundle Code(int code) { return Bundle.CreateObject("code", code); }

		public static Bundle IntArray(IEnumerable<int> values) {
			Bundle a = Bundle.CreateArray();
			foreach (int v in values) a.Add(v);
			return a;
		}

		public static Bundle ById(Bundle list, int id) {
			return list.AsArray().FirstOrDefault(b => b["ID"].AsInt() == id);
		}

		// ---- new player: every missing piece of stored state is created (so older saves are completed too) ----
		public static void Ensure(GameServer server, Player p) {
			Bundle seed = server.Seed["new_player"];
			long now = Now();
			Bundle vfs = p.Vfs;
			if (!vfs.Has("user_datas")) {
				Bundle ud = Bundle.CreateObject();
				ud["last_day"] = DateTime.UtcNow.Day;
				ud["SILENT_QUEST"] = 0;     // quest fights open as the team reaches them
				ud["NOTIFICATION"] = 1;     // local notifications on
				foreach (string k in new[] { "inboxSeen", "achievementSeen", "achievementUnlocked", "mercenariesNotNew", "weaponsNotNew", "lastAlliesPending" })
					ud[k] = Bundle.CreateArray();
				vfs["user_datas"] = ud;
			}
			foreach (var kv in seed["balance"].AsDictionary())
				if (!p.Balance.Has(kv.Key)) p.Balance[kv.Key] = kv.Value.Clone();
			foreach (var kv in seed["properties"].AsDictionary())
				if (!p.Properties.Has(kv.Key)) p.Properties[kv.Key] = kv.Value.Clone();
			if (!p.Properties.Has("start_date")) p.Properties["start_date"] = now;
			if (!vfs.Has("teams")) {
				Bundle teams = Bundle.CreateArray();
				for (int i = 0; i < p.Balance["team_slot"].AsInt(3); i++) {
					Bundle t = Bundle.CreateObject();
					t["ID"] = i;
					t["slots"] = IntArray(new[] { -1, -1, -1, -1, -1 });
					t["isUsedForQuest"] = false;
					t["isFavourite"] = i == 0;
					t["chapterId"] = -1;
					t["questId"] = -1;
					teams.Add(t);
				}
				SetTeams(p, teams);
			}
			if (!vfs.Has("mercenaries")) SetMercs(p, Bundle.CreateArray());
			if (!vfs.Has("weapons")) SetWeapons(p, Bundle.CreateArray());
			if (!vfs.Has("user_quest")) {
				Bundle chapters = Bundle.CreateArray();
				for (int c = 0; c < server.Seed["quests"].AsArray().Count; c++) {
					Bundle list = Bundle.CreateArray();
					for (int q = 0; q < server.Seed["quests"][c]["quests"].AsArray().Count; q++) {
						Bundle quest = Bundle.CreateObject();
						quest["isCompleted"] = false;
						quest["questDuration"] = server.Seed["quests"][c]["quests"][q]["duration"].AsInt();
						quest["stars"] = 0;
						quest["subQuestMode"] = Bundle.CreateArray(RollQuestMode(server, c, q, 0, now), RollQuestMode(server, c, q, 1, now));
						foreach (Bundle m in quest["subQuestMode"].AsArray()) m["isInvalid"] = true;
						list.Add(quest);
					}
					Bundle chapter = Bundle.CreateObject("quests", list);
					chapter["isCompleted"] = false;
					chapters.Add(chapter);
				}
				SetUserQuests(p, chapters);
			}
			for (int c = 0; c < 10; c++)
				for (int q = 0; q < 5; q++) {
					if (!vfs.Has("user_actual_quest" + c + "_" + q)) SetActualQuest(p, c, q, DefaultActualQuest());
					if (!vfs.Has("user_actual_quest_loots" + c + "_" + q)) SetLoots(p, c, q, DefaultLoots());
				}
			if (!vfs.Has("user_castle_battle_config")) vfs["user_castle_battle_config"] = "{}";
			if (!vfs.Has("user_castle_battle_fight")) vfs["user_castle_battle_fight"] = "{}";
			if (!vfs.Has("user_daily_login_success")) vfs["user_daily_login_success"] = "{\"current_day_id\":0}";
			if (!vfs.Has("user_lost_life_date")) vfs["user_lost_life_date"] = 0L;
			if (!vfs.Has("contextual_tutos_seen")) vfs["contextual_tutos_seen"] = Bundle.CreateArray();
			if (!vfs.Has("achvts_unlocked")) vfs["achvts_unlocked"] = Bundle.CreateArray();
			if (!p.Data.Has("inbox")) {
				p.Data["inbox"] = Bundle.CreateArray();
				foreach (Bundle msg in seed["inbox"].AsArray()) AddInbox(p, msg.Clone(), now, 30 * DayMs);
			}
		}

		// ---- gamer key/values, stored in the form the client reads them ----
		static Bundle ListIn(Bundle stored, string key) {
			Bundle list = Bundle.FromJson(stored.AsString("{}"))[key];
			return list.Type == Bundle.DataType.Array ? list : Bundle.CreateArray();
		}
		public static Bundle Mercs(Player p) { return ListIn(p.Vfs["mercenaries"], "mercenaries"); }
		public static void SetMercs(Player p, Bundle list) { p.Vfs["mercenaries"] = Bundle.CreateObject("mercenaries", list).ToJson(); }
		public static Bundle Weapons(Player p) { return ListIn(p.Vfs["weapons"], "weapons"); }
		public static void SetWeapons(Player p, Bundle list) { p.Vfs["weapons"] = Bundle.CreateObject("weapons", list).ToJson(); }
		public static Bundle Teams(Player p) { return Bundle.FromJson(p.Vfs["teams"].AsString("[]")); }
		public static void SetTeams(Player p, Bundle list) { p.Vfs["teams"] = list.ToJson(); }
		public static Bundle UserQuests(Player p) { return Bundle.FromJson(p.Vfs["user_quest"].AsString("[]")); }
		public static void SetUserQuests(Player p, Bundle list) { p.Vfs["user_quest"] = list.ToJson(); }
		public static Bundle ActualQuest(Player p, int c, int q) { return Bundle.FromJson(p.Vfs["user_actual_quest" + c + "_" + q].AsString("{}")); }
		public static void SetActualQuest(Player p, int c, int q, Bundle v) { p.Vfs["user_actual_quest" + c + "_" + q] = v.ToJson(); }
		public static Bundle Loots(Player p, int c, int q) { return Bundle.FromJson(p.Vfs["user_actual_quest_loots" + c + "_" + q].AsString("{}")); }
		public static void SetLoots(Player p, int c, int q, Bundle v) { p.Vfs["user_actual_quest_loots" + c + "_" + q] = v.ToJson(); }

		public static Bundle Inbox(Player p) {
			if (p.Data["inbox"].Type != Bundle.DataType.Array) p.Data["inbox"] = Bundle.CreateArray();
			return p.Data["inbox"];
		}

		/// <summary>Adds a message (InboxMsg fields) with a new ID, valid from now for the given time. The client
		/// shows it from its start on the device's clock, which the server's (virtual) clock runs ahead of: it
		/// starts at the earlier of the two.</summary>
		public static void AddInbox(Player p, Bundle msg, long now, long validFor) {
			int id = p.Data["next_inbox_id"].AsInt(1);
			p.Data["next_inbox_id"] = id + 1;
			msg["ID"] = id;
			msg["startDateTime"] = Math.Min(now, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			msg["endDateTime"] = now + validFor;
			if (!msg.Has("mercenary_id")) msg["mercenary_id"] = -1;
			if (!msg.Has("weapon_id")) msg["weapon_id"] = -1;
			Inbox(p).Add(msg);
		}

		// ---- balance ----
		public static void Credit(Player p, string unit, int amount) {
			if (amount == 0) return;
			if (unit == "player_xp") p.Balance[unit] = p.Balance[unit].AsLong() + amount;
			else p.Balance[unit] = p.Balance[unit].AsInt() + amount;
		}

		/// <summary>Takes up to the asked quantity of a stock; returns what was taken.</summary>
		public static int Take(Player p, string unit, int wanted) {
			int taken = Math.Max(0, Math.Min(wanted, p.Balance[unit].AsInt()));
			Credit(p, unit, -taken);
			return taken;
		}

		/// <summary>Pays an EXPENSES row n times (diamonds, mini diamonds, gold, emeralds): 200, or 507 / 501 when short.</summary>
		public static int Pay(Player p, Bundle row, int times) {
			int diamonds = row["Diamond"].AsInt() * times, mini = row["Mini-Diamond"].AsInt() * times;
			int gold = row["Gold"].AsInt() * times, emerald = row["Emerald"].AsInt() * times;
			if (p.Balance["diamonds"].AsInt() < diamonds || p.Balance["mini_diamonds"].AsInt() < mini) return 507;
			if (p.Balance["gold"].AsInt() < gold || p.Balance["emerald"].AsInt() < emerald) return 501;
			Credit(p, "diamonds", -diamonds);
			Credit(p, "mini_diamonds", -mini);
			Credit(p, "gold", -gold);
			Credit(p, "emerald", -emerald);
			return 200;
		}

		/// <summary>Gives life back, one per time_battle_point minutes (the catalogue's, which the client counts
		/// down) since the stored lost-life date.</summary>
		public static void RefillLives(GameServer server, Player p) {
			long refill = server.GameVfs["time_battle_point"].AsLong(12) * 60000, lost = p.Vfs["user_lost_life_date"].AsLong(), now = Now();
			int life = p.Balance["life"].AsInt(), max = p.Balance["max_life"].AsInt();
			if (life >= max || lost <= 0) return;
			int gained = (int)Math.Min(max - life, (now - lost) / refill);
			Credit(p, "life", gained);
			p.Vfs["user_lost_life_date"] = life + gained >= max ? 0L : lost + gained * refill;
		}

		public static int PlayerLevel(GameServer server, long xp) {
			List<Bundle> table = Bundle.FromJson(server.GameVfs["player_xp_level_up"].AsString("[]")).AsArray();
			int level = 1;
			while (level < table.Count && xp >= table[level - 1]["xp_required"].AsLong()) level++;
			return level;
		}

		public static void AddPlayerXp(GameServer server, Player p, long xp) {
			p.Balance["player_xp"] = p.Balance["player_xp"].AsLong() + xp;
			p.Balance["level"] = PlayerLevel(server, p.Balance["player_xp"].AsLong());
		}

		/// <summary>For each seed achievement counted by a balance unit: the ones this gain makes reach their
		/// requirement, as [{achiev_name: achiev_id}].</summary>
		public static Bundle AchievementsCrossed(GameServer server, Player p, string unit, int gain) {
			Bundle r = Bundle.CreateArray();
			int before = p.Balance[unit].AsInt();
			foreach (Bundle a in Bundle.FromJson(server.GameVfs["achievements"].AsString("[]")).AsArray())
				if (a["achiev_sub_category"].AsString("") == unit && before < a["achiev_requirement"].AsInt() && before + gain >= a["achiev_requirement"].AsInt())
					r.Add(Bundle.CreateObject(a["achiev_name"].AsString(""), a["achiev_id"].AsInt()));
			return r;
		}

		/// <summary>Progress (0..1) of the seed achievements counted by a balance unit; a completed one is added
		/// to the user key achvts_unlocked.</summary>
		public static void UpdateAchievements(GameServer server, Player p) {
			foreach (Bundle a in Bundle.FromJson(server.GameVfs["achievements"].AsString("[]")).AsArray()) {
				string unit = a["achiev_sub_category"].AsString(""), name = a["achiev_name"].AsString("");
				if (!p.Balance.Has(unit)) continue;
				double progress = Math.Min(1.0, p.Balance[unit].AsDouble() / Math.Max(1, a["achiev_requirement"].AsInt()));
				p.Achievements[name] = progress;
				if (progress >= 1 && !p.Vfs["achvts_unlocked"].AsArray().Any(x => x.AsString() == name)) {
					p.Vfs["achvts_unlocked"].Add(name);
					InboxRules.AchievementReached(p, a);
				}
			}
		}

		// ---- catalogue ----
		public static Bundle Character(GameServer server, int id) {
			return Bundle.FromJson(server.GameVfs["characters"].AsString("[]")).AsArray().FirstOrDefault(c => c["merc_id"].AsInt() == id);
		}

		public static Bundle Expense(GameServer server, string item) {
			return Bundle.FromJson(server.GameVfs["expenses"].AsString("{}"))["ExpensesPrice"].AsArray().FirstOrDefault(r => r["Item"].AsString("") == item) ?? Bundle.CreateObject();
		}

		/// <summary>The events of a type (seed "events") running now: start_date (or the type's own start) &lt;= now &lt; end.</summary>
		public static Bundle RunningEvents(GameServer server, string type, long now) {
			Bundle r = Bundle.CreateArray();
			foreach (Bundle ev in server.Seed["events"][type].AsArray()) {
				long start = 0, end = long.MaxValue;
				foreach (var kv in ev.AsDictionary()) {
					if (kv.Key.EndsWith("start_date")) start = kv.Value.AsLong();
					else if (kv.Key.EndsWith("end_date")) end = Math.Min(end, kv.Value.AsLong());
				}
				if (start <= now && now < end) r.Add(ev.Clone());
			}
			return r;
		}

		public static Bundle RunningEvent(GameServer server, string type, long now) {
			Bundle list = RunningEvents(server, type, now);
			return list.AsArray().Count > 0 ? list[0] : Bundle.Empty;
		}

		// ---- mercenaries and weapons ----
		static Bundle MercXpConfig(GameServer server) { return Bundle.FromJson(server.GameVfs["mercenary_xp_level_up"].AsString("{}")); }

		static int NextId(Player p, string counter) {
			int id = p.Data[counter].AsInt(1);
			p.Data[counter] = id + 1;
			return id;
		}

		public static Bundle NewMerc(GameServer server, Player p, int characterId, string baseDrop) {
			Bundle m = Bundle.CreateObject();
			m["ID"] = NextId(p, "next_mercenary_id");
			m["characterID"] = characterId;
			m["XP"] = 0;
			m["level"] = 1;
			m["userWeaponID"] = -1;
			m["isLeader"] = false;
			m["isNew"] = 1;
			m["isLocked"] = false;
			m["isActivated"] = true;
			m["baseDrop"] = baseDrop;
			m["evoLevelHisto"] = Bundle.CreateArray();
			SetMercLevel(server, m, 1);
			return m;
		}

		/// <summary>Stats and XP bounds of a level: base + (level-1) x the class gain; level L spans (L-1)^2 to L^2 x the rarity's base.</summary>
		static void SetMercLevel(GameServer server, Bundle m, int level) {
			Bundle ch = Character(server, m["characterID"].AsInt());
			Bundle config = MercXpConfig(server);
			Bundle gain = config["MercenaryGainPerLevelUp"][ch["class_id"].AsInt() - 1];
			int xpBase = config["MercenaryXpLevelBase"][0][rarityNames[Math.Max(0, Math.Min(3, ch["merc_rarity"].AsInt() - 1))] + "_evo_xp"].AsInt(10);
			m["level"] = level;
			m["HP"] = (long)(ch["merc_base_hp"].AsInt() + (level - 1) * gain["merc_hp_increase"].AsInt());
			m["ATK"] = ch["merc_base_atk"].AsInt() + (level - 1) * gain["merc_atk_increase"].AsInt();
			m["SPD"] = ch["merc_base_spd"].AsInt();
			m["XPPreviousLevelUp"] = (level - 1) * (level - 1) * xpBase;
			m["XPNextLevelUp"] = level * level * xpBase;
		}

		/// <summary>Adds XP to a mercenary record and levels it up (40 at most).</summary>
		public static void GiveMercXp(GameServer server, Bundle m, double xp) {
			m["XP"] = m["XP"].AsDouble() + xp;
			int level = m["level"].AsInt(1);
			while (level < 40 && m["XP"].AsDouble() >= m["XPNextLevelUp"].AsDouble()) SetMercLevel(server, m, ++level);
		}

		public static Bundle NewWeapon(GameServer server, Player p, int weaponId) {
			Bundle w = Bundle.FromJson(server.GameVfs["weapons"].AsString("[]")).AsArray().FirstOrDefault(x => x["weapon_id"].AsInt() == weaponId) ?? Bundle.CreateObject();
			Bundle u = Bundle.CreateObject();
			u["ID"] = NextId(p, "next_weapon_id");
			u["weaponID"] = weaponId;
			u["HP"] = w["weapon_hp"].AsInt();
			u["ATK"] = w["weapon_atk"].AsInt();
			u["XP"] = 0;
			u["XPPreviousLevelUp"] = 0;
			u["XPForNextLevelUp"] = 100;
			u["level"] = 1;
			u["procRate"] = w["weapon_base_proc"].AsInt();
			u["skillLevel"] = 1;
			u["skillXP"] = 0;
			u["cptIdenticalWeaponFusion"] = 0;
			u["isNew"] = 1;
			u["isLocked"] = false;
			u["skillXPPreviousLevelUp"] = 0;
			u["skillXPNextLevelUp"] = 100;
			u["isActivated"] = true;
			u["oneMoreHP"] = 0;
			u["oneMoreATK"] = 0;
			return u;
		}

		/// <summary>isLeader: the mercenary in slot 0 of the favourite team.</summary>
		public static void UpdateLeaders(Player p) {
			Bundle team = Teams(p).AsArray().FirstOrDefault(t => t["isFavourite"].AsBool());
			int leader = team == null ? -1 : team["slots"][0].AsInt(-1);
			Bundle mercs = Mercs(p);
			foreach (Bundle m in mercs.AsArray()) m["isLeader"] = m["ID"].AsInt() == leader;
			SetMercs(p, mercs);
		}

		// ---- quests ----
		public static void FreeTeam(Player p, int c, int q) {
			Bundle teams = Teams(p);
			foreach (Bundle t in teams.AsArray())
				if (t["isUsedForQuest"].AsBool() && t["chapterId"].AsInt() == c && t["questId"].AsInt() == q) {
					t["isUsedForQuest"] = false;
					t["chapterId"] = -1;
					t["questId"] = -1;
				}
			SetTeams(p, teams);
		}

		/// <summary>Potions of a type (the client's potion index: 0 small, 1 big, 2 revive) used by the auto heal of a run.</summary>
		public static int PotionsUsed(Bundle actual, int type) {
			return actual["questDescription"].AsArray().SelectMany(s => s["charactersHeal"].AsArray()).Where(h => h["potionType"].AsInt() == type).Sum(h => h["nbPotions"].AsInt());
		}

		/// <summary>The enemies of a quest mode from the seed (one sub-quest per fight): the catalogue character
		/// at the quest's level (expert: times expert_multiplier), worth merc_xp_per_enemy x level XP.</summary>
		public static Bundle RollQuestMode(GameServer server, int c, int q, int mode, long now) {
			Bundle def = server.Seed["quests"][c]["quests"][q];
			Bundle config = Bundle.FromJson(server.GameVfs["loot_quest_config"].AsString("{}"));
			Bundle mercXp = MercXpConfig(server);
			int level = def["level"].AsInt(1), factor = mode == 1 ? config["expert_multiplier"].AsInt(2) : 1;
			Bundle subs = Bundle.CreateArray();
			int f = 0;
			foreach (Bundle fight in def["fights"].AsArray()) {
				Bundle enemies = Bundle.CreateArray();
				int k = 0;
				foreach (Bundle id in fight.AsArray()) {
					Bundle ch = Character(server, id.AsInt());
					Bundle gain = mercXp["MercenaryGainPerLevelUp"][ch["class_id"].AsInt() - 1];
					Bundle e = Bundle.CreateObject();
					e["enemyID"] = k + 1;
					e["characterID"] = id.AsInt();
					e["HP"] = (long)(ch["merc_base_hp"].AsInt() + (level - 1) * gain["merc_hp_increase"].AsInt()) * factor;
					e["ATK"] = (ch["merc_base_atk"].AsInt() + (level - 1) * gain["merc_atk_increase"].AsInt()) * factor;
					e["SPD"] = ch["merc_base_spd"].AsInt();
					e["position"] = 0;
					e["ID"] = f * 10 + k + 1;
					e["skillProc"] = 0;
					e["skillSize"] = 1;
					e["enemy_xp"] = config["merc_xp_per_enemy"].AsInt() * level * factor;
					e["skillTiming"] = Bundle.CreateArray();
					e["weapon_set"] = 0;
					e["weapon_pskill_id"] = Bundle.CreateArray();
					enemies.Add(e);
					k++;
				}
				Bundle sub = Bundle.CreateObject();
				sub["createDate"] = now;
				sub["isSuper"] = 0;
				sub["enemies"] = enemies;
				subs.Add(sub);
				f++;
			}
			Bundle m = Bundle.CreateObject();
			m["isInvalid"] = false;
			m["subQuest"] = subs;
			return m;
		}

		public static Bundle DefaultActualQuest() {
			Bundle a = Bundle.CreateObject();
			a["isRunning"] = false;
			a["isInvalid"] = false;
			foreach (string k in new[] { "firstStartTime", "startTime", "endTime", "realEndTime" }) a[k] = 0L;
			foreach (string k in new[] { "questMode", "autoQuest", "autoHeal", "nbSmallPotions", "nbBigPotions", "nbRevivePotions", "redTonic", "nbQuest", "nbQuestWin", "nbKilled", "currentQuest" })
				a[k] = 0;
			a["nbQuest"] = 1;
			a["mercenariesOrder"] = Bundle.CreateArray();
			a["questDescription"] = Bundle.CreateArray();
			a["haveWin"] = false;
			a["resultCharacters"] = Bundle.CreateArray();
			a["noPotionsQuestsMultiplier"] = 0;
			return a;
		}

		public static Bundle DefaultLoots() {
			Bundle l = Bundle.CreateObject();
			foreach (string k in new[] { "player_xp", "gold", "diamonds", "big_potion", "small_potion", "revive_potion", "team", "max_life", "level",
				"quest_speedup", "magic_find", "stars", "totalMercenaryXP", "ore_platinum", "ore_silver", "ore_bronze", "ore_copper", "green_star",
				"red_star", "red_tonic", "emerald", "lootRaidBossID", "lootRaidBossCharacterID", "lootRaidBossLevel", "lootRaidBossHP", "raidBossID",
				"questDropID", "mini_diamonds" })
				l[k] = 0;
			foreach (string k in new[] { "weaponIDs", "oneMoreATKs", "oneMoreHPs", "mercenaryRewards", "dropWeaponID", "dropMercID" })
				l[k] = Bundle.CreateArray();
			return l;
		}
	}
}
