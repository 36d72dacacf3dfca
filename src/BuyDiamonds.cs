/*
 * Store popup that lists in-app diamond packs, a starter pack and raid-only mini packs, and runs
 * purchases through the CotcSdk store. Awake seeds diamond counts and fallback prices per SKU, and
 * Enter overwrites the counts from the game's expense table. Opening the popup starts
 * UpdateButtons, which fetches the configured products, fills the button slots and records the
 * live prices and currency. Buy passes a SKU to LaunchPurchase, which needs the product list
 * stored by UpdateButtons; it validates the receipt, closes the transaction, increments purchase
 * counters in user data and refreshes the buttons. Both flows lock the menu and show the loading
 * sprite until they finish or fail.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using CotcSdk.InappPurchase;
using LitJson;

namespace BraneBex
{
	public class BuyDiamonds : Popup {
		public GameObject prefabButtonBuyDiamonds;
		public Transform listContainer;
		/// <summary>
		/// Products with store price and currency, set by UpdateButtons. LaunchPurchase returns
		/// early while this is still null, that is, before the first product fetch succeeds.
		/// </summary>
		List<ProductInfo> enrichedProducts;

		public ButtonBuyStarter starterPack;
		/// <summary>
		/// Fixed button slots. Ordinary packs fill them from index 0 in product order, while
		/// indices 6 and 7 belong to crown_mini_1 and crown_mini_2 (slot 5 + mini number).
		/// </summary>
		public ButtonBuyDiamonds[] buyDiamonds;

		public Toggle minisToggle;
		public GameObject buttonMinisOff;
		public Toggle packToggle;

		/// <summary>
		/// Error code that LaunchPurchase treats as a cancelled purchase: it then only unlocks the
		/// menu, with no Support popup and no crash report.
		/// </summary>
		private const int PromiseCancelledErrorCode = 2005;

		/// <summary>
		/// Diamonds per SKU, shown on button icons. UpdateButtons indexes it by product id, so
		/// every ordinary or mini SKU that gets displayed needs an entry here.
		/// </summary>
		private Dictionary<string, int> mapNbDiamonds = new Dictionary<string, int>();
		/// <summary>
		/// Price per SKU, sent to analytics after a purchase. The Awake values are fallbacks,
		/// replaced by the store price for each product that UpdateButtons doesn't skip.
		/// </summary>
		private Dictionary<string, double> mapPriceDiamonds = new Dictionary<string, double>();
		/// <summary>
		/// Currency of the last product UpdateButtons processed. It is used for every price label
		/// and for purchase analytics.
		/// </summary>
		private string currentCurrency = "USD";

		public override void Awake () {
			nameID = GetType ().Name;
			base.Awake ();
			showHideLoading = false;

			// Dictionary.Add throws on a duplicate key, so these seeds rely on Awake running once
			// per instance.
			mapNbDiamonds.Add("crown_diamonds_1", 1);
			mapNbDiamonds.Add("crown_diamonds_2", 6);
			mapNbDiamonds.Add("crown_diamonds_3", 12);
			mapNbDiamonds.Add("crown_diamonds_4", 30);
			mapNbDiamonds.Add("crown_diamonds_5", 60);
			mapNbDiamonds.Add("crown_diamonds_6", 85);
			mapNbDiamonds.Add("crown_starter", 10);
			mapNbDiamonds.Add("crown_mini_1", 10);
			mapNbDiamonds.Add("crown_mini_2", 10);
			// The test SKU is seeded only in debug builds. This matches UpdateButtons, which skips
			// ids containing "test" in release builds.
			if (Debug.isDebugBuild) {
				mapNbDiamonds.Add("test_purchase_success", 0);
			}

			mapPriceDiamonds.Add("crown_diamonds_1", 0.99);
			mapPriceDiamonds.Add("crown_diamonds_2", 2.99);
			mapPriceDiamonds.Add("crown_diamonds_3", 6.99);
			mapPriceDiamonds.Add("crown_diamonds_4", 20.99);
			mapPriceDiamonds.Add("crown_diamonds_5", 30.99);
			mapPriceDiamonds.Add("crown_diamonds_6", 49.99);
			mapPriceDiamonds.Add("crown_starter", 49.99);
			mapPriceDiamonds.Add("crown_mini_1", 19.99);
			mapPriceDiamonds.Add("crown_mini_2", 69.99);
			if (Debug.isDebugBuild) {
				mapPriceDiamonds.Add ("test_purchase_success", 10);
			}
		}

		public override void Enter () {
			base.Enter ();
			// i runs from 1 to 6, covering the six ordinary pack keys seeded in Awake.
			for (int i = 1; i < 7; i++) {
				JsonData diamondKit = Utility.Find (Singleton<GameManager>.Instance.mGameExpenses ["ExpensesPrice"], "Item", "crown_diamonds_" + i);
				int nbDiamonds = (int)diamondKit ["Quantity"];
				mapNbDiamonds["crown_diamonds_"+i] = nbDiamonds;
			}

			// Mini counts are read from rows named crown_mini_diamonds_N but stored under the
			// store SKU crown_mini_N.
			for (int i = 1; i <= 2; i++) {
				JsonData minidiamondKit = Utility.Find (Singleton<GameManager>.Instance.mGameExpenses ["ExpensesPrice"], "Item", "crown_mini_diamonds_" + i);
				int nbMiniDiamonds = (int)minidiamondKit ["Quantity"];
				mapNbDiamonds["crown_mini_"+i] = nbMiniDiamonds;
			}
		}

		public override void AnimationOpenStarted () {
			base.AnimationOpenStarted ();
			// The buttons are rebuilt at every opening, so prices and starter/mini availability
			// follow the current promo and raid state.
			StartCoroutine (UpdateButtons ());
		}

		public override void AnimationOpenEnded () {
			base.AnimationOpenEnded ();
			ScrollToTop ();
		}

		public override void UpdateContent () {
			base.UpdateContent ();
		}
			
		/// <summary>
		/// Coroutine that rebuilds all store buttons. It waits for the starter-pack promo, sets
		/// mini visibility, then fetches products asynchronously and fills the slots. The menu
		/// stays locked until the purchase-history request resolves or the chain fails.
		/// </summary>
		IEnumerator UpdateButtons () {
			Singleton<MenuManager>.Instance.ShowLoadingSprite ();
			Singleton<MenuManager>.Instance.LockMenu ();

			bool receivePackPromo = false;
			// The flag is set whatever isSuccess is, so a failed promo request also ends the wait.
			// mStarterPackPromo may then be null, which hides the starter pack below.
			Singleton <EventManager>.Instance.getStarterPackPromo (delegate(bool isSuccess) {
				receivePackPromo = true;
			});
			// Waits at most 20 seconds of frame time. After a timeout the method goes on with
			// whatever promo data EventManager holds.
			float timeout = 20f;
			while (!receivePackPromo && timeout > 0) {
				timeout -= Time.deltaTime;
				yield return null;
			}

			var nbButtonAlreadyIn = listContainer.childCount;
			// Blanks existing prices so old values don't show while the store request is in
			// flight.
			foreach (Transform trans in listContainer) {
				trans.GetComponent<ButtonBuyDiamonds> ().price.text = string.Empty;
			}

			// While start_date plus this constant is at or after now, both in Utility.ToUnixTime's
			// units, forceStarter shows the starter pack regardless of the promo dates.
			long startDateTimestamp = (long)Singleton<PersistentDatasManager>.Instance.mUserProperties ["start_date"];
			long currentTime = Utility.ToUnixTime (System.DateTime.UtcNow);
			long oneWeek = 1296000000;
			bool forceStarter = false;
			if (startDateTimestamp + oneWeek >= currentTime)
				forceStarter = true;

			int emerald = 0;
			int gold = 0;
			// The mini toggle is usable only during a raid-boss event. Otherwise the pack toggle
			// is selected and the buttonMinisOff object is shown instead.
			if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) {
				minisToggle.interactable = true;
				minisToggle.gameObject.SetActive (true);
				buttonMinisOff.SetActive (false);

			} else {
				minisToggle.interactable = false;
				minisToggle.gameObject.SetActive (false);
				buttonMinisOff.SetActive (true);
				packToggle.Select ();
			}

			var inApp = FindObjectOfType<CotcInappPurchaseGameObject> ();
			// Lists up to 30 configured products, then asks the in-app object for their store
			// price and currency.
			Singleton <CotCManager>.Instance.Gamer.Store.ListConfiguredProducts (30).Then ((products) => {
				return inApp.FetchProductInfo (products);
			}).Then ((enrichedProducts) => {
				this.enrichedProducts = enrichedProducts;
				// i counts only ordinary packs, so they fill buyDiamonds from 0 in the order the
				// store returns them. Starter and mini products don't advance it.
				int i = 0;
				foreach (ProductInfo product in enrichedProducts) {
					currentCurrency = product.Currency;
					if (product.ProductId.Contains ("test") && !Debug.isDebugBuild) {
						continue;
					}
					// The starter pack is hidden in three cases: no promo is loaded, the key
					// crown_starter_<spp_id> written by LaunchPurchase already exists, or
					// forceStarter is false and now lies outside [spp_start_date, spp_end_date).
					if (product.ProductId == "crown_starter") {
						if (Singleton <EventManager>.Instance.mStarterPackPromo == null) {
							starterPack.gameObject.SetActive (false);
							continue;
						} else if (Singleton <PersistentDatasManager>.Instance.userDatas.Has ("crown_starter_" + (string)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_id"])) {
							starterPack.gameObject.SetActive (false);
							continue;
						} else if (!forceStarter && (currentTime < (long)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_start_date"] || currentTime >= (long)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_end_date"])) {
							starterPack.gameObject.SetActive (false);
							continue;
						} else {
							starterPack.gameObject.SetActive (true);
							starterPack.daysLeft.text = string.Empty;
							starterPack.timeLeft.text = string.Empty;
							starterPack.nbRedStar.text = Singleton <EventManager>.Instance.mStarterPackPromo ["red_star"].AsInt(0).ToString ("N00", Utility.GetCurrentCultureInfo ());
							emerald = (int)Singleton <EventManager>.Instance.mStarterPackPromo ["emerald"];
							// Amounts above 999 are shown in thousands using integer division,
							// e.g. 2500 gives 2 and the label "2k".
							if (emerald > 999) {
								starterPack.nbRedTonic.text = (emerald / 1000).ToString ("N00", Utility.GetCurrentCultureInfo ()) + "k";
							} else {
								starterPack.nbRedTonic.text = string.Empty + emerald;
							}
							gold = (int)Singleton <EventManager>.Instance.mStarterPackPromo ["gold"];
							if (gold > 999) {
								starterPack.nbGolds.text = (gold / 1000).ToString ("N00", Utility.GetCurrentCultureInfo ()) + "k";
							} else {
								starterPack.nbGolds.text = (gold).ToString ("N00", Utility.GetCurrentCultureInfo ());
							}
							starterPack.nbDiamondsOnIcon.text = Singleton <EventManager>.Instance.mStarterPackPromo ["diamonds"].AsInt(0).ToString ("N00", Utility.GetCurrentCultureInfo ());
							starterPack.sku = product.ProductId;

							// Price label: EUR gets a € suffix, USD a $ prefix, and any other
							// currency code is appended straight after the price.
							if (currentCurrency == "EUR") {
								starterPack.price.text = product.Price + "€";
							} else if (currentCurrency == "USD") {
								starterPack.price.text = "$" + product.Price;
							} else {
								starterPack.price.text = product.Price + currentCurrency;
							}

							StartCoroutine (starterPack.UpdateTimer ());
						}
					} else if (product.ProductId.Contains("mini")) {
						// Outside a raid both mini slots are hidden, and the per-raid counter key
						// is built only when mRaidBossEvent is set.
						if (Singleton <RaidBossManager>.Instance.mRaidBossEvent == null) {
							buyDiamonds [6].gameObject.SetActive (false);
							buyDiamonds [7].gameObject.SetActive (false);
						} else {
							// crown_mini_2 parses to 2 and uses slot 5 + 2 = 7. Purchases are
							// counted per raid under <sku>_<raid_id>: mini 1 stays available for
							// 10 buys and mini 2 for one. For example, 3 bought of mini 1 shows 7
							// left of 10.
							var miniId = int.Parse(product.ProductId.Replace("crown_mini_",string.Empty));
							var bought = Singleton<PersistentDatasManager>.Instance.userDatas [product.ProductId + "_" + (string)Singleton<RaidBossManager>.Instance.mRaidBossEvent ["raid_id"]].AsInt (0);

							if ((miniId == 1 && bought < 10) 
								|| (miniId == 2 && bought == 0)) {

								buyDiamonds [5 + miniId].gameObject.SetActive (true);
								buyDiamonds [5 + miniId].nbContainer.SetActive (true);
								if (miniId == 1) {
									buyDiamonds [5 + miniId].nbBought.text = string.Empty + (10 - bought);
									buyDiamonds [5 + miniId].nbMax.text = "10";
								} else {
									buyDiamonds [5 + miniId].nbBought.text = string.Empty + (1 - bought);
									buyDiamonds [5 + miniId].nbMax.text = "1";
								}
								buyDiamonds [5 + miniId].nbDiamondsOnIcon.text = "x" + mapNbDiamonds [product.ProductId].ToString ("N00", Utility.GetCurrentCultureInfo ());
								buyDiamonds [5 + miniId].sku = product.ProductId;
								if (currentCurrency == "EUR") {
									buyDiamonds [5 + miniId].price.text = product.Price + "€";
								} else if (currentCurrency == "USD") {
									buyDiamonds [5 + miniId].price.text = "$" + product.Price;
								} else {
									buyDiamonds [5 + miniId].price.text = product.Price + currentCurrency;
								}
							} else {
								buyDiamonds [5 + miniId].gameObject.SetActive (false);
							}
						}
					} else {
						buyDiamonds [i].gameObject.SetActive (true);

						buyDiamonds [i].nbDiamondsOnIcon.text = "x" + mapNbDiamonds [product.ProductId].ToString ("N00", Utility.GetCurrentCultureInfo ());
						buyDiamonds [i].sku = product.ProductId;
						if (currentCurrency == "EUR") {
							buyDiamonds [i].price.text = product.Price + "€";
						} else if (currentCurrency == "USD") {
							buyDiamonds [i].price.text = "$" + product.Price;
						} else {
							buyDiamonds [i].price.text = product.Price + currentCurrency;
						}

						i++;
					}
					// Hidden starter packs and skipped test products never reach this line, so
					// they keep their Awake price.
					mapPriceDiamonds[product.ProductId] = (double)product.Price;
				}

				// The history result itself is not used; the request only gates unlocking the
				// menu.
				return Singleton <CotCManager>.Instance.Gamer.Store.GetPurchaseHistory();
			}).Then((transactions) => {
				Singleton<MenuManager>.Instance.UnlockMenu();
				Singleton<MenuManager>.Instance.HideLoadingSprite();
			}).Catch((ex) => {
				Utility.LogError ("Error during purchase: " + ex);
				Singleton<MenuManager>.Instance.UnlockMenu();
				Singleton<MenuManager>.Instance.HideLoadingSprite();

				var exept = (CotcException)ex;
				Singleton<GameManager>.Instance.WaitForConnection( delegate {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSdk.CotcSettings.Instance.Environments [CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Retrieve Purchase", string.Empty + exept.ErrorCode + " " + exept.Message, exept.StackTrace);
				foreach (Transform t in listContainer) {
					t.gameObject.SetActive(false);
				}
			});
		}

		public void Buy(string sku) {
			LaunchPurchase (sku);
		}

		/// <summary>
		/// Chains the purchase, receipt validation and transaction close, each started from the
		/// previous promise, then records analytics and counters. pp carries the purchased product
		/// forward to the close step.
		/// </summary>
		private void LaunchPurchase(string sku) {
			var inApp = FindObjectOfType<CotcInappPurchaseGameObject> ();

			if (enrichedProducts == null) {
				Utility.LogError ("EnrichedProducts null");
				return;
			}
			// List.Find returns null when the SKU is not among the fetched products.
			ProductInfo productInfo = enrichedProducts.Find(Item => Item.ProductId == sku);

			Singleton<MenuManager>.Instance.LockMenu ();
			Singleton<MenuManager>.Instance.ShowLoadingSprite ();

			PurchasedProduct pp = null;
			ValidateReceiptResult result = null;
			inApp.LaunchPurchase (Singleton <CotCManager>.Instance.Gamer, productInfo).Then((purchasedProduct) => {
				pp = purchasedProduct;
				return Singleton <CotCManager>.Instance.Gamer.Store.ValidateReceipt(purchasedProduct.StoreType, purchasedProduct.CotcProductId, purchasedProduct.PaidPrice, purchasedProduct.PaidCurrency, purchasedProduct.Receipt);
			}).Then((validationResult) => {
				result = validationResult;
				return inApp.CloseTransaction(pp);
			}).Then((done) => {
				// Analytics use the price map and currentCurrency, that is, the store values from
				// the last UpdateButtons run or the Awake fallback.
				Singleton <GameManager>.Instance.googleAnalytics.LogTransaction(sku, "Diamonds Store", mapPriceDiamonds[sku], 0, 0, currentCurrency);
				Fabric.Answers.Answers.LogPurchase(System.Convert.ToDecimal(mapPriceDiamonds[sku]), currentCurrency, true, sku, "Diamonds Store", sku);

				Singleton<MenuManager>.Instance.UnlockMenu ();
				Singleton<MenuManager>.Instance.HideLoadingSprite ();

				Singleton <PersistentDatasManager>.Instance.loadUserConfig (Singleton <MenuManager>.Instance.UpdateContentCbk);

				// Starter purchases are counted per promo under crown_starter_<spp_id>. Once this
				// key exists, UpdateButtons hides the starter pack.
				if (sku == "crown_starter") {
					starterPack.gameObject.SetActive (false);
					starterPack.isStarted = false;
					if (!Singleton <PersistentDatasManager>.Instance.userDatas.Has (sku + "_" + (string)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_id"])) {
						Singleton <PersistentDatasManager>.Instance.userDatas[sku + "_" + (string)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_id"]] = 1;
					} else {
						Singleton <PersistentDatasManager>.Instance.userDatas[sku + "_" + (string)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_id"]] = (int)Singleton <PersistentDatasManager>.Instance.userDatas [sku + "_" + (string)Singleton <EventManager>.Instance.mStarterPackPromo ["spp_id"]] + 1;
					}
				} else {
					// Other SKUs get a lifetime counter under the SKU itself. Minis bought during
					// a raid also get the per-raid counter that caps them; a second crown_mini_1
					// buy in raid r5 sets crown_mini_1_r5 to 2.
					if (!Singleton <PersistentDatasManager>.Instance.userDatas.Has (sku)) {
						Singleton <PersistentDatasManager>.Instance.userDatas[sku] = 1;
					} else {
						Singleton <PersistentDatasManager>.Instance.userDatas[sku] = (int)Singleton <PersistentDatasManager>.Instance.userDatas [sku] + 1;
					}

					if (sku.Contains ("mini") && Singleton <RaidBossManager>.Instance.mRaidBossEvent != null) {
						if (!Singleton <PersistentDatasManager>.Instance.userDatas.Has (sku + "_" + (string)Singleton <RaidBossManager>.Instance.mRaidBossEvent ["raid_id"])) {
							Singleton <PersistentDatasManager>.Instance.userDatas[sku + "_" + (string)Singleton <RaidBossManager>.Instance.mRaidBossEvent ["raid_id"]] = 1;
						} else {
							Singleton <PersistentDatasManager>.Instance.userDatas[sku + "_" + (string)Singleton <RaidBossManager>.Instance.mRaidBossEvent ["raid_id"]] = (int)Singleton <PersistentDatasManager>.Instance.userDatas [sku + "_" + (string)Singleton <RaidBossManager>.Instance.mRaidBossEvent ["raid_id"]] + 1;
						}
					}
				}

				Singleton <PersistentDatasManager>.Instance.SaveUserDatas ();


				// If the purchase started from the castle battle menu with a retry pending, or
				// from the defeat popup, it returns to that menu. Otherwise it rebuilds the store
				// buttons in place.
				if ((lastMenu == typeof(CastleBattleMenu).Name && Singleton <CastleBattleManager>.Instance.wantToRetryFight)
					|| lastMenu == typeof(PopupCastleBattleDefeated).Name) {
					Singleton<MenuManager>.Instance.ShowMenu (lastMenu);
					Singleton<MenuManager>.Instance.HidePopup (this);

				} else {
					StartCoroutine (UpdateButtons ());
				}
			}).Catch((ex) => {
				Utility.LogError (" Error purchase " + ex.Message);
				Singleton<MenuManager>.Instance.UnlockMenu ();
				Singleton<MenuManager>.Instance.HideLoadingSprite ();
				var exept = (CotcException)ex;
				// A cancelled purchase ends quietly. Any other error opens Support and sends a
				// Crashlytics report.
				if((int)(exept.ErrorCode) == PromiseCancelledErrorCode)
				{
					return;
				}
				Singleton<GameManager>.Instance.WaitForConnection( delegate {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSdk.CotcSettings.Instance.Environments [CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Launch Purchase", string.Empty + exept.ErrorCode + " " + exept.Message, string.Empty + exept.StackTrace);
			});
		}

		public void OpenLegals () {
			Singleton<MenuManager>.Instance.ShowMenu(typeof(PageLegals).Name);
			Singleton<MenuManager>.Instance.HidePopup (this);
		}

		/// <summary>
		/// Sets the list's y to 0 and keeps x. z becomes 0 because the new Vector3 starts zeroed.
		/// </summary>
		public void ScrollToTop () {
			listContainer.localPosition = new Vector3 () {
				x = listContainer.localPosition.x,
				y = 0
			};
		}

		public override void BackTrigger() {
			base.BackTrigger ();
		}
		public static string scene = "Page_DIAMADD";
	}
}
