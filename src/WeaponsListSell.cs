/*
 * Lets the player pick owned weapons to sell and shows an estimated gold total before the sale.
 * The list weaponsID is the single source of the selection; each change to it is mirrored into the
 * scroll adapter rows' isSelected flags and refreshes the count label, the gold label, the sell
 * button and the rare-or-higher panel. Enter must run before any pricing, since it derives
 * costBaseWeapon from the expense config. Selling goes through a confirmation popup and then a
 * server batch. A successful sale clears the selection and queues reloads of user data.
 */
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
	class WeaponsListSell : WeaponsListBaseMenu
	{
		public Text			nbSelected;
		public Text			costGold;
		public GameObject	containerSelectRarePlus;
		public Button		sellButton;
		public TextMeshProUGUI selectAllText;
		/// <summary>
		/// Selected user-weapon IDs, in selection order. AddRemoveWeapon toggles and SelectAll
		/// checks Contains, so an ID is never added twice.
		/// </summary>
		List<int>			weaponsID;
		/// <summary>
		/// Gold value that the rarity and level percentages apply to; 500 holds only until Enter
		/// recomputes it from the config.
		/// </summary>
		int					costBaseWeapon = 500;
		public override void	Awake()
		{
			nameID = MenuManager.WEAPONS_LIST_SELL;
			base.Awake();
			
			menuState = 3;
			
			weaponsID = new List<int>();
			
			containerSelectRarePlus.SetActive(false);
		}
		
		public override void	Enter()
		{
			// The selection survives when LastMenu is empty or when returning from the weapon
			// details screen; coming from any other menu starts a fresh selection.
			if (Singleton<MenuManager>.Instance.LastMenu != string.Empty
				&& Singleton<MenuManager>.Instance.LastMenu != MenuManager.WEAPONS_DETAILS_MENU)
			{
				weaponsID.Clear();
			}
			containerSelectRarePlus.SetActive(false);

			base.Enter();

			// Base cost is the "Recruit Pack x1" gold price divided by the configured divider,
			// floored; for example 1000 gold with divider 3 gives 333. A divider of 0 falls back
			// to halving, so 1000 gives 500.
			LitJson.JsonData item = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			// The divider is read as an int before being stored in a float, so any fractional
			// config value is truncated.
			float priceDiv = (int)Singleton<GameManager>.Instance.mGameExpenses["WeaponPackPriceDivider"][0]["WeaponPackPriceDivider"];
			if (priceDiv != 0)
				costBaseWeapon = Mathf.FloorToInt((int)item["Gold"] / priceDiv);
			else
				costBaseWeapon = Mathf.FloorToInt((int)item["Gold"] / 2f);

			UpdateSelectAllButtonText();
		}
		
		public override void	UpdateContent()
		{
			containerSelectRarePlus.SetActive(false);

			base.UpdateContent();
		}
		/// <summary>
		/// After the base list is built, selections are reconciled with the rows, then the total
		/// and labels are recomputed from the surviving IDs.
		/// </summary>
		public override IEnumerator CreateList()
		{
			yield return StartCoroutine(base.CreateList());
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					WeaponScrollRectAdapter.sWeaponDatas datas = scrollAdapter.adapterParams.data[i][j];
					
					// Locked weapons, weapons with an owner (ownerID not -1) and inactive rows
					// cannot be sold. They are forced inactive and dropped from the selection,
					// which prunes stale IDs kept across Enter.
					if (datas.userWeapon.isLocked || datas.ownerID != -1 || !datas.makeItActive)
					{
						datas.makeItActive = false;
						weaponsID.Remove(datas.userWeapon.ID);
					}
					if (weaponsID.Contains(datas.userWeapon.ID))
					{
						datas.isSelected = true;
					}
				}
			}

			bool							rarePlus = false;
			PersistentDatasManager.Weapon	userWeapon = null;
			WeaponsManager.Weapon			weapon = null;
			double levelCoeff = (double)Singleton<GameManager>.Instance.mGameExpenses["LevelPrice"][0]["Level"];
			int	price = 0;
			// Only IDs that resolve to both a user weapon and a catalog weapon add to the price;
			// unmatched IDs still count in the selected total.
			foreach (int id in weaponsID)
			{
				userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return (Item.ID == id); });
				if (userWeapon != null)
				{
					weapon = Singleton<WeaponsManager>.Instance.weapons.Find((WeaponsManager.Weapon Item) => { return (Item.weapon_id == userWeapon.weaponID); });
					if (weapon != null)
					{
						// rarityMapping gives a 1-based rarity rank, hence the minus one to index
						// the RarityPrice array.
						int rarityPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["RarityPrice"][Utility.rarityMapping[weapon.weapon_rarity] - 1]["Value"];
						double proportion = rarityPrice + levelCoeff * userWeapon.level;
						// Each weapon earns a percentage of the base cost, floored separately. For
						// example, rarity value 20, level coefficient 1.5 and level 10 give 35,
						// and 0.35 × 250 = 87.5, which floors to 87.
						price += (int)Math.Floor((double)(proportion / 100) * costBaseWeapon);
						// Any selected weapon above "rarity_01" turns on the rare-or-higher panel.
						if (weapon.weapon_rarity != "rarity_01")
						{
							rarePlus = true;
						}
					}
				}
			}
			containerSelectRarePlus.SetActive(rarePlus);
			nbSelected.text = weaponsID.Count + "/" + nbWeaponsFiltered;
			if (weaponsID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
			// The "N00" format prints the total with no decimals and culture-specific digit
			// grouping, for example 1234 becomes "1,234" in en-US.
			costGold.text = price.ToString("N00", Utility.GetCurrentCultureInfo());
		}
		
		private void UpdateSelectAllButtonText()
		{
			// A negative rarity filter picks the "UI/BTN_ALL_CR" term. Any other filter, including
			// 0, picks "UI/BTN_ALL".
			if (mRarityFilter < 0)
				selectAllText.text = LocalizationManager.GetTermTranslation("UI/BTN_ALL_CR");
			else
				selectAllText.text = LocalizationManager.GetTermTranslation("UI/BTN_ALL"); 
		}
		
		public override void ApplyFilter(int rarityFilter)
		{
			base.ApplyFilter(rarityFilter);
			
			UpdateSelectAllButtonText();
		}
		
		public override void	Leave()
		{
			base.Leave();
			containerSelectRarePlus.SetActive(false);
		}
	
		/// <summary>
		/// Toggles one weapon in or out of the selection and returns true when it is now selected,
		/// after refreshing the labels and the price from the whole list.
		/// </summary>
		public bool	AddRemoveWeapon(int userWeaponID)
		{
			bool	hasBeenSelected = false;
			if (weaponsID.Contains(userWeaponID))
			{
				weaponsID.Remove(userWeaponID);
			}
			else
			{
				weaponsID.Add(userWeaponID);
				hasBeenSelected = true;
			}
			nbSelected.text = weaponsID.Count + "/" + nbWeaponsFiltered;
			if (weaponsID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
			bool							rarePlus = false;
			PersistentDatasManager.Weapon	userWeapon = null;
			WeaponsManager.Weapon			weapon = null;
			double levelCoeff = (double)Singleton<GameManager>.Instance.mGameExpenses["LevelPrice"][0]["Level"];
			int	price = 0;
			foreach (int id in weaponsID)
			{
				userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return (Item.ID == id); });
				if (userWeapon != null)
				{
					weapon = Singleton<WeaponsManager>.Instance.weapons.Find((WeaponsManager.Weapon Item) => { return (Item.weapon_id == userWeapon.weaponID); });
					if (weapon != null)
					{
						int rarityPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["RarityPrice"][Utility.rarityMapping[weapon.weapon_rarity] - 1]["Value"];
						double proportion = rarityPrice + levelCoeff * userWeapon.level;
						price += (int)Math.Floor((double)(proportion / 100) * costBaseWeapon);
						if (weapon.weapon_rarity != "rarity_01")
						{
							rarePlus = true;
						}
					}
				}
			}
			costGold.text = price.ToString("N00", Utility.GetCurrentCultureInfo());
			containerSelectRarePlus.SetActive(rarePlus);
			// Only the first row whose user weapon ID matches gets its flag updated. The return
			// value is the same whether or not a row is found.
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					WeaponScrollRectAdapter.sWeaponDatas datas = scrollAdapter.adapterParams.data[i][j];

					if (datas.userWeapon.ID == userWeaponID)
					{
						datas.isSelected = hasBeenSelected;
						return (hasBeenSelected);
					}
				}
			}
			return (hasBeenSelected);
		}
		
		public void Sell()
		{
			// The "xX" placeholder in the popup body is replaced by the gold text currently shown,
			// so the popup repeats the estimate.
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

			popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Sell_Weapon_Title"), LocalizationManager.GetTermTranslation("PopUps/Sell_Weapon_Body").Replace("xX", costGold.text), LocalizationManager.GetTermTranslation("PopUps/Sell_Weapon_Button_A"), LocalizationManager.GetTermTranslation("PopUps/Sell_Weapon_Button_B"));
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.buttonLeft.gameObject.SetActive(true);
			// Old listeners are removed first so that reopening the popup does not stack several
			// Sell(true) calls on one click.
			popupScript.buttonLeft.onClick.RemoveAllListeners();
			popupScript.buttonLeft.onClick.AddListener(() =>
			{
				Sell(true);
			});
			popupScript.SetCallbackRight(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}
		
		/// <summary>
		/// With sellIt true the server performs the sale. With false the same batch runs without
		/// selling, and the returned price replaces the gold label.
		/// </summary>
		void Sell(bool sellIt = false)
		{
			if (sellIt)
            {
                // The menu is locked only for a real sale; the price-only path leaves it usable.
                Singleton<MenuManager>.Instance.LockMenu();
            }

            // Run a batch
            var bundle = CotcSdk.Bundle.CreateObject();
            bundle["sellIt"] = sellIt;
            bundle["weaponsIDs"] = CotcSdk.Bundle.CreateArray();
            foreach (int id in weaponsID)
            {
                bundle["weaponsIDs"].Add(id);
            }
			// Every request carries the current anti-cheat token alongside the selected IDs.
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("sellWeapon", bundle)
                .Catch(ex =>
                {
                    // On failure, the error is logged, the Support popup opens once the connection
                    // is back, and the failure is reported to Crashlytics under the selected
                    // environment name.
                    var cotcEx = (CotcSdk.CotcException)ex;
                    Utility.LogError("Failed : " + cotcEx.ErrorCode + " (" + cotcEx.HttpStatusCode +")");
                    Singleton<GameManager>.Instance.WaitForConnection(delegate ()
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});
                    Fabric.Crashlytics.Crashlytics.RecordCustomException(
                        CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Sell Weapon",
                        string.Empty + cotcEx.ErrorCode + " " + cotcEx.Message,
                        cotcEx.StackTrace
                    );
                })
                .Done((result) =>
                {
                    // CheckGameState sees every response code. Its result only matters when the
                    // code is not 200.
                    bool needWait = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
                    if ((int)result["code"] == 200)
                    {
						// After a confirmed sale, the selection is cleared and user config,
						// weapons and achievements are reloaded in that order before
						// UpdateContentCbk refreshes menus. The scroll is then reset to the top.
						if (sellIt && (bool)result["isSold"])
						{
							Singleton<MenuManager>.Instance.HidePopup();
							Clear();
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserConfig));
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserWeapons));
							Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserAchievements));
							Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(new Callback_OperationDone(Singleton<MenuManager>.Instance.UpdateContentCbk));
							int price = (int)result["price"];
							Singleton<GameManager>.Instance.googleAnalytics.LogEvent("WEAPONS", "SELL", "GAIN", price);
							scrollList.contentPanel.localPosition = new Vector3(0, 0, 0);
							sellButton.interactable = false;
						}
						else
						{
							// The server price is shown as given, without the culture formatting
							// that the local estimate uses.
							costGold.text = result["price"].AsString();
						}
                    }
                    else if (needWait == true)
                    {
						// A non-200 code that CheckGameState flags waits for the connection with
						// no follow-up callback.
						Singleton<GameManager>.Instance.WaitForConnection(null);
                    }
                });
		}
		
		/// <summary>
		/// Resets the selection and every dependent label before UpdateContent rebuilds the list,
		/// so the rows no longer show stale selections.
		/// </summary>
		public void	Clear()
		{
			weaponsID.Clear();
			nbSelected.text = weaponsID.Count + "/" + nbWeaponsFiltered;
			costGold.text = "0";
			containerSelectRarePlus.SetActive(false);
			sellButton.interactable = false;
			UpdateContent();
		}
		
		/// <summary>
		/// Adds every eligible row to the existing selection without removing anything, then
		/// recomputes the totals over all selected IDs.
		/// </summary>
		public void	SelectAll()
		{
			PersistentDatasManager.Weapon userWeapon = null;
			WeaponsManager.Weapon weapon = null;
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					WeaponScrollRectAdapter.sWeaponDatas datas = scrollAdapter.adapterParams.data[i][j];
					
					// Eligible rows are unlocked, unowned, active, not yet selected, and have both
					// oneMoreATK and oneMoreHP at zero.
					if (!datas.userWeapon.isLocked && datas.ownerID == -1 && datas.makeItActive &&
						!weaponsID.Contains(datas.userWeapon.ID) && datas.userWeapon.oneMoreATK == 0 && datas.userWeapon.oneMoreHP == 0)
					{
						// A positive rarity filter allows any rarity. Otherwise only weapons with
						// a rarity rank of 2 or lower are taken.
						if (mRarityFilter > 0 || Utility.rarityMapping[datas.globalWeapon.weapon_rarity] <= 2)
						{
							datas.isSelected = true;
							weaponsID.Add(datas.userWeapon.ID);
						}
					}
				}
			}
			
			// The row flags were changed directly on the adapter data, so the list is refreshed to
			// show them.
			StartCoroutine(ForceRefresh());
			
			bool							rarePlus = false;
			double levelCoeff = (double)Singleton<GameManager>.Instance.mGameExpenses["LevelPrice"][0]["Level"];
			int	price = 0;
			foreach (int id in weaponsID)
			{
				userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return (Item.ID == id); });
				if (userWeapon != null)
				{
					weapon = Singleton<WeaponsManager>.Instance.weapons.Find((WeaponsManager.Weapon Item) => { return (Item.weapon_id == userWeapon.weaponID); });
					if (weapon != null)
					{
						int rarityPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["RarityPrice"][Utility.rarityMapping[weapon.weapon_rarity] - 1]["Value"];
						double proportion = rarityPrice + levelCoeff * userWeapon.level;
						price += (int)Math.Floor((double)(proportion / 100) * costBaseWeapon);
						if (weapon.weapon_rarity != "rarity_01")
						{
							rarePlus = true;
						}
					}
				}
			}
			nbSelected.text = weaponsID.Count + "/" + nbWeaponsFiltered;
			if (weaponsID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
			costGold.text = price.ToString("N00", Utility.GetCurrentCultureInfo());
			containerSelectRarePlus.SetActive(rarePlus);
        }

		/// <summary>
		/// Accepts every inbox message that carries a weapon in one batch, then reloads the inbox
		/// and the weapons before refreshing menu content.
		/// </summary>
		public void LoadAllWeapons()
		{
			int count = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;
			var bundle = CotcSdk.Bundle.CreateObject();
			bundle["messageIDs"] = CotcSdk.Bundle.CreateArray();
			for (int i = 0; i < count; ++i)
			{
				// A weapon_id of -1 marks a message without a weapon, so it is not accepted here.
				if (Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["weapon_id"].AsInt() != -1)
				{
					bundle["messageIDs"].Add((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"]);
				}
			}
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run("acceptInboxMessage", bundle)
				.Catch(ex =>
				{
					var cotcEx = (CotcSdk.CotcException)ex;
					Utility.LogError("Failed : " + cotcEx.ErrorCode + " (" + cotcEx.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection(delegate ()
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});
					Fabric.Crashlytics.Crashlytics.RecordCustomException(
						CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Accept Inbox Message",
						string.Empty + cotcEx.ErrorCode + " " + cotcEx.Message,
						cotcEx.StackTrace
					);
				})
				.Done((result) =>
				{
					// The reloads are queued without checking the result code, so they run on any
					// successful response.
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserInbox));
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserWeapons));
					Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(new Callback_OperationDone(Singleton<MenuManager>.Instance.UpdateContentCbk));
				});
		}
	}
}
