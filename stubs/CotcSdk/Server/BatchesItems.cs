// Stand-in for the game's server-side batches on owned mercenaries and weapons (the game server cannot be had):
// equip/unequip, lock, sell (quote or sale), evolve, forge, chest and barrack capacity, and the in-quest heal
// and retry of a lost fight. Answers are computed from the input, the seed catalogue and the stored player.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		#region equipment and locks
		/// <summary>Gives the weapon to the mercenary (taking it from any other holder).</summary>
		public Bundle batch_attachWeaponToMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle merc = PlayerStore.ById(mercs, input["mercenaryId"].AsInt(-1));
			int weaponId = input["userWeaponId"].AsInt(-1);
			if (merc == null || PlayerStore.ById(PlayerStore.Weapons(player), weaponId) == null) return PlayerStore.Code(500);
			foreach (Bundle m in mercs.AsArray()) if (m["userWeaponID"].AsInt(-1) == weaponId) m["userWeaponID"] = -1;
			merc["userWeaponID"] = weaponId;
			PlayerStore.SetMercs(player, mercs);
			return PlayerStore.Code(200);
		}

		public Bundle batch_detachWeaponOfMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle merc = PlayerStore.ById(mercs, input["mercenaryId"].AsInt(-1));
			if (merc == null) return PlayerStore.Code(500);
			merc["userWeaponID"] = -1;
			PlayerStore.SetMercs(player, mercs);
			return PlayerStore.Code(200);
		}

		/// <summary>Toggles the lock of a mercenary; answers the new state.</summary>
		public Bundle batch_lockUnlockMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle merc = PlayerStore.ById(mercs, input["mercenaryID"].AsInt(-1));
			if (merc == null) return PlayerStore.Code(500);
			merc["isLocked"] = !merc["isLocked"].AsBool();
			PlayerStore.SetMercs(player, mercs);
			Bundle r = PlayerStore.Code(200);
			r["isLocked"] = merc["isLocked"].AsBool();
			return r;
		}

		public Bundle batch_lockUnlockWeapon(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle weapons = PlayerStore.Weapons(player);
			Bundle weapon = PlayerStore.ById(weapons, input["weaponID"].AsInt(-1));
			if (weapon == null) return PlayerStore.Code(500);
			weapon["isLocked"] = !weapon["isLocked"].AsBool();
			PlayerStore.SetWeapons(player, weapons);
			Bundle r = PlayerStore.Code(200);
			r["isLocked"] = weapon["isLocked"].AsBool();
			return r;
		}
		#endregion

		#region selling
		/// <summary>Per mercenary: floor((RarityPrice + EvoPrice + LevelPrice x level) / 100 x the recruit pack gold
		/// price) gold and EmeraldGain emeralds (the client's quote). sellIt removes them (from teams too) and pays;
		/// 500 for an unknown or locked mercenary or one out on a quest.</summary>
		public Bundle batch_sellMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle expenses = ItemRules.Expenses(this);
			int packGold = PlayerStore.Expense(this, "Recruit Pack x1")["Gold"].AsInt();
			double levelCoeff = expenses["LevelPrice"][0]["Level"].AsDouble();
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle teams = PlayerStore.Teams(player);
			HashSet<int> away = ItemRules.MercsOnQuest(teams);
			HashSet<int> ids = new HashSet<int>(input["mercenariesIDs"].AsArray().Select(b => b.AsInt()));
			int price = 0, emerald = 0;
			foreach (int id in ids) {
				Bundle m = PlayerStore.ById(mercs, id);
				if (m == null || m["isLocked"].AsBool() || away.Contains(id)) return PlayerStore.Code(500);
				Bundle ch = PlayerStore.Character(this, m["characterID"].AsInt());
				if (ch == null) return PlayerStore.Code(500);
				int rarity = ch["merc_rarity"].AsInt(1);
				double mercPrice = expenses["RarityPrice"][rarity - 1]["Value"].AsInt() + expenses["EvoPrice"][ItemRules.EvoIndex(ch) - 1]["Value"].AsInt()
					+ levelCoeff * m["level"].AsInt(1);
				price += (int)Math.Floor(mercPrice / 100 * packGold);
				emerald += expenses["EmeraldGain"][rarity - 1]["Emerald"].AsInt();
			}
			Bundle r = PlayerStore.Code(200);
			r["price"] = price;
			r["emerald"] = emerald;
			r["isSold"] = false;
			if (!input["sellIt"].AsBool() || ids.Count == 0) return r;

			mercs.AsArray().RemoveAll(m => ids.Contains(m["ID"].AsInt()));
			PlayerStore.SetMercs(player, mercs);
			foreach (Bundle t in teams.AsArray())
				for (int i = 0; i < t["slots"].AsArray().Count; i++) if (ids.Contains(t["slots"][i].AsInt())) t["slots"][i] = -1;
			PlayerStore.SetTeams(player, teams);
			PlayerStore.UpdateLeaders(player);
			PlayerStore.Credit(player, "gold", price);
			PlayerStore.Credit(player, "emerald", emerald);
			PlayerStore.UpdateAchievements(this, player);
			r["isSold"] = true;
			return r;
		}

		/// <summary>Per weapon: floor((RarityPrice + LevelPrice x level) / 100 x recruit pack gold / WeaponPackPriceDivider)
		/// gold. sellIt removes them and pays; 500 for an unknown, locked or equipped weapon.</summary>
		public Bundle batch_sellWeapon(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle expenses = ItemRules.Expenses(this);
			int divider = expenses["WeaponPackPriceDivider"][0]["WeaponPackPriceDivider"].AsInt();
			int baseGold = PlayerStore.Expense(this, "Recruit Pack x1")["Gold"].AsInt() / (divider != 0 ? divider : 2);
			double levelCoeff = expenses["LevelPrice"][0]["Level"].AsDouble();
			Bundle weapons = PlayerStore.Weapons(player);
			HashSet<int> equipped = new HashSet<int>(PlayerStore.Mercs(player).AsArray().Select(m => m["userWeaponID"].AsInt(-1)));
			HashSet<int> ids = new HashSet<int>(input["weaponsIDs"].AsArray().Select(b => b.AsInt()));
			int price = 0;
			foreach (int id in ids) {
				Bundle w = PlayerStore.ById(weapons, id);
				if (w == null || w["isLocked"].AsBool() || equipped.Contains(id)) return PlayerStore.Code(500);
				int rarity = ItemRules.WeaponRarity(ItemRules.Weapon(this, w["weaponID"].AsInt()));
				price += (int)Math.Floor((expenses["RarityPrice"][rarity - 1]["Value"].AsInt() + levelCoeff * w["level"].AsInt(1)) / 100 * baseGold);
			}
			Bundle r = PlayerStore.Code(200);
			r["price"] = price;
			r["isSold"] = false;
			if (!input["sellIt"].AsBool() || ids.Count == 0) return r;

			weapons.AsArray().RemoveAll(w => ids.Contains(w["ID"].AsInt()));
			PlayerStore.SetWeapons(player, weapons);
			PlayerStore.Credit(player, "gold", price);
			PlayerStore.UpdateAchievements(this, player);
			r["isSold"] = true;
			return r;
		}
		#endregion

		#region evolution and forge
		/// <summary>Evolves a mercenary of level 10 or more, not out on a quest, into its next_evo character
		/// (same level and XP, the new character's stats) for EvoPrice[stage] gold. wantInfos only quotes:
		/// costEvo and gain (% of ATK+HP won). 503 cannot evolve, 501 not enough gold.</summary>
		public Bundle batch_evolvedMercenary(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle mercs = PlayerStore.Mercs(player);
			Bundle merc = PlayerStore.ById(mercs, input["mercenaryId"].AsInt(-1));
			if (merc == null) return PlayerStore.Code(500);
			Bundle ch = PlayerStore.Character(this, merc["characterID"].AsInt());
			int next = ch == null ? -1 : ch["next_evo"].AsInt(ch["merc_id"].AsInt());
			if (ch == null || next == ch["merc_id"].AsInt() || PlayerStore.Character(this, next) == null) return PlayerStore.Code(503);
			int cost = ItemRules.Expenses(this)["EvoPrice"][ItemRules.EvoIndex(ch) - 1]["Value"].AsInt();

			Bundle evolved = merc.Clone();
			evolved["characterID"] = next;
			// Recomputes level and stats from the kept XP for the new character (GiveMercXp from level 0).
			evolved["level"] = 0;
			evolved["XPNextLevelUp"] = -1;
			PlayerStore.GiveMercXp(this, evolved, 0);
			evolved["XP"] = merc["XP"].Clone();
			long before = merc["ATK"].AsLong() + merc["HP"].AsLong(), after = evolved["ATK"].AsLong() + evolved["HP"].AsLong();

			Bundle r = PlayerStore.Code(200);
			r["costEvo"] = cost;
			r["gain"] = before > 0 ? (int)Math.Round((after - before) * 100.0 / before) : 0;
			if (input["wantInfos"].AsBool()) return r;

			if (merc["level"].AsInt() < 10 || ItemRules.MercsOnQuest(PlayerStore.Teams(player)).Contains(merc["ID"].AsInt())) return PlayerStore.Code(503);
			if (player.Balance["gold"].AsInt() < cost) return PlayerStore.Code(501);
			PlayerStore.Credit(player, "gold", -cost);
			if (evolved["evoLevelHisto"].Type != Bundle.DataType.Array) evolved["evoLevelHisto"] = Bundle.CreateArray();
			evolved["evoLevelHisto"].Add(merc["level"].AsInt());
			mercs.AsArray()[mercs.AsArray().IndexOf(merc)] = evolved;
			PlayerStore.SetMercs(player, mercs);
			PlayerStore.Credit(player, "TotalMercenariesEvolution", 1);
			PlayerStore.UpdateAchievements(this, player);
			return r;
		}

		/// <summary>Fuses weapons and ores (Copper, Bronze, Silver, Platinum) into the target weapon as the client's
		/// WeaponsManager.ComputeForgeLocally works it out (XP, level up to 10, stats, skill XP/level, proc rate, one-more
		/// points) for `price` gold. During a weapon XP boost event the weapon XP may be multiplied (superBoost /
		/// extremeBoost). forgeIt false only answers the result. 501 not enough gold; 500 bad weapons or ores.</summary>
		public Bundle batch_forgeWeapon(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Bundle weapons = PlayerStore.Weapons(player);
			Bundle target = PlayerStore.ById(weapons, input["userWeaponId"].AsInt(-1));
			HashSet<int> ids = new HashSet<int>(input["user_weapon_ids_to_consume"].AsArray().Select(b => b.AsInt()));
			HashSet<int> equipped = new HashSet<int>(PlayerStore.Mercs(player).AsArray().Select(m => m["userWeaponID"].AsInt(-1)));
			List<Bundle> consumed = weapons.AsArray().Where(w => ids.Contains(w["ID"].AsInt())).ToList();
			int[] ores = Enumerable.Range(0, 4).Select(i => Math.Max(0, input["ore"][i].AsInt())).ToArray();
			if (target == null || consumed.Count != ids.Count || ids.Contains(target["ID"].AsInt())
				|| consumed.Any(w => w["isLocked"].AsBool() || equipped.Contains(w["ID"].AsInt()))
				|| Enumerable.Range(0, 4).Any(i => player.Balance[ItemRules.OreUnits[i]].AsInt() < ores[i]))
				return PlayerStore.Code(500);

			double multiplier = 1;
			bool super = false, extreme = false;
			Bundle boost = PlayerStore.RunningEvent(this, "weapon_xp_boost", PlayerStore.Now());
			if (input["forgeIt"].AsBool() && !boost.IsEmpty) {
				int roll = PlayerStore.Rng.Next(100);
				extreme = roll < 5;
				super = !extreme && roll < 20;
				multiplier = extreme ? boost["extreme_multiplier"].AsDouble(2) : super ? boost["super_multiplier"].AsDouble(1.5) : 1;
			}
			Bundle r = ItemRules.Forge(this, target, consumed, ores, multiplier);
			r["superBoost"] = super;
			r["extremeBoost"] = extreme;
			if (!input["forgeIt"].AsBool()) return r;
			int price = r["price"].AsInt();
			if (player.Balance["gold"].AsInt() < price) return PlayerStore.Code(501);

			PlayerStore.Credit(player, "gold", -price);
			for (int i = 0; i < 4; i++) PlayerStore.Credit(player, ItemRules.OreUnits[i], -ores[i]);
			foreach (var kv in r["weapon"].AsDictionary()) target[kv.Key] = kv.Value;
			r.AsDictionary().Remove("weapon");
			weapons.AsArray().RemoveAll(w => ids.Contains(w["ID"].AsInt()));
			PlayerStore.SetWeapons(player, weapons);
			PlayerStore.UpdateAchievements(this, player);
			return r;
		}
		#endregion

		#region capacity
		/// <summary>Raises max_weapons by the "max_weapons" row's Quantity for its diamonds (507 when short).</summary>
		public Bundle batch_increaseChest(Player player, Bundle input) {
			return ItemRules.IncreaseCapacity(this, player, "max_weapons");
		}

		/// <summary>Raises max_mercenaries by the "max_mercenaries" row's Quantity for its diamonds (507 when short).</summary>
		public Bundle batch_increaseBarrack(Player player, Bundle input) {
			return ItemRules.IncreaseCapacity(this, player, "max_mercenaries");
		}
		#endregion

		#region quest heal and retry
		/// <summary>Uses one potion of the player's stock (potionType 0 small, 1 big: a living, hurt mercenary;
		/// 2 revive: a fallen one) on a mercenary at the start of the running sub-quest, then fights that sub-quest
		/// and the next ones again. Refused (code 502, stocks still sent) when the potion cannot be used; 508 when
		/// no quest runs; 500 unknown mercenary or potion.</summary>
		public Bundle batch_healMercenaryInQuest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1), type = input["potionType"].AsInt(-1);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			int code = 200;
			long now = PlayerStore.Now(), t = actual["startTime"].AsLong();
			int current = -1;
			List<Bundle> subs = actual["questDescription"].AsArray();
			for (int i = 0; i < subs.Count && current < 0; i++) if ((t += subs[i]["duration"].AsLong()) > now) current = i;
			if (!actual["isRunning"].AsBool() || current < 0) code = 508;
			else if (type < 0 || type > 2) code = 500;
			else if (actual["noPotionsQuestsMultiplier"].AsDouble() > 0 || player.Balance[ItemRules.PotionUnits[type]].AsInt() < 1) code = 502;

			List<Fighter> mercs = code != 200 ? null : subs[current]["characters"].AsArray().Where(ch => ch["isMercenary"].AsBool()).Select(ItemRules.ToFighter).ToList();
			Fighter f = mercs?.FirstOrDefault(x => x.ID == input["mercenaryID"].AsInt(-1));
			if (code == 200 && f == null) code = 500;
			else if (code == 200 && (type == 2 ? f.HP > 0 : f.HP <= 0 || f.HP >= f.InitialHP)) code = 502;
			if (code == 200) {
				PlayerStore.Credit(player, ItemRules.PotionUnits[type], -1);
				f.HP = Math.Min(f.InitialHP, Math.Max(0, f.HP) + (long)(f.InitialHP * ItemRules.PotionHeal[type]));
				actual = ItemRules.Resume(this, player, c, q, actual, current, mercs, subs[current]["charactersHeal"]);
				PlayerStore.SetActualQuest(player, c, q, actual);
			}
			Bundle r = PlayerStore.Code(code);
			r["actual_quest"] = actual;
			r["quests"] = PlayerStore.UserQuests(player);
			foreach (string unit in ItemRules.PotionUnits) r[unit] = player.Balance[unit].AsInt();
			return r;
		}

		/// <summary>After a lost quest (ended, not won): for one diamond the team, at full life, fights the lost
		/// sub-quest again from now on, and the next ones; the quest runs again. 508 nothing to retry, 507 no diamond.</summary>
		public Bundle batch_restartLastFightLost(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int c = input["chapterId"].AsInt(-1), q = input["questId"].AsInt(-1);
			Bundle actual = PlayerStore.ActualQuest(player, c, q);
			List<Bundle> subs = actual["questDescription"].AsArray();
			if (!actual["isInvalid"].AsBool() || actual["haveWin"].AsBool() || subs.Count == 0) {
				Bundle stale = PlayerStore.Code(508);
				stale["actual_quest"] = actual;
				stale["quests"] = PlayerStore.UserQuests(player);
				return stale;
			}
			if (player.Balance["diamonds"].AsInt() < 1) return PlayerStore.Code(507);
			PlayerStore.Credit(player, "diamonds", -1);

			int lost = subs.Count - 1;
			List<Fighter> mercs = subs[lost]["characters"].AsArray().Where(ch => ch["isMercenary"].AsBool()).Select(ItemRules.ToFighter).ToList();
			foreach (Fighter f in mercs) f.HP = f.InitialHP;
			long before = subs.Take(lost).Sum(s => s["duration"].AsLong());
			actual["startTime"] = PlayerStore.Now() - before;
			actual = ItemRules.Resume(this, player, c, q, actual, lost, mercs, Bundle.CreateArray());
			actual["isRunning"] = true;
			actual["isInvalid"] = false;
			PlayerStore.SetActualQuest(player, c, q, actual);
			PlayerStore.SetLoots(player, c, q, PlayerStore.DefaultLoots());
			Bundle r = PlayerStore.Code(200);
			r["actual_quest"] = actual;
			r["quests"] = PlayerStore.UserQuests(player);
			return r;
		}
		#endregion
	}

	/// <summary>Catalogue look-ups and rules of the item batches.</summary>
	public static class ItemRules {
		public static readonly string[] OreUnits = { "ore_copper", "ore_bronze", "ore_silver", "ore_platinum" };
		static readonly string[] oreTypes = { "Copper", "Bronze", "Silver", "Platinum" };
		static readonly string[] rarityNames = { "common", "rare", "epic", "legendary" };
		/// <summary>By the client's potion index (0 small, 1 big, 2 revive); heal parts as QuestRun's auto heal.</summary>
		public static readonly string[] PotionUnits = { "small_potion", "big_potion", "revive_potion" };
		public static readonly double[] PotionHeal = { 0.3, 0.6, 0.5 };

		public static Bundle Expenses(GameServer server) { return Bundle.FromJson(server.GameVfs["expenses"].AsString("{}")); }

		/// <summary>1-based evolution stage of a character (merc_evo "base", "evo1", "evo2", "evo3").</summary>
		public static int EvoIndex(Bundle character) {
			string evo = character["merc_evo"].AsString("base");
			int n;
			return evo.StartsWith("evo") && int.TryParse(evo.Substring(3), out n) ? n + 1 : 1;
		}

		public static Bundle Weapon(GameServer server, int weaponId) {
			return Bundle.FromJson(server.GameVfs["weapons"].AsString("[]")).AsArray().FirstOrDefault(w => w["weapon_id"].AsInt() == weaponId) ?? Bundle.CreateObject();
		}

		/// <summary>1-based rarity of a catalogue weapon ("rarity_01".."rarity_04").</summary>
		public static int WeaponRarity(Bundle weapon) {
			int n;
			string r = weapon["weapon_rarity"].AsString("rarity_01");
			return int.TryParse(r.Substring(r.LastIndexOf('_') + 1), out n) ? Math.Max(1, Math.Min(4, n)) : 1;
		}

		static string RarityName(Bundle weapon) { return rarityNames[WeaponRarity(weapon) - 1]; }

		public static HashSet<int> MercsOnQuest(Bundle teams) {
			return new HashSet<int>(teams.AsArray().Where(t => t["isUsedForQuest"].AsBool()).SelectMany(t => t["slots"].AsArray().Select(id => id.AsInt())));
		}

		/// <summary>Finds the row for a level in a table of {levelKey, rarity columns}; Empty when none.</summary>
		static Bundle Row(Bundle table, string levelKey, int level) {
			return table.AsArray().FirstOrDefault(r => r[levelKey].AsInt() == level) ?? Bundle.Empty;
		}

		/// <summary>Level (1-10) reached with an XP total when level L needs L*L*base: the client's loop.</summary>
		static int LevelFor(int level, double xp, int xpBase) {
			while (level < 10 && level * level * xpBase < xp) level++;
			return Math.Min(level, 10);
		}

		/// <summary>The forge result as the client's preview gives it (deltas XP, HP, ATK, price, skillXP, levelUp,
		/// skillLevelUp, procRate, oneMoreATK, oneMoreHP) and, under "weapon", the target's new fields.</summary>
		public static Bundle Forge(GameServer server, Bundle target, List<Bundle> consumed, int[] ores, double xpMultiplier) {
			Bundle config = Bundle.FromJson(server.GameVfs["weapon_xp_level_up"].AsString("{}"));
			Bundle targetCat = Weapon(server, target["weaponID"].AsInt());
			string rarity = RarityName(targetCat);
			int xp = 0, skillXp = 0, price = 0, moreAtk = 0, moreHp = 0, identical = 0;
			foreach (Bundle w in consumed) {
				string r = RarityName(Weapon(server, w["weaponID"].AsInt()));
				int level = w["level"].AsInt(1);
				moreAtk += w["oneMoreATK"].AsInt();
				moreHp += w["oneMoreHP"].AsInt();
				xp += Row(config["WeaponFusionEmitXP"], "weapon_level", level)[r].AsInt();
				price += config["WeaponBaseXPLevelUp"][0][r].AsInt() * level * level;
				skillXp += Row(config["WeaponSkillEmitXP"], "weapon_skill_level", w["skillLevel"].AsInt(1))[r].AsInt();
				if (w["weaponID"].AsInt() == target["weaponID"].AsInt()) identical++;
			}
			for (int i = 0; i < 4; i++) {
				int value = config["OreEmitXP"].AsArray().FirstOrDefault(o => o["Ore_type"].AsString("") == oreTypes[i])?["Ore_xp_proc_value"].AsInt() ?? 0;
				skillXp += value * ores[i];
				price += value * ores[i];
			}
			price = (int)Math.Round(price * config["FusionPriceCoef"][0]["weapon_fusion_price_coef"].AsDouble(1));
			xp = (int)Math.Round(xp * xpMultiplier);
			// One-more points: at most 99 each on the weapon (WeaponsManager.oneMoreATKMax / oneMoreHPMax).
			moreAtk = Math.Max(0, Math.Min(moreAtk, 99 - target["oneMoreATK"].AsInt()));
			moreHp = Math.Max(0, Math.Min(moreHp, 99 - target["oneMoreHP"].AsInt()));

			int xpBase = config["WeaponBaseXPLevelUp"][0][rarity].AsInt(100);
			int oldLevel = target["level"].AsInt(1), level2 = LevelFor(oldLevel, target["XP"].AsDouble() + xp, xpBase);
			double hp = targetCat["weapon_hp"].AsInt(), atk = targetCat["weapon_atk"].AsInt();
			foreach (Bundle row in config["WeaponsSkillLevelUpStats"].AsArray())
				if (row["gain_type"].AsString("") == "base_level" && row["weapon_level"].AsInt() >= 1 && row["weapon_level"].AsInt() < level2) {
					hp = Math.Floor(hp * (1 + row["gain_(%)"].AsDouble() / 100.0));
					atk = Math.Floor(atk * (1 + row["gain_(%)"].AsDouble() / 100.0));
				}

			int skillBase = config["WeaponsSkillBaseXPLevelUp"][0][rarity + "_proc"].AsInt(100);
			int oldSkill = target["skillLevel"].AsInt(1), skill2 = LevelFor(oldSkill, target["skillXP"].AsDouble() + skillXp, skillBase);
			int cpt = target["cptIdenticalWeaponFusion"].AsInt();
			double procBefore = target["procRate"].AsDouble(), proc = procBefore;
			if (skill2 != oldSkill) {
				foreach (Bundle row in config["WeaponsSkillLevelUpStats"].AsArray())
					if (row["gain_type"].AsString("") == "skill_level" && row["weapon_level"].AsInt() >= oldSkill && row["weapon_level"].AsInt() < skill2)
						proc = row[rarity + "_proc_gain"].AsDouble();
				proc += targetCat["weapon_base_proc"].AsDouble() + cpt;
			}
			if (cpt + identical >= 10) identical = 10 - cpt;
			proc += identical;

			Bundle r2 = PlayerStore.Code(200);
			r2["XP"] = xp;
			r2["HP"] = (int)hp - target["HP"].AsInt();
			r2["ATK"] = (int)atk - target["ATK"].AsInt();
			r2["price"] = price;
			r2["skillXP"] = skillXp;
			r2["levelUp"] = level2 - oldLevel;
			r2["skillLevelUp"] = skill2 - oldSkill;
			r2["procRate"] = (int)Math.Round(proc - procBefore);
			r2["oneMoreATK"] = moreAtk;
			r2["oneMoreHP"] = moreHp;

			Bundle w2 = Bundle.CreateObject();
			w2["XP"] = target["XP"].AsLong() + xp;
			w2["level"] = level2;
			w2["XPPreviousLevelUp"] = (level2 - 1) * (level2 - 1) * xpBase;
			w2["XPForNextLevelUp"] = level2 * level2 * xpBase;
			w2["HP"] = (int)hp;
			w2["ATK"] = (int)atk;
			w2["skillXP"] = target["skillXP"].AsLong() + skillXp;
			w2["skillLevel"] = skill2;
			w2["skillXPPreviousLevelUp"] = (skill2 - 1) * (skill2 - 1) * skillBase;
			w2["skillXPNextLevelUp"] = skill2 * skill2 * skillBase;
			w2["procRate"] = (int)Math.Round(proc);
			w2["cptIdenticalWeaponFusion"] = cpt + identical;
			w2["oneMoreATK"] = target["oneMoreATK"].AsInt() + moreAtk;
			w2["oneMoreHP"] = target["oneMoreHP"].AsInt() + moreHp;
			r2["weapon"] = w2;
			return r2;
		}

		public static Bundle IncreaseCapacity(GameServer server, Player player, string unit) {
			PlayerStore.Ensure(server, player);
			Bundle row = PlayerStore.Expense(server, unit);
			if (!row.Has("Item")) return PlayerStore.Code(500);
			int code = PlayerStore.Pay(player, row, 1);
			if (code != 200) return PlayerStore.Code(code);
			PlayerStore.Credit(player, unit, row["Quantity"].AsInt());
			Bundle r = PlayerStore.Code(200);
			r["diamonds"] = player.Balance["diamonds"].AsInt();
			r[unit] = player.Balance[unit].AsInt();
			return r;
		}

		/// <summary>A fighter in the state a fight description lists it (Char fields).</summary>
		public static Fighter ToFighter(Bundle ch) {
			return new Fighter {
				InternalID = ch["internalID"].AsInt(), CharacterID = ch["characterID"].AsInt(), ID = ch["ID"].AsInt(), EnemyID = ch["enemyID"].AsInt(),
				IsMercenary = ch["isMercenary"].AsBool(), IsLeader = ch["isLeader"].AsBool(), HP = ch["HP"].AsLong(), InitialHP = ch["initialHP"].AsLong(),
				ATK = ch["ATK"].AsInt(), SPD = ch["SPD"].AsInt(), Rarity = ch["rarity"].AsInt(), Profession = ch["profession"].AsInt(),
				Faction = ch["faction"].AsInt(), WeaponCode = ch["weaponCode"].AsString(""), WeaponID = ch["weaponID"].AsInt(-1),
				EnemyXp = ch["enemy_xp"].AsDouble(),
			};
		}

		/// <summary>Fights the quest again from sub-quest `from` with the mercenaries in the given state (the first
		/// fight keeps the given heals; auto heal before the next ones with the potions left), keeping the earlier
		/// sub-quests and the start time; sub-quest durations as QuestRun.Play splits the quest time.</summary>
		public static Bundle Resume(GameServer server, Player player, int c, int q, Bundle actual, int from, List<Fighter> mercs, Bundle firstHeals) {
			Bundle quest = PlayerStore.UserQuests(player)[c]["quests"][q];
			List<Bundle> subs = quest["subQuestMode"][actual["questMode"].AsInt()]["subQuest"].AsArray();
			List<Bundle> old = actual["questDescription"].AsArray();
			long duration = quest["questDuration"].AsLong();
			Bundle description = Bundle.CreateArray(old.Take(from).Select(s => s.Clone()).ToArray());
			Bundle spent = Bundle.CreateObject("questDescription", Bundle.CreateArray(description.AsArray().Concat(new[] { Bundle.CreateObject("charactersHeal", firstHeals) }).ToArray()));
			int[] left = { actual["nbSmallPotions"].AsInt(), actual["nbBigPotions"].AsInt(), actual["nbRevivePotions"].AsInt() };
			for (int i = 0; i < 3; i++) left[i] -= PlayerStore.PotionsUsed(spent, i);
			Bundle lootConfig = Bundle.FromJson(server.GameVfs["loot_quest_config"].AsString("{}"));
			List<Bundle> catalogue = Bundle.FromJson(server.GameVfs["weapons"].AsString("[]")).AsArray()
				.Where(w => w["chapter_featured"].AsArray().Any(x => x.AsInt() == c + 1)).ToList();

			bool win = true;
			for (int i = from; i < subs.Count && win; i++) {
				Bundle heals = i == from ? firstHeals.Clone() : Bundle.CreateArray();
				if (i > from && actual["autoHeal"].AsInt() == 1) AutoHeal(mercs, left, heals);
				Bundle sub = Fighter.Fight(mercs, Fighter.Enemies(server, subs[i]));
				win = sub["haveWin"].AsBool();
				sub["duration"] = i < subs.Count - 1 ? duration / subs.Count : duration - (subs.Count - 1) * (duration / subs.Count);
				sub["charactersHeal"] = heals;
				sub["lootWeaponID"] = win && catalogue.Count > 0 && PlayerStore.Rng.Next(100) < lootConfig["weapon_drop_percent"].AsInt()
					? catalogue[PlayerStore.Rng.Next(catalogue.Count)]["weapon_id"].AsInt() : -1;
				sub["oneMoreATK"] = 0;
				sub["oneMoreHP"] = 0;
				description.Add(sub);
			}
			long end = actual["startTime"].AsLong() + description.AsArray().Sum(s => s["duration"].AsLong());
			actual["questDescription"] = description;
			actual["endTime"] = end;
			actual["realEndTime"] = end;
			actual["haveWin"] = win;
			actual["resultCharacters"] = Bundle.CreateArray(mercs.Select(f => f.Char()).ToArray());
			actual["nbQuestWin"] = win ? 1 : 0;
			actual["nbKilled"] = description.AsArray().Sum(s => s["resultEnemies"].AsArray().Count(e => e["HP"].AsLong() <= 0));
			return actual;
		}

		/// <summary>QuestRun's auto heal: a revive potion (half life) for each fallen mercenary, then a big (60%) or
		/// small (30%) potion for each one under half life, while potions are left.</summary>
		static void AutoHeal(List<Fighter> mercs, int[] left, Bundle heals) {
			foreach (Fighter f in mercs) {
				int index = f.HP <= 0 ? (left[2] > 0 ? 2 : -1) : f.HP * 2 < f.InitialHP ? (left[1] > 0 ? 1 : left[0] > 0 ? 0 : -1) : -1;
				if (index < 0) continue;
				left[index]--;
				long before = Math.Max(0, f.HP);
				f.HP = Math.Min(f.InitialHP, before + (long)(f.InitialHP * PotionHeal[index]));
				Bundle h = Bundle.CreateObject();
				h["ID"] = f.ID;
				h["internalID"] = f.InternalID;
				h["characterID"] = f.CharacterID;
				h["potionType"] = index;
				h["nbPotions"] = 1;
				h["HP"] = (int)(f.HP - before);
				heals.Add(h);
			}
		}
	}
}
