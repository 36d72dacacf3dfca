/*
 * Runs the weapon fusion screen: the player picks one weapon to upgrade, then other weapons and
 * four kinds of ore to consume, and sees a preview of the outcome before a reveal animation plays.
 * The selection lives in WeaponsManager as userWeaponIDToForge, userWeaponsIDsToConsume and
 * nbOreType. Clear resets the consumables, and each ore or weapon change ends with Forge(false),
 * which recomputes price and gains through ComputeForgeLocally. Animator event methods drive the
 * reveal: AnimRevealEnded loads the previewed gains into counters, and the UpdateStats coroutine
 * uses them up while it fills the level sliders. When UpdateStats finishes it sets
 * haveSeenAnimation, and a tap in Update then closes the reveal and restores the idle effects.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine.SceneManagement;
using System;
using I2.Loc;
using TMPro;

namespace BraneBex
{
	/// <summary>
	/// Most methods below dereference the inspector-assigned references without null checks;
	/// SkillUpCampaign is the one reference that is null-checked.
	/// </summary>
	public class ForgeMenu : Page
	{
		/// <summary>
		/// The new modifier hides the inherited static scene field, so this page reports its own
		/// scene name.
		/// </summary>
		new public static string scene = "Page_FUSION";

		public TMP_Text weaponName;
		public Image iconProfession;

		public Text currentLevel;
		public Text weaponATK;
        public Text weaponHP;
		public Text currentSkillLevel;

		public Text gainLevel;
		public Text gainSkillLevel;
		/// <summary>
		/// Level gain from the latest Forge preview. Clear does not reset it, so UpdateStats can
		/// still read it after AnimRevealEnded clears the selection.
		/// </summary>
		private int gainLvl;
		private int gainSkillLvl;
		public Text gainProc;
		/// <summary>
		/// Proc-rate gain from the preview, in percent points.
		/// </summary>
		private int gainProcInt;
		/// <summary>
		/// The HP, ATK and extra-stat gains are stored by Forge. UpdateStats subtracts gainATK and
		/// gainHP to rebuild the stats the weapon had before the fusion.
		/// </summary>
		private int gainHP;
		private int gainATK;
		private int gainOneMoreATK;
		private int gainOneMoreHP;

		/// <summary>
		/// Captured by UpdateContent before the fusion as a 0–100 percentage. UpdateStats uses
		/// these values as the starting positions of the sliders.
		/// </summary>
		private float previousXPNormalized;
		private float previousSkillXPNormalized;

		public GameObject notifOreWarning;

		public Text gold;
		/// <summary>
		/// Price of the previewed fusion. WantForgeWeapon compares it with the player's gold, so it
		/// is only correct after Forge has run.
		/// </summary>
		private int goldCost;

		public Image weaponFullscreen;
		/// <summary>
		/// Both arrays are indexed by ore type 0–3. fxOres also has a fifth entry, index 4, for the
		/// slot of consumed weapons.
		/// </summary>
		public GameObject[] nbOresSlot;
		public GameObject[] fxOres;

		public GameObject slotWeaponAdd;
		public Text nbWeaponsUsed;			
		private bool isForged;
		public GameObject SkillUpCampaign;

		public GameObject slotGainSkillLevel;
		public GameObject slotGainLevel;
		public GameObject gainLevelTitle;
		public GameObject gainSkillLevelTitle;

		public GameObject buttonSKip;
		public Button buttonForge;
		public Animator animLevitation;
		public ParticleSystem magicRune;
		public GameObject extremeBoost;
		public GameObject superBoost;

		/// <summary>
		/// Set by StartOreSelection(InputField). It must be set before StartOreSelection(int) or
		/// SetOreCount runs, and SetOreCount nulls it again.
		/// </summary>
		private InputField currentInputField;

		/// <summary>
		/// Level-ups still to animate. AnimRevealEnded loads these counters, UpdateStats decrements
		/// them, and SkipAnimLevelUp zeroes them so the loops exit.
		/// </summary>
		private int countNbLevelUp;
		private int countNbSkillLevelUp;
		/// <summary>
		/// Set when UpdateStats fires LEVELUP and cleared by AnimLevelUpEnded. The coroutine waits
		/// while it is true.
		/// </summary>
		private bool animLevelUpPlaying;
		private bool skipActive;

		public Slider levelSlider;
		public Text levelUpValue;

		public Slider skillLevelSlider;
		public Text skillLevelUpValue;

		public Text levelStats2;
		public Text skillLevelStats2;
		public Text atkStats2;
		public Text hpStats2;
		public Text procStats2;
		public TMP_Text nameStats2;
		public Image profStats2;

		/// <summary>
		/// Becomes true when UpdateStats finishes. Update then waits for a tap, and SkipAnimLevelUp
		/// ignores input once it is set.
		/// </summary>
		private bool haveSeenAnimation;


		/// <summary>
		/// Setting true also turns off emission on every particle system in particleSystems.
		/// Setting false does not turn it back on; Update does that when the reveal closes.
		/// </summary>
		public bool mIsForged
		{
			get
			{
				return isForged;
			}
			set
			{
				isForged = value;
				if (value)
				{
					foreach (ParticleSystem particle in particleSystems)
					{
						ParticleSystem.EmissionModule emissionModulePartcile = particle.emission;
						emissionModulePartcile.enabled = false;
					}

				}
			}
		}

		/// <summary>
		/// Sets the page identifier to the class name before base setup, and starts with no
		/// fullscreen weapon sprite.
		/// </summary>
		public override void Awake()
		{
			nameID = typeof(ForgeMenu).Name;
			base.Awake();

			weaponFullscreen.sprite = null;
		}

		/// <summary>
		/// Rune and levitation effects stay off until Enter. Each boost label's text component is
		/// enabled only when its object is active.
		/// </summary>
		public override void Start()
		{
			base.Start();

			var emm = magicRune.emission;
			emm.enabled = false;
			magicRune.gameObject.SetActive(false);
			animLevitation.enabled = false;
			extremeBoost.transform.GetComponent<TMP_Text>().enabled = extremeBoost.activeSelf;
			superBoost.transform.GetComponent<TMP_Text>().enabled = superBoost.activeSelf;
		}

		/// <summary>
		/// UpdateContent runs before mIsForged is reset, so if a reveal is still flagged this
		/// refresh returns early and the previous content stays.
		/// </summary>
		public override void Enter()
		{
			base.Enter();
			this.UpdateContent();
			this.mIsForged = false;
			// Passes WeaponXpBoost as a callback, which gets a bool saying whether the boost is
			// active.
			EventManager.Instance.getWeaponXpBoost(WeaponXpBoost);
			skipActive = false;
			haveSeenAnimation = false;
			animLevitation.enabled = true;
			var emm = magicRune.emission;
			emm.enabled = true;
			magicRune.gameObject.SetActive(true);
			notifOreWarning.SetActive(false);

		}
		/// <summary>
		/// Shows or hides the boost banner according to the flag it receives. A missing banner
		/// reference is ignored.
		/// </summary>
		void WeaponXpBoost(bool actif)
		{
			if (SkillUpCampaign != null)
			{
				SkillUpCampaign.SetActive(actif);
			}
		}

		/// <summary>
		/// Empties the consumed weapons and replaces nbOreType with a new array of four zeros, but
		/// keeps userWeaponIDToForge. The forge button is only disabled once the page is ready.
		/// </summary>
		public void Clear()
		{
			WeaponsManager.Instance.userWeaponsIDsToConsume.Clear();
			WeaponsManager.Instance.nbOreType = null;
			WeaponsManager.Instance.nbOreType = new int[4];
			nbOres[0].text = "0";
			nbOres[1].text = "0";
			nbOres[2].text = "0";
			nbOres[3].text = "0";
			gold.text = "0";
			gainLevel.text = "+0";
			gainSkillLevel.text = "+0";
			gainProc.text = "+0%";
			this.goldCost = 0;
			if (this.isReady)
			{
				this.buttonForge.interactable = false;
			}
		}

		/// <summary>
		/// Once the opening animation ends, the preview is recomputed so that the price and gains
		/// match the current selection.
		/// </summary>
		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();
			this.Forge(false);
		}

		/// <summary>
		/// Rune emission stops as soon as closing begins. Leave later also hides the rune object.
		/// </summary>
		public override void AnimationClosedStarted()
		{
			base.AnimationClosedStarted();
			var emm = magicRune.emission;
			emm.enabled = false;
		}

		/// <summary>
		/// Clears the weapon sprite and stops the effects that Enter started.
		/// </summary>
		public override void Leave()
		{
			base.Leave();

			weaponFullscreen.sprite = null;
			animLevitation.enabled = false;
			var emm = magicRune.emission;
			emm.enabled = false;
			magicRune.gameObject.SetActive(false);
		}

		public override void UpdateContent()
		{
			base.UpdateContent();

			// don't update anything if we're in the reveling animation mode
			if (this.mIsForged)
			{
				return;
			}
			// The gain slots and skip button belong to the reveal, so they are hidden on every
			// normal refresh.
			this.buttonSKip.SetActive(false);
			this.slotGainLevel.SetActive(false);
			this.slotGainSkillLevel.SetActive(false);
			this.gainSkillLevelTitle.SetActive(false);
			this.gainLevelTitle.SetActive(false);

			int weaponsCount = WeaponsManager.Instance.userWeaponsIDsToConsume.Count;
			this.nbWeaponsUsed.text = string.Empty + weaponsCount;

			// get the other datas we need
			PersistentDatasManager.Weapon userWeapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => Item.ID == WeaponsManager.Instance.userWeaponIDToForge);
			// When no owned weapon matches userWeaponIDToForge, for example -1, the weapon panel
			// keeps its old values but the ore counts below are still refreshed.
			if (userWeapon != null)
			{
				WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find((WeaponsManager.Weapon Item) => Item.weapon_id == userWeapon.weaponID);
				// The sprite key pads the weapon id to five digits, for example 42 becomes
				// "weapon_00042".
				this.weaponFullscreen.sprite = ResourceManager.Instance.GetSprite("weapon_" + userWeapon.weaponID.ToString("D5"));

				// The extra-stat count is capped at its maximum and then multiplied by its
				// coefficient. For example, oneMoreATK 12 with max 10 and coeff 5 adds 50 to the
				// displayed ATK.
				int oneMoreATKInt = (Mathf.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax)) * WeaponsManager.oneMoreATKCoeff;
				int oneMoreHPInt = (Mathf.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax)) * WeaponsManager.oneMoreHPCoeff;
				weaponATK.text = (userWeapon.ATK + oneMoreATKInt).ToString("N00", Utility.GetCurrentCultureInfo());
				this.weaponHP.text = (userWeapon.HP + oneMoreHPInt).ToString("N00", Utility.GetCurrentCultureInfo());
				// The localisation key pads the id to at least two digits, so 7 becomes
				// "weapon_name_07".
				this.weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + userWeapon.weaponID.ToString("D2"), false);
				this.nameStats2.text = weaponName.text;
				this.iconProfession.sprite = ResourceManager.Instance.GetSprite("PICTO_JOB_" + weapon.class_id);
				this.profStats2.sprite = this.iconProfession.sprite;
				this.currentLevel.text = userWeapon.level.ToString();
				this.currentSkillLevel.text = userWeapon.skillLevel.ToString();
				// Starting slider positions for the reveal, as percentages of the next-level
				// threshold.
				this.previousXPNormalized = (userWeapon.XP / userWeapon.XPForNextLevelUp) * 100;
				this.previousSkillXPNormalized = (userWeapon.XP / userWeapon.skillXPNextLevelUp) * 100;
				this.gainLevel.text = "+0";
				this.gainSkillLevel.text = "+0";
				this.gainProc.text = "+0%";
			}

			// Each holding shown is the amount owned minus the amount already queued. For example,
			// 30 copper owned with 5 queued shows 25.
			this.nbOresHold[0].text = (PersistentDatasManager.Instance.mUserConfig.ore_copper - WeaponsManager.Instance.nbOreType[0]).ToString("N00", Utility.GetCurrentCultureInfo());
			this.nbOresHold[1].text = (PersistentDatasManager.Instance.mUserConfig.ore_bronze - WeaponsManager.Instance.nbOreType[1]).ToString("N00", Utility.GetCurrentCultureInfo());
			this.nbOresHold[2].text = (PersistentDatasManager.Instance.mUserConfig.ore_silver - WeaponsManager.Instance.nbOreType[2]).ToString("N00", Utility.GetCurrentCultureInfo());
			this.nbOresHold[3].text = (PersistentDatasManager.Instance.mUserConfig.ore_platinum - WeaponsManager.Instance.nbOreType[3]).ToString("N00", Utility.GetCurrentCultureInfo());


			// The ore slots are shown and their effects hidden. The weapon-slot effect at index 4
			// is hidden separately after the loop.
			for (int i = 0; i < 4; i++)
			{
				this.nbOres[i].text = WeaponsManager.Instance.nbOreType[i].ToString();
				this.nbOresSlot[i].SetActive(true);
				this.fxOres[i].SetActive(false);
			}
			this.fxOres[4].SetActive(false);
			this.slotWeaponAdd.SetActive(true);
		}

		/// <summary>
		/// Clears the consumables, sets the weapon box state to 2 and opens the fusion weapon list
		/// to choose a new target.
		/// </summary>
		public void SelectWeaponForFusion()
		{
			this.Clear();
			WeaponBoxMenu.menuStateWeapons = 2;
			MenuManager.Instance.ShowMenu(MenuManager.WEAPONS_LIST_FUSION_MENU);

		}

		/// <summary>
		/// Clear runs first so that ores and weapons queued for the previous target do not carry
		/// over to the new one.
		/// </summary>
		public void SetWeaponForFusion(int user_weapon_id)
		{
			this.Clear();
			WeaponsManager.Instance.userWeaponIDToForge = user_weapon_id;
		}

		/// <summary>
		/// Sets the weapon box state to 5 and opens the list for picking weapons to consume.
		/// </summary>
		public void SelectWeaponsForFusion()
		{
			WeaponBoxMenu.menuStateWeapons = 5;
			MenuManager.Instance.ShowMenu(MenuManager.WEAPONS_LIST_SELECT_MENU);

		}

		/// <summary>
		/// Drops every consumed weapon but keeps the queued ores, then recomputes the preview.
		/// </summary>
		public void UnSelectWeaponsForFusion()
		{
			WeaponsManager.Instance.userWeaponsIDsToConsume.Clear();
			this.nbWeaponsUsed.text = "0";
			this.Forge(false);

		}

		/// <summary>
		/// Indexed by ore type: 0 copper, 1 bronze, 2 silver, 3 platinum, matching the fields read
		/// from mUserConfig.
		/// </summary>
		public Text[] nbOres = new Text[4];
		public Text[] nbOresHold = new Text[4];
		/// <summary>
		/// Queues one ore only while owned minus queued is above zero. With 3 owned and 3 queued
		/// the method returns early, and neither the labels nor the preview change.
		/// </summary>
		public void AddOre(int type)
		{
			if (type == 0)
			{
				if ((PersistentDatasManager.Instance.mUserConfig.ore_copper - WeaponsManager.Instance.nbOreType[type]) <= 0)
				{
					return;
				}
				WeaponsManager.Instance.nbOreType[type]++;
				this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_copper - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
			}
			else if (type == 1)
			{
				if ((PersistentDatasManager.Instance.mUserConfig.ore_bronze - WeaponsManager.Instance.nbOreType[type]) <= 0)
				{
					return;
				}
				WeaponsManager.Instance.nbOreType[type]++;
				this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_bronze - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
			}
			if (type == 2)
			{
				if ((PersistentDatasManager.Instance.mUserConfig.ore_silver - WeaponsManager.Instance.nbOreType[type]) <= 0)
				{
					return;
				}
				WeaponsManager.Instance.nbOreType[type]++;
				this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_silver - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
			}
			else if (type == 3)
			{
				if ((PersistentDatasManager.Instance.mUserConfig.ore_platinum - WeaponsManager.Instance.nbOreType[type]) <= 0)
				{
					return;
				}
				WeaponsManager.Instance.nbOreType[type]++;
				this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_platinum - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
			}

			// Refreshes the queued count and recomputes the preview after any accepted addition.
			this.nbOres[type].text = string.Empty + WeaponsManager.Instance.nbOreType[type];
			this.Forge(false);
		}

		/// <summary>
		/// Decrements only while the queued count is above zero, so the count never goes negative.
		/// Forge runs either way.
		/// </summary>
		public void RemoveOre(int type)
		{
			if (WeaponsManager.Instance.nbOreType[type] > 0)
			{
				WeaponsManager.Instance.nbOreType[type]--;
				this.nbOres[type].text = string.Empty + WeaponsManager.Instance.nbOreType[type];
				if (type == 0)
				{
					this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_copper - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
				}
				else if (type == 1)
				{
					this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_bronze - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
				}
				if (type == 2)
				{
					this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_silver - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
				}
				else if (type == 3)
				{
					this.nbOresHold[type].text = (PersistentDatasManager.Instance.mUserConfig.ore_platinum - WeaponsManager.Instance.nbOreType[type]).ToString("N00", Utility.GetCurrentCultureInfo());
				}
			}
			this.Forge(false);
		}

		/// <summary>
		/// Call this overload first to store the field that the int overload opens and that
		/// SetOreCount then reads.
		/// </summary>
		public void StartOreSelection(InputField field)
		{
			this.currentInputField = field;
		}

		/// <summary>
		/// Puts the input field where the count label was and starts it with the current queued
		/// count.
		/// </summary>
		public void StartOreSelection(int type)
		{
			this.currentInputField.gameObject.SetActive(true);
			this.currentInputField.text = this.nbOres[type].text;
			this.currentInputField.ActivateInputField();
			this.nbOres[type].gameObject.SetActive(false);
		}

		/// <summary>
		/// Accepts a typed count only if it parses and lies between 0 and the amount owned. For
		/// example, with 12 owned, input 15 or "abc" leaves the count unchanged. The field is
		/// always closed and the label restored.
		/// </summary>
		public void SetOreCount(int type)
		{
			int count;
			int oreType;
			if (int.TryParse(this.currentInputField.text, out count))
			{
				if (type == 0)
				{
					oreType = PersistentDatasManager.Instance.mUserConfig.ore_copper;
				}
				else if (type == 1)
				{
					oreType = PersistentDatasManager.Instance.mUserConfig.ore_bronze;
				}
				else if (type == 2)
				{
					oreType = PersistentDatasManager.Instance.mUserConfig.ore_silver;
				}
				else if (type == 3)
				{
					oreType = PersistentDatasManager.Instance.mUserConfig.ore_platinum;
				}
				else
				{
					Debug.LogError("ForgeMenu: invalid type in setOreCount:" + type);
					return;
				}

				// Sets the queued count directly, replacing the one-by-one steps of AddOre.
				if (count >= 0 && oreType >= count)
				{
					WeaponsManager.Instance.nbOreType[type] = count;
					this.nbOresHold[type].text = (oreType - count).ToString("N00", Utility.GetCurrentCultureInfo());
				}
			}
			// currentInputField is nulled, so StartOreSelection(InputField) must run again before
			// the next edit.
			this.currentInputField.gameObject.SetActive(false);
			this.currentInputField = null;
			this.nbOres[type].gameObject.SetActive(true);
			this.nbOres[type].text = string.Empty + WeaponsManager.Instance.nbOreType[type];
			this.Forge(false);
		}

		// compute locally the result of this fusion and UI it
		// for the player to see (levelup, etc...)
		public void Forge(bool forgeIt = true)
		{
			// With no target, or with no weapon and no ore queued, every gain is shown as zero in
			// white and the forge button is disabled.
			if (WeaponsManager.Instance.userWeaponIDToForge == -1 ||
				(WeaponsManager.Instance.userWeaponsIDsToConsume.Count == 0 &&
				WeaponsManager.Instance.nbOreType[0] == 0 &&
				WeaponsManager.Instance.nbOreType[1] == 0 &&
				WeaponsManager.Instance.nbOreType[2] == 0 &&
				WeaponsManager.Instance.nbOreType[3] == 0))
			{
				this.gold.text = "0";
				this.goldCost = 0;
				this.gainLevel.text = "+0";
				this.gainSkillLevel.text = "+0";
				this.gainProc.text = "+0%";
				this.gainLevel.color = new Color(1f, 1f, 1f);
				this.gainSkillLevel.color = new Color(1f, 1f, 1f);
				this.gainProc.color = new Color(1f, 1f, 1f);
				this.notifOreWarning.SetActive(false);
				this.buttonForge.interactable = false;
				return;
			}

			//Check User weapon selected skillLevel then notif
			PersistentDatasManager.Weapon userWeapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => Item.ID == WeaponsManager.Instance.userWeaponIDToForge);
			// The button is enabled before the result is computed, so any queued consumable makes
			// forging available.
			this.buttonForge.interactable = true;
			Bundle res = WeaponsManager.Instance.ComputeForgeLocally(WeaponsManager.Instance.userWeaponIDToForge, WeaponsManager.Instance.userWeaponsIDsToConsume, WeaponsManager.Instance.nbOreType, false);
			// The Bundle result holds price, levelUp, procRate, skillLevelUp, HP, ATK, oneMoreATK
			// and oneMoreHP. The gains are kept in fields for the reveal.
			this.gold.text = res["price"].AsString();
			this.goldCost = (int)res["price"];
			gainLvl = (int)res["levelUp"];
			gainProcInt = (int)res["procRate"];
			gainLevel.text = "+" + gainLvl;

			gainSkillLvl = (int)res["skillLevelUp"];
			gainSkillLevel.text = "+" + gainSkillLvl;
			gainProc.text = "+" + gainProcInt + "%";
			// Gains above zero are tinted (1, 0.2, 0.2); zero gains stay white.
			if (gainLvl > 0)
			{
				gainLevel.color = new Color(1f, 0.2f, 0.2f);
			}
			else
			{
				gainLevel.color = new Color(1f, 1f, 1f);
			}

			// The warning shows when the resulting skill level would reach 10 or more. For
			// example, skill level 8 plus a gain of 2 shows it.
			if ((gainSkillLvl + userWeapon.skillLevel) >= 10)
			{
				notifOreWarning.SetActive(true);
			}
			else
			{
				notifOreWarning.SetActive(false);
			}

			if (gainSkillLvl > 0)
			{
				gainSkillLevel.color = new Color(1f, 0.2f, 0.2f);
			}
			else
			{
				gainSkillLevel.color = new Color(1f, 1f, 1f);
			}

			if (gainProcInt > 0)
			{
				gainProc.color = new Color(1f, 0.2f, 0.2f);
			}
			else
			{
				gainProc.color = new Color(1f, 1f, 1f);
			}

			// Stored for UpdateStats, which subtracts them from the stats after the fusion.
			gainHP = res["HP"].AsInt();
			gainATK = res["ATK"].AsInt();
			gainOneMoreATK = res["oneMoreATK"].AsInt();
			gainOneMoreHP = res["oneMoreHP"].AsInt();
		}

		/// <summary>
		/// Too little gold opens the gold popup; otherwise the forge confirmation popup opens.
		/// </summary>
		public void WantForgeWeapon()
		{
			if (this.goldCost > PersistentDatasManager.Instance.mUserConfig.gold)
				NavigationManager.Instance.ShowPopupGold();
			else
				MenuManager.Instance.ShowPopup(typeof(PopupForgeConfirm).Name, true);
		}

		/// <summary>
		/// Ignored until the page is ready and unlocked. It then returns to choosing a target,
		/// which also clears the consumables.
		/// </summary>
		public override void BackTrigger()
		{
			if (!this.isReady || this.isLocked())
			{
				return;
			}
			this.SelectWeaponForFusion();
		}

		/// <summary>
		/// Shows an ore slot and its effect only for ore types with a queued count. The weapon slot
		/// and fxOres[4] show only when weapons are consumed.
		/// </summary>
		public void AnimFocusEnded()
		{
			this.buttonSKip.SetActive(true);
			for (int i = 0; i < 4; i++)
			{
				if (WeaponsManager.Instance.nbOreType[i] > 0)
				{
					this.nbOresSlot[i].SetActive(true);
					this.fxOres[i].SetActive(true);
				}
				else
				{
					this.nbOresSlot[i].SetActive(false);
					this.fxOres[i].SetActive(false);
				}
			}

			int weaponsCount = WeaponsManager.Instance.userWeaponsIDsToConsume.Count;
			if (weaponsCount > 0)
			{
				this.slotWeaponAdd.SetActive(true);
				this.fxOres[4].SetActive(true);
			}
			else
			{
				this.slotWeaponAdd.SetActive(false);
				this.fxOres[4].SetActive(false);
			}
		}

		/// <summary>
		/// Hides all five effects, covering the four ore types and the weapon slot.
		/// </summary>
		public void AnimRevealHideFXOre()
		{
			for (int i = 0; i < 5; i++)
			{
				this.fxOres[i].SetActive(false);
			}
		}

		/// <summary>
		/// Copies the gains into the countdown counters before Clear empties the selection.
		/// UpdateStats later counts these down.
		/// </summary>
		public void AnimRevealEnded()
		{

			this.countNbLevelUp = this.gainLvl;
			this.countNbSkillLevelUp = this.gainSkillLvl;

			this.Clear();
		}

		/// <summary>
		/// Releases the wait inside UpdateStats after a level-up animation ends.
		/// </summary>
		public void AnimLevelUpEnded()
		{
			this.animLevelUpPlaying = false;
		}

		/// <summary>
		/// Only works before the reveal has finished. Zeroing the counters and setting skipActive
		/// makes UpdateStats jump to its final values.
		/// </summary>
		public void SkipAnimLevelUp()
		{
			if (!haveSeenAnimation)
			{
				// True when animator layer 0 is in FUSION_ANIM_STATS, FUSION_UPDATE_STATS or
				// FUSION_ANIM_LEVELUP. In those states the coroutine handles the skip, so no SKIP
				// trigger is sent.
				bool coroutineSkip = animator.GetCurrentAnimatorStateInfo(0).IsName("FUSION_ANIM_STATS") || animator.GetCurrentAnimatorStateInfo(0).IsName("FUSION_UPDATE_STATS") ? true : animator.GetCurrentAnimatorStateInfo(0).IsName("FUSION_ANIM_LEVELUP") ? true : false;
				this.skipActive = true;
				this.countNbLevelUp = 0;
				this.countNbSkillLevelUp = 0;
				this.buttonSKip.SetActive(false);
				this.animLevelUpPlaying = false;
				if (!coroutineSkip)
				{
				   this.animator.SetTrigger("SKIP");
				}
				this.Clear();
			}
		}

		/// <summary>
		/// Starts the stepwise stats animation and syncs the boost labels' text with their active
		/// state.
		/// </summary>
		public void AnimShowStatsEnded()
		{

			this.buttonSKip.SetActive(true);
			StartCoroutine(UpdateStats()); 
			extremeBoost.transform.GetComponent<TMP_Text>().enabled = extremeBoost.activeSelf;
			superBoost.transform.GetComponent<TMP_Text>().enabled = superBoost.activeSelf;

			
		}

		/// <summary>
		/// Treats userWeapon as already holding the stats after the fusion and subtracts the
		/// previewed gains to get the starting ones. For example, level 15 with a gain of 3
		/// animates from 12 to 15.
		/// </summary>
		IEnumerator UpdateStats()
		{

			int previousLevel = 1;
			int previousSkillLevel = 1;

			// get the other datas we need
			PersistentDatasManager.Weapon userWeapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => Item.ID == WeaponsManager.Instance.userWeaponIDToForge);
			if (userWeapon != null)
			{
				previousLevel = userWeapon.level - this.gainLvl;
				previousSkillLevel = userWeapon.skillLevel - this.gainSkillLvl;
			}
			this.levelStats2.text = string.Empty + previousLevel;
			this.skillLevelStats2.text = string.Empty + previousSkillLevel;
			this.atkStats2.text = this.weaponATK.text;
			this.hpStats2.text = this.weaponHP.text;
			int lastProc = (int)userWeapon.procRate - this.gainProcInt;
			this.procStats2.text = lastProc + "%";
			WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find((WeaponsManager.Weapon Item) => Item.weapon_id == userWeapon.weaponID);
			// Rarity ids map through rarityMapping to a 1-based index into rarityName. The
			// lower-cased name forms keys such as rarity + "_proc_gain".
			string rarity = Utility.rarityName[Utility.rarityMapping[weapon.weapon_rarity] - 1].ToLower();
			int newATK = userWeapon.ATK - this.gainATK;
			int newHP = userWeapon.HP - this.gainHP;
			int newProc = (int)userWeapon.procRate - this.gainProcInt;
			// Final progress inside the current level and skill level, as percentages, which the
			// sliders fill up to.
			float xpValue = (userWeapon.XP - userWeapon.XPPreviousLevelUp) / (userWeapon.XPForNextLevelUp - userWeapon.XPPreviousLevelUp) * 100f;
			float skillXpValue = (userWeapon.skillXP - userWeapon.skillXPPreviousLevelUp) / (userWeapon.skillXPNextLevelUp - userWeapon.skillXPPreviousLevelUp) * 100f;

			// When skip is active, every animated step is bypassed and only the final state at the
			// end is written.
			if (!skipActive)
			{
				this.levelSlider.maxValue = 100;
				this.skillLevelSlider.maxValue = 100;

				this.levelSlider.value = previousXPNormalized;
				this.skillLevelSlider.value = previousSkillXPNormalized;
				this.levelUpValue.text = string.Empty + previousLevel;
				this.skillLevelUpValue.text = string.Empty + previousSkillLevel;


				// Each frame a slider moves Time.deltaTime * sliderSpeedAnim on a 0–100 scale, so
				// at speed 10 a full bar takes ten seconds.
				while ((this.countNbLevelUp > 0 || this.countNbSkillLevelUp > 0) && !skipActive)
				{

					if (this.countNbLevelUp > 0)
					{
						this.levelSlider.value += Time.deltaTime * sliderSpeedAnim;
						if (this.levelSlider.value >= this.levelSlider.maxValue)
						{
							// On each full level bar: decrement the counter, reset the bar, show
							// "old>new" and fire LEVELUP.
							--this.countNbLevelUp;
							this.levelSlider.value = 0;
							this.levelUpValue.text = string.Empty + previousLevel + ">" + ++previousLevel;                            
							this.animator.SetTrigger("LEVELUP");
							this.animLevelUpPlaying = true;

							// Each base_level config row for the new level multiplies ATK and HP
							// by 1 + gain/100, truncated. For example, a 5% row turns 1000 into
							// 1050.
							for (int i = 0; i < PersistentDatasManager.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"].AsArray().Count; ++i)
							{
								Bundle weaponLevelUpStats = PersistentDatasManager.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"][i];
								if ((string)weaponLevelUpStats["gain_type"] == "base_level" && (int)weaponLevelUpStats["weapon_level"] == previousLevel)
								{
									double coeff = 1.0 + ((double)weaponLevelUpStats["gain_(%)"] / 100.0);
									newATK = (int)(newATK * coeff);
									newHP = (int)(newHP * coeff);
								}
							}                            
							this.atkStats2.text = newATK.ToString("N00", Utility.GetCurrentCultureInfo());
							this.hpStats2.text = newHP.ToString("N00", Utility.GetCurrentCultureInfo());
							this.levelStats2.text = string.Empty + previousLevel;
							// Waits for AnimLevelUpEnded or a skip before the bars move again.
							while (this.animLevelUpPlaying && !skipActive)
							{
								yield return null;
							}
						}
					}
					else if (this.skillLevelSlider.value < skillXpValue)
					{
						this.skillLevelSlider.value += Time.deltaTime * sliderSpeedAnim;
					}

					// On each full skill bar: reset the bar and show "old>new". newProc is
					// replaced, not added to, by the matching skill_level row's rarity gain
					// divided by 100 and truncated, so 250 gives 2.
					if (this.countNbSkillLevelUp > 0)
					{
						this.skillLevelSlider.value += Time.deltaTime * sliderSpeedAnim;
						if (this.skillLevelSlider.value >= this.skillLevelSlider.maxValue)
						{
							this.skillLevelSlider.value = 0;
							--this.countNbSkillLevelUp;
							this.skillLevelUpValue.text = string.Empty + previousSkillLevel + ">" + ++previousSkillLevel;
							for (int i = 0; i < PersistentDatasManager.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"].AsArray().Count; ++i)
							{

								Bundle weaponLevelUpStats = PersistentDatasManager.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"][i];
								if ((string)weaponLevelUpStats["gain_type"] == "skill_level" && (int)weaponLevelUpStats["weapon_level"] == previousSkillLevel)
								{

									newProc = (int)((int)weaponLevelUpStats[rarity + "_proc_gain"] / 100.0f);
								}
							}                            
							this.skillLevelStats2.text = string.Empty + previousSkillLevel;
							this.procStats2.text = string.Empty + newProc + "%";
							
						}
						else if (this.levelSlider.value < xpValue)
						{

							this.levelSlider.value += Time.deltaTime * sliderSpeedAnim;
						}
					}

					yield return null;
				}

				// After the counters reach zero, both bars restart at zero and fill to their final
				// percentages. The loop ends when both have reached them.
				bool mustUpdate = true;
				skillLevelSlider.value = 0;
				levelSlider.value = 0;
				skillLevelSlider.maxValue = 100f;
				levelSlider.maxValue = 100f;

				while (mustUpdate && !skipActive)
				{
					if (this.skillLevelSlider.value < skillXpValue)
					{
						this.skillLevelSlider.value += Time.deltaTime * sliderSpeedAnim;
					}
					if (this.levelSlider.value < xpValue)
					{
						this.levelSlider.value += Time.deltaTime * sliderSpeedAnim;
					}
					if (this.skillLevelSlider.value >= skillXpValue && this.levelSlider.value >= xpValue)
					{
						mustUpdate = false;
					}

					yield return null;
				}

			}

			// The sliders switch from the 0–100 scale to the raw XP span of the current level, so
			// the bars keep the same proportion.
			skillLevelSlider.maxValue = userWeapon.skillXPNextLevelUp - userWeapon.skillXPPreviousLevelUp;
			levelSlider.maxValue = userWeapon.XPForNextLevelUp - userWeapon.XPPreviousLevelUp;
			
			levelSlider.value = userWeapon.XP- userWeapon.XPPreviousLevelUp;
			skillLevelSlider.value = userWeapon.skillXP - userWeapon.skillXPPreviousLevelUp;
			// Shows the final stats with capped extra bonuses, computed the same way as in
			// UpdateContent.
			int oneMoreATKInt = (Mathf.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax)) * WeaponsManager.oneMoreATKCoeff;
			int oneMoreHPInt = (Mathf.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax)) * WeaponsManager.oneMoreHPCoeff;
			this.atkStats2.text = (userWeapon.ATK + oneMoreATKInt).ToString("N00", Utility.GetCurrentCultureInfo());
			this.hpStats2.text = (userWeapon.HP + oneMoreHPInt).ToString("N00", Utility.GetCurrentCultureInfo());
			this.procStats2.text = string.Empty + userWeapon.procRate + "%";
			this.levelStats2.text = string.Empty + userWeapon.level;
			this.skillLevelStats2.text = string.Empty + userWeapon.skillLevel;
			this.buttonSKip.SetActive(false);
			// Enables tap-to-close in Update.
			this.haveSeenAnimation = true;
		}

		public override void Update()
		{
			base.Update();

			if (this.haveSeenAnimation)
			{
				// The first click or touch after the reveal closes it: it fires QUIT, restores the
				// header and effects, refreshes the menus and asks for the boost state again.
				if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
				{
					this.skipActive = false;
					this.haveSeenAnimation = false;
					this.animator.SetTrigger("QUIT");
					MenuManager.Instance.ShowHeader(MenuManager.HEADER);
					this.mIsForged = false;
					MenuManager.Instance.UpdateContent();
					this.buttonSKip.SetActive(false);
					this.extremeBoost.SetActive(false);
					this.superBoost.SetActive(false);
					this.animLevitation.enabled = true;
					this.buttonForge.gameObject.SetActive(true);
					EventManager.Instance.getWeaponXpBoost(WeaponXpBoost);
					// Turns emission back on here because setting mIsForged to false does not
					// re-enable it.
					foreach (ParticleSystem particle in particleSystems)
					{
						ParticleSystem.EmissionModule emissionModulePartcile = particle.emission;
						emissionModulePartcile.enabled = true;
					}

				}
			}


		}

		/// <summary>
		/// Slider units per second. A 0–100 bar takes ten seconds at 10 and five seconds at 20.
		/// </summary>
		public float sliderSpeedAnim = 10f; //plus cest grand, plus cest rapide

	}

}
