using System;
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Game = GameHost.Game;
using UnityEngine;
using Xunit;
using static Tests.Player;

namespace Tests
{
	// What the mercenary and weapon tests share: gifts through the inbox, the stored lists, tile taps.
	static class Items
	{
		public static Bundle Mercs { get { return PlayerStore.Mercs(Player.Me); } }
		public static Bundle Weapons { get { return PlayerStore.Weapons(Player.Me); } }
		public static Bundle Teams { get { return PlayerStore.Teams(Player.Me); } }

		// A new player at home who accepted inbox gifts, stored by the server as messages:
		// "merc:<character id>", "weapon:<weapon id>" or "<currency>:<amount>".
		public static void AtHomeWith(params string[] gifts)
		{
			Player.AtHome();
			foreach (string gift in gifts)
			{
				// "merc:1" gives ["merc", "1"]; a gift without a colon makes kv[1] throw.
				string[] kv = gift.Split(':');
				bool item = kv[0] == "merc" || kv[0] == "weapon";
				// A currency amount goes into the message as raw JSON, so it must be a number:
				// "gold:500" becomes {"gold":500}.
				Bundle msg = Player.Message(kv[0] == "merc" ? "CHARACTERS" : kv[0] == "weapon" ? "WEAPONS" : "NEWS", item ? "{}" : "{\"" + kv[0] + "\":" + kv[1] + "}");
				// The mercenary or weapon a message gives waits, inactive, in the player's lists.
				msg["mercenary_id"] = InboxRules.HeldMerc(GameServer.Instance, Player.Me, kv[0] == "merc" ? int.Parse(kv[1]) : -1);
				msg["weapon_id"] = InboxRules.HeldWeapon(GameServer.Instance, Player.Me, kv[0] == "weapon" ? int.Parse(kv[1]) : -1);
				Player.Send(msg);
			}
			// The game opened again reads the held items the server stored meanwhile.
			Player.Restart();
			Player.AcceptAllInbox();
		}

		// The ID of the newest owned mercenary of that character (a gift rather than the tutorial's).
		public static int MercOf(int characterId)
		{
			// The highest ID of that character counts as the newest; Max throws if the player owns
			// none.
			return Mercs.AsArray().Where(m => m["characterID"].AsInt() == characterId).Max(m => m["ID"].AsInt());
		}

		/// <summary>
		/// Slots hold mercenary IDs, with -1 for an empty slot.
		/// </summary>
		public static int[] Slots(int team) { return Teams[team]["slots"].AsArray().Select(b => b.AsInt()).ToArray(); }

		// The team cost of those mercenaries, from the catalogue.
		public static int Cost(System.Collections.Generic.IEnumerable<int> mercs)
		{
			// Empty slots (-1) cost nothing.
			return mercs.Where(id => id != -1).Sum(id => PlayerStore.Character(GameServer.Instance, Merc(id)["characterID"].AsInt())["merc_cost"].AsInt());
		}

		public static Bundle Merc(int id) { return PlayerStore.ById(Mercs, id); }
		public static Bundle Weapon(int id) { return PlayerStore.ById(Weapons, id); }

		// The owned weapons of that catalogue weapon, newest (the gifts rather than the tutorial's drops) first.
		public static int[] WeaponsOf(int weaponId)
		{
			return Weapons.AsArray().Where(w => w["weaponID"].AsInt() == weaponId).Select(w => w["ID"].AsInt()).OrderByDescending(id => id).ToArray();
		}

		// A finger on the listed tile of that mercenary / weapon.
		public static void TapMercTile(int mercId)
		{
			// The tap goes to the tile whose field matches that ID, not to a list position.
			Tap("ButtonCharacterList[user_mercenary_id=" + mercId + "].OnPressed");
		}

		public static void TapWeaponTile(int weaponId)
		{
			Tap("ButtonWeaponList[user_weapon_id=" + weaponId + "].OnPressed");
		}

		// A part of the shown screen of that (game-internal) class.
		public static object Part(string screen, string field)
		{
			System.Type type = typeof(MenuManager).Assembly.GetType("BraneBex." + screen);
			// Only an active copy counts; First throws if none of that class is shown.
			object shown = UnityEngine.Object.FindObjectsOfType(type).First(o => ((Component)o).gameObject.activeInHierarchy);
			// GetField finds public instance fields only.
			return type.GetField(field).GetValue(shown);
		}

		public static T Shown<T>() where T : Component
		{
			return UnityEngine.Object.FindObjectsOfType<T>().First(c => c.gameObject.activeInHierarchy);
		}
	}

	public class MercenaryTests
	{
		[Fact]
		public void BrowseFilterViewAndLockMercenaries()
		{
			Items.AtHomeWith("merc:1", "merc:2", "merc:4");
			// Only activated mercenaries are listed.
			int owned = Items.Mercs.AsArray().Count(m => m["isActivated"].AsBool());
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersList");
			Assert.Contains("nbMercVisible = " + owned, Game.Show());

			// Rarity 1 only (the common one), then a sort and a profession chosen in the filter panel.
			Player.Tap("CharactersListMenu.ApplyFilter", "1");
			Assert.Contains("nbMercVisible = " + Items.Mercs.AsArray().Count(m => m["characterID"].AsInt() == 4), Game.Show());
			// -1 clears the rarity filter.
			Player.Tap("CharactersListMenu.ApplyFilter", "-1");
			Player.Tap("CharactersListMenu.OpenFilter");
			Assert.Contains("popup: PopupCharactersFilter", Game.Show());
			Game.Tap("PopupCharactersFilter.ActiveSort", "LV");
			Game.Tap("PopupCharactersFilter.SetProfessionOn", "2");
			Player.Tap("PopupCharactersFilter.Validate");
			Assert.Contains("filter = Level", Game.Show());
			// Mages come first; the others are greyed out and a tap on them does nothing.
			Assert.False(UnityEngine.Object.FindObjectsOfType<ButtonCharacterList>().First(b => b.user_mercenary_id == Items.MercOf(1) && b.gameObject.activeInHierarchy).makeItActive);
			Player.Tap("CharactersListMenu.OpenFilter");
			Game.Tap("PopupCharactersFilter.Reset");
			Player.Tap("PopupCharactersFilter.Validate");

			int bryn = Items.MercOf(2);
			Items.TapMercTile(bryn);
			string details = Game.Show();
			Assert.Contains("menu: CharacterDetailsMenu", details);
			Assert.Contains("Name = Bryn", details);
			Assert.Contains("rarityText = Rare", details);
			Assert.Contains("textProfession = Mage", details);

			Player.Tap("CharacterDetailsMenu.LockUnlockMercenary");
			Assert.True(Items.Merc(bryn)["isLocked"].AsBool());
			Assert.True(Items.Shown<CharacterDetailsMenu>().locked.isOn);
			Player.Tap("CharacterDetailsMenu.LockUnlockMercenary");
			Assert.False(Items.Merc(bryn)["isLocked"].AsBool());
		}

		[Fact]
		public void SellSeveralMercenaries()
		{
			Items.AtHomeWith("merc:4", "merc:5", "merc:7", "merc:1");
			int[] sold = { Items.MercOf(4), Items.MercOf(5), Items.MercOf(7) };
			int owned = Items.Mercs.AsArray().Count(m => m["isActivated"].AsBool()), gold = Player.Balance("gold");
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersSell");
			foreach (int id in sold) Items.TapMercTile(id);

			// The screen's quote is the server's.
			Bundle quote = Bundle.CreateObject("sellIt", false);
			quote["mercenariesIDs"] = PlayerStore.IntArray(sold);
			int price = GameServer.Instance.batch_sellMercenary(Player.Me, quote)["price"].AsInt();
			string shown = Game.Show();
			Assert.Contains("nbSelected = 3/" + owned, shown);
			Assert.Contains("costGold = " + Player.N(price), shown);

			Player.Tap("CharactersListSellMenu.Sell");
			Assert.Contains("content = Sell them for " + Player.N(price) + " gold", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			shown = Game.Show();
			Assert.Contains("nbMercVisible = " + (owned - 3), shown);
			Assert.Contains("gold = " + Player.N(gold + price), shown);
			Assert.Equal(gold + price, Player.Balance("gold"));
			Assert.DoesNotContain(Items.Mercs.AsArray(), m => sold.Contains(m["ID"].AsInt()));
		}

		[Fact]
		public void SellRefusesALeaderAndSelectAllSkipsLockedAndTeamMembers()
		{
			Items.AtHomeWith("merc:4", "merc:5", "merc:6", "merc:7");
			int locked = Items.MercOf(6), free = Items.MercOf(7);
			// Two more in the tutorial's team; its first slot leads it.
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersTeam");
			Player.Tap("TeamsMenu.SelectAtOnce");
			Items.TapMercTile(Items.MercOf(4));
			Items.TapMercTile(Items.MercOf(5));
			Player.Tap("CharactersListSelect.ConfirmTeam");
			// Empty slots are dropped, so the first remaining ID is the leader.
			int[] team = Items.Slots(0).Where(id => id != -1).ToArray();
			int leader = team[0];
			Assert.Contains(Items.MercOf(4), team);
			Assert.Contains(Items.MercOf(5), team);
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersList");
			Items.TapMercTile(locked);
			Player.Tap("CharacterDetailsMenu.LockUnlockMercenary");

			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersSell");
			// With nothing selected, selling is not possible.
			Assert.False(Items.Shown<CharactersListSellMenu>().sellButton.interactable);
			Items.TapMercTile(leader);
			Assert.Contains("title = Team leader", Game.Show());
			// The refused leader is not added to the selection.
			Assert.Contains("nbSelected = 0/", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");

			Player.Tap("CharactersListSellMenu.SelectAll");
			// The team members and the locked one are skipped, which leaves only the unlocked
			// gift.
			Assert.Contains("nbSelected = 1/", Game.Show());
			Player.Tap("CharactersListSellMenu.Sell");
			Player.Tap("PopupGeneral.buttonLeft");
			Assert.Null(Items.Merc(free));
			Assert.All(team, id => Assert.NotNull(Items.Merc(id)));
			Assert.NotNull(Items.Merc(locked));
		}

		[Fact]
		public void EvolveAMercenary()
		{
			Items.AtHomeWith("merc:1");
			int aldric = Items.MercOf(1);
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersEvolve");
			Items.TapMercTile(aldric);
			Assert.Contains("menu: CharacterEvolveConfirm", Game.Show());
			Assert.Contains("goldCost = 1,000", Game.Show());
			// Level 1: refused before any server call.
			Player.Tap("CharacterEvolveConfirm.WantEvolve");
			Assert.Contains("content = Only a mercenary of level 10 or more", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			Assert.Equal(1, Items.Merc(aldric)["characterID"].AsInt());

			// Quests brought it to level 10 meanwhile (stored on the server).
			Bundle mercs = Items.Mercs;
			// 1000 XP takes this mercenary from level 1 to level 10.
			PlayerStore.GiveMercXp(GameServer.Instance, PlayerStore.ById(mercs, aldric), 1000);
			// The changed list must be stored back before the game reads it on restart.
			PlayerStore.SetMercs(Player.Me, mercs);
			Assert.Equal(10, Items.Merc(aldric)["level"].AsInt());
			Player.Restart();
			int gold = Player.Balance("gold");

			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersList");
			Items.TapMercTile(aldric);
			Player.Tap("CharacterDetailsMenu.GotoEvo");
			Player.Tap("CharacterEvolveConfirm.WantEvolve");
			Assert.Contains("content = Evolve Aldric?", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			Touch();
			string shown = Game.Show();
			Assert.Contains("menu: CharacterDetailsMenu", shown);
			Assert.Contains("Name = Aldric the Bold", shown);
			Assert.Contains("evo = 2", shown);
			// Evolving keeps the mercenary's ID and changes its character, 1 to 11 here.
			Assert.Equal(11, Items.Merc(aldric)["characterID"].AsInt());
			Assert.Equal(gold - 1000, Player.Balance("gold"));
		}

		[Fact]
		public void BuildAndEditTeams()
		{
			Items.AtHomeWith("merc:1", "merc:2", "merc:4", "merc:5", "merc:6");
			int bryn = Items.MercOf(2), dorn = Items.MercOf(4), elia = Items.MercOf(5);
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersTeam");
			Assert.Contains("navCurrentIndex = 1 / 3", Game.Show());

			// Team 1 (the tutorial's): several more at once.
			int[] before = Items.Slots(0).Where(id => id != -1).ToArray();
			int[] after = before.Concat(new[] { dorn, elia }).ToArray();
			Player.Tap("TeamsMenu.SelectAtOnce");
			Items.TapMercTile(dorn);
			Items.TapMercTile(elia);
			Assert.Contains("teamCost = " + Items.Cost(after), Game.Show());
			Player.Tap("CharactersListSelect.ConfirmTeam");
			Assert.Contains("menu: TeamsMenu", Game.Show());
			// A team always has five slots: the members in order, then -1 for each free slot.
			Assert.Equal(after.Concat(Enumerable.Repeat(-1, 5 - after.Length)), Items.Slots(0));
			int leader = after[0];

			// Team 2: one slot; another team's leader is refused.
			Player.Tap("TeamsMenu.NextTeam");
			Assert.Contains("navCurrentIndex = 2 / 3", Game.Show());
			// "0" is the slot index, the leader's slot.
			Player.Tap("TeamsMenu.SelectOneMercenary", "0");
			Items.TapMercTile(leader);
			Assert.Contains("title = Team leader", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			Items.TapMercTile(bryn);
			Assert.Equal(bryn, Items.Teams[1]["slots"][0].AsInt());

			// Team 3: automatic (no other team's leader), favourite, then cleared.
			Player.Tap("TeamsMenu.NextTeam");
			Player.Tap("TeamsMenu.SelectTeamSlot");
			Assert.Contains("title = Team leader", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			Player.Tap("TeamsMenu.AutoAssignTeam");
			int[] auto = Items.Teams[2]["slots"].AsArray().Select(b => b.AsInt()).Where(id => id != -1).ToArray();
			Assert.NotEmpty(auto);
			Assert.DoesNotContain(leader, auto);
			Assert.DoesNotContain(bryn, auto);
			// Automatic assignment keeps the team cost at 20 or less.
			Assert.True(Items.Cost(auto) <= 20);
			Player.Tap("TeamsMenu.SelectTeamSlot");
			Assert.True(Items.Teams[2]["isFavourite"].AsBool());
			// Only one team is the favourite: marking team 3 clears team 1.
			Assert.False(Items.Teams[0]["isFavourite"].AsBool());
			// The first filled slot's mercenary leads the team.
			Assert.True(Items.Merc(auto[0])["isLeader"].AsBool());
			Player.Tap("TeamsMenu.ClearTeam");
			Assert.All(Items.Teams[2]["slots"].AsArray(), b => Assert.Equal(-1, b.AsInt()));
			Assert.Contains("teamCost = 0", Game.Show());
		}
	}
}
