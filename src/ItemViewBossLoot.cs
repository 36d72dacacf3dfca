/*
 * Fills one reward tier row. It shows a check mark when the leaderboard score reaches the tier's
 * threshold, then the tier level and threshold points, then resource rewards taken from the tier's
 * entry in CastleBattleManager's reward table. A second pass over the same entry shows the
 * mercenary and weapon icons it names.
 */
namespace BraneBex
{
	using CotcSdk;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	public class ItemViewBossLoot : ItemViewParticipation
	{
		public override void FillDatas(ParticipationScrollRectAdapter.ItemDatas datas)
		{
			int iLevel = datas.iParticipationLevel;
			int ID = datas.ID;
			int i = 0;

			if((long)datas.parameter <= LeaderboardMenu.currentScore)
			{
				checkMark.SetActive(true);
			}
			else
			{
				checkMark.SetActive(false);
			}

			// D2 pads the level, so 3 shows as "03"; N00 groups thousands and shows no decimals.
			level.text = iLevel.ToString("D2");

			points.text = ((long)datas.parameter).ToString("N00", Utility.GetCurrentCultureInfo());
			// Every reward slot is hidden first, so slots from an earlier fill do not remain.
			for(; i < rewards.Length; ++i)
			{
				rewards[i].SetActive(false);
			}
			i = 0;
			foreach (var Item in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[ID].AsDictionary())
			{
				// Metadata keys and the mercenary and weapon IDs never take a resource slot. Once
				// i reaches rewards.Length - 2, every later key is skipped, so at most Length - 2
				// slots hold resources.
				if (Item.Key == "cb_reward_id" || Item.Key == "name" || Item.Key == "category" || Item.Key == "requirement" || Item.Key == "parameter" || Item.Key == "cb_points" || i>=rewards.Length-2 || Item.Key == "merc_id" || Item.Key == "weapon_id")
				{
					continue;
				}
				long qty = Item.Value;
				// A zero quantity is skipped without using a slot.
				if (qty != 0)
				{
					rewards[i].SetActive(true);

					rewardsIcon[i].sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[Item.Key]);

					// Above 999 the quantity is shown in thousands with up to two decimals: 2500
					// becomes "x2.5k", while 999 stays "x999".
					if (qty > 999)
					{
						rewardsQty[i].text = "x" + (qty / 1000d).ToString("0.##", Utility.GetCurrentCultureInfo()) + "k";
					}
					else
					{
						rewardsQty[i].text = "x" + qty;
					}

					++i;
				}
			}

			foreach (var Item in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[ID].AsDictionary())
			{
				if (Item.Key == "cb_reward_id" || Item.Key == "name" || Item.Key == "category" || Item.Key == "requirement" || Item.Key == "parameter" || Item.Key == "cb_points")
				{
					continue;
				}
				// An ID above 0 switches on the icon's parent; nothing in this method switches it
				// off.
				if (Item.Key == "merc_id")
				{
					int merc_ID = (int)Item.Value;
					if (merc_ID > 0)
					{
						CharacterManager.Character merc = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(merc_ID);
						iconMerc.UpdateInfos(merc, false, false, true, true, false, 11);
						iconMerc.transform.parent.gameObject.SetActive(true);
					}
				}
				if (Item.Key == "weapon_id")
				{
					int weapon_id = (int)Item.Value;
					if (weapon_id > 0)
					{
						WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(weaponItem => weaponItem.weapon_id == weapon_id);
						iconWeapon.UpdateInfos(weapon, false, false, 11);
						iconWeapon.transform.parent.gameObject.SetActive(true);
					}
				}
			}
		}
	}
}
