/*
 * Reveals a chest's rewards one at a time: the weapon first, then gold, emerald and mini diamonds.
 * PopupChestRewards fills the static fields before showing this popup. Each reveal plays an
 * animator trigger built from the chest type, and input stays blocked until the animation calls
 * OnAnimChestEnded. Each BackTrigger press advances the state; a reward of zero is skipped by
 * recursing. After the last reward, the popup closes and opens PopupAllChestRewards.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CotcSdk;
using I2.Loc;
using TMPro;

namespace BraneBex{
public class PopupFullChestReward : Popup
{
	public enum eRewardState
	{
		WEAPON,
		GOLD,
		EMERALD,
		MINIS,
		ENDED
	}

	/// <summary>
	/// Static so the opening popup can set them before this popup is shown.
	/// </summary>
	public static int weaponID = 0;
	public static int gold = 0;
	public static int emerald = 0;
	public static int minis = 0;
	public static string chestType;

	public eRewardState state;
	
	public GameObject weaponContainer;
	public GameObject rewardContainer;
	public Image weaponFull;
	public TMP_Text rarity;
	public TMP_Text weaponName;
	public TMP_Text amountText;
	public Image iconReward;
	public AnimationCallback openingChestAnimator;

	public static string scene = "Popup_FULL_CHEST_REWARD";

	/// <summary>
	/// Reward types other than these three names are ignored.
	/// </summary>
	public static void SetReward(string type, int amount)
	{
		if(type == "gold")
			gold = amount;
		else if(type == "emerald")
			emerald = amount;
		else if(type == "mini_diamonds")
			minis = amount;
	}

	public override void Awake()
	{
		nameID = GetType().Name;
		base.Awake();
	}

	public override void Enter()
	{
		base.Enter();

		rewardContainer.SetActive(false);
		weaponContainer.SetActive(true);
		// The weapon ID is padded to five digits, matching the sprite naming used by the chest
		// popup.
		weaponFull.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + weaponID.ToString("D5"));

		WeaponsManager.Weapon _weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponID);
		if(_weapon != null)
		{
			rarity.text = LocalizationManager.GetTermTranslation(_weapon.weapon_rarity).ToUpper();
			weaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"));
		}
		// The chest animator calls back here when a clip ends, which re-enables input.
		openingChestAnimator.action = OnAnimChestEnded;
		openingChestAnimator.gameObject.SetActive(false);
	}

	public override void AnimationOpenEnded()
	{
		base.AnimationOpenEnded();
		// Input stays blocked until the weapon reveal animation finishes; the trigger is e.g.
		// "woodWeapon" or "goldWeapon".
		isReady = false;
		openingChestAnimator.gameObject.SetActive(true);
		openingChestAnimator.animator.SetTrigger(chestType + "Weapon");
	}

	public override void BackTrigger()
	{
		// Presses are ignored while an animation runs or the menu is locked.
		if(!isReady || isLocked()) return;

		// Each branch moves the state on first, so recursing skips empty rewards; e.g. gold 0 and
		// emerald 50 go from WEAPON through GOLD straight to showing 50 emeralds.
		if(state == eRewardState.WEAPON)
		{
			state = eRewardState.GOLD;
			if(gold > 0)
			{
				weaponContainer.SetActive(false);
				rewardContainer.SetActive(true);

				iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["gold"]);
				amountText.text = "" + gold;
				
				isReady = false;
				openingChestAnimator.animator.SetTrigger(chestType + "Item");
			}
			else BackTrigger();
		}
		else if(state == eRewardState.GOLD)
		{
			state = eRewardState.EMERALD;
			if(emerald > 0)
			{
				iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["emerald"]);
				amountText.text = "" + emerald;

				isReady = false;
				openingChestAnimator.animator.SetTrigger(chestType + "Item");
			}
			else BackTrigger();
		}
		else if(state == eRewardState.EMERALD)
		{
			state = eRewardState.MINIS;
			if(minis > 0)
			{
				iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["mini_diamonds"]);
				amountText.text = "" + minis;
				isReady = false;
				openingChestAnimator.animator.SetTrigger(chestType + "Item");
			}
			else BackTrigger();
		}
		else 
		{
			// When all rewards have been shown, this popup closes and the chest summary popup
			// opens after it.
			Singleton<MenuManager>.Instance.HidePopup(this, false, ()=> {
				Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupAllChestRewards).Name);
			});
		}
	}

	public void OnAnimChestEnded(Animator _animator)
	{
		isReady = true;
	}
}
}
