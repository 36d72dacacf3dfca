/*
 * Shows the end-of-raid popup in three stages: the tier, then the bonus node, then participation
 * rewards. Enter scans CastleBattleManager's tier rewards for this event's "Raid Boss" rows named
 * "Participation reward level N", in order. It collects every unclaimed level the current score
 * reaches and merges their amounts into the mapping and qtyReward lists. When a new level is
 * reached, Enter fills the reward view, stores that level in user data and saves. Update then
 * steps through the states on timers. BackTrigger skips the current wait, and once at END it
 * queues data reloads and returns to the previous page.
 */
using CotcSdk;
using System.Collections.Generic;
using System;
using UnityEngine;
using I2.Loc;
using TMPro;
using UnityEngine.UI;

namespace BraneBex
{
	public class RaidBossParticipationRewards : Popup
	{
		/// <summary>
		/// Callers set this before showing the popup. It selects the PLAY animation and the ENTER
		/// state instead of jumping straight to a later stage.
		/// </summary>
		public static bool showTier = false;
		public static string scene = "Page_RAID_BOSS_PARTICIPATION_REWARDS";

		enum eSTATE { WAITING, ENTER, SHOW_TIER, SHOW_BONUS, SHOW_REWARDS, END };
		eSTATE mState = eSTATE.WAITING;
		/// <summary>
		/// Update subtracts frame time every frame, and each state waits until this drops below
		/// zero.
		/// </summary>
		float timer = 0f;

		/// <summary>
		/// These are parallel lists: mapping[i] names a reward kind and qtyReward[i] holds its
		/// amount. For the CHARACTERS and WEAPONS kinds, the value is an ID instead.
		/// </summary>
		List<string> mapping = new List<string>();
		List<int> qtyReward = new List<int>();
		public GameObject nodeBonus;
		public GameObject nodeLoopBonus;
		public Text currentLoop;
		public ItemViewParticipation rewards;
		public TextMeshProUGUI tier;
		public Animator tierAnimator;

		/// <summary>
		/// Stays true only when Enter found and recorded a level beyond the one already stored.
		/// </summary>
		private bool reachAParticipationLevel = false;

		public RaidBossParticipationRewards()
		{
		}

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Leave()
		{
			base.Leave();

			// The lists are replaced with empty ones here, since Enter only adds to them.
			mapping = new List<string>();
			qtyReward = new List<int>();
		}

		public override void Enter()
		{
			base.Enter();

			nodeBonus.SetActive(false);
			rewards.gameObject.SetActive(false);
			mState = eSTATE.WAITING;

			tier.text = string.Empty + LeaderboardMenu.currentTier;

			tierAnimator.gameObject.SetActive(false);

			// This is the level number the next matching row must carry. Rows must appear in level
			// order, because a row for level 3 seen before level 2 does not match the name
			// expected at that point.
			int participLevel = 1;
			reachAParticipationLevel = false;
			int parseKeys = 0;

			int cbEventID = RaidBossManager.Instance.mRaidBossEvent["cb_reward_id"];
			int currentParticipationReward = PersistentDatasManager.Instance.userDatas["raid_boss_ParticipationReward"].AsInt();

			for (int i = 0; i < rewards.rewards.Length; i++)
			{
				rewards.rewards[i].SetActive(false);
			}

			int item = 0;
			for (parseKeys = 0; parseKeys < CastleBattleManager.Instance.mCastleBattleTierRewards.Count; parseKeys++)
			{
				string rewardName = CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["name"];
				string category = CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["category"];
				if (category == "Raid Boss" &&
					cbEventID == CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["cb_reward_id"] &&
					rewardName == "Participation reward level " + participLevel)
				{
					float minimum = 0;
					// Only float or integer parameters are read. Any other type leaves the minimum
					// at 0, so that level always counts as reached.
					if (CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["parameter"].Type == Bundle.DataType.FLOAT)
					{
						minimum = (float)CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["parameter"];
					}
					else
						if (CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["parameter"].Type == Bundle.DataType.INTEGER)
					{
						minimum = (long)CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys]["parameter"];
					}
					// Claimed levels are skipped but still advance participLevel. The first level
					// whose minimum exceeds the score ends the scan. For example, with level 1
					// claimed, a score of 500 and minima of 100, 400 and 900: level 2 is
					// collected, level 3 breaks, participLevel ends at 3, and 2 is stored.
					if (currentParticipationReward < participLevel && (long)minimum <= LeaderboardMenu.currentScore)
					{
						reachAParticipationLevel = true;
						foreach (KeyValuePair<string, Bundle> pair in CastleBattleManager.Instance.mCastleBattleTierRewards[parseKeys].AsDictionary())
						{
							// These keys describe the row; every other key is a reward amount.
							if (pair.Key != "cb_reward_id" &&
								pair.Key != "name" &&
								pair.Key != "category" &&
								pair.Key != "requirement" &&
								pair.Key != "parameter" &&
								pair.Key != "cb_points")
							{
								int count = pair.Value;
								// Character and weapon IDs overwrite each other, so the last
								// collected level wins. Other rewards are summed; for example, 100
								// gold at level 2 plus 250 at level 3 gives 350.
								if (pair.Key == "merc_id" && count > 0)
								{
									item = mapping.FindIndex(Item => Item == "CHARACTERS");
									int qty = pair.Value;
									if (item == -1)
									{
										mapping.Add("CHARACTERS");
										qtyReward.Add(0);
										item = mapping.Count - 1;
									}

									qtyReward[item] = qty;
								}
								else
									if (pair.Key == "weapon_id" && count > 0)
								{
									item = mapping.FindIndex(Item => Item == "WEAPONS");
									int qty = pair.Value;
									if (item == -1)
									{
										mapping.Add("WEAPONS");
										qtyReward.Add(0);
										item = mapping.Count - 1;
									}

									qtyReward[item] = qty;
								}
								else
									if (count > 0)
								{
									item = mapping.FindIndex(Item => Item == pair.Key);
									if (item == -1)
									{
										mapping.Add(pair.Key);
										qtyReward.Add(0);
										item = mapping.Count - 1;
									}

									qtyReward[item] += pair.Value.AsInt();
								}
							}
						}
					}
					else
						if ((long)minimum > LeaderboardMenu.currentScore)
					{
						break;
					}

					participLevel++;
				}
			}

			// Display and saving happen only when the newly reached level differs from the stored
			// one.
			if (reachAParticipationLevel && PersistentDatasManager.Instance.userDatas["raid_boss_ParticipationReward"] != participLevel - 1)
			{
				rewards.points.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
				// "D2" pads the level, so level 2 shows as "02".
				rewards.level.text = (participLevel - 1).ToString("D2");

				PersistentDatasManager.Instance.userDatas["raid_boss_ParticipationReward"] = participLevel - 1;

				// Slot i shows mapping[i]. Characters and weapons use their dedicated icons, with
				// a generic sprite when the ID is not found.
				for (int i = 0; i < rewards.rewards.Length; i++)
				{
					if (i < mapping.Count)
					{
						if (qtyReward[i] > 0)
						{
							if (mapping[i] == "CHARACTERS")
							{
								CharacterManager.Character characData = CharacterManager.Instance.GetCharacterMaxEvo(qtyReward[i]);
								if (characData != null)
								{
									rewards.iconMerc.UpdateInfos(characData, false, false, true, true);
								}
								else
								{
									rewards.iconMerc.icon.sprite = ResourceManager.Instance.GetSprite("ICON_basic_CHARBOX");
								}
								rewards.iconMerc.transform.parent.gameObject.SetActive(true);
							}
							else
							if (mapping[i] == "WEAPONS")
							{
								WeaponsManager.Weapon weaponData = WeaponsManager.Instance.weapons.Find(Item => Item.weapon_id == qtyReward[i]);
								if (weaponData != null)
								{
									rewards.iconWeapon.UpdateInfos(weaponData, false, false);
								}
								else
								{
									rewards.iconWeapon.icon.sprite = ResourceManager.Instance.GetSprite("ICON_generic_ITEM");
								}
								rewards.iconWeapon.transform.parent.gameObject.SetActive(true);
							}
							else if (i < rewards.rewardsIcon.Length)
							{
								// For example, 1500 shows "x1.5k", 2000 shows "x2k", and 1234
								// shows "x1.23k".
								if (qtyReward[i] >= 1000)
								{
									rewards.rewardsQty[i].text = "x" + ((float)qtyReward[i] / 1000.0f).ToString("0.##", Utility.GetCurrentCultureInfo()) + "k";
								}
								else
								{
									rewards.rewardsQty[i].text = "x" + qtyReward[i];
								}

								rewards.rewards[i].gameObject.SetActive(true);

								if (Utility.iconSpriteMapping.ContainsKey(mapping[i]))
								{
									rewards.rewardsIcon[i].sprite = ResourceManager.Instance.GetSprite(Utility.iconSpriteMapping[mapping[i]]);
								}
								else
								{
									rewards.rewardsIcon[i].sprite = null;
								}
							}
							else
							{
								Utility.LogError("Missing UI Icone");
							}
						}
						else
						{
							rewards.rewards[i].gameObject.SetActive(false);
						}
					}
				}

				rewards.gameObject.SetActive(true);

				PersistentDatasManager.Instance.SaveUserDatas();
			}
			else
			{
				// Cleared so that Update skips the reward stage.
				reachAParticipationLevel = false;
			}

			if (showTier)
			{
				mState = eSTATE.ENTER;
				tierAnimator.gameObject.SetActive(true);
				tierAnimator.SetTrigger("PLAY");
			}
			else
			{
				// Without showTier, the tier animates with ROTATE and the state jumps straight to
				// bonus, rewards or END.
				tierAnimator.gameObject.SetActive(true);
				tierAnimator.SetTrigger("ROTATE");
				// The bonus stage runs only when nodeLoopBonus exists and is active.
				if (nodeLoopBonus != null && nodeLoopBonus.activeSelf)
				{
					mState = eSTATE.SHOW_BONUS;
					nodeBonus.SetActive(true);
				}
				else
				if (reachAParticipationLevel)
				{
					mState = eSTATE.SHOW_REWARDS;
				}
				else
				{
					mState = eSTATE.END;
				}
			}
		}

		public override void Update()
		{
			base.Update();

			timer -= Time.deltaTime;

			switch (mState)
			{
				case eSTATE.ENTER:
					{
						// Advances as soon as the timer is below zero, because Enter does not
						// reset it.
						if (timer < 0)
						{
							timer = 0.1f;
							mState = eSTATE.SHOW_TIER;
						}
					}
					break;
				case eSTATE.SHOW_TIER:
					{
						if (timer < 0)
						{
							// The next stage, bonus or rewards, stays on screen for one second
							// before moving on.
							timer = 1f;
							if (nodeLoopBonus != null && nodeLoopBonus.activeSelf)
							{
								mState = eSTATE.SHOW_BONUS;
								nodeBonus.SetActive(true);
							}
							else
							if (reachAParticipationLevel)
							{
								mState = eSTATE.SHOW_REWARDS;
							}
							else
							{
								mState = eSTATE.END;
							}
						}
					}
					break;
				case eSTATE.SHOW_BONUS:
					{
						if (timer < 0)
						{
							timer = 0.1f;
							if (reachAParticipationLevel)
							{
								mState = eSTATE.SHOW_REWARDS;
								rewards.gameObject.SetActive(true);
							}
							else
							{
								mState = eSTATE.END;
							}
						}
					}
					break;
				case eSTATE.SHOW_REWARDS:
					{
						if (timer < 0)
						{
							timer = 0.1f;
							mState = eSTATE.END;
						}
					}
					break;
				case eSTATE.END:
					{
					}
					break;
			}
		}

		public override void BackTrigger()
		{
			if (!isReady || isLocked())
			{
				return;
			}

			// Before END, a back press zeroes the timer, so the current stage advances on the next
			// Update.
			if (mState != eSTATE.END)
			{
				timer = 0;
				return;
			}

			// Switching to WAITING keeps a second back press from queuing the reloads again.
			mState = eSTATE.WAITING;

			ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.CheckAssetBundles);
			ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserAchievements);
			ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserInbox);
			ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserConfig);

			// When the player came from the allies page, the raid event is reloaded before
			// returning there. Either way, the popup closes whatever success flag the load
			// reports.
			if (MenuManager.Instance.LastMenu == typeof(RaidBossAllies).Name)
			{
				ResourceManager.Instance.StartLoadFunctionQueue((bool isSuccess) =>
				{
					RaidBossManager.Instance.LoadRaidBossEvent(false, (bool success) =>
					{
						MenuManager.Instance.HidePopup(this);
						MenuManager.Instance.ShowMenu(typeof(RaidBossAllies).Name);
					});
				});
			}
			else
			{
				ResourceManager.Instance.StartLoadFunctionQueue((bool isSuccess) =>
				{
					MenuManager.Instance.HidePopup(this);
					MenuManager.Instance.ShowMenu(typeof(RaidBossList).Name);
				});
			}
		}
	}
}
