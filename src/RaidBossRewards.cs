using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;

namespace BraneBex
{
	//each menu or popup MUST have a NAME ID different for all and it must be the same as class name
	//the menu or popup MUST be added to the prefab MenuManager in the field Popups Instances or Menu Instances
	public class RaidBossRewards : Popup
	{
		public static string scene = "Page_RAID_BOSS_REWARDS";

		public  GameObject SlotLoots;
		public  GameObject SlotBonus;
		
		/// <summary>
		/// One Text array per SlotBonus child: [0] is the bonus name, [1] its value.
		/// </summary>
		Text[][] linesTextBonus;

		public Text totalPoints;
		public GameObject bonusTitle;

		public GameObject MVPBonus;
		public GameObject MVPJuniorBonus;
		public GameObject DISCOVEREDBonus;
		public GameObject FINISHERBonus;

		public Color malusColor;
		public Color bonusColor;
		public Color neutralColor;

		//use Awake instead of Start to avoid the message "[Screwed upTransform hierarchy] Got rect transformas a parent of rect transform"
		//for more information see http://unity3d.com/fr/support/documentation/Manual/UIAutoLayout.html
		public override void Awake ()
		{
			//use Awake for your init variable
			nameID = GetType().Name;

			base.Awake();

			Transform child;

			// Bonus line count comes from the prefab, so adding rows there raises the limit
			// checked in Enter.
			int nbphases = SlotBonus.transform.childCount;
			//count of text for win line depend of prefab elements
			linesTextBonus = new Text[nbphases][];

			for(int i=0; i<nbphases; i++){
				child = SlotBonus.transform.GetChild(i);
				linesTextBonus[i] = child.GetComponentsInChildren<Text>();

			}

			// Badges start hidden and are only turned on in Enter for matching reward names; Enter
			// hides them again before each display.
			MVPBonus.SetActive(false);
			MVPJuniorBonus.SetActive(false);
			FINISHERBonus.SetActive(false);
			DISCOVEREDBonus.SetActive(false);
		}

		//manage here your popup stuff when open please
		public override void Enter()
		{
			base.Enter();

			// Enter resets the state machine so Accept is ignored until the open animation has
			// ended.
			state = menuState.INIT;
			timer = 1f;

			//select correct animation
			if(Singleton<MenuManager>.Instance.LastMenu != null)
			{
				// Coming back from the fight uses transition 1, any other menu uses 0, and no
				// previous menu also uses 1.
				if(Singleton<MenuManager>.Instance.LastMenu == typeof(FightMenu2).Name)
				{
					animator.SetInteger("TransitionIndex",1);
				}
				else
				{
					animator.SetInteger("TransitionIndex",0);
				}
			}
			else
			{
				animator.SetInteger("TransitionIndex",1);
			}

			MVPBonus.SetActive(false);
			MVPJuniorBonus.SetActive(false);
			FINISHERBonus.SetActive(false);
			DISCOVEREDBonus.SetActive(false);

			//Hide all rewards
			foreach(Transform child in SlotLoots.transform)
			{
				child.gameObject.SetActive(false);
			}

			//Hide all infos
			foreach(Transform child in SlotBonus.transform)
			{
				// The title row lives under SlotBonus too and must stay visible.
				if(child.gameObject != bonusTitle) child.gameObject.SetActive(false);
			}

			Dictionary<string, long> displayReward = new Dictionary<string, long>();
			List<string> lootsNames = new List<string>();
			var displayedInfo = 0;
			long displayedPoints = 0;
			double multiplierPoints = 1;

			//Loots

			// Fusion all equal rewards
			if(Singleton<RaidBossManager>.Instance.mBossRewards != null)
			{
				// Counted per name but never read afterwards; lootsNames alone decides which row a
				// name uses.
				Dictionary<string, int> numWinReward = new Dictionary<string, int>();
				foreach(CastleBattleManager.CastleBattleFightRewards reward in Singleton<RaidBossManager>.Instance.mBossRewards)
				{
					// do not display rewards earned by damages
					if(reward.name != "bossReward")
					{
						if(!numWinReward.ContainsKey(reward.name))
						{
							numWinReward[reward.name] = 1;
						}
						else
						{
							numWinReward[reward.name] ++;
						}
									
						int index = lootsNames.FindIndex (Item => Item == reward.name);
						if(index == -1)
						{
							lootsNames.Add(reward.name); // This part is to know if the quest is already and add it to the display of there isn't any
							// A new name takes the next free row, so two rewards with the same
							// name write into one row and the later one wins.
							index = displayedInfo;
							displayedInfo++;
						}

						// Names past the prefab row count are logged and not shown, but still add
						// to points and loot.
						if(index < SlotBonus.transform.childCount)
						{
							SlotBonus.transform.GetChild(index).gameObject.SetActive(true);
							linesTextBonus[index][0].text = LocalizationManager.GetTermTranslation("Raid Boss Rewards/" + reward.name);

							// Zero points means a multiplier reward: parameter below 1 shows as a
							// malus, 1 or more as a bonus.
							if(reward.cb_points == 0)
							{
								linesTextBonus[index][1].text = "x" + reward.parameter;
								if(reward.parameter >= 1f)
								{
									linesTextBonus[index][1].color = bonusColor;
								}
								else
								{
									linesTextBonus[index][1].color = malusColor;
								}
								// Multipliers compound: x1.5 and x2 give x3 on the summed points.
								multiplierPoints *= reward.parameter;	
							} 
							else if (reward.cb_points >= 0)
							{
								linesTextBonus[index][1].text = "+" + reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
								linesTextBonus[index][1].color = neutralColor;
							}
							else
							{
								linesTextBonus[index][1].text = reward.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
								linesTextBonus[index][1].color = malusColor;
							}
						}
						else{
							Utility.LogError("Too much win bonus");
						}

						if(reward.name == "MVP")
						{
							MVPBonus.SetActive(true);
						}
						else if(reward.name == "MVP junior")
						{
							MVPJuniorBonus.SetActive(true);
						}
						else if(reward.name == "Discoverer")
						{
							DISCOVEREDBonus.SetActive(true);
						}
						else if(reward.name == "Finisher Bonus")
						{
							FINISHERBonus.SetActive(true);
						}
					}

					//take all numeric values except points and Item
					//put them into a dictionary
					foreach(var p in typeof(CastleBattleManager.CastleBattleFightRewards).GetProperties())
					{
						if(p.Name == "cb_points" || p.Name == "player_xp" || p.Name == "Item" || p.Name == "name" || p.Name == "cb_reward_id" || p.Name == "requirement" || p.Name == "parameter" || p.Name == "category"
						|| p.Name == "merc_id" || p.Name == "weapon_id")
						{
							continue;
						}

						Type t = reward[p.Name].GetType();
						long value = 0;
						if(t == typeof(int))
						{
							value = Convert.ToInt64((int) reward[p.Name]);
						}
						else if (t == typeof(long))
						{
							value = (long) reward[p.Name];
						}
									
						if(value != 0)
						{
							if(!displayReward.ContainsKey(p.Name))
							{
								displayReward.Add(p.Name, value);
							}
							else
							{
								displayReward[p.Name] += value;
							}
						}
					}

					// Points of every reward are summed, including damage rewards.
					displayedPoints += reward.cb_points;
				}
						
				// Multiplying after the sum and truncating: 1,000 points with x1.5 gives 1,500;
				// 999 with x0.5 gives 499.
				displayedPoints = (long)(displayedPoints * multiplierPoints);

				displayedInfo = 0;
				foreach(string key in displayReward.Keys)
				{
					// Extra loot entries are only logged; displayedInfo keeps counting so every
					// later one is logged too.
					if(displayedInfo >= SlotLoots.transform.childCount)
					{
						Utility.LogError("More rewards than UI Icon");
					}
					else
					{
						SlotLoots.transform.GetChild(displayedInfo).gameObject.SetActive(true);
						SlotLoots.transform.GetChild(displayedInfo).GetComponent<ItemQuestReward>().UpdateContent( key, displayReward[key]);
					}
					
					displayedInfo++;
				}

				totalPoints.text = displayedPoints.ToString("N00", Utility.GetCurrentCultureInfo());
			}
			else{
				// Without rewards nothing is shown and the total is 0.
				totalPoints.text = "0";
			}
		}
		/// <summary>
		/// INIT until opened, SHOW waits 1 s then opens the revenge popup, SHOW_REVENGE_REWARD
		/// waits 2 s more, WAIT_QUIT lets Accept run.
		/// </summary>
		private enum menuState
		{
			INIT,
			SHOW,
			SHOW_REVENGE_REWARD,
			WAIT_QUIT
		}

		menuState state;
		float timer = 1;

		//callback of animation popup open to know when she is open for perhaps launch other animation or activate button
		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();

			timer = 1;

			//Show revenge weapon if any!
			if(Singleton<RaidBossManager>.Instance.mRevengeLootWeaponID != -1)
			{
				// -1 means no revenge weapon; then the popup goes straight to WAIT_QUIT.
				state = menuState.SHOW;
			}
			else
			{
				state = menuState.WAIT_QUIT;
			}
		}

		public override void Update ()
		{
			base.Update ();

			if(!isReady)
				return;

			if(state == menuState.SHOW)
			{	
				if(Singleton<RaidBossManager>.Instance.mRevengeLootWeaponID != -1)
				{
					timer -= Time.deltaTime;

					if(timer <= 0)
					{
						timer = 2;
						Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupRevengeReward).Name, true, null);
						state = menuState.SHOW_REVENGE_REWARD;
					}
				}
			}
			else if(state == menuState.SHOW_REVENGE_REWARD)
			{
				timer -= Time.deltaTime;

				if(timer <= 0)
				{
					state = menuState.WAIT_QUIT;
				}
			}
		}

		//method that is called when you want to hide popup
		public void Accept()
		{
			// only if we hide
			if(state != menuState.WAIT_QUIT){
				return;
			}

			// Check if the player seen partipation reward
			long scoreTmp = LeaderboardMenu.currentScore;
			int tierTmp = LeaderboardMenu.currentTier;

			// Get leaderboard infos
			var raid_id = (int) Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"];
			LeaderboardMenu.GetLeaderboardInfos(raid_id, "raid_boss", delegate() {

				Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER).ActiveButtons(false);
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER).ActiveButtons(false);

				// Check participation rewards
				int participationReward 		= (int) Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_ParticipationReward"];
				int showedRewardLevel           = 1;
				bool passedOneRewardParticipation = false;
				int rewardIdOfRaid              = (int) Singleton<RaidBossManager>.Instance.mRaidBossEvent["cb_reward_id"];

				int i;
				// We search rewards of participation
				for(i=0;i<Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count;i++)
				{
					var rewardName		= (string) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["name"];
					var rewardCategory  = (string) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["category"];

					if(rewardCategory == "Raid Boss"  && rewardIdOfRaid == (int) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["cb_reward_id"] && rewardName == "Participation reward level " + (showedRewardLevel))
					{

						float participationParameter = 0;
						var participationType = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"].Type;
						if(participationType == Bundle.DataType.Double)
						{
							participationParameter = (float) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
						}
						else if(participationType == Bundle.DataType.Integer)
						{
							participationParameter = (long) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
						}

						// Test if score is big than required score for this reward participation
						if((long) participationParameter <= LeaderboardMenu.currentScore)
						{
							passedOneRewardParticipation = true;
							showedRewardLevel++;
						}
						else
						{
							break;
						}
					}
				}

				// Check if the tierTmp or score have changed or new participation reward (The unlocked reward must be bigger than actually)
				// Go to participation reward popup
				if(tierTmp > LeaderboardMenu.currentTier || (passedOneRewardParticipation && (showedRewardLevel - 1) > participationReward))
				{
					if(tierTmp > LeaderboardMenu.currentTier)
					{
						PopupParticipationRewards.showTier = true;
					}
					else
					{
						PopupParticipationRewards.showTier = false;
					}

					Singleton<MenuManager>.Instance.ShowPopup(typeof(RaidBossParticipationRewards).Name, true, null);
				}
				// Go to raid boss list
				else
				{
					// User data is reloaded before returning to the list; the popup closes on
					// success or failure.
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<ResourceManager>.Instance.CheckAssetBundles);
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
					Singleton<ResourceManager>.Instance.StartLoadFunctionQueue( delegate(bool issuccess){

						Singleton<MenuManager>.Instance.HidePopup(this);
						Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
					});
				}
			});
		}

		public override void BackTrigger(){
		}
	}
}
