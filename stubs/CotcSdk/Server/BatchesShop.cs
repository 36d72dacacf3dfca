// Stand-in for the game's server-side shop batches (the game server cannot be had): the edge character pack,
// shop items priced by the EXPENSES catalogue, the specials shop, pack levels bought with stars, the featured
// weapon chests and castle-battle lives. Answers are computed from the input, the seed catalogue and the
// stored player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CotcSdk.Server {
	public partial class GameServer {
		/// <summary>Draws characters from the edge pool (the running raid boss event's edge_config.mercenary_id, else
		/// seed packs "edge") for the "Hero Pack x1" price each and adds them as new mercenaries.</summary>
		public Bundle batch_buyEdgeCharacter(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int nbPacks = Math.Max(1, input["nbPacks"].AsInt(1));
			Bundle pool = PlayerStore.RunningEvent(this, "raid_boss", PlayerStore.Now())["edge_config"]["mercenary_id"];
			if (pool.AsArray().Count == 0) pool = Seed["packs"]["edge"];
			if (pool.AsArray().Count == 0) return PlayerStore.Code(500);
			int code = PlayerStore.Pay(player, PlayerStore.Expense(this, "Hero Pack x1"), nbPacks);
			if (code != 200) return PlayerStore.Code(code);

			Bundle mercs = PlayerStore.Mercs(player);
			HashSet<int> seen = new HashSet<int>(mercs.AsArray().Select(m => m["characterID"].AsInt()));
			Bundle ids = Bundle.CreateArray(), seenFlags = Bundle.CreateArray();
			for (int i = 0; i < nbPacks; i++) {
				int characterId = pool[PlayerStore.Rng.Next(pool.AsArray().Count)].AsInt();
				ids.Add(characterId);
				seenFlags.Add(seen.Contains(characterId) ? 1 : 0);
				seen.Add(characterId);
				InboxRules.GiveMerc(this, player, mercs, characterId, "edge");
			}
			PlayerStore.SetMercs(player, mercs);
			Bundle r = PlayerStore.Code(200);
			r["characterIDs"] = ids;
			r["charactersSeen"] = seenFlags;
			return r;
		}

		/// <summary>Buys `quantity` (default 1) times an EXPENSES row: its Quantity goes to the balance unit named
		/// by the item (the item itself, else the item less its "_<n>" suffix: small_potion_2 -> small_potion,
		/// auto_quest_3 -> auto_quest; team_slot also adds a team). Paid in the first priced currency of the row
		/// (Diamond, Mini-Diamond, Gold, Emerald, as the shop shows it); fromSpecial: in Emerald, while the specials
		/// event special_event_id runs. 507 / 501 when short, 505 no such specials event, 508 auto quest level
		/// skipped, 500 unknown item.</summary>
		public Bundle batch_buyItem(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			string item = input["item"].AsString("");
			int times = Math.Max(1, input["quantity"].AsInt(1));
			Bundle row = PlayerStore.Expense(this, item);
			string unit = player.Balance.Has(item) ? item : Regex.Replace(item, "_[0-9]+$", "");
			if (!row.Has("Item") || !player.Balance.Has(unit)) return PlayerStore.Code(500);
			if (unit == "auto_quest" && item != "auto_quest" && item != "auto_quest_" + (player.Balance["auto_quest"].AsInt() + times)) return PlayerStore.Code(508);

			string[] columns = { "Diamond", "Mini-Diamond", "Gold", "Emerald" };
			string column = columns.FirstOrDefault(k => row[k].AsInt() > 0);
			if (input["fromSpecial"].AsBool()) {
				Bundle specials = PlayerStore.RunningEvent(this, "specials", PlayerStore.Now());
				if (specials.IsEmpty || specials["specials_id"].AsInt() != input["special_event_id"].AsInt(-1)) return PlayerStore.Code(505);
				column = "Emerald";
			}
			if (column != null) {
				string currency = ShopRules.Currencies[Array.IndexOf(columns, column)];
				int cost = row[column].AsInt() * times;
				if (player.Balance[currency].AsInt() < cost) return PlayerStore.Code(currency == "gold" || currency == "emerald" ? 501 : 507);
				PlayerStore.Credit(player, currency, -cost);
			}
			PlayerStore.Credit(player, unit, row["Quantity"].AsInt() * times);
			if (unit == "team_slot") ShopRules.AddTeams(player);
			PlayerStore.UpdateAchievements(this, player);
			return PlayerStore.Code(200);
		}

		/// <summary>Buys the mercenary or weapon of a specials shop slot ("merc_id_N" / "weapon_id_N") for its
		/// cost_<slot> emeralds, once per slot and event. 505 event not running, 508 slot changed or inactive,
		/// 517 already bought, 501 not enough emeralds.</summary>
		public Bundle batch_buySpecial(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			string item = input["item"].AsString("");
			Bundle ev = PlayerStore.RunningEvent(this, "specials", PlayerStore.Now());
			if (ev.IsEmpty || ev["specials_id"].AsInt() != input["special_event_id"].AsInt(-1)) return PlayerStore.Code(505);
			int id = ev[item].AsInt(-1);
			bool merc = item.StartsWith("merc_id_");
			if (!(merc || item.StartsWith("weapon_id_")) || id == -1 || id != input[item].AsInt(-2) || ev["active_" + item].AsInt(1) != 1) return PlayerStore.Code(508);
			string key = ev["specials_id"].AsInt() + ":" + item;
			if (player.Data["specials_bought"].Type != Bundle.DataType.Array) player.Data["specials_bought"] = Bundle.CreateArray();
			if (player.Data["specials_bought"].AsArray().Any(b => b.AsString() == key)) return PlayerStore.Code(517);
			int cost = ev["cost_" + item].AsInt();
			if (player.Balance["emerald"].AsInt() < cost) return PlayerStore.Code(501);

			PlayerStore.Credit(player, "emerald", -cost);
			if (merc) {
				Bundle mercs = PlayerStore.Mercs(player);
				InboxRules.GiveMerc(this, player, mercs, id, "special");
				PlayerStore.SetMercs(player, mercs);
			} else {
				Bundle weapons = PlayerStore.Weapons(player);
				InboxRules.GiveWeapon(this, player, weapons, id);
				PlayerStore.SetWeapons(player, weapons);
			}
			player.Data["specials_bought"].Add(key);
			return PlayerStore.Code(200);
		}

		/// <summary>Spends `quantity` red stars (hero pack) or green stars (recruit pack), one per level, up to
		/// level 3. 500 over the top level or not enough stars.</summary>
		public Bundle batch_increasePackLevel(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			bool hero = input["type"].AsString("") == "red_star";
			string star = hero ? "red_star" : "green_star", property = hero ? "hero_pack_level" : "recruit_pack_level";
			int quantity = input["quantity"].AsInt(), level = player.Properties[property].AsInt(1);
			if (quantity < 1 || level + quantity > 3 || player.Balance[star].AsInt() < quantity) return PlayerStore.Code(500);
			PlayerStore.Credit(player, star, -quantity);
			player.Properties[property] = level + quantity;
			return PlayerStore.Code(200);
		}

		/// <summary>Opens a chest of the running weapon_featured event: free when its timer (timer_wood_chest /
		/// timer_gold_chest minutes since the last opening) is over, else for the wood_chest row's Gold (501) or the
		/// gold_chest row's Diamond (507); withAds opens a wood chest free once per wood timer. Gives a weapon (the
		/// featured one with the chest's featured_percent chance, else a common or rare one) and the chest's
		/// currencies (seed config "chests"). 505 when no event runs.</summary>
		public Bundle batch_openChest(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			long now = PlayerStore.Now();
			Bundle ev = PlayerStore.RunningEvent(this, "weapon_featured", now);
			string type = input["chestType"].AsString("") == "gold" ? "gold" : "wood";
			bool ads = input["withAds"].AsBool() && type == "wood";
			if (ev.IsEmpty) return PlayerStore.Code(505);
			string stamp = "lastTimeOpen_" + (ads ? "wood_ads" : type) + "_chest";
			long timer = ev["timer_" + type + "_chest"].AsLong() * 60000;
			// A chest's timer runs from its last opening, or from when the client first showed the event (it
			// stores that time in user_datas under the same name).
			Func<string, long> lastOpen = key => Math.Max(player.Data[key].AsLong(), player.Vfs["user_datas"][key].AsLong());
			bool free = lastOpen(stamp) + timer <= now || lastOpen("lastTimeOpen_" + type + "_chest") + timer <= now;
			if (ads && !free) return PlayerStore.Code(500);

			Bundle cost = Bundle.CreateObject("unit", type == "gold" ? "diamonds" : "gold");
			cost["cost"] = free ? 0 : PlayerStore.Expense(this, type + "_chest")[type == "gold" ? "Diamond" : "Gold"].AsInt();
			if (player.Balance[cost["unit"].AsString()].AsInt() < cost["cost"].AsInt()) return PlayerStore.Code(type == "gold" ? 507 : 501);
			PlayerStore.Credit(player, cost["unit"].AsString(), -cost["cost"].AsInt());

			Bundle chest = Seed["config"]["chests"][type];
			Bundle gain = Bundle.CreateObject();
			foreach (var kv in chest["gain"].AsDictionary()) {
				gain[kv.Key] = kv.Value.AsInt();
				PlayerStore.Credit(player, kv.Key, kv.Value.AsInt());
			}
			int weaponId = ev["weapon_featured"].AsInt(-1);
			List<Bundle> common = Bundle.FromJson(GameVfs["weapons"].AsString("[]")).AsArray().Where(w => ItemRules.WeaponRarity(w) <= 2).ToList();
			if ((weaponId == -1 || PlayerStore.Rng.Next(100) >= chest["featured_percent"].AsInt(100)) && common.Count > 0)
				weaponId = common[PlayerStore.Rng.Next(common.Count)]["weapon_id"].AsInt();
			if (weaponId != -1) {
				Bundle weapons = PlayerStore.Weapons(player);
				weapons.Add(PlayerStore.NewWeapon(this, player, weaponId));
				PlayerStore.SetWeapons(player, weapons);
			}
			gain["weaponID"] = weaponId;
			player.Data[stamp] = now;
			PlayerStore.Credit(player, type == "gold" ? "OpenGoldChests" : "OpenWoodChests", 1);
			PlayerStore.UpdateAchievements(this, player);

			Bundle r = PlayerStore.Code(200);
			r["timestamp"] = now;
			r["cost"] = cost;
			r["gain"] = gain;
			return r;
		}

		/// <summary>Refills the castle-battle lives to max_life for the "refill_life" row's Diamond, or its
		/// Mini-Diamond with useMiniDiamonds. 510 lives already full (LIFE_FULL), 507 not enough (mini) diamonds.</summary>
		public Bundle batch_buyLifes(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			PlayerStore.RefillLives(this, player);
			if (player.Balance["life"].AsInt() >= player.Balance["max_life"].AsInt()) return PlayerStore.Code(510);
			bool mini = input["useMiniDiamonds"].AsBool();
			string currency = mini ? "mini_diamonds" : "diamonds";
			int cost = PlayerStore.Expense(this, "refill_life")[mini ? "Mini-Diamond" : "Diamond"].AsInt();
			if (player.Balance[currency].AsInt() < cost) return PlayerStore.Code(507);
			PlayerStore.Credit(player, currency, -cost);
			player.Balance["life"] = player.Balance["max_life"].AsInt();
			player.Vfs["user_lost_life_date"] = 0L;
			Bundle r = PlayerStore.Code(200);
			r["life"] = player.Balance["life"].AsInt();
			r["diamonds"] = player.Balance["diamonds"].AsInt();
			r["mini_diamonds"] = player.Balance["mini_diamonds"].AsInt();
			return r;
		}
	}

	public static class ShopRules {
		/// <summary>Balance units of the EXPENSES price columns Diamond, Mini-Diamond, Gold, Emerald.</summary>
		public static readonly string[] Currencies = { "diamonds", "mini_diamonds", "gold", "emerald" };

		/// <summary>Adds empty teams until there are team_slot of them.</summary>
		public static void AddTeams(Player p) {
			Bundle teams = PlayerStore.Teams(p);
			while (teams.AsArray().Count < p.Balance["team_slot"].AsInt()) {
				Bundle t = Bundle.CreateObject();
				t["ID"] = teams.AsArray().Count;
				t["slots"] = PlayerStore.IntArray(new[] { -1, -1, -1, -1, -1 });
				t["isUsedForQuest"] = false;
				t["isFavourite"] = false;
				t["chapterId"] = -1;
				t["questId"] = -1;
				teams.Add(t);
			}
			PlayerStore.SetTeams(p, teams);
		}
	}
}
