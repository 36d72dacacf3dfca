// Jobs J27-J31 (shared/jobs.md): packs, pack levels, shop items, specials and diamonds, bought through the shop's handlers.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Xunit;
using Game = GameHost.Game;
using static Tests.Player;

namespace Tests
{
	public class ShopTests
	{
		static Bundle Mercs() { return PlayerStore.Mercs(Me); }

		// At home, the popups closed, then into the shop.
		static void AtShop()
		{
			Home();
			// The field is static, so it must be set before the shop opens to choose the section
			// shown.
			BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.ITEM_GACHA;
			Tap("HomeMenu.GotoPack");
		}

		[Fact]
		public void RecruitPacksAreDrawnAndListed()
		{
			AtShop();
			// Integer division, capped at 10 packs: 3500 gold gives 3 packs, 25000 gives 10.
			int gold = Balance("gold"), mercs = Mercs().AsArray().Count, packs = System.Math.Min(gold / 1000, 10);
			Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Assert.Contains("title = Recruit pack", Game.Show());
			Assert.Contains("textButtonLeft = " + packs + " packs", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			// The draw animation has to finish before the shop comes back.
			WatchDraw();

			Assert.Contains("menu: BuyPackMenu", Game.Show());
			Assert.Contains("nbMercenaries = " + packs, Game.Show());
			Assert.Equal(gold - packs * 1000, Balance("gold"));
			Assert.Equal(mercs + packs, Mercs().AsArray().Count);
			int[] pool = GameServer.Instance.Seed["packs"]["recruit"].AsArray().Select(b => b.AsInt()).ToArray();
			// Drawn mercenaries are added after the existing ones, so skipping the old count
			// leaves just the new ones.
			Assert.All(Mercs().AsArray().Skip(mercs), m => Assert.Contains(m["characterID"].AsInt(), pool));

			// Too little gold left for one more pack: the shop says so and asks nothing.
			Tap("BuyPackMenu.QuitMultiResultPopup");
			Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Assert.Contains("title = Not enough gold", Game.Show());
			Assert.Equal(mercs + packs, Mercs().AsArray().Count);
		}

		[Fact]
		public void HeroPackRevealsTheHeroThenDiamondsRunOut()
		{
			AtShop();
			int diamonds = Balance("diamonds");
			Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Tap("PopupGeneral.buttonRight");
			Assert.Contains("menu: PackDrawAnim", Game.Show());
			WatchDraw();

			Bundle hero = Mercs().AsArray().Last();
			Assert.Equal("hero", hero["baseDrop"].AsString());
			// A hero pack costs 300 diamonds.
			Assert.Equal(diamonds - 300, Balance("diamonds"));
			Assert.Contains("menu: CharacterDetailsMenu", Game.Show());
			// The name term uses the character ID as two digits: 8 gives "merc_name_08".
			Assert.Contains("Name = " + I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + hero["characterID"].AsInt().ToString("D2")), Game.Show());

			// No diamonds left: the shop offers to buy some instead.
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.OpenBuyHeroPackPopup");
			Assert.Contains("title = Not enough diamonds", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("popup: BuyDiamonds", Game.Show());
		}

		[Fact]
		public void EdgePackDrawsFromTheRaidsEdgeHeroes()
		{
			AtShop();
			Tap("BuyPackMenu.OpenBuyEdgePackPopup");
			Assert.Contains("title = Edge pack", Game.Show());
			Tap("PopupGeneral.buttonRight");
			WatchDraw();

			Bundle edge = Mercs().AsArray().Last();
			Assert.Equal("edge", edge["baseDrop"].AsString());
			Bundle raid = PlayerStore.RunningEvent(GameServer.Instance, "raid_boss", PlayerStore.Now());
			// An edge pack only draws characters from the running raid's edge list.
			Assert.Contains(edge["characterID"].AsInt(), raid["edge_config"]["mercenary_id"].AsArray().Select(b => b.AsInt()));
			Assert.Equal(0, Balance("diamonds"));
		}

		[Fact]
		public void PackLevelIsRaisedWithStars()
		{
			AtShop();
			Send(Message("NEWS", "{\"red_star\":3}"));
			AcceptAllInbox();
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.OpenRedStar");
			Assert.Contains("popupBuyStars/quantityOwned = 3", Game.Show());

			// Zero stars: nothing is sent.
			Tap("PopupUseStars.Use");
			Assert.DoesNotContain("popup: PopupGeneral", Game.Show());

			// Level + stars stay below 4: at level 1, two of the three stars.
			Tap("PopupUseStars.Add"); Tap("PopupUseStars.Add"); Tap("PopupUseStars.Add");
			Assert.Contains("popupBuyStars/quantityText = 2", Game.Show());
			Tap("PopupUseStars.Use");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success"), Game.Show());
			// Level 1 plus 2 stars gives level 3; one of the three stars is left.
			Assert.Contains("heroLevel = 3", Game.Show());
			Assert.Equal(3, Me.Properties["hero_pack_level"].AsInt());
			Assert.Equal(1, Balance("red_star"));
		}

		[Fact]
		public void ShopItemsAreBoughtAndARefusalSaysSo()
		{
			AtShop();
			int gold = Balance("gold"), diamonds = Balance("diamonds"), potions = Balance("small_potion");
			Tap("BuyPackMenu.OpenBuyItems", "small_potion_1");
			Assert.Contains("popupBuyItem/priceText = 100", Game.Show());
			Tap("BuyItems.BuyItem");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success"), Game.Show());
			// The popup shows no OK button (an earlier popup hid it, and BuyItems leaves it so): it is closed.
			Tap("PopupGeneral.closeButton");
			Tap("BuyPackMenu.OpenBuyItems", "auto_quest");
			Tap("BuyItems.BuyItem");
			Tap("PopupGeneral.closeButton");
			Assert.Equal(gold - 100, Balance("gold"));
			Assert.Equal(potions + 1, Balance("small_potion"));
			Assert.Equal(diamonds - 100, Balance("diamonds"));
			Assert.Equal(1, Balance("auto_quest"));
			Assert.Contains("autoQuestTitle = " + I2.Loc.LocalizationManager.GetTermTranslation("auto_quest") + " Lv. 2", Game.Show());

			// 9000 gold for ten platinum ores: the server refuses and the shop says so.
			Tap("BuyPackMenu.OpenBuyItems", "ore_platinum_2");
			Tap("BuyItems.BuyItem");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Failed"), Game.Show());
			Assert.Equal(0, Balance("ore_platinum"));
			Assert.Equal(gold - 100, Balance("gold"));
		}

		[Fact]
		public void SpecialsAreBoughtOncePerOffer()
		{
			AtShop();
			Send(Message("NEWS", "{\"emerald\":200}"));
			AcceptAllInbox();
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.SwitchSpecials", "true");
			string hale = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_08");
			Assert.Contains("specialName = " + hale, Game.Show());

			Tap("SpecialShopItem[specialName=" + hale + "].Buy");
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success"), Game.Show());
			// The special cost 40 of the 200 emeralds.
			Assert.Equal(160, Balance("emerald"));
			// (The tutorial's hero pack may have drawn another of that character.)
			Assert.Equal(8, Mercs().AsArray().Single(m => m["baseDrop"].AsString() == "special")["characterID"].AsInt());

			// The same offer a second time: refused.
			Tap("PopupGeneral.buttonLeft");
			Tap("SpecialShopItem[specialName=" + hale + "].Buy");
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Failed"), Game.Show());
			Assert.Equal(160, Balance("emerald"));
		}

		[Fact]
		public void DiamondsAreCreditedOnlyForAPaidPurchase()
		{
			AtShop();
			int diamonds = Balance("diamonds");
			Tap("BuyPackMenu.OpenBuyDiamonds");
			Assert.Contains("price = $1.99", Game.Show());
			Assert.Contains("nbDiamondsOnIcon = x130", Game.Show());

			// The billing stand-in answers unpaid: refused, nothing credited.
			Tap("BuyDiamonds.Buy", "crown_diamonds_2");
			Assert.Equal(diamonds, Balance("diamonds"));
			Assert.Empty(Me.Purchases.AsArray());

			// From here the purchase of this product counts as paid.
			GameServer.MarkPaid("crown_diamonds_2");
			Tap("BuyDiamonds.Buy", "crown_diamonds_2");
			Assert.Equal(diamonds + 130, Balance("diamonds"));
			Assert.Equal("crown_diamonds_2", Me.Purchases[0]["productId"].AsString());
		}

		[Fact]
		public void NoPurchaseBeforeTheProductListHasLoaded()
		{
			AtShop();
			int diamonds = Balance("diamonds");
			GameServer.MarkPaid("crown_diamonds_1");
			Game.Tap("BuyPackMenu.OpenBuyDiamonds");
			// Waiting only until the diamond screen exists, so the purchase is tried before the
			// product list has loaded.
			for (int i = 0; i < 100 && UnityEngine.Object.FindObjectOfType<BuyDiamonds>() == null; i++) Game.Frames(1);
			Tap("BuyDiamonds.Buy", "crown_diamonds_1");
			Assert.Equal(diamonds, Balance("diamonds"));
			Assert.Empty(Me.Purchases.AsArray());
		}
	}
}
