/*
 * Lets the player pick weapons to consume when forging the weapon in
 * WeaponsManager.userWeaponIDToForge, keeping the picks in the shared
 * WeaponsManager.Instance.userWeaponsIDsToConsume list. CreateList, toggling, removing and
 * select-all each refresh the selected/filtered counter and call ForgePriceAndGained for the gold
 * and XP preview. ClearSelection instead zeroes those texts itself. CreateList, toggling and
 * select-all also show containerSelectRarePlus when any pick has a rarity other than rarity_01.
 * ConfirmSelection and BackTrigger both go to ForgeMenu, and LoadAllWeapons accepts the inbox's
 * weapon messages on the server before reloading the inbox and weapons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class WeaponsListSelectMenu : WeaponsListBaseMenu
	{
		public Text nbSelected;

		public Text goldRequired;

		public Text XPGained;

		public Text skillXPGained;

		public GameObject containerSelectRarePlus;
	
		public WeaponsListSelectMenu()
		{

		}

		public override void Awake()
		{
			nameID = MenuManager.WEAPONS_LIST_SELECT_MENU;
			base.Awake();
			// menuState 5 is set after base.Awake, so it is the value that stays.
			menuState = 5;
			containerSelectRarePlus.SetActive(false);
		}

		public override void Enter()
		{
			// Counters are reset and the rarity container is hidden before base.Enter, so values
			// from a previous visit are not shown.
			goldRequired.text = "0";
			nbSelected.text = "0";
			skillXPGained.text = "+0";
			XPGained.text = "+0";
			containerSelectRarePlus.SetActive(false);

			base.Enter();
		}

		public override void Leave()
		{
			base.Leave();
			containerSelectRarePlus.SetActive(false);
		}

		public override IEnumerator CreateList()
		{
			// The base list is built first; the loops below then reconcile the shared pick list
			// with the rows.
			yield return StartCoroutine(base.CreateList());
			goldRequired.text = "0";
			XPGained.text = "0";
			skillXPGained.text = "0";
			for (int i = 0; i < this.scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < this.scrollAdapter.adapterParams.data[i].Count; j++)
				{
					WeaponScrollRectAdapter.sWeaponDatas weaponInfo = this.scrollAdapter.adapterParams.data[i][j];
					// Locked, owned or inactive weapons are made inactive and removed from the
					// picks; any row still in the picks is then shown selected.
					if (weaponInfo.userWeapon.isLocked || weaponInfo.ownerID != -1 || !weaponInfo.makeItActive)
					{
						weaponInfo.makeItActive = false;
						WeaponsManager.Instance.userWeaponsIDsToConsume.Remove(weaponInfo.userWeapon.ID);
					}
					if (WeaponsManager.Instance.userWeaponsIDsToConsume.Contains(weaponInfo.userWeapon.ID))
					{
						weaponInfo.isSelected = true;
					}
					// The weapon being forged can't consume itself: it is disabled, removed from
					// the picks and not counted in nbWeaponsFiltered, so the counter reads, say,
					// 3/11 rather than 3/12.
					if (WeaponsManager.Instance.userWeaponIDToForge == weaponInfo.userWeapon.ID)
					{
						weaponInfo.makeItActive = false;
						WeaponsManager.Instance.userWeaponsIDsToConsume.Remove(weaponInfo.userWeapon.ID);
						this.nbWeaponsFiltered--;
					}
				}
			}

			bool rarePlus = false;
			PersistentDatasManager.Weapon tempUserWeapon = null;
			WeaponsManager.Weapon tempWeapon = null;
			// Stops at the first pick whose rarity isn't rarity_01; ids missing from the user or
			// global weapon lists are skipped.
			foreach (int id in WeaponsManager.Instance.userWeaponsIDsToConsume)
			{
				tempUserWeapon = PersistentDatasManager.Instance.mUserWeapons.Find(((PersistentDatasManager.Weapon Item) => { return Item.ID == id; }));
				if (tempUserWeapon != null)
				{
					tempWeapon = WeaponsManager.Instance.weapons.Find(((WeaponsManager.Weapon Item) => { return Item.weapon_id == tempUserWeapon.weaponID; }));
					if (tempWeapon != null && tempWeapon.weapon_rarity != "rarity_01")
					{
						rarePlus = true;
						break;
					}
				}
			}
			containerSelectRarePlus.SetActive(rarePlus);
			nbSelected.text = WeaponsManager.Instance.userWeaponsIDsToConsume.Count + "/" + this.nbWeaponsFiltered;
			ForgePriceAndGained();
		}

		/// <summary>
		/// Toggles an id in the picks and returns true if it is now picked; the Contains check
		/// keeps an id from being added twice.
		/// </summary>
		public bool AddRemoveWeaponToFusion(int userWeaponID)
		{
			bool isSelected = false;
			if (WeaponsManager.Instance.userWeaponsIDsToConsume.Contains(userWeaponID))
			{
				WeaponsManager.Instance.userWeaponsIDsToConsume.Remove(userWeaponID);
			}
			else
			{
				WeaponsManager.Instance.userWeaponsIDsToConsume.Add(userWeaponID);
				isSelected = true;
			}
			bool rarePlus = false;
			PersistentDatasManager.Weapon tempUserWeapon = null;
			WeaponsManager.Weapon tempWeapon = null;
			foreach (int id in WeaponsManager.Instance.userWeaponsIDsToConsume)
			{
				tempUserWeapon = PersistentDatasManager.Instance.mUserWeapons.Find(((PersistentDatasManager.Weapon Item) => { return Item.ID == id; }));
				if (tempUserWeapon != null)
				{
					tempWeapon = WeaponsManager.Instance.weapons.Find(((WeaponsManager.Weapon Item) => { return Item.weapon_id == tempUserWeapon.weaponID; }));
					if (tempWeapon != null && tempWeapon.weapon_rarity != "rarity_01")
					{
						rarePlus = true;
						break;
					}
				}
			}
			containerSelectRarePlus.SetActive(rarePlus);
			nbSelected.text = WeaponsManager.Instance.userWeaponsIDsToConsume.Count + "/" + this.nbWeaponsFiltered;
			ForgePriceAndGained();

			return isSelected;
		}

		public void RemoveWeaponToFusion(int userWeaponID)
		{
			// Unlike AddRemoveWeaponToFusion, this does not recheck the rarity container.
			WeaponsManager.Instance.userWeaponsIDsToConsume.Remove(userWeaponID);
			nbSelected.text = WeaponsManager.Instance.userWeaponsIDsToConsume.Count + "/" + this.nbWeaponsFiltered;
			ForgePriceAndGained();
		}

		public void ClearSelection()
		{
			// Zeroes the preview texts directly rather than calling ForgePriceAndGained, then
			// refreshes the content.
			WeaponsManager.Instance.userWeaponsIDsToConsume.Clear();
			nbSelected.text = WeaponsManager.Instance.userWeaponsIDsToConsume.Count + "/" + this.nbWeaponsFiltered;
			containerSelectRarePlus.SetActive(false);
			goldRequired.text = "0";
			XPGained.text = "0";
			skillXPGained.text = "0";
			UpdateContent();
		}

		public void SelectAll()
		{
			// Rebuilds the picks from scratch with the same eligibility CreateList enforces:
			// unlocked, unowned, active and not the forge target.
			WeaponsManager.Instance.userWeaponsIDsToConsume.Clear();
			for (int i = 0; i < this.scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < this.scrollAdapter.adapterParams.data[i].Count; j++)
				{
					WeaponScrollRectAdapter.sWeaponDatas weaponInfo = this.scrollAdapter.adapterParams.data[i][j];
					if (!weaponInfo.userWeapon.isLocked && weaponInfo.ownerID == -1 && weaponInfo.makeItActive && WeaponsManager.Instance.userWeaponIDToForge != weaponInfo.userWeapon.ID)
					{
						weaponInfo.isSelected = true;
						WeaponsManager.Instance.userWeaponsIDsToConsume.Add(weaponInfo.userWeapon.ID);
					}
				}
			}
			// ForceRefresh is started but not awaited, so the counts below are computed right away
			// from the new picks.
			StartCoroutine(this.ForceRefresh());
			bool rarePlus = false;
			PersistentDatasManager.Weapon tempUserWeapon = null;
			WeaponsManager.Weapon tempWeapon = null;
			foreach (int id in WeaponsManager.Instance.userWeaponsIDsToConsume)
			{
				tempUserWeapon = PersistentDatasManager.Instance.mUserWeapons.Find(((PersistentDatasManager.Weapon Item) => { return Item.ID == id; }));
				if (tempUserWeapon != null)
				{
					tempWeapon = WeaponsManager.Instance.weapons.Find(((WeaponsManager.Weapon Item) => { return Item.weapon_id == tempUserWeapon.weaponID; }));
					if (tempWeapon != null && tempWeapon.weapon_rarity != "rarity_01")
					{
						rarePlus = true;
						break;
					}
				}
			}
			containerSelectRarePlus.SetActive(rarePlus);
			nbSelected.text = WeaponsManager.Instance.userWeaponsIDsToConsume.Count + "/" + this.nbWeaponsFiltered;
			ForgePriceAndGained();
		}

		public void ConfirmSelection()
		{
			MenuManager.Instance.ShowMenu(typeof(ForgeMenu).Name, (System.Action)null);
		}

		public void ForgePriceAndGained()
		{
			// Without a forge target (-1), nothing is computed and the preview texts stay as they
			// are.
			if (WeaponsManager.Instance.userWeaponIDToForge == -1)
			{
				return;
			}
			int[] level = new int[4];
			Bundle bundle = WeaponsManager.Instance.ComputeForgeLocally(WeaponsManager.Instance.userWeaponIDToForge, WeaponsManager.Instance.userWeaponsIDsToConsume, level);
			// Only a code of 200 updates the texts; any other code leaves the previous preview on
			// screen.
			if ((int)bundle["code"] == 200)
			{
				goldRequired.text = bundle["price"].AsString();
				XPGained.text = bundle["XP"].AsString();
				skillXPGained.text = bundle["skillXP"].AsString();
			}
		}

		public void LoadAllWeapons()
		{
			// Gathers the IDs of inbox messages whose weapon_id isn't -1 and sends them in one
			// acceptInboxMessage batch together with the anti-cheat token.
			int messageCount = PersistentDatasManager.Instance.mUserInbox.Count;
			Bundle batch = Bundle.CreateObject();
			batch["messageIDs"] = Bundle.CreateArray();
			for (int i = 0; i < messageCount; i++)
			{
				if (PersistentDatasManager.Instance.mUserInbox[i]["weapon_id"].AsInt() != -1)
				{
					batch["messageIDs"].Add((int)PersistentDatasManager.Instance.mUserInbox[i]["ID"]);
				}
			}
			batch["token"] = (Bundle)AntiCheatManager.Instance.token;
			// On failure the error is logged, the Support popup is shown once the connection wait
			// finishes, and the exception is reported to Crashlytics under the current
			// environment's name.
			CotCManager.Instance.Gamer.Batches.Run("acceptInboxMessage", batch).Catch((System.Exception ex) =>
			{
				CotcException exc = (CotcException)ex;
				Utility.LogError(string.Concat("Failed : ", exc.ErrorCode, " (", exc.HttpStatusCode, ")"));
				GameManager.Instance.WaitForConnection(delegate
				{
					MenuManager.Instance.ShowPopup(typeof(Support).Name, false, null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Accept Inbox Message", string.Empty + exc.ErrorCode + " " + exc.Message, exc.StackTrace);
			}).Done(delegate (Bundle result)
			{
				// After success, the inbox and then the user weapons are queued for reload in that
				// order, and UpdateContentCbk runs when the queue is done.
				ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserInbox));
				ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserWeapons));
				ResourceManager.Instance.StartLoadFunctionQueue(new Callback_OperationDone(MenuManager.Instance.UpdateContentCbk));
			});
		}

		public override void BackTrigger()
		{
			// Back is ignored while the menu isn't ready or is locked; otherwise it goes to
			// ForgeMenu just as ConfirmSelection does, leaving the picks untouched.
			if (!this.isReady || this.isLocked())
				return;
			MenuManager.Instance.ShowMenu(typeof(ForgeMenu).Name, (System.Action)null);
		}
	}
}
