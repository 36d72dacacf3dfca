// Stand-in for the game's server-side allies batches (the game server cannot be had): ally requests by player
// code, accept / refuse / remove / blacklist, the lists with the details of every player named in them, and the
// daily friend fight (once a day per ally: the favourite teams fight, a win leaves gold to take).
// State: Player.Data["allies"] {allies, requests (sent), blacklist: [GamerId]}; the requests a player received are
// the other players' sent ones. User key friends_daily_fight {fought: [player codes]}, started again each day.
using System.Collections.Generic;
using System.Linq;

namespace CotcSdk.Server {
	public partial class GameServer {
		// Refusals (AlliesManager shows them); 404 is the client's inactive-account code (GameManager.CheckGameState).
		const int AlliesUnknown = 409, AlliesOwnCode = 405, AlliesAlready = 406, AlliesFull = 407, AlliesBlacklisted = 408;
		const int FriendFightGoldPerLevel = 100;

		/// <summary>{code, allies_friendship}</summary>
		public Bundle batch_loadAllyFriendship(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			return FriendshipAnswer(player);
		}

		/// <summary>Sends an ally request to the player of that code. {code, allies_friendship}; 409 unknown code, 405 own
		/// code, 406 already ally or requested (either way), 407 allies list full, 408 blacklisted (either way).</summary>
		public Bundle batch_searchAlly(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Player other = EventRun.FindByCode(this, input["customId"].AsString());
			if (other == null) return PlayerStore.Code(AlliesUnknown);
			if (other == player) return PlayerStore.Code(AlliesOwnCode);
			if (Has(player, "blacklist", other) || Has(other, "blacklist", player)) return PlayerStore.Code(AlliesBlacklisted);
			if (Has(player, "allies", other) || Has(player, "requests", other) || Has(other, "requests", player)) return PlayerStore.Code(AlliesAlready);
			if (Full(player)) return PlayerStore.Code(AlliesFull);
			AlliesList(player, "requests").Add(other.GamerId);
			return FriendshipAnswer(player);
		}

		/// <summary>state accept / refuse: a request received from that player; remove: the ally (both sides), the
		/// request sent to him or his place in the blacklist; blacklist: ends any tie with him and blacklists him.
		/// {code, allies_friendship}; 409 nothing of the kind, 407 an allies list full.</summary>
		public Bundle batch_changeAllyFriendship(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Player other = EventRun.FindByCode(this, input["customId"].AsString());
			if (other == null || other == player) return PlayerStore.Code(AlliesUnknown);
			switch (input["state"].AsString("")) {
				case "accept":
					if (!Has(other, "requests", player)) return PlayerStore.Code(AlliesUnknown);
					if (Full(player) || Full(other)) return PlayerStore.Code(AlliesFull);
					Drop(other, "requests", player);
					AlliesList(player, "allies").Add(other.GamerId);
					AlliesList(other, "allies").Add(player.GamerId);
					break;
				case "refuse":
					if (!Drop(other, "requests", player)) return PlayerStore.Code(AlliesUnknown);
					break;
				case "remove":
					bool ally = Drop(player, "allies", other) | Drop(other, "allies", player);
					if (!ally && !Drop(player, "requests", other) && !Drop(player, "blacklist", other)) return PlayerStore.Code(AlliesUnknown);
					break;
				case "blacklist":
					Drop(player, "allies", other);
					Drop(other, "allies", player);
					Drop(player, "requests", other);
					Drop(other, "requests", player);
					if (!Has(player, "blacklist", other)) AlliesList(player, "blacklist").Add(other.GamerId);
					break;
				default:
					return PlayerStore.Code(AlliesUnknown);
			}
			return FriendshipAnswer(player);
		}

		/// <summary>The player's favourite team against that ally's, once a day per ally; a win leaves the ally's
		/// level times 100 gold to take. {code, fightDescription (CastleBattleFight object), friends_daily_fight};
		/// 409 not an ally, 406 already fought today, 500 a team is empty.</summary>
		public Bundle batch_startFriendFight(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			Player other = EventRun.FindByCode(this, input["customId"].AsString());
			if (other == null || !Has(player, "allies", other)) return PlayerStore.Code(AlliesUnknown);
			PlayerStore.Ensure(this, other);
			string code = EventRun.PlayerCode(other);
			Bundle daily = FriendsDailyFight(player);
			if (daily["fought"].AsArray().Any(c => c.AsString() == code)) return PlayerStore.Code(AlliesAlready);

			Bundle teams = PlayerStore.Teams(player);
			int teamId = System.Math.Max(0, teams.AsArray().FindIndex(t => t["isFavourite"].AsBool()));
			List<int> slots = teams[teamId]["slots"].AsArray().Select(b => b.AsInt(-1)).ToList();
			Bundle mercs = PlayerStore.Mercs(player);
			List<Fighter> fighters = new List<Fighter>();
			for (int i = 0; i < slots.Count; i++) {
				Bundle m = PlayerStore.ById(mercs, slots[i]);
				if (m != null) fighters.Add(EventRun.MercFighter(this, player, m, i, true, i == 0, 1, 1));
			}
			List<Bundle> theirs = FavouriteTeamMercs(other);
			List<Fighter> enemies = theirs.Select((m, k) => EventRun.MercFighter(this, other, m, 5 + k, false, k == 0, 1, 1)).ToList();
			if (fighters.Count == 0 || enemies.Count == 0) return PlayerStore.Code(500);

			Bundle fight = Fighter.Fight(fighters, enemies);
			int gold = fight["haveWin"].AsBool() ? FriendFightGoldPerLevel * other.Balance["level"].AsInt(1) : 0;
			player.Data["friend_fight_gold"] = gold;
			daily["fought"].Add(code);

			Bundle r = PlayerStore.Code(200);
			r["fightDescription"] = EventRun.FightRecord(0, fight, slots, fighters, Bundle.CreateArray(EventRun.RewardRow("Victory", 0, gold)), teamId, 0);
			r["friends_daily_fight"] = daily.Clone();
			return r;
		}

		/// <summary>Credits the gold the last friend fight left (0 after a loss or when taken). {code, gold}</summary>
		public Bundle batch_takeFriendFightReward(Player player, Bundle input) {
			PlayerStore.Ensure(this, player);
			int gold = player.Data["friend_fight_gold"].AsInt();
			player.Data["friend_fight_gold"] = 0;
			PlayerStore.Credit(player, "gold", gold);
			Bundle r = PlayerStore.Code(200);
			r["gold"] = gold;
			return r;
		}

		/// <summary>The user key friends_daily_fight {fought}, emptied when the day (server clock, UTC) has changed.</summary>
		static Bundle FriendsDailyFight(Player p) {
			long day = Now() / PlayerStore.DayMs;
			Bundle v = p.Vfs["friends_daily_fight"];
			if (v.Type != Bundle.DataType.Object || p.Data["friends_fight_day"].AsLong(-1) != day) {
				p.Vfs["friends_daily_fight"] = v = Bundle.CreateObject("fought", Bundle.CreateArray());
				p.Data["friends_fight_day"] = day;
			}
			return v;
		}

		Bundle FriendshipAnswer(Player player) {
			Bundle r = PlayerStore.Code(200);
			r["allies_friendship"] = AlliesFriendship(player);
			return r;
		}

		/// <summary>{customId, allies, allies_pending, allies_request, blacklist, allies_details} as AlliesManager reads
		/// it (entries {customId, userDetailsID}, requests also withCustomId); asking for it counts as being seen.</summary>
		Bundle AlliesFriendship(Player player) {
			player.Data["last_seen"] = Now();
			string own = EventRun.PlayerCode(player);
			List<Player> named = new List<Player>();
			Bundle details = Bundle.CreateArray();
			System.Func<Player, int> detailsId = p => {
				int i = named.IndexOf(p);
				if (i >= 0) return i;
				List<Bundle> team = FavouriteTeamMercs(p);
				Bundle d = Bundle.CreateObject("customId", EventRun.PlayerCode(p));
				d["gamerId"] = p.GamerId;
				d["displayName"] = p.Profile["displayName"].AsString("Guest");
				d["level"] = p.Balance["level"].AsInt(1);
				d["leaderLevel"] = team.Count > 0 ? team[0]["level"].AsInt() : 1;
				d["character_icon_id"] = team.Count > 0 ? team[0]["characterID"].AsInt() : 1;
				d["date"] = p.Data["last_seen"].AsLong(p.CreatedAt);
				named.Add(p);
				details.Add(d);
				return named.Count - 1;
			};
			System.Func<Player, Bundle> entry = p => {
				Bundle e = Bundle.CreateObject("customId", EventRun.PlayerCode(p));
				e["userDetailsID"] = detailsId(p);
				return e;
			};

			Bundle allies = Bundle.CreateArray(), pending = Bundle.CreateArray(), sent = Bundle.CreateArray(), blacklist = Bundle.CreateArray();
			foreach (Player p in Listed(player, "allies")) allies.Add(entry(p));
			foreach (Player p in Players.Values.Where(p => p != player && Has(p, "requests", player)).ToList()) {
				Bundle e = entry(p);
				e["withCustomId"] = own;
				pending.Add(e);
			}
			foreach (Player p in Listed(player, "requests")) {
				Bundle e = Bundle.CreateObject("customId", own);
				e["withCustomId"] = EventRun.PlayerCode(p);
				e["userDetailsID"] = detailsId(p);
				sent.Add(e);
			}
			foreach (Player p in Listed(player, "blacklist")) blacklist.Add(entry(p));

			Bundle f = Bundle.CreateObject("customId", own);
			f["allies"] = allies;
			f["allies_pending"] = pending;
			f["allies_request"] = sent;
			f["blacklist"] = blacklist;
			f["allies_details"] = details;
			return f;
		}

		/// <summary>One of the player's lists (GamerIds), made when missing.</summary>
		static Bundle AlliesList(Player p, string list) {
			Bundle data = p.Data["allies"];
			if (data.Type != Bundle.DataType.Object) p.Data["allies"] = data = Bundle.CreateObject();
			if (data[list].Type != Bundle.DataType.Array) data[list] = Bundle.CreateArray();
			return data[list];
		}

		static bool Has(Player p, string list, Player other) {
			return AlliesList(p, list).AsArray().Any(id => id.AsString() == other.GamerId);
		}

		/// <summary>Takes the other player out of the list; false when he was not in it.</summary>
		static bool Drop(Player p, string list, Player other) {
			return AlliesList(p, list).AsArray().RemoveAll(id => id.AsString() == other.GamerId) > 0;
		}

		List<Player> Listed(Player p, string list) {
			return AlliesList(p, list).AsArray().Select(id => FindPlayer(id.AsString())).Where(x => x != null).ToList();
		}

		static bool Full(Player p) {
			return AlliesList(p, "allies").AsArray().Count >= p.Balance["max_friends"].AsInt(20);
		}
	}
}
