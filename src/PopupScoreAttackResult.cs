/*
 * Shows the outcome of a score attack fight. Awake caches each bonus row's Text components. Enter
 * picks the transition, resets all rows and loot slots, then, if the fight was won, walks its
 * rewards to build bonus lines, a points multiplier, and summed loot per resource. Buttons collect
 * the rewards or replay the fight.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace BraneBex
{
	public class PopupScoreAttackResult : Popup
	{
		public static string scene = "Page_SCORE_ATTACK_RESULT";

		public GameObject SlotLoots;
		public GameObject SlotBonus;
		/// <summary>
		/// One array per bonus row, where element 0 is the label and element 1 is the value text.
		/// Bonus lines are written through these by row index.
		/// </summary>
		private Text[][] linesTextBonus;

		public Text totalPoints;

		public GameObject bonusTitle;

		public GameObject phase1;
		public GameObject phase2;

		public GameObject notRankded;

		public Color malusColor;
		public Color bonusColor;
		public Color neutralColor;

		public override void Awake()
		{
			nameID = this.GetType().Name;
			base.Awake();

			phase1.SetActive(true);
			phase2.SetActive(true);

			Transform t;

			// The cache is built once in Awake, so bonus rows added to SlotBonus later would not
			// be covered.
			int childs = SlotBonus.transform.childCount;
			linesTextBonus = new Text[childs][];
			for (int i = 0; i < childs; ++i)
			{
				t = SlotBonus.transform.GetChild(i);
				linesTextBonus[i] = t.GetComponentsInChildren<Text>();
			}
		}

		public override void Enter()
		{
			base.Enter();

			// Transition 1 is used when arriving from FightMenu2 or when there is no previous
			// menu. Any other origin uses 0.
			if (Singleton<MenuManager>.Instance.LastMenu != null)
			{
				if (Singleton<MenuManager>.Instance.LastMenu == typeof(FightMenu2).Name)
				{
					animator.SetInteger("TransitionIndex", 1);
				}
				else
				{
					animator.SetInteger("TransitionIndex", 0);
				}
			}
			else
			{
				animator.SetInteger("TransitionIndex", 1);
			}

			//REWARDS
			foreach (Transform transform in SlotLoots.transform)
				transform.gameObject.SetActive(false);

			// The bonus title is a child of SlotBonus too, so it is skipped when the rows are
			// hidden.
			foreach (Transform transform in SlotBonus.transform)
			{
				if (transform.gameObject != bonusTitle)
					transform.gameObject.SetActive(false);
			}

			//LootDictionnary
			Dictionary<string, long> allLoot = new Dictionary<string, long>();
			List<string> listLoot = new List<string>();
			int lootCount = 0;

			Dictionary<string, int> totalJackpot = new Dictionary<string, int>();

			long points = 0;
			double finalMultiplier = 1.0f;

			// A haveQuit value of 1 shows the not-ranked marker.
			if (Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["haveQuit"] == 1)
			{
				notRankded.SetActive(true);
			}
			else
			{
				notRankded.SetActive(false);
			}

			if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight != null)
			{
				if (Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.haveWin)
				{
					foreach (CastleBattleManager.CastleBattleFightRewards reward in Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.rewards)
					{
						if (!totalJackpot.ContainsKey(reward.name))
						{
							totalJackpot[reward.name] = 1;
						}
						else
						{
							totalJackpot[reward.name]++;
						}

						// Rows are assigned by the first appearance of each reward name, so
						// repeated names reuse one row and update its count. A count above 1, or a
						// merc or weapon reward, prefixes the label with the count.
						int lootIndex = listLoot.FindIndex((string Item) => Item == reward.name);
						if (lootIndex == -1)
						{
							listLoot.Add(reward.name);
							lootIndex = lootCount;
							lootCount++;
						}


						// BONUS
						if (lootIndex < SlotBonus.transform.childCount)
						{
							SlotBonus.transform.GetChild(lootIndex).gameObject.SetActive(true);
							if (totalJackpot[reward.name] > 1 || reward.name.Contains("merc")  || reward.name.Contains("weapon"))
							{
								linesTextBonus[lootIndex][0].text = totalJackpot[reward.name] + " " + I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/" + reward.name);
							}
							else
							{
								linesTextBonus[lootIndex][0].text = I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/" + reward.name);
							}
							// A reward with 0 points is a multiplier: it shows "x" and its
							// parameter, is coloured as a bonus at 1 or above and as a malus
							// below, and scales finalMultiplier. Other rewards show signed points
							// instead.
							if (reward.cb_points == 0)
							{
								linesTextBonus[lootIndex][1].text = "x" + reward.parameter;
								if (reward.parameter >= 1)
								{
									linesTextBonus[lootIndex][1].color = bonusColor;
								}
								else
								{
									linesTextBonus[lootIndex][1].color = malusColor;
								}
								finalMultiplier = finalMultiplier * reward.parameter;
							}
							else if (reward.cb_points>=0) {
								linesTextBonus[lootIndex][1].text = "+" + reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
                                linesTextBonus[lootIndex][1].color = neutralColor;
							}
							else
							{
								linesTextBonus[lootIndex][1].text = reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
								linesTextBonus[lootIndex][1].color = malusColor;

							}
						}
						else
						{
							Utility.LogError("Too much win bonus");
						}

						// All reward properties except the listed identity and points fields are
						// read through the reward's indexer. Only int or long values that are
						// non-zero are summed per property name into allLoot.
						foreach (System.Reflection.PropertyInfo prop in typeof(CastleBattleManager.CastleBattleFightRewards).GetProperties())
						{
							if (prop.Name == "cb_points" || prop.Name == "player_xp" || prop.Name == "Item" || prop.Name == "name" || prop.Name == "cb_reward_id" || prop.Name == "requirement" || prop.Name == "parameter" || prop.Name == "category"
								|| prop.Name == "merc_id" || prop.Name == "weapon_id")
							{
								continue;
							}
							System.Type t = reward[prop.Name].GetType();
							long intValue = 0;
							if (t == typeof(int))
							{
								intValue = (int)reward[prop.Name];
							}
							else if (t == typeof(long))
							{
								intValue = (long)reward[prop.Name];
							}

							if (intValue != 0)
							{
								if (!allLoot.ContainsKey(prop.Name))
								{
									allLoot.Add(prop.Name, intValue);
								}
								else
								{
									allLoot[prop.Name] += intValue;
								}
							}
						}
						points += reward.cb_points;
					}
					// The multiplier is applied to the summed points, and the cast truncates. For
					// example, 100 + 50 points with one x1.5 gives 225, and 155 × 1.5 = 232.5
					// gives 232.
					points = (long)(points * finalMultiplier);

					// The row counter is reused to fill loot slots. Entries beyond the available
					// slots are logged and not shown.
					lootCount = 0;
					foreach (string key in allLoot.Keys)
					{
						if (lootCount >= SlotLoots.transform.childCount)
						{
							Utility.LogError("More rewards than UI Icon");
						}
						else
						{
							SlotLoots.transform.GetChild(lootCount).gameObject.SetActive(true);
							SlotLoots.transform.GetChild(lootCount).GetComponent<ItemQuestReward>().UpdateContent(key, allLoot[key]);
						}
						lootCount++;
					}

					totalPoints.text = points.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				else
				{
					totalPoints.text = "0";
				}					
			}
		}

		public void TakeRewards()
		{
			Singleton<ScoreAttackManager>.Instance.TakeRewards();
		}

		public void Replay()
		{
			animator.SetInteger("TransitionIndex", 1);
			StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate ()
			{
				FightMenu2 modale = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
				modale.ShowScoreAttackFight();
			}));
		}

		/// <summary>
		/// Ignored until the popup is ready and unlocked. After that, going back collects the
		/// rewards.
		/// </summary>
		public override void BackTrigger()
		{
			if (!isReady || isLocked())
			{
				return;
			}

			TakeRewards();
		}

        void OnApplicationPause(bool isPaused)
		{

		}
	}
}
