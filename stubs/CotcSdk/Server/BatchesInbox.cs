// Stand-in for the game server's inbox rules (the game server cannot be had): what arrives in a player's inbox
// and what accepting a message gives. A message's mercenary_id / weapon_id is the ID of a mercenary / weapon the
// player already holds, inactive (isActivated false, so the lists leave it out) until the message is accepted:
// gains that find the barrack (max_mercenaries) or the chest (max_weapons) full wait there, and so do the
// mercenaries and weapons that reward messages carry. An achievement reached sends its rewardTx as an
// ACHIEVEMENTS message.
using System.Linq;

namespace CotcSdk.Server {
	public static class InboxRules {
		/// <summary>Adds a new mercenary to the list; with the barrack full it comes inactive, held by a CHARACTERS
		/// message.</summary>
		public static Bundle GiveMerc(GameServer server, Player p, Bundle mercs, int characterId, string baseDrop) {
			Bundle m = PlayerStore.NewMerc(server, p, characterId, baseDrop);
			if (Active(mercs) >= p.Balance["max_mercenaries"].AsInt()) Hold(p, m, "CHARACTERS", "mercenary_id");
			mercs.Add(m);
			return m;
		}

		/// <summary>Adds a new weapon to the list; with the chest full it comes inactive, held by a WEAPONS message.</summary>
		public static Bundle GiveWeapon(GameServer server, Player p, Bundle weapons, int weaponId) {
			Bundle w = PlayerStore.NewWeapon(server, p, weaponId);
			if (Active(weapons) >= p.Balance["max_weapons"].AsInt()) Hold(p, w, "WEAPONS", "weapon_id");
			weapons.Add(w);
			return w;
		}

		/// <summary>A mercenary of that character for a reward message to hold: stored inactive; its ID, or -1
		/// for none.</summary>
		public static int HeldMerc(GameServer server, Player p, int characterId) {
			if (characterId == -1) return -1;
			Bundle mercs = PlayerStore.Mercs(p);
			Bundle m = PlayerStore.NewMerc(server, p, characterId, "inbox");
			m["isActivated"] = false;
			mercs.Add(m);
			PlayerStore.SetMercs(p, mercs);
			return m["ID"].AsInt();
		}

		/// <summary>A weapon for a reward message to hold: stored inactive; its ID, or -1 for none.</summary>
		public static int HeldWeapon(GameServer server, Player p, int weaponId) {
			if (weaponId == -1) return -1;
			Bundle weapons = PlayerStore.Weapons(p);
			Bundle w = PlayerStore.NewWeapon(server, p, weaponId);
			w["isActivated"] = false;
			weapons.Add(w);
			PlayerStore.SetWeapons(p, weapons);
			return w["ID"].AsInt();
		}

		/// <summary>The ACHIEVEMENTS message of an achievement reached (a catalogue row), with its rewardTx.</summary>
		public static void AchievementReached(Player p, Bundle achievement) {
			Bundle msg = Bundle.CreateObject("type", "ACHIEVEMENTS");
			msg["title"] = achievement["achiev_name"].AsString("");
			msg["desc"] = achievement["achiev_description"].AsString("");
			msg["from"] = "REWARD_ORIGIN_03";
			msg["link"] = "";
			msg["rewards"] = achievement["rewardTx"].Type == Bundle.DataType.Object ? achievement["rewardTx"].Clone() : Bundle.CreateObject();
			PlayerStore.AddInbox(p, msg, PlayerStore.Now(), 30 * PlayerStore.DayMs);
		}

		/// <summary>Accepts one message: credits its rewards and activates the mercenary / weapon it holds. False
		/// (nothing given) when that mercenary / weapon finds the barrack / chest full.</summary>
		public static bool Accept(Player p, Bundle msg, Bundle mercs, Bundle weapons) {
			Bundle merc = PlayerStore.ById(mercs, msg["mercenary_id"].AsInt(-1));
			Bundle weapon = PlayerStore.ById(weapons, msg["weapon_id"].AsInt(-1));
			if (merc != null && !merc["isActivated"].AsBool() && Active(mercs) >= p.Balance["max_mercenaries"].AsInt()) return false;
			if (weapon != null && !weapon["isActivated"].AsBool() && Active(weapons) >= p.Balance["max_weapons"].AsInt()) return false;
			if (msg["rewards"].Type == Bundle.DataType.Object)
				foreach (var kv in msg["rewards"].AsDictionary()) PlayerStore.Credit(p, kv.Key, kv.Value.AsInt());
			if (merc != null) merc["isActivated"] = true;
			if (weapon != null) weapon["isActivated"] = true;
			return true;
		}

		static int Active(Bundle list) {
			return list.AsArray().Count(x => x["isActivated"].AsBool());
		}

		static void Hold(Player p, Bundle item, string type, string idKey) {
			item["isActivated"] = false;
			Bundle msg = Bundle.CreateObject("type", type);
			msg["title"] = "";
			msg["desc"] = "";
			msg["from"] = "BraneBex";
			msg["link"] = "";
			msg[idKey] = item["ID"].AsInt();
			PlayerStore.AddInbox(p, msg, PlayerStore.Now(), 30 * PlayerStore.DayMs);
		}
	}
}
