// Jobs J27-J31 (shared/jobs.md): packs, pack levels, shop items, specials and diamonds, bought through the shop's handlers.
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using GameHost;
using Xunit;
using Game = GameHost.Game;

namespace Tests
{
	public class ShopTests
	{
		static CotcSdk.Server.Player Stored() { return GameServer.Instance.Players.Values.Single(); }
		static int Balance(string unit) { return Stored().Balance[unit].AsInt(); }
		static Bundle Mercs() { return PlayerStore.Mercs(Stored()); }

		static void Tap(string target, params string[] args) { Game.Tap(target, args); Game.Wait(); }

		// At home past the daily login's popups (a tap each), then into the shop.
		static void AtShop()
		{
			Player.AtHome();
			for (int i = 0; i < 5 && Game.Show().Contains("popup: PopupDailyLogin"); i++) { Game.Touch(); Game.Wait(); }
			BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.ITEM_GACHA;
			Tap("HomeMenu.GotoPack");
		}

		// The draw animation: a tap on the screen after each reveal, until the page leaves.
		static void WatchDraw()
		{
			for (int i = 0; i < 20 && Game.Show().StartsWith("menu: PackDrawAnim"); i++)
			{
				Game.Touch();
				Game.Wait();
			}
		}

		// A message from another sender, as the server's inbox holds it, for the player to accept in the inbox.
		static void Gift(string rewardsJson)
		{
			Bundle msg = Bundle.CreateObject("type", "NEWS");
			msg["title"] = "WELCOME";
			msg["desc"] = "WELCOME_DESC";
			msg["from"] = "Support";
			msg["link"] = "";
			msg["rewards"] = Bundle.FromJson(rewardsJson);
			PlayerStore.AddInbox(Stored(), msg, PlayerStore.Now(), PlayerStore.DayMs);
		}

		// Accept all until the server's inbox is empty (the client sees a message put in the stored state when its
		// inbox comes back from an acceptance).
		static void AcceptAllInbox()
		{
			PopupInboxFilter.sortActif = "ALL";
			Tap("NavigationManager.GotoHomeScreen");
			Tap("HomeMenu.GotoInbox");
			for (int i = 0; i < 3 && PlayerStore.Inbox(Stored()).AsArray().Count > 0; i++)
			{
				// The overview of achievement rewards that came hides the header and footer until closed.
				if (UnityEngine.Object.FindObjectOfType<InboxMenuList>().rewardOverviewPopup.activeSelf) Tap("InboxMenuList.HidePopupRewardOverview");
				Tap("InboxMenuList.AcceptAll");
				Tap("PopupInboxAcceptAll.AcceptAll");
			}
		}

		[Fact]
		public void RecruitPacksAreDrawnAndListed()
		{
			AtShop();
			int gold = Balance("gold"), mercs = Mercs().AsArray().Count, packs = System.Math.Min(gold / 1000, 10);
			Tap("BuyPackMenu.OpenBuyRecruitPackPopup");
			Assert.Contains("title = Recruit pack", Game.Show());
			Assert.Contains("textButtonLeft = " + packs + " packs", Game.Show());
			Tap("PopupGeneral.buttonLeft");
			WatchDraw();

			Assert.Contains("menu: BuyPackMenu", Game.Show());
			Assert.Contains("nbMercenaries = " + packs, Game.Show());
			Assert.Equal(gold - packs * 1000, Balance("gold"));
			Assert.Equal(mercs + packs, Mercs().AsArray().Count);
			int[] pool = GameServer.Instance.Seed["packs"]["recruit"].AsArray().Select(b => b.AsInt()).ToArray();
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
			Assert.Equal(diamonds - 300, Balance("diamonds"));
			Assert.Contains("menu: CharacterDetailsMenu", Game.Show());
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
			Assert.Contains(edge["characterID"].AsInt(), raid["edge_config"]["mercenary_id"].AsArray().Select(b => b.AsInt()));
			Assert.Equal(0, Balance("diamonds"));
		}

		[Fact]
		public void PackLevelIsRaisedWithStars()
		{
			AtShop();
			Gift("{\"red_star\":2}");
			AcceptAllInbox();
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.OpenRedStar");
			Assert.Contains("popupBuyStars/quantityOwned = 2", Game.Show());

			// Zero stars: nothing is sent.
			Tap("PopupUseStars.Use");
			Assert.DoesNotContain("popup: PopupGeneral", Game.Show());

			// Capped by the stars owned (and level + stars below 4).
			Tap("PopupUseStars.Add"); Tap("PopupUseStars.Add"); Tap("PopupUseStars.Add");
			Assert.Contains("popupBuyStars/quantityText = 2", Game.Show());
			Tap("PopupUseStars.Use");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success"), Game.Show());
			Assert.Contains("heroLevel = 3", Game.Show());
			Assert.Equal(3, Stored().Properties["hero_pack_level"].AsInt());
			Assert.Equal(0, Balance("red_star"));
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
			Tap("PopupGeneral.buttonLeft");
			Tap("BuyPackMenu.OpenBuyItems", "auto_quest");
			Tap("BuyItems.BuyItem");
			Tap("PopupGeneral.buttonLeft");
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
			Gift("{\"emerald\":200}");
			AcceptAllInbox();
			Tap("Footer.GoToPack", "true");
			Tap("BuyPackMenu.SwitchSpecials", "true");
			string hale = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_08");
			Assert.Contains("specialName = " + hale, Game.Show());
			SpecialShopItem offer = UnityEngine.Object.FindObjectsOfType<SpecialShopItem>().Single(s => s.gameObject.activeInHierarchy && s.specialName.text == hale);

			offer.Buy(); Game.Wait();
			Tap("PopupGeneral.buttonLeft");
			Assert.Contains("content = " + I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success"), Game.Show());
			Assert.Equal(160, Balance("emerald"));
			Assert.Equal("special", Mercs().AsArray().Single(m => m["characterID"].AsInt() == 8)["baseDrop"].AsString());

			// The same offer a second time: refused.
			Tap("PopupGeneral.buttonLeft");
			offer.Buy(); Game.Wait();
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
			Assert.Empty(Stored().Purchases.AsArray());

			GameServer.MarkPaid("crown_diamonds_2");
			Tap("BuyDiamonds.Buy", "crown_diamonds_2");
			Assert.Equal(diamonds + 130, Balance("diamonds"));
			Assert.Equal("crown_diamonds_2", Stored().Purchases[0]["productId"].AsString());
		}

		[Fact]
		public void NoPurchaseBeforeTheProductListHasLoaded()
		{
			AtShop();
			int diamonds = Balance("diamonds");
			GameServer.MarkPaid("crown_diamonds_1");
			Game.Tap("BuyPackMenu.OpenBuyDiamonds");
			for (int i = 0; i < 100 && UnityEngine.Object.FindObjectOfType<BuyDiamonds>() == null; i++) Game.Frames(1);
			Game.Tap("BuyDiamonds.Buy", "crown_diamonds_1");
			Game.Wait();
			Assert.Equal(diamonds, Balance("diamonds"));
			Assert.Empty(Stored().Purchases.AsArray());
		}
	}
}
