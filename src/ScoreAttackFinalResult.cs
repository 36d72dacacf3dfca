/*
 * Shows the final results of a score attack as a popup. On entry it picks a transition animation
 * from the previous menu and hides every bonus row and loot slot. It then reads the
 * ScoreAttackManager config to fill one bonus row per distinct reward name and one loot slot per
 * summed numeric reward field, and shows the total points. Awake must run before Enter, because
 * Enter writes into the Text arrays that Awake caches. Leaving through TakeRewards or the back
 * trigger hands off to the manager's TakeRewardsCompleted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;
using UnityEngine.UI;
using LitJson;


namespace BraneBex
{
    public class ScoreAttackFinalResult : Popup 
	{
		public static string scene = "Page_SCORE_ATTACK_FINAL_RESULT";
		public GameObject SlotLoots;
		public GameObject SlotBonus;
		Text[][] linesTextBonus;
		public Text totalPoints;

		public GameObject bonusTitle;

		public GameObject phase1;
		public GameObject phase2;

		public GameObject notRankded;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();

			Transform child;

			var childCount = SlotBonus.transform.childCount;
			// Caches one array per child of SlotBonus, holding that child's Texts in hierarchy
			// order. Enter writes [0] as the label and [1] as the value, so each bonus row needs
			// at least two Texts.
			linesTextBonus = new Text[childCount][];
			for (int i = 0; i < childCount; i++)
			{
				child = SlotBonus.transform.GetChild(i);
				linesTextBonus[i] = child.GetComponentsInChildren<Text>();
			}

		}

		public override void Enter()
		{
			base.Enter();

			// TransitionIndex is 1 after FightMenu2 or when there is no previous menu, and 0 after
			// any other menu.
			if(Singleton<MenuManager>.Instance.LastMenu != null) {

				if(Singleton<MenuManager>.Instance.LastMenu == typeof(FightMenu2).Name)
				{
					animator.SetInteger("TransitionIndex", 1);

				} else {

					animator.SetInteger("TransitionIndex", 0);

				}


			} else {

				animator.SetInteger("TransitionIndex", 1);

			}


			
			foreach( Transform slot in SlotLoots.transform ) {
				slot.gameObject.SetActive(false);
			}
			foreach( Transform slot in SlotBonus.transform )
			{
				if(slot.gameObject != bonusTitle)
				{
					slot.gameObject.SetActive(false);

				}
			}

            var mapReward = new Dictionary<string, long>();

			List<string> listName = new List<string>();
			int i = 0;
            // Counts how often each reward name occurs. listName keeps first-seen order, so every
            // repeat of a name reuses its row: rewards A, B, A give A row 0 with count 2 and B row
            // 1.
            var listNameReward = new Dictionary<string, int>();

			if(Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null) {

				var lCBFightRewards = JsonMapper.ToObject<List<CastleBattleManager.CastleBattleFightRewards>>(Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["rewards"].ToJson());
                foreach (var reward in lCBFightRewards)
                {
                    if (!listNameReward.ContainsKey(reward.name))
                    {
                        listNameReward[reward.name] = 1;
                    }
                    else
                    {
                        listNameReward[reward.name]++;
                    }

					var index = listName.FindIndex(Item => Item == reward.name);
					if (index == -1)
					{
						listName.Add(reward.name);
						index = i;
						i++;
					}


					if (index < SlotBonus.transform.childCount)
					{
						SlotBonus.transform.GetChild(index).gameObject.SetActive(true);
                        // The label is rewritten on each repeat, so it ends with the final count,
                        // e.g. "2 " plus the translation. Potion and Revive names always get the
                        // count prefix, even at 1.
                        if (listNameReward[reward.name] > 1 || reward.name.Contains("Potion") || reward.name.Contains("Revive"))
                        {
                            linesTextBonus[index][0].text = listNameReward[reward.name] + " " + (I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/" + reward.name));
                        }
                        else
                        {
                            linesTextBonus[index][0].text = I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/" + reward.name);
                        }

						// With zero points the value shows only the multiplier, yellow at 1 or
						// above and red below. Otherwise it shows signed points, white or red, and
						// appends " x parameter" only when parameter exceeds 1.
						if (reward.cb_points == 0)
						{
							linesTextBonus[index][1].text = "x " + reward.parameter;
							if( reward.parameter >= 1f) {
								linesTextBonus[index][1].color = new Color(1, 1, 0);
							} else  {
								linesTextBonus[index][1].color = new Color(1, 0, 0);
							}
						
						}else  {
							if( reward.cb_points >= 0)
							{
								linesTextBonus[index][1].text = "+"+reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
								linesTextBonus[index][1].color = new Color(1, 1, 1);
							}else {
								linesTextBonus[index][1].text = reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
								linesTextBonus[index][1].color = new Color(1, 0, 0);
							}

		
							
							if( reward.parameter > 1f ) {
								linesTextBonus[index][1].text += " x " + reward.parameter;
							}
						}

						
					}
					else {
						Utility.LogError("Too much win bonus");
					}


                    // Reflection walks the reward's properties, skipping the listed ones. Each
                    // remaining property is read through the reward indexer; int or long values
                    // that are nonzero are summed per property name, and any other type counts as
                    // 0.
                    foreach (PropertyInfo attribut in typeof(CastleBattleManager.CastleBattleFightRewards).GetProperties())
					{

						if (attribut.Name == "cb_points" || attribut.Name == "player_xp" || attribut.Name == "Item" || attribut.Name == "name" || attribut.Name == "cb_reward_id" || attribut.Name == "requirement" || attribut.Name == "parameter" || attribut.Name == "category" || attribut.Name == "merc_id" || attribut.Name == "weapon_id"){
							continue;
						}

						var vType = reward[attribut.Name].GetType();

						long vLong = 0;
						if (vType == typeof(int))
						{
							vLong = Convert.ToInt64((int)reward[attribut.Name]);
						} else if (vType == typeof(long)) {
							vLong = (long)reward[attribut.Name];

						}

						if (vLong != 0)
						{
							if(!mapReward.ContainsKey(attribut.Name)) {
                                  mapReward.Add(attribut.Name, vLong);
							} else {
								mapReward[attribut.Name] += vLong;
							}
						}
					}
				}

				

				i = 0;
				// Loot slots are filled in the dictionary's key order. Keys beyond the slot count
				// are logged and skipped, but i still advances.
				foreach (string key in mapReward.Keys)
				{
					if (i >= SlotLoots.transform.childCount)
					{
						Utility.LogError("More rewards than UI Icon");
					}
					else {
						SlotLoots.transform.GetChild(i).gameObject.SetActive(true);
						SlotLoots.transform.GetChild(i).GetComponent<ItemQuestReward>().UpdateContent(key, mapReward[key]);
					
					}
					i++;


				}
				totalPoints.text = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["totalPoints"].AsLong().ToString("N00", Utility.GetCurrentCultureInfo());

			}else {
				totalPoints.text = "0";
			}

			// The not-ranked marker shows only when the config's haveQuit equals 1.
			if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig != null && Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["haveQuit"] == 1) {
				notRankded.SetActive(true);
			} else {
				notRankded.SetActive(false);
			}

		}


		public void TakeRewards() {

			Singleton<ScoreAttackManager>.Instance.TakeRewardsCompleted();
		

		}

		public override void BackTrigger()
		{
			// Back input is ignored until the popup is ready and unlocked.
			if (!isReady || isLocked())
				return;
			TakeRewards();
		}
	}

}
