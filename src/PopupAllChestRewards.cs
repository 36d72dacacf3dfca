using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CotcSdk;
using Fabric.Answers;
using TMPro;

namespace BraneBex
{
/// <summary>
/// Popup number 3 in the reward chest sequences, where the general rewards is resume
/// </summary>
public class PopupAllChestRewards : Popup
{
	/// <summary>
	/// Gold amount
	/// </summary>
	public TMP_Text amountGoldText;
	/// <summary>
	/// Emerald amount
	/// </summary>
	public TMP_Text amountEmeraldText;
	/// <summary>
	/// Minis amount
	/// </summary>
	public TMP_Text amountMinisText;
	/// <summary>
	/// Icon of the rewarded weapon
	/// </summary>
	public ButtonWeaponList iconWeapon;


	/// <summary>
	/// Gold chest visuals
	/// </summary>
	public GameObject goldChest;
	/// <summary>
	/// Wood chest visuals
	/// </summary>
	public GameObject woodChest;
	/// <summary>
	/// Minis icon visuals
	/// </summary>
	public GameObject minis;
	/// <summary>
	/// Emerald icon visuals
	/// </summary>
	public GameObject emerald;
	/// <summary>
	/// Gold icon visuals
	/// </summary>
	public GameObject gold;

	public static string scene = "Popup_ALL_CHEST_REWARDS";

	/// <summary>
	/// Awake for initialisation
	/// </summary>
	public override void Awake()
	{
		nameID = this.GetType().Name;
		base.Awake();
	}
		
	/// <summary>
	/// Enter function to show content
	/// </summary>
	public override void Enter()
	{
		base.Enter();

		// The values come from static fields on PopupFullChestReward, which the earlier popup of
		// the chest sequence must have filled.
		amountGoldText.text = "" + PopupFullChestReward.gold;
		amountEmeraldText.text = "" + PopupFullChestReward.emerald;
		amountMinisText.text = "" +  PopupFullChestReward.minis;

		WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
			{
				return Item.weapon_id == PopupFullChestReward.weaponID;
			});
		// If no weapon matches weaponID, the icon keeps whatever it showed before.
		if (weapon != null)
		{
			iconWeapon.UpdateInfos(weapon, false, false);
		}
		iconWeapon.canPress = false;
			
		// Each reward icon shows only for an amount above zero, so zero or negative amounts hide
		// it.
		if (PopupFullChestReward.minis > 0)
		{
			minis.SetActive(true);
		}else{
			minis.SetActive(false);
		}
		if (PopupFullChestReward.emerald > 0)
		{
			emerald.SetActive(true);
		}else{
			emerald.SetActive(false);
		}
		if (PopupFullChestReward.gold > 0)
		{
			gold.SetActive(true);
		}else{
			gold.SetActive(false);
		}
		// Any chest type other than "gold", including null, shows the wood chest.
		if (PopupFullChestReward.chestType == "gold")
		{
			goldChest.SetActive(true);
			woodChest.SetActive(false);
		}else{
			goldChest.SetActive(false);
			woodChest.SetActive(true);

		}



	}

	/// <summary>
	/// Back function
	/// </summary>
	public override void BackTrigger()
	{
		// After the popup closes, the header and the inbox are refreshed so they reflect the
		// rewards just granted.
		base.BackTrigger();

		if (MenuManager.Instance.CurrentHeader != null)
		{
			MenuManager.Instance.CurrentHeader.UpdateContent();
		}
		PersistentDatasManager.Instance.loadUserInbox(MenuManager.Instance.UpdateContentCbk);

	}
}
}
