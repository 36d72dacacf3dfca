using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using TMPro;

namespace BraneBex
{
	/// <summary>
	/// Details of one weapon: an owned one (set user_weapon_id, then show the menu) with its level,
	/// lock and owner, or a catalogue one (ShowGlobalWeapon). The owner is changed through the
	/// characters list, which calls back SetOwnerMercenary.
	/// </summary>
	public class WeaponDetailsMenu : Page
	{
		private int mUserWeaponId = -1;
		public TMP_Text Name;
		public Text ATK;
		public Text HP;
		public Text Level;
		public Text Xp;
		public Text proc;
		public Text skillLevel;
		public Text rarityText;
		public Image fullscreen;
		public Image icon;
		public Toggle locked;
		public GameObject lockedImg;
		public GameObject ownerContainer;
		public ButtonCharacterList owner;

		private int mGlobalWeaponID = -1;
		bool mIsShowingGlobalWeapon = false;
		bool maxStats = false;

		/// <summary>
		/// Setting it shows that owned weapon on the next Enter.
		/// </summary>
		public int user_weapon_id
		{
			get { return mUserWeaponId; }
			set
			{
				mUserWeaponId = value;
				mIsShowingGlobalWeapon = false;
				mGlobalWeaponID = -1;
			}
		}

		public override void Awake()
		{
			nameID = MenuManager.WEAPONS_DETAILS_MENU;

			base.Awake();

			fullscreen.sprite = null;
			icon.sprite = null;
		}

		public override void Leave()
		{
			base.Leave();
			fullscreen.sprite = null;
			icon.sprite = null;
		}

		public override void Enter()
		{
			base.Enter();
			Singleton<MenuManager>.Instance.HidePopup();
			UpdateContent();
		}

		public void ShowGlobalWeapon(int globalWeaponID, bool _maxStats = false, bool fromSpecial = false)
		{
			user_weapon_id = -1;
			mIsShowingGlobalWeapon = true;
			mGlobalWeaponID = globalWeaponID;
			maxStats = _maxStats;
			Singleton<MenuManager>.Instance.ShowMenu(this);
		}

		private PersistentDatasManager.Mercenary GetOwner()
		{
			if (user_weapon_id == -1)
			{
				return null;
			}
			return Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.userWeaponID == user_weapon_id);
		}

		public override void UpdateContent()
		{
			base.UpdateContent();
			PersistentDatasManager.Weapon weapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == user_weapon_id);
			if (!mIsShowingGlobalWeapon && weapon != null)
			{
				mGlobalWeaponID = weapon.weaponID;
			}
			WeaponsManager.Weapon globalWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == mGlobalWeaponID);
			if (globalWeapon == null)
			{
				return;
			}

			Name.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + globalWeapon.weapon_id.ToString("D2"));
			rarityText.text = globalWeapon.weapon_rarity;
			fullscreen.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + globalWeapon.weapon_id.ToString("D5"));
			icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_icon_" + globalWeapon.weapon_id.ToString("D5"));

			if (!mIsShowingGlobalWeapon && weapon != null)
			{
				// Seen once its details are opened; the list is saved only when it changes.
				weapon.isNew = 0;
				if (!Singleton<PersistentDatasManager>.Instance.mWeaponsNotNew.Contains(weapon.ID))
				{
					Singleton<PersistentDatasManager>.Instance.mWeaponsNotNew.Add(weapon.ID);
					Singleton<PersistentDatasManager>.Instance.saveWeaponsNotNew();
				}
				ATK.text = weapon.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
				HP.text = weapon.HP.ToString("N00", Utility.GetCurrentCultureInfo());
				Level.text = weapon.level.ToString();
				Xp.text = weapon.XP.ToString("N00", Utility.GetCurrentCultureInfo());
				proc.text = weapon.procRate + "%";
				skillLevel.text = weapon.skillLevel.ToString();
				locked.gameObject.SetActive(true);
				locked.isOn = weapon.isLocked;
				lockedImg.SetActive(weapon.isLocked);

				ownerContainer.SetActive(true);
				PersistentDatasManager.Mercenary mercenary = GetOwner();
				// State 7 makes a tap on the owner open the owner choice (ShowSelectOwner); no owner
				// leaves an empty tile with the same action.
				owner.UpdateInfos(mercenary != null ? mercenary.ID : -1, false, false, false, true, false, 7);
			}
			else
			{
				// Catalogue view: base stats, or the stats at max level.
				ATK.text = (maxStats ? Mathf.FloorToInt(globalWeapon.w_max_atk) : globalWeapon.weapon_atk).ToString("N00", Utility.GetCurrentCultureInfo());
				HP.text = (maxStats ? Mathf.FloorToInt(globalWeapon.w_max_hp) : globalWeapon.weapon_hp).ToString("N00", Utility.GetCurrentCultureInfo());
				Level.text = "1";
				Xp.text = "0";
				proc.text = globalWeapon.weapon_base_proc + "%";
				skillLevel.text = "1";
				locked.gameObject.SetActive(false);
				lockedImg.SetActive(false);
				ownerContainer.SetActive(false);
			}
		}

		/// <summary>
		/// [UI Callback] Locks or unlocks the owned weapon; the screen is redrawn on the reply.
		/// </summary>
		public void LockUnlockWeapon()
		{
			if (user_weapon_id != -1 && !mIsShowingGlobalWeapon)
			{
				Singleton<WeaponsManager>.Instance.LockUnlockWeapon(user_weapon_id);
			}
		}

		/// <summary>
		/// Opens the characters list to pick the owner of this weapon (list state 2, which only
		/// lets the weapon's class be picked and calls back SetOwnerMercenary).
		/// </summary>
		public void ShowSelectOwner()
		{
			if (user_weapon_id == -1 || mIsShowingGlobalWeapon)
			{
				return;
			}
			PersistentDatasManager.Mercenary current = GetOwner();
			CharBoxMenu.menuStateCharactersList = 2;
			CharactersListMenu list = (CharactersListMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.CHARACTERS_LIST_MENU);
			list.userMercenaryId = current != null ? current.ID : -1;
			list.PrepareSelectMercenaryForWeapon(user_weapon_id);
			Singleton<MenuManager>.Instance.ShowMenu(list);
		}

		/// <summary>
		/// Gives this weapon to a mercenary, or takes it from its owner with -1. A weapon moved to a
		/// new owner is first detached from the old one. The details come back on success.
		/// </summary>
		public void SetOwnerMercenary(int userMercenaryId)
		{
			PersistentDatasManager.Mercenary current = GetOwner();
			if (current != null && current.ID == userMercenaryId)
			{
				Singleton<MenuManager>.Instance.ShowMenu(this);
				return;
			}

			Callback_OperationDone attach = (bool success) =>
			{
				if (!success)
				{
					Singleton<GameManager>.Instance.WaitForConnection(null);
				}
				else if (userMercenaryId == -1)
				{
					Singleton<MenuManager>.Instance.ShowMenu(this);
				}
				else
				{
					Singleton<PersistentDatasManager>.Instance.SetWeaponForMercenary(CallbackAssignWeapon, userMercenaryId, user_weapon_id);
				}
			};

			if (current != null)
			{
				Singleton<PersistentDatasManager>.Instance.SetWeaponForMercenary(attach, current.ID, -1);
			}
			else
			{
				attach(true);
			}
		}

		private void CallbackAssignWeapon(bool success)
		{
			if (success)
			{
				Singleton<MenuManager>.Instance.ShowMenu(this);
			}
			else
			{
				Singleton<GameManager>.Instance.WaitForConnection(null);
			}
		}

		public override void BackTrigger()
		{
			if (!isReady || isLocked())
				return;

			if (lastMenu != string.Empty && lastMenu != MenuManager.CHARACTERS_LIST_MENU)
			{
				Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
			}
			else
			{
				Singleton<MenuManager>.Instance.ShowMenu(MenuManager.WEAPONS_LIST_MENU);
			}
		}
	}
}
