/*
 * Builds the level-reward list each time the popup is entered. For every level index covered by
 * the level-up configuration, it gathers the achievements that require that level. Their amounts
 * in the reward columns are summed into one row per level. After three frames it initializes the
 * scroll adapter and hands it the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using CotcSdk;
using UnityEngine;
using System.Linq;
using I2.Loc;

namespace BraneBex
{
    public class PopupLevelRewards : Popup
    {
		public static string scene = "Popup_LEVEL_REWARDS"; // Name of the scene to load

		public LevelRewardScrollRectAdapter scrollAdapter;

		public override void Awake()
        {
            base.Awake();

            // The popup is registered under its class name.
            nameID = GetType().Name;
		}

		public override void Enter()
        {
			base.Enter();

			// The list is rebuilt on every entry; the adapter's Init only runs the first time, and
			// later entries just replace the data.
			StartCoroutine(CreateList());
		}

		IEnumerator CreateList()
		{
			// Only these keys are copied into a row's rewards, so merc_id and weapon_id never
			// reach the row view from here.
			List<string> rewardColumn = new List<string>() {"achvt_gold", "achvt_gold_collected", "achvt_small_potion", "achvt_big_potion", "achvt_ore_copper", "achvt_ore_bronze", "achvt_ore_silver", "achvt_ore_platinum", "achvt_diamonds", "achvt_mini_diamonds", "achvt_player_xp", "achvt_weapon_rarity", "achvt_max_life", "achvt_magic_find", "achvt_quest_speedup", "achvt_arkydia_crown", "achvt_team_slot", "achvt_red_tonic", "achvt_red_star", "achvt_green_star", "achvt_emerald", "achvt_auto_quest" };
			List<LevelRewardScrollRectAdapter.ItemDatas> itemsShow = new List<LevelRewardScrollRectAdapter.ItemDatas>();
			int iDatas = 0;
			for (int iLevel = 0; iLevel < Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig.AsArray().Count; iLevel++)
			{
				// Matches achievements whose requirement equals this level index and whose unit is
				// "level".
				List<Bundle> achievements = Singleton<PersistentDatasManager>.Instance.mAchievements.FindAll(Item => Item["achiev_requirement"] == iLevel && Item["achiev_unit"] == "level");
				if (achievements.Count > 0)
				{
					LevelRewardScrollRectAdapter.ItemDatas modelData = new LevelRewardScrollRectAdapter.ItemDatas();
					// IDs count only levels that have rewards, so they run 0, 1, 2… without gaps.
					modelData.ID = iDatas++;
					modelData.displayCheckmark = true;
					modelData.level_required = iLevel;
					modelData.rewards = Bundle.CreateObject();
					foreach (Bundle achiev in achievements)
					{
						foreach (var pair in achiev.AsDictionary())
						{
							if (rewardColumn.Contains(pair.Key) && (int)pair.Value != 0)
							{
								// Rewards of the same key are summed: two level-5 achievements
								// with achvt_gold 100 and 50 give one row with achvt_gold 150.
								if (modelData.rewards.Has(pair.Key))
									modelData.rewards[pair.Key] = (int)(modelData.rewards)[pair.Key] + (int)pair.Value;
								else
									modelData.rewards[pair.Key] = (int)pair.Value;
							}
						}
					}
					itemsShow.Add(modelData);
				}
			}
			yield return null;
			yield return null;
			yield return null;
			// Init needs the adapter object that the adapter's Start creates. It runs once per
			// adapter, and the data is pushed after it.
			scrollAdapter.Init();
			scrollAdapter.OnReceivedNewModels(itemsShow);
		}
	}
}
