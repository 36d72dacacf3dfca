/*
 * Fills one row of a participation rewards list from an ItemDatas record: a threshold checkmark,
 * the threshold text, reward amount slots, and optional character and weapon icons. The scroll
 * adapter calls FillDatas for each row that becomes visible, so the reward slots are hidden before
 * they are refilled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;


namespace BraneBex
{
public class ItemViewParticipation : MonoBehaviour
{
	public GameObject[] rewards;
	public TMP_Text[] rewardsQty;
	public Image[] rewardsIcon;
	public Text level;
	public Text points;
	public GameObject checkMark;

	public ButtonCharacterList iconMerc;
	public ButtonWeaponList iconWeapon;
	
	public virtual void FillDatas(ParticipationScrollRectAdapter.ItemDatas datas)
	{
		int iParticipationLevel = datas.iParticipationLevel;
		int ID = datas.ID;
		int count = 0;
		if(datas.displayCheckmark) {
			// The check shows only when displayCheckmark is set and the threshold, cast to long,
			// is at or below the player's value, e.g. 500 against 650.
			if((long)datas.parameter <= datas.currentPlayerSeuil) {
				checkMark.SetActive(true);
			} else {
				checkMark.SetActive(false);
			}
		} else {
			checkMark.SetActive(false);
		}
		// Score thresholds pad the level to two digits (3 gives "03"); other rows show a
		// percentage range from extras, e.g. "10-25%".
		if(datas.isScoreSeuil) {
			level.text = iParticipationLevel.ToString("D2");
			points.text = ((long)datas.parameter).ToString("N00", Utility.GetCurrentCultureInfo());
		} else {
			points.text = "" + (string)datas.extras["min_seuil"] + "-" + (string)datas.extras["max_seuil"] + "%";
		}

		for(int i = 0; i < rewards.Length; i++) {
			rewards[i].SetActive(false);
		}

		count = 0;
		foreach(KeyValuePair<string, CotcSdk.Bundle> kvp in datas.rewards.AsDictionary()) {
			// Metadata and ID keys are skipped, zero amounts take no slot, and count stops at
			// rewards.Length-2, so 5 slots show at most 3 amounts.
			if(kvp.Key != "cb_reward_id" && kvp.Key != "name" && kvp.Key != "category" && kvp.Key != "requirement" && kvp.Key != "parameter" && kvp.Key != "cb_points" && count < rewards.Length-2 && kvp.Key != "merc_id" && kvp.Key != "weapon_id")
			{
				long rewardValue = (long)kvp.Value;

				if(rewardValue != 0)
				{
					rewards[count].SetActive(true);
					rewardsIcon[count].sprite = ResourceManager.Instance.GetSprite(Utility.iconSpriteMapping[kvp.Key]);
					// Amounts above 999 are shown in thousands: 2500 gives "x2.5k", 1250 gives
					// "x1.25k".
					if(rewardValue > 999) {
						rewardsQty[count].text = "x" + ((double)rewardValue/1000d).ToString("0.##", Utility.GetCurrentCultureInfo()) +"k";
					} else {
						rewardsQty[count].text = "x" + rewardValue;
					}
					count++;
				}
			}
		}

		// Second pass: a positive merc_id or weapon_id is looked up and its icon's parent is
		// shown.
		foreach(KeyValuePair<string, CotcSdk.Bundle> kvp in datas.rewards.AsDictionary())
		{
			if(kvp.Key != "cb_reward_id" && kvp.Key != "name" && kvp.Key != "category" && kvp.Key != "requirement" && kvp.Key != "parameter" && kvp.Key != "cb_points")
			{
				if(kvp.Key == "merc_id")
				{
					int merc_id = (int)kvp.Value;
					if(merc_id > 0)
					{
						CharacterManager.Character character = CharacterManager.Instance.GetCharacterMaxEvo(merc_id);
						iconMerc.UpdateInfos(character, false, false, true, true, false, 11);
						iconMerc.transform.parent.gameObject.SetActive(true);
					}
				} else if(kvp.Key == "weapon_id")
				{
					int weapon_id = (int)kvp.Value;
					if(weapon_id > 0)
					{
						WeaponsManager.Weapon weapon = WeaponsManager.Instance.weapons.Find((WeaponsManager.Weapon Item) => { return Item.weapon_id == weapon_id; });
						iconWeapon.UpdateInfos(weapon, false, false, 11);
						iconWeapon.transform.parent.gameObject.SetActive(true);
					}
				}
			}
		}
	}
}
}
