/*
 * Shows a weapon list that either browses weapons or, when WeaponBoxMenu.menuStateWeapons is 6,
 * picks a weapon for the mercenary open in CharacterDetailsMenu. In that state CreateList fills
 * the mercenary panel and stores its character in comparerMatch for PreSorting. It then previews
 * the equipped weapon through PrepareSelectWeapon and marks each list row as selected, disabled or
 * skill-matching. BackTrigger in that state sends the chosen id to
 * PersistentDatasManager.SetWeaponForMercenary, whose result comes back in CallbackAssignWeapon.
 * Outside state 6, Leave clears the preview and puts the shared state back to 1.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class WeaponsListMenu : WeaponsListBaseMenu
	{
		public GameObject PopupSelection;

		public ButtonCharacterList mercenaryInfos;

		public ButtonWeaponList weaponInfos;

		public Text mercenaryATK;

		public Text mercenaryHp;

		public Text mercenaryProcS1;

		public Text mercenaryProcS2;

		public GameObject slotProcS1;

		public GameObject slotProcS2;

		public Text weaponATK;

		public Text weaponHP;

		public Text weaponProcS1;

		public Text weaponProcS2;

		/// <summary>
		/// Ranks global weapon ids by how many weapon families they share with the assigned
		/// character; its characterAssigned is filled in CreateList and read during PreSorting's
		/// sort.
		/// </summary>
		private MyWeaponComparerMatch comparerMatch = new MyWeaponComparerMatch();

		public WeaponsListMenu()
		{

		}

		/// <summary>
		/// In state 6 the list is ordered by weapon id through comparerMatch, descending, so
		/// weapons with more family matches come first; that order then goes to the base sorting.
		/// In any other state the base sorting gets the list unchanged.
		/// </summary>
		protected override IOrderedEnumerable<PersistentDatasManager.Weapon> PreSorting(List<PersistentDatasManager.Weapon> orderWeapons)
		{
			if (WeaponBoxMenu.menuStateWeapons == 6)
			{
				return base.PreSorting(System.Linq.Enumerable.OrderByDescending(orderWeapons, ((PersistentDatasManager.Weapon Item) => { return Item.weaponID; }), comparerMatch));
			}
			return base.PreSorting(orderWeapons);
		}

		public override void Awake()
		{
			// nameID is set before base.Awake so the base class already has it during that call;
			// menuState is set afterwards, so 1 is the value left in place.
			nameID = MenuManager.WEAPONS_LIST_MENU;
			base.Awake();
			menuState = 1;
		}

		public override void Leave()
		{
			base.Leave();
			// Only outside state 6 does leaving clear the weapon preview and reset the shared
			// state to 1; in state 6 the state is kept.
			if (WeaponBoxMenu.menuStateWeapons != 6)
			{
				RemoveWeapon();
				WeaponBoxMenu.menuStateWeapons = 1;
			}
			weaponInfos.icon.sprite = null;
			mercenaryInfos.ResetInfos();
		}

		public override void Enter()
		{
			base.Enter();
		}

		public override IEnumerator CreateList()
		{
			// Both preview bonuses start at +0 on every path; PrepareSelectWeapon overwrites them
			// when a matching weapon exists.
			weaponATK.text = "+0";
			weaponHP.text = "+0";
			if (WeaponBoxMenu.menuStateWeapons == 6)
			{
				PopupSelection.SetActive(true);
				CharacterDetailsMenu menuDetails = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
				// Finds the mercenary whose ID equals the one open in CharacterDetailsMenu; if
				// none matches, the mercenary panel and comparerMatch are not refreshed.
				PersistentDatasManager.Mercenary mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find(((PersistentDatasManager.Mercenary Item) => { return Item.ID == menuDetails.user_mercenary_id; }));
				if (mercenary != null)
				{
					// N00 formats with group separators and no decimals in the current culture,
					// e.g. 12345 shows as 12,345 in an English culture.
					mercenaryATK.text = mercenary.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
					mercenaryHp.text = mercenary.HP.ToString("N00", Utility.GetCurrentCultureInfo());
					mercenaryInfos.UpdateInfos(mercenary, false, false, true, true);
					mercenaryInfos.canPress = false;
					mercenaryInfos.gameObject.SetActive(true);
					mercenaryInfos.zonePictoTeam.gameObject.SetActive(false);
					mercenaryInfos.zonePictoNew.gameObject.SetActive(false);
					mercenaryInfos.zonePictoLocked.gameObject.SetActive(false);
					// The base proc value is a fraction turned into a whole percent and truncated,
					// so 0.155 becomes 15. Both skill slots show this same value, and a slot is
					// hidden when its skill id is 0.
					int procTxt = (int)(100.0f * mercenaryInfos.globalCharacter.merc_base_proc_value);
					if (mercenaryInfos.globalCharacter.merc_skill_id1 != 0)
					{
						this.slotProcS1.SetActive(true);
						this.mercenaryProcS1.text = procTxt + "%";
					}
					else
					{
						this.slotProcS1.SetActive(false);
					}
					if (mercenaryInfos.globalCharacter.merc_skill_id2 != 0)
					{
						this.slotProcS2.SetActive(true);
						this.mercenaryProcS2.text = procTxt + "%";
					}
					else
					{
						this.slotProcS2.SetActive(false);
					}
					// Compare dereferences characterAssigned, so it has to be set before any sort
					// that uses comparerMatch.
					this.comparerMatch.characterAssigned = mercenaryInfos.globalCharacter;
					weaponInfos.user_weapon_id = mercenary.userWeaponID;
				}
				// Previews the weapon currently recorded for the mercenary.
				PrepareSelectWeapon(weaponInfos.user_weapon_id);

				// Waits for the base list to be built so that the rows adjusted below exist.
				yield return StartCoroutine(base.CreateList());
				for (int i = 0; i < this.scrollAdapter.adapterParams.data.Count; i++)
				{
					for (int j = 0; j < this.scrollAdapter.adapterParams.data[i].Count; j++)
					{
						WeaponScrollRectAdapter.sWeaponDatas weaponInfo = this.scrollAdapter.adapterParams.data[i][j];
						// Rows outside the active rarity filter are left untouched; a filter of 3,
						// for instance, only processes rows whose rarity is rarity_03.
						if (this.mRarityFilter != -1 && weaponInfo.globalWeapon.weapon_rarity != "rarity_0" + this.mRarityFilter)
						{
							continue;
						}
						// The equipped weapon is marked selected and forced active, though the
						// class and owner checks below can still deactivate it.
						if (weaponInfo.userWeapon.ID == weaponInfos.user_weapon_id)
						{
							weaponInfo.isSelected = true;
							weaponInfo.makeItActive = true;
						}
						else
						{
							weaponInfo.isSelected = false;
						}
						// A row stays usable only if its class equals the mercenary's.
						// matchSkillsNumber counts families 1 and 2 that match and are non-zero,
						// giving 0 to 2, the same rule Compare uses.
						if (weaponInfo.globalWeapon.class_id == mercenaryInfos.globalCharacter.class_id)
						{

							int matchSkillsNumber = 0;
							if (weaponInfo.globalWeapon.m_weapon_family1 == mercenaryInfos.globalCharacter.m_weapon_family1 && weaponInfo.globalWeapon.m_weapon_family1 != 0)
							{
								matchSkillsNumber++;
							}
							if (weaponInfo.globalWeapon.m_weapon_family2 == mercenaryInfos.globalCharacter.m_weapon_family2 && weaponInfo.globalWeapon.m_weapon_family2 != 0)
							{
								matchSkillsNumber++;
							}
							weaponInfo.matchSkillsNumber = matchSkillsNumber;

							// A weapon owned by another mercenary (ownerID neither -1 nor this
							// mercenary) is shown but disabled.
							if (weaponInfo.ownerID != -1 && weaponInfo.ownerID != this.mercenaryInfos.user_mercenary_id)
							{
								weaponInfo.makeItActive = false;
							}
						}
						else
						{
							weaponInfo.makeItActive = false;
						}
					}
				}
			}
			else
			{
				PopupSelection.SetActive(false);
				yield return StartCoroutine(base.CreateList());
			}
		}

		public void PrepareSelectWeapon(int userWeaponId)
		{
			// The id is cleared first; if the user weapon list is null, the method stops here and
			// the texts keep their previous values.
			weaponInfos.user_weapon_id = -1;
			if (null == PersistentDatasManager.Instance.mUserWeapons)
			{
				return;
			}

			PersistentDatasManager.Weapon weaponInfo = PersistentDatasManager.Instance.mUserWeapons.Find(((PersistentDatasManager.Weapon Item) => { return Item.ID == userWeaponId; }));

			if (weaponInfo != null)
			{
				// Each extra bonus is the upgrade count capped at its maximum, times its
				// coefficient; e.g. 7 upgrades with a cap of 5 and a coefficient of 10 add 50.
				int oneMoreATKBonus = Mathf.Min(weaponInfo.oneMoreATK, WeaponsManager.oneMoreATKMax) * WeaponsManager.oneMoreATKCoeff;
				int oneMoreHPBonus = Mathf.Min(weaponInfo.oneMoreHP, WeaponsManager.oneMoreHPMax) * WeaponsManager.oneMoreHPCoeff;
				weaponATK.text = "+" + (weaponInfo.ATK + oneMoreATKBonus).ToString("N00", Utility.GetCurrentCultureInfo());
				weaponHP.text = "+" + (weaponInfo.HP + oneMoreHPBonus).ToString("N00", Utility.GetCurrentCultureInfo());
				weaponInfos.gameObject.SetActive(true);
				weaponInfos.UpdateInfos(weaponInfo, false, false);
				weaponInfos.pictoNew.gameObject.SetActive(false);
				if (this.mercenaryInfos != null)
				{
					// A slot shows the weapon's procRate only when the character's family for that
					// slot is non-zero and equals the weapon's family; otherwise it shows +0%.
					if (this.mercenaryInfos.globalCharacter != null && this.mercenaryInfos.globalCharacter.m_weapon_family1 != 0 && this.mercenaryInfos.globalCharacter.m_weapon_family1 == this.weaponInfos.globalWeapon.m_weapon_family1)
					{
						this.weaponProcS1.text = "+" + weaponInfo.procRate + "%";
					}
					else
					{
						this.weaponProcS1.text = "+0%";
					}
					if (this.mercenaryInfos.globalCharacter != null && this.mercenaryInfos.globalCharacter.m_weapon_family2 != 0 && this.mercenaryInfos.globalCharacter.m_weapon_family2 == this.weaponInfos.globalWeapon.m_weapon_family2)
					{
						this.weaponProcS2.text = "+" + weaponInfo.procRate + "%";
					}
					else
					{
						this.weaponProcS2.text = "+0%";
					}
				}
			}
			else
			{
				// No matching weapon, including the -1 passed by RemoveWeapon, hides the weapon
				// panel and zeroes every preview text.
				if (this.weaponInfos != null)
				{
					weaponInfos.user_weapon_id = -1;
					weaponInfos.gameObject.SetActive(false);
				}
				weaponATK.text = "+0";
				weaponHP.text = "+0";
				this.weaponProcS1.text = "+0%";
				this.weaponProcS2.text = "+0%";
			}
		}

		public void ConfirmWeaponSelection()
		{
			CharacterDetailsMenu menuDetails = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
			// The assignment completes asynchronously in CallbackAssignWeapon; the id is cleared
			// as soon as the request is issued.
			PersistentDatasManager.Instance.SetWeaponForMercenary(CallbackAssignWeapon, menuDetails.user_mercenary_id, weaponInfos.user_weapon_id);
			weaponInfos.user_weapon_id = -1;
		}

		public void CallbackAssignWeapon(bool success)
		{
			// On success this returns to the menu shown before this one; on failure it defers to
			// GameManager's connection wait.
			if (success)
			{
				MenuManager.Instance.ShowMenu(this.lastMenu, (System.Action)null);
			}
			else
			{
				GameManager.Instance.WaitForConnection(null);
			}
		}

		public void RemoveWeapon()
		{
			PrepareSelectWeapon(-1);
		}

		public override void BackTrigger()
		{
			// Back input is ignored while the menu isn't ready or is locked; in state 6, going
			// back confirms the selection instead of leaving directly.
			if (!this.isReady || this.isLocked()) {
				return;
			}
			if (WeaponBoxMenu.menuStateWeapons == 6)
			{
				ConfirmWeaponSelection();
			}
			else
			{
				MenuManager.Instance.ShowMenu(typeof(WeaponBoxMenu).Name, null);
			}
		}

		public class MyWeaponComparerMatch : IComparer<int>
		{
			public CharacterManager.Character characterAssigned;

			public MyWeaponComparerMatch()
			{

			}

			/// <summary>
			/// Returns 1 when weapon A has more family matches with characterAssigned than B, -1
			/// when fewer and 0 when equal. A weapon only earns matches when its class equals the
			/// character's.
			/// </summary>
			public int Compare(int weaponIDA, int weaponIDB)
			{

				WeaponsManager.Weapon weaponA = WeaponsManager.Instance.weapons.Find(((WeaponsManager.Weapon Item) => { return Item.weapon_id == weaponIDA; }));
				WeaponsManager.Weapon weaponB = WeaponsManager.Instance.weapons.Find(((WeaponsManager.Weapon Item) => { return Item.weapon_id == weaponIDB; }));
				int weaponAMatchesNumber = 0;
				int weaponBMatchesNumber = 0;
				// An id missing from WeaponsManager compares as smaller, so under
				// OrderByDescending it sinks to the end; if both are missing, A is treated as the
				// smaller one.
				if (weaponA == null)
				{
					Utility.LogError("WARNING: Weapon not found id " + weaponIDA);
					return -1;
				}
				if (weaponB == null)
				{
					Utility.LogError("WARNING: Weapon not found id " + weaponIDB);
					return 1;
				}
				if (weaponA.class_id == this.characterAssigned.class_id)
				{
					if (weaponA.m_weapon_family1 == this.characterAssigned.m_weapon_family1 && weaponA.m_weapon_family1 != 0)
					{
						weaponAMatchesNumber++;
					}
					if (weaponA.m_weapon_family2 == this.characterAssigned.m_weapon_family2 && weaponA.m_weapon_family2 != 0)
					{
						weaponAMatchesNumber++;
					}
				}
				if (weaponB.class_id == this.characterAssigned.class_id)
				{
					if (weaponB.m_weapon_family1 == this.characterAssigned.m_weapon_family1 && weaponB.m_weapon_family1 != 0)
					{
						weaponBMatchesNumber++;
					}
					if (weaponB.m_weapon_family2 == this.characterAssigned.m_weapon_family2 && weaponB.m_weapon_family2 != 0)
					{
						weaponBMatchesNumber++;
					}
				}
				if (weaponAMatchesNumber == weaponBMatchesNumber)
				{
					return 0;
				}
				else if (weaponAMatchesNumber > weaponBMatchesNumber)
				{
					return 1;
				}
				return -1;
			}
		}
	}
}
