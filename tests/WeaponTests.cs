using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Game = GameHost.Game;
using Xunit;
using static Tests.Player;

namespace Tests
{
	public class WeaponTests
	{
		[Fact]
		public void BrowseViewLockEquipAndUnequipAWeapon()
		{
			Items.AtHomeWith("merc:2", "weapon:2", "weapon:1");
			int bryn = Items.MercOf(2), staff = Items.WeaponsOf(2)[0];
			// Only activated weapons are counted, because only they appear in the list; the
			// tutorial may own weapons beyond the ones set up here.
			int owned = Items.Weapons.AsArray().Count(w => w["isActivated"].AsBool());
			Player.Tap("Footer.GoToWeapBox", "true");
			Player.Tap("WeaponBoxMenu.NavToWeaponsList");
			Assert.Contains("nbWeaponVisible = " + owned, Game.Show());

			Items.TapWeaponTile(staff);
			string shown = Game.Show();
			Assert.Contains("menu: WeaponDetailsMenu", shown);
			Assert.Contains("Name = Oak staff", shown);
			Assert.Contains("ATK = 25", shown);
			Player.Tap("WeaponDetailsMenu.LockUnlockWeapon");
			Assert.True(Items.Weapon(staff)["isLocked"].AsBool());
			Assert.True(Items.Shown<WeaponDetailsMenu>().locked.isOn);
			Player.Tap("WeaponDetailsMenu.LockUnlockWeapon");
			Assert.False(Items.Weapon(staff)["isLocked"].AsBool());

			// The owner is picked in the mercenaries list (only the staff's class can hold it).
			Player.Tap("WeaponDetailsMenu.ShowSelectOwner");
			Items.TapMercTile(bryn);
			Assert.Contains("menu: WeaponDetailsMenu", Game.Show());
			Assert.Equal(staff, Items.Merc(bryn)["userWeaponID"].AsInt());
			Assert.Equal(bryn, Items.Shown<WeaponDetailsMenu>().owner.user_mercenary_id);

			// From the mercenary's details: its weapon shows, and is taken off in the weapons list.
			Player.Tap("Footer.GoToCharBox", "true");
			Player.Tap("CharBoxMenu.NavToCharactersList");
			Items.TapMercTile(bryn);
			Assert.Contains("weaponATK = +25", Game.Show());
			Player.Tap("CharacterDetailsMenu.ShowWeaponsList");
			Player.Tap("WeaponsListMenu.RemoveWeapon");
			Player.Tap("WeaponsListMenu.ConfirmWeaponSelection");
			Assert.Contains("menu: CharacterDetailsMenu", Game.Show());
			// -1 marks a mercenary with no weapon.
			Assert.Equal(-1, Items.Merc(bryn)["userWeaponID"].AsInt());
		}

		[Fact]
		public void AMercenaryFreshFromAPackTakesNoWeapon()
		{
			Player.AtHome();
			Player.Tap("Footer.GoToPack", "true");
			Player.Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Player.Tap("BuyPackMenu.BuyOneRecruit");
			Touch();
			Touch();
			Assert.Contains("menu: CharacterDetailsMenu", Game.Show());
			Player.Tap("CharacterDetailsMenu.ShowWeaponsList");
			// The popup comes up and the menu stays on the details, since a fresh recruit is not
			// active.
			Assert.Contains("title = Mercenary not active", Game.Show());
			Assert.Contains("menu: CharacterDetailsMenu", Game.Show());
		}

		[Fact]
		public void SellSeveralWeapons()
		{
			Items.AtHomeWith("merc:1", "weapon:1", "weapon:1", "weapon:1", "weapon:4");
			int[] swords = Items.WeaponsOf(1);
			int rare = Items.WeaponsOf(4)[0], aldric = Items.MercOf(1);
			int owned = Items.Weapons.AsArray().Count(w => w["isActivated"].AsBool());
			// Select all takes common and rare ones only (the tutorial may have dropped a rarer one).
			int rarer = Items.Weapons.AsArray().Count(w => w["isActivated"].AsBool() && ItemRules.WeaponRarity(ItemRules.Weapon(GameServer.Instance, w["weaponID"].AsInt())) > 2);
			// One sword locked, one held by Aldric: Select all leaves them out.
			Player.Tap("Footer.GoToWeapBox", "true");
			Player.Tap("WeaponBoxMenu.NavToWeaponsList");
			Items.TapWeaponTile(swords[0]);
			Player.Tap("WeaponDetailsMenu.LockUnlockWeapon");
			Player.Tap("WeaponDetailsMenu.BackTrigger");
			Items.TapWeaponTile(swords[1]);
			Player.Tap("WeaponDetailsMenu.ShowSelectOwner");
			Items.TapMercTile(aldric);

			Player.Tap("Footer.GoToWeapBox", "true");
			Player.Tap("WeaponBoxMenu.NavToWeaponsSell");
			// With nothing selected, the sell button stays disabled.
			Assert.False(((UnityEngine.UI.Button)Items.Part("WeaponsListSell", "sellButton")).interactable);
			Player.Tap("WeaponsListSell.SelectAll");
			// The locked and the held swords and any rarer weapons are left out of Select all. For
			// example, with 4 weapons owned and none rarer, this reads "nbSelected = 2/4".
			Assert.Contains("nbSelected = " + (owned - 2 - rarer) + "/" + owned, Game.Show());
			Player.Tap("WeaponsListSell.Clear");
			// The locked and the held swords are greyed out: a tap on them selects nothing.
			Items.TapWeaponTile(swords[0]);
			Items.TapWeaponTile(swords[1]);
			Assert.Contains("nbSelected = 0/", Game.Show());

			int[] sold = { swords[2], rare };
			foreach (int id in sold) Items.TapWeaponTile(id);
			Bundle quote = Bundle.CreateObject("sellIt", false);
			quote["weaponsIDs"] = PlayerStore.IntArray(sold);
			// With sellIt false the server call only gives the price for the two weapons; the sale
			// itself goes through the popup, and the menu and popup must both show that price.
			int price = GameServer.Instance.batch_sellWeapon(Player.Me, quote)["price"].AsInt(), gold = Player.Balance("gold");
			Assert.Contains("costGold = " + Player.N(price), Game.Show());
			Player.Tap("WeaponsListSell.Sell");
			Assert.Contains("content = Sell them for " + Player.N(price) + " gold?", Game.Show());
			Player.Tap("PopupGeneral.buttonLeft");
			string shown = Game.Show();
			// Only the two sold weapons disappear; the locked and held swords stay.
			Assert.Contains("nbWeaponVisible = " + (owned - 2), shown);
			Assert.Contains("gold = " + Player.N(gold + price), shown);
			Assert.Equal(gold + price, Player.Balance("gold"));
			Assert.DoesNotContain(Items.Weapons.AsArray(), w => sold.Contains(w["ID"].AsInt()));
		}

		[Fact]
		public void ForgeAWeaponWithWeaponsAndOres()
		{
			Items.AtHomeWith("weapon:1", "weapon:1", "weapon:1", "weapon:3", "ore_bronze:2");
			int target = Items.WeaponsOf(1)[0];
			int[] consumed = { Items.WeaponsOf(1)[1], Items.WeaponsOf(1)[2], Items.WeaponsOf(3)[0] };
			int gold = Player.Balance("gold"), bronze = Player.Me.Balance["ore_bronze"].AsInt();
			Player.Tap("Footer.GoToWeapBox", "true");
			Player.Tap("WeaponBoxMenu.NavToWeaponsFusion");
			Items.TapWeaponTile(target);
			Assert.Contains("menu: ForgeMenu", Game.Show());
			// The forge button stays disabled until weapons or ores are added.
			Assert.False(Items.Shown<ForgeMenu>().buttonForge.interactable);

			Player.Tap("ForgeMenu.SelectWeaponsForFusion");
			foreach (int id in consumed) Items.TapWeaponTile(id);
			Player.Tap("WeaponsListSelectMenu.ConfirmSelection");
			// Ores stop at the stock.
			for (int i = 0; i < bronze + 2; i++) Tap("ForgeMenu.AddOre", "1");
			Assert.True(Items.Shown<ForgeMenu>().buttonForge.interactable);
			// Three level 1 weapons (100 each) and the bronze ores (25 each).
			int price = 300 + 25 * bronze;
			string shown = Game.Show();
			Assert.Contains("nbWeaponsUsed = 3", shown);
			Assert.Contains("nbOres_1 = " + bronze, shown);
			Assert.Contains("nbOresHold_1 = 0", shown);
			Assert.Contains("gold = " + price, shown);

			Player.Tap("ForgeMenu.WantForgeWeapon");
			Assert.Contains("popup: PopupForgeConfirm", Game.Show());
			Assert.Contains("goldCost = " + price, Game.Show());
			Player.Tap("PopupForgeConfirm.Forge");
			Player.Tap("ForgeMenu.SkipAnimLevelUp");
			Touch();
			shown = Game.Show();
			Assert.Contains("header: Header", shown);
			Assert.Contains("gold = " + Player.N(gold - price), shown);
			Assert.Equal(gold - price, Player.Balance("gold"));
			Assert.Equal(0, Player.Me.Balance["ore_bronze"].AsInt());
			Assert.DoesNotContain(Items.Weapons.AsArray(), w => consumed.Contains(w["ID"].AsInt()));
			// XP of the three (10 each); proc rate +1 for each identical sword.
			Assert.Equal(30, Items.Weapon(target)["XP"].AsInt());
			// Only the two extra swords match the target, not the weapon:3, so the rate ends two
			// above where it started.
			Assert.Equal(7, Items.Weapon(target)["procRate"].AsInt());
		}

		[Fact]
		public void ForgingAboveTheGoldHeldIsRefused()
		{
			Items.AtHomeWith("weapon:1", "weapon:6", "weapon:6", "weapon:6", "weapon:6");
			// Recruit packs take the gold down below a thousand.
			Player.Tap("Footer.GoToPack", "true");
			Player.Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Player.Tap("BuyPackMenu.BuyTenRecruit");
			int gold = Player.Balance("gold");
			// The forge below costs 1200, so it only exceeds the gold held if the balance has
			// dropped under that.
			Assert.True(gold < 1200);

			Player.Tap("Footer.GoToWeapBox", "true");
			Player.Tap("WeaponBoxMenu.NavToWeaponsFusion");
			Items.TapWeaponTile(Items.WeaponsOf(1)[0]);
			Player.Tap("ForgeMenu.SelectWeaponsForFusion");
			// Counted before selecting, since Take(4) may leave more level 6 weapons than those
			// four; the refusal must keep all of them.
			int sixes = Items.WeaponsOf(6).Length;
			foreach (int id in Items.WeaponsOf(6).Take(4)) Items.TapWeaponTile(id);
			Player.Tap("WeaponsListSelectMenu.ConfirmSelection");
			Assert.Contains("gold = 1200", Game.Show());
			Player.Tap("ForgeMenu.WantForgeWeapon");
			Assert.Contains("title = Not enough gold", Game.Show());
			// A refused forge changes neither the gold nor the weapons.
			Assert.Equal(gold, Player.Balance("gold"));
			Assert.Equal(sixes, Items.WeaponsOf(6).Length);
		}
	}
}
