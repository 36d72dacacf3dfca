/*
 * Runs the castle battle screen, which has a slider for the player's own teams and a slider for
 * the eight opponent teams. Enter sets up both sliders and calls UpdateContent, which fills the
 * progress circles, backgrounds, win streak bonuses, rank, loop and opponent details from the
 * CastleBattleManager singleton's config. Swiping a slider reruns parts of this through the
 * sliderClamped callbacks, and CheckTeamAvaibility decides whether the fight buttons can be used.
 * A coroutine started in Enter waits in 0.2 s steps while isReady holds and counts down the event
 * end, the ten minute win streak window and point boost windows. While a retry is pending
 * (wantToRetryFight), this page, the header and the footer are locked until the player fights,
 * buys lives or gives up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using Fabric.Crashlytics;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Screen page for the castle battle. Most of its state is read from and written to manager
	/// singletons; the page itself keeps only the background choice lists and the refresh check
	/// flag, and its public fields are scene references.
	/// </summary>
	public class CastleBattleMenu : Page
	{
		public static string scene = "Page_BATTLE";

		public GameObject slotStreakBonus;
		public GameObject WinStreakTitleContainer;
		/// <summary>
		/// Shown while no attack bonus applies. UpdateContent hides it when the streak gives a
		/// positive attack bonus, and UpdateTimer shows it again once the streak window ends.
		/// </summary>
		public GameObject WinStreakBonusATKOFF;
		public GameObject WinStreakBonusHPOFF;
		public TMP_Text WinStreakNumber;
		public Text WinStreakATK;
		public Text WinStreakHP;
		public Text WinStreakTimerText;

		public TMP_Text currentBattleNumber;
		/// <summary>
		/// Needs at least eight circles, one per opponent. Circle i is enabled when i is at most
		/// the defeated count, so the current battle's circle is the last one enabled and the only
		/// one whose Animator runs.
		/// </summary>
		public Image[] currentBattleCircleState;

		public Text cbPoints;
		public Text teamRank;
		public Text tierText;

		public GameObject slotEventPointsBoost;
		public Text timerPointsBoost;

		public Text loopNumber;
		public Text loopMultiplier;
		public GameObject slotLoop;

		public Button fightButton;
		public GameObject zoneMask;

		/// <summary>
		/// Background indices already shown, in the order they were drawn. The last entry is the
		/// background on display.
		/// </summary>
		private List<int> backgroundsUsed = new List<int>();
		/// <summary>
		/// Pool of background indices not yet drawn. It is filled with every index of backgrounds
		/// only while it is empty.
		/// </summary>
		private List<int> backgroundsIndex = new List<int>();

		/// <summary>
		/// Set on each UpdateContent and cleared by UpdateTimer once the event end time has passed,
		/// so the end-of-event navigation fires once per content update.
		/// </summary>
		private bool mMustCheckRefresh;

		/// <summary>
		/// Team slider. Its currentIndex is used both as the team ID and as the child index of the
		/// team slot list.
		/// </summary>
		public ClampSlider clampSlider;

		public GameObject nodeNextReward;
		public Text nextRewardPoint;
		public Image iconReward;
		public Text nextRewardQty;
		public GameObject notificationHome;
		public ContextualTutorial contextualTuto;
		public ContextualTutorial contextualTuto2;
		public GameObject contextualTutoGO;
		public GameObject contextualTutoBP;
		// Opponent
		public Text opponentNumber;
		/// <summary>
		/// Opponent slider. Its currentIndex maps directly to CastleBattleManager.opponentId, in
		/// the range 0 to 7.
		/// </summary>
		public ClampSlider opponentClampSlider;
		public Text opponentName;
		public ButtonCharacterList opponentIcon;
		public Text opponentLevel;
		public GameObject pointsContainer;
		public Text opponentPointsForAWin;
		public GameObject defeadtedText;

		/// <summary>
		/// May be null; UpdateTimer checks it before writing the end countdown.
		/// </summary>
		public Text TimerRefresh;

		public Text ATKorHPboost;
		public Text ATKorHPboostin;
		public GameObject ATKorHPboostContainer;
		public GameObject buttonCancel;
		public Button buttonRefresh;
		public GameObject buttonFightOff;
		public Button quickFightButton;
		public GameObject quickFightButtonOff;

		public GameObject contextualTutoAttack;
		public GameObject contextualTutoQuickAttack;
		public GameObject contextualTutoRAZ;

		public TMP_Text procReduction;

		public GameObject[] backgrounds;

		/// <summary>
		/// nameID is assigned before base.Awake runs. It is later used as the key for the
		/// contextual tutorial's seen flag.
		/// </summary>
		public override void Awake()
		{
			nameID = typeof(CastleBattleMenu).Name;
			base.Awake();

			// Both sliders get their callbacks here once, and stay disabled until Enter turns them
			// on.
			clampSlider.sliderClamped = UpdateContent;
			clampSlider.enabled = false;
			contextualTuto.gameObject.SetActive(false);
			contextualTuto2.gameObject.SetActive(false);
			contextualTutoGO.SetActive(false);
			contextualTutoBP.SetActive(false);

			WinStreakTimerText.gameObject.SetActive(false);
			WinStreakTitleContainer.SetActive(false);
			slotStreakBonus.SetActive(false);
			opponentClampSlider.sliderClamped = ClampOpponentUpdate;
			opponentClampSlider.enabled = false;
			opponentIcon.icon.sprite = null;
			contextualTutoAttack.SetActive(false);
			contextualTutoRAZ.SetActive(false);
			contextualTutoQuickAttack.SetActive(false);

			// Only backgroundsUsed is cleared, and only in Awake, so background choices last
			// across visits to the page for the life of this object.
			backgroundsUsed.Clear();
		}

		public override void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Resets the icon of each visible team slot, so listContainer needs at least team_slot
		/// children. The team slider is then disabled until the next Enter.
		/// </summary>
		public override void Leave()
		{
			base.Leave();
			for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot; i++)
			{
				clampSlider.listContainer.GetChild(i).GetComponent<TeamPlayerSlot>().ResetIcon();
			}

			clampSlider.enabled = false;
		}

		/// <summary>
		/// Picks the entry transition, arms the team slider, shows at most one tutorial or hint,
		/// then fills the page and starts the timer coroutine.
		/// </summary>
		public override void Enter()
		{
			base.Enter();
			// Transition 1 is used when arriving from FightMenu2. Every other case, including no
			// previous menu, uses 0.
			if (Singleton<MenuManager>.Instance.LastMenu != string.Empty)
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
				animator.SetInteger("TransitionIndex", 0);
			}

			int visibleSlot = Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot;

			clampSlider.enabled = true;
			clampSlider.max = visibleSlot;
			// isReady must be true before UpdateContent and UpdateTimer run; UpdateContent returns
			// at once and the timer loop exits while it is false.
			isReady = true;
			clampSlider.canMove = true;
			clampSlider.Set(Singleton<CastleBattleManager>.Instance.teamId);

			// The hints are tried in priority order: first the unseen main tutorial, then the GO
			// hint, then the BP hint, which needs life below max_life. GO and BP both require no
			// pending retry.
			if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID))
			{
				contextualTuto.gameObject.SetActive(true);
				contextualTuto.InstantiatePrefab();
			}
			else if ((PlayerPrefs.GetInt("CB_GO") == 0) && (!Singleton<CastleBattleManager>.Instance.wantToRetryFight))
			{
				contextualTutoGO.SetActive(true);
				PlayerPrefs.SetInt("CB_GO", 1);
				PlayerPrefs.Save();
			}
			else if ((PlayerPrefs.GetInt("CB_BP") == 0) && (Singleton<PersistentDatasManager>.Instance.mUserConfig.life < Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life) && (!Singleton<CastleBattleManager>.Instance.wantToRetryFight))
			{
				contextualTutoBP.SetActive(true);
				PlayerPrefs.SetInt("CB_BP", 1);
				PlayerPrefs.Save();
			}
			else
			{
				contextualTuto.gameObject.SetActive(false);
			}

			UpdateContent();

			// A new timer coroutine starts on every Enter and keeps running until isReady becomes
			// false.
			StartCoroutine(UpdateTimer());
		}

		/// <summary>
		/// Rebuilds the whole page from CastleBattleManager. It covers the battle circles, choosing
		/// an undefeated opponent, the background, the team stats with any streak bonus, the
		/// leaderboard and loop data, the opponent card, and the button lock state.
		/// </summary>
		public override void UpdateContent()
		{
			if (!isReady)
			{
				return;
			}

			base.UpdateContent();
			// Number of opponent teams already beaten in the current set of eight. It drives the
			// battle label, the circles and the background choice.
			int defeatedTeamCount = 0;

			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				foreach (CastleBattleManager.CastleBattleTeam team in Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams)
				{
					if (team.isDefeated)
					{
						defeatedTeamCount++;
					}
				}

				// After returning from the fight result popup with at least one team beaten, the
				// circles are redrawn through CbkMovementFiniched. The same drawing also follows
				// right below.
				if ((Singleton<MenuManager>.Instance.LastMenu != string.Empty) &&
					(Singleton<MenuManager>.Instance.LastMenu == typeof(PopupCastleBattleFightResult).Name) &&
					(defeatedTeamCount != 0))
				{
					CbkMovementFiniched();
				}

				// Capping at 7 keeps the label at most 8 and the current circle index inside the
				// eight circles. For example, 3 beaten gives label "4", circles 0 to 3 enabled,
				// and circle 3 animated.
				if (defeatedTeamCount > 7)
				{
					defeatedTeamCount = 7;
				}
				currentBattleNumber.text = defeatedTeamCount + 1 + string.Empty;

				// The color is taken from circle 0 with alpha forced to 1. Every circle that is
				// not current gets this color back, so a circle whose Animator was stopped is left
				// opaque.
				Color defaultColor = currentBattleCircleState[0].color;
				defaultColor.a = 1.0f;
				for (int i = 0; i < 8; i++)
				{
					currentBattleCircleState[i].enabled = (defeatedTeamCount >= i);
					if (i == defeatedTeamCount)
					{
						currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
					}
					else
					{
						currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
						currentBattleCircleState[i].color = defaultColor;
					}
				}

				opponentClampSlider.enabled = true;
				opponentClampSlider.canMove = true;
				CastleBattleManager.CastleBattleTeam currentOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];
				// If the selected opponent is already beaten, the code steps forward modulo 8 to
				// the next unbeaten one. For example, from 6 with teams 6 and 7 beaten, it tries
				// 7, then 0, and stops at 0 if that team is unbeaten. If all are beaten, the walk
				// returns to its start and the ID is unchanged.
				if (currentOpponent.isDefeated)
				{
					int nextOpponentId = Singleton<CastleBattleManager>.Instance.opponentId; 
					bool found = false;
					do
					{
						nextOpponentId = (nextOpponentId + 1) % 8;

						currentOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[nextOpponentId];
						found = !currentOpponent.isDefeated;
					}
					while(nextOpponentId != Singleton<CastleBattleManager>.Instance.opponentId && !found);

					// Opponent defeated
					Singleton<CastleBattleManager>.Instance.opponentId = nextOpponentId;
				}

				opponentClampSlider.Set(Singleton<CastleBattleManager>.Instance.opponentId);
				// During a pending retry the opponent slider cannot move, so the fight goes
				// against the same opponent.
				opponentClampSlider.canMove = !Singleton<CastleBattleManager>.Instance.wantToRetryFight;

				// The RAZ hint is shown once, and only while life is below max_life.
				if (PlayerPrefs.GetInt("CB_RAZ") == 0 && Singleton<PersistentDatasManager>.Instance.mUserConfig.life < Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
				{
					contextualTutoRAZ.SetActive(true);
					PlayerPrefs.SetInt("CB_RAZ", 1);
					PlayerPrefs.Save();
				}

				float multiplier = 1;
				// The proc multiplier comes from the matchmaking entry for the current loop index,
				// with 1f passed to AsFloat as its default. This overwrites the 1 assigned on the
				// line above.
				multiplier = Singleton<CastleBattleManager>.Instance.mCastleBattleMatchMaking[Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoop]["proc"].AsFloat(1f);
				procReduction.text = "Proc x" + multiplier.ToString();

				if (backgroundsIndex.Count == 0)
				{
					for (int i = 0; i < backgrounds.Length; i++)
					{
						backgroundsIndex.Add(i);
					}
				}

				// A new background is drawn whenever the beaten count has reached the number
				// already drawn. Random.Range with int arguments excludes its upper bound, so the
				// draw picks pool positions 0 to Count-2. The chosen index moves from the pool to
				// backgroundsUsed, and only that background is activated.
				if (defeatedTeamCount >= backgroundsUsed.Count)
				{
					int randomBackground = Mathf.FloorToInt(UnityEngine.Random.Range(0, backgroundsIndex.Count - 1));
					int index = backgroundsIndex[randomBackground];
					backgroundsUsed.Add(index);
					backgroundsIndex.RemoveAt(randomBackground);

					for (int i = 0; i < backgrounds.Length; i++)
					{
						if (i == index)
						{
							backgrounds[i].SetActive(true);
						}
						else
						{
							backgrounds[i].SetActive(false);
						}
					}
				}
				else if (defeatedTeamCount < backgroundsUsed.Count)
				{
					for (int i = 0; i < backgrounds.Length; i++)
					{
						if (i == backgroundsUsed[backgroundsUsed.Count - 1])
						{
							backgrounds[i].SetActive(true);
						}
						else
						{
							backgrounds[i].SetActive(false);
						}
					}
				}
			}
			else
			{
				// With no config loaded the page cannot be drawn, so the player is sent to the
				// home screen.
				Singleton<NavigationManager>.Instance.GotoHomeScreen();
			}

			// Lets UpdateTimer check once more whether the event end time has passed.
			mMustCheckRefresh = true;

			// Current team
			for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot; i++)
			{
				clampSlider.listContainer.GetChild(i).GetComponent<TeamPlayerSlot>().UpdateInfos(i);
			}

			double percentATKLoop = 0;
			double percentHPLoop = 0;
			int winStreakCount = 0;

			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				// The streak only counts within 10 minutes (600000 ms) of winStreakStartTime on
				// server time, and is capped at 8.
				long today = Singleton<GameManager>.Instance.mServerTime;
				long deltaTime = today - Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakStartTime;

				long MINUTETIMER = 10 * 60 * 1000;
				if (deltaTime < MINUTETIMER)
				{
					winStreakCount = Math.Min(Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin, 8);
				}
			}

			TeamPlayerSlot currentTeam = clampSlider.listContainer.GetChild(clampSlider.currentIndex).GetComponent<TeamPlayerSlot>();

			{
				// The bonus needs at least 2 streak wins. For an even count n, attack gets 5*n/2 %
				// and HP gets 5*(n-2)/2 %; for an odd count, both get 5*(n-1)/2 %. For example,
				// n=2 gives ATK 5% and HP 0%, n=4 gives 10% and 5%, n=5 gives 10% and 10%, and n=8
				// gives 20% and 15%.
				if (winStreakCount > 1)
				{
					if (winStreakCount % 2 == 0)
					{
						percentATKLoop = 100 * (0.05 * winStreakCount / 2);
						percentHPLoop = 100 * (0.05 * (winStreakCount - 2) / 2);
					}
					else
					{
						percentATKLoop = 100 * (0.05 * Convert.ToDouble(winStreakCount - 1) / 2);
						percentHPLoop = 100 * (0.05 * (winStreakCount - 1) / 2);
					}

					if (percentATKLoop > 0)
					{
						WinStreakBonusATKOFF.SetActive(false);
						// The boosted value is floored and drawn in yellow. For example, ATKTeam
						// 1000 with a 10% bonus shows 1100.
						int newPercentATK = (int)Math.Floor(currentTeam.ATKTeam * (1 + percentATKLoop / 100));
						currentTeam.teamATK.text = newPercentATK.ToString();
						currentTeam.teamATK.color = new Color(1f, 1f, 0f);
					}

					if (percentHPLoop > 0)
					{
						int newPercentHP = (int)Math.Floor(currentTeam.HPTeam * (1 + percentHPLoop / 100));
						currentTeam.teamHP.text = newPercentHP.ToString();
						currentTeam.teamHP.color = new Color(1f, 1f, 0f);
						WinStreakBonusHPOFF.SetActive(false);
					}

					WinStreakTitleContainer.SetActive(true);
					slotStreakBonus.SetActive(true);
					// The label shows the raw win count from the config, not the value capped at
					// 8.
					WinStreakNumber.text = string.Empty + (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin);
					WinStreakATK.text = string.Format("+{0}%", percentATKLoop);
					WinStreakHP.text = string.Format("+{0}%", percentHPLoop);
					WinStreakTimerText.text = string.Empty;
				}
				else
				{
					WinStreakBonusATKOFF.SetActive(true);
					WinStreakBonusHPOFF.SetActive(true);
					WinStreakTitleContainer.SetActive(false);
					slotStreakBonus.SetActive(false);
					currentTeam.teamHP.color = new Color(1f, 1f, 1f);
					currentTeam.teamATK.color = new Color(1f, 1f, 1f);

					WinStreakATK.text = string.Empty;
					WinStreakHP.text = string.Empty;
					WinStreakTimerText.gameObject.SetActive(false);
				}
			}

			// The leaderboard is fetched only when the cached LeaderboardMenu statics belong to
			// another event or type. Otherwise the cached rank and score are reused directly.
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null && Singleton<EventManager>.Instance.mCastleBattle != null)
			{
				if (LeaderboardMenu.eventType != "castle_battle" || LeaderboardMenu.eventID != Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.ID)
				{
					LeaderboardMenu.GetLeaderboardInfos(Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.ID, "castle_battle", () =>
					{
						ShowRankAndParticipationRewards();
					});
				}
				else
				{
					ShowRankAndParticipationRewards();
				}

				// The loop row appears only from loop 1 onward and shows the loop's multiplier.
				if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoop > 0)
				{
					slotLoop.SetActive(true);
					loopNumber.text = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoop.ToString();
					loopMultiplier.text = "x" + Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoopMultiplier.ToString();
				}
				else
				{
					slotLoop.SetActive(false);
				}


				// The streak timer is shown whenever the config has 2 or more wins. UpdateTimer
				// hides it again once the 10 minute window has passed.
				if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin >= 2)
				{
					WinStreakTimerText.gameObject.SetActive(true);
				}
				else
				{
					WinStreakTimerText.gameObject.SetActive(false);
				}

				// Slot refreshes are spread across frames by the coroutine.
				StartCoroutine(UpdateIconInfos());

				CastleBattleManager.CastleBattleTeam currentOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];

				// Opponent
				opponentName.text = currentOpponent.playerName;

				if (currentOpponent.isDefeated)
				{
					defeadtedText.SetActive(true);
					pointsContainer.SetActive(false);
				}
				else
				{
					defeadtedText.SetActive(false);
					pointsContainer.SetActive(true);
					opponentPointsForAWin.text = currentOpponent.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				// The opponent card uses the first entry of pool_opponents, so that list must not
				// be empty.
				opponentIcon.UpdateInfos(currentOpponent.pool_opponents[0], Singleton<CastleBattleManager>.Instance.opponentId, false, false, true, true, false, 12);
				opponentIcon.canPress = true;

				opponentLevel.text = currentOpponent.level.ToString();

				fightButton.interactable = !currentOpponent.isDefeated;
				buttonFightOff.SetActive(!fightButton.interactable);
				long today2 = Singleton<GameManager>.Instance.mServerTime;
				long deltaTime2 = today2 - Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakStartTime;

				long MINUTETIMER2 = 10 * 60 * 1000;
				if (deltaTime2 < MINUTETIMER2)
				{
					winStreakCount = Math.Min(Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin, 8);
				}


			}
			else
			{
				slotLoop.SetActive(false);
				WinStreakTimerText.gameObject.SetActive(false);
				WinStreakTitleContainer.SetActive(false);
				slotStreakBonus.SetActive(false);
			}

			// When no retry is pending, the fight buttons are turned on here unless the current
			// opponent is defeated.
			bool buttonGoInteractableState = fightButton.interactable;

			// A pending retry locks this page, the header and the footer (the last two through
			// MenuManager coroutines) and raises zoneMask over the page.
			if (Singleton<CastleBattleManager>.Instance.wantToRetryFight)
			{
				InactiveButtons();
				Menu headerScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER);
				Singleton<MenuManager>.Instance.StartCoroutine(Singleton<MenuManager>.Instance.InactiveButtonsCoroutine(headerScript));

				Menu footerScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER);
				Singleton<MenuManager>.Instance.StartCoroutine(Singleton<MenuManager>.Instance.InactiveButtonsCoroutine(footerScript));
				zoneMask.SetActive(true);
			}
			else
			{
				ActiveButtons();
				zoneMask.SetActive(false);
				Menu headerScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER);
				Singleton<MenuManager>.Instance.StartCoroutine(Singleton<MenuManager>.Instance.ActiveButtonsCoroutine(headerScript));

				Menu footerScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER);
				Singleton<MenuManager>.Instance.StartCoroutine(Singleton<MenuManager>.Instance.ActiveButtonsCoroutine(footerScript));
				// With no retry pending, the fight buttons are enabled when there is no config.
				// Otherwise they are enabled only if the selected opponent is unbeaten.
				buttonGoInteractableState = (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig == null) || !Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId].isDefeated;

			}

			fightButton.interactable = buttonGoInteractableState;
			// quick_fight 0 means the feature is not owned. The real button is then hidden and the
			// off placeholder is shown instead.
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 0)
			{
				quickFightButton.gameObject.SetActive(false);
				quickFightButtonOff.SetActive(true);
			}
			else
			{
				quickFightButton.gameObject.SetActive(true);
				quickFightButton.interactable = buttonGoInteractableState;
			}
		}

		/// <summary>
		/// Shows rank, score and tier from the LeaderboardMenu statics, then looks for the next
		/// participation reward above the current score.
		/// </summary>
		private void ShowRankAndParticipationRewards()
		{
			teamRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
			cbPoints.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
			tierText.text = LeaderboardMenu.currentTier.ToString();
			// A score of 0 shows "-" as the tier instead of the stored tier.
			if (LeaderboardMenu.currentScore == 0)
				tierText.text = "-";
			// Find next rewards
			int lastRewardRank = 1;
			bool found = false;
			int i;
			float rewardCpCount = 0;
			int rewardId = (int)Singleton<EventManager>.Instance.mCastleBattle["cb_reward_id"];
			// Walks the tier rewards in list order and keeps only "Castle battle" entries with
			// this event's cb_reward_id named "Participation reward level N". N starts at 1 and
			// rises with each matched level the score has already reached. For example, with
			// thresholds 100 and 500 and a score of 250, level 1 is passed, N becomes 2, and level
			// 2 at 500 is the result. This relies on the levels appearing in ascending order.
			for (i = 0; i < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; ++i)
			{
				var rewardName = ((string) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["name"]);
				var rewardCategory = ((string) Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["category"]);
				if (rewardCategory == "Castle battle" && rewardId == (Bundle)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["cb_reward_id"] &&
				    rewardName == "Participation reward level " + lastRewardRank)
				{
					// The threshold may be stored as a double or a long. Any other type leaves
					// rewardCpCount at its previous value.
					if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["parameter"].Type == CotcSdk.Bundle.DataType.DOUBLE) {
						rewardCpCount = (float)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["parameter"];
					}
					else if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["parameter"].Type == CotcSdk.Bundle.DataType.LONG) {
						rewardCpCount = (long)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [i] ["parameter"];
					}

					// The threshold is truncated to long before being compared with the score.
					if ((long)rewardCpCount > LeaderboardMenu.currentScore)
					{
						found = true;
						break;
					}
					lastRewardRank++;
				}
			}

			if (found)
			{
				// After the break, i still indexes the matched reward entry.
				int goldReward = (int)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["gold"];

				iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["gold"]);
				// Rewards above 999 are shown in thousands using integer division. For example,
				// 2500 shows as "x 2 k".
				if (goldReward > 999)
				{
					nextRewardQty.text = string.Format(Utility.GetCurrentCultureInfo(),"x {0} k", goldReward / 1000);
				}
				else
				{
					nextRewardQty.text = "x " + goldReward.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				nextRewardPoint.text = ((int)rewardCpCount).ToString("N00", Utility.GetCurrentCultureInfo());
				nodeNextReward.SetActive(true);

			}
			else
			{
				nodeNextReward.SetActive(false);
			}
		}

		/// <summary>
		/// After a fight in the current event (matching IDs), a result popup opens as the page
		/// appears. This happens only when the fight is not invalid and either no retry is pending
		/// or the fight was won. A win opens the fight result popup, a loss opens the defeated
		/// popup, and neither opens while another popup is showing.
		/// </summary>
		public override void AnimationOpenStarted()
		{
			base.AnimationOpenStarted();
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight != null &&
				Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null &&
				Singleton<CastleBattleManager>.Instance.mCastleBattleFight.ID == Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.ID)
			{
				if ((!Singleton<CastleBattleManager>.Instance.wantToRetryFight) ||
					(Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin))
				{
					if (!Singleton<CastleBattleManager>.Instance.mCastleBattleFight.isInvalid)
					{
						if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin)
						{
							if (Singleton<MenuManager>.Instance.CurrentPopup == null)
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleFightResult).Name, true);
							}
						}
						else
						{
							if (Singleton<MenuManager>.Instance.CurrentPopup == null)
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleDefeated).Name, true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same button locking as the end of UpdateContent, but done with direct calls on the
		/// header and footer.
		/// </summary>
		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();
			// A pending retry is dropped when the player returns from BuyDiamonds with 0 diamonds
			// and 0 life. Rewards are then taken unless the config is invalid.
			if (Singleton<CastleBattleManager>.Instance.wantToRetryFight &&
				(
					(Singleton<MenuManager>.Instance.LastMenu != string.Empty) &&
					(Singleton<MenuManager>.Instance.LastMenu == typeof(BuyDiamonds).Name) &&
					(Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds == 0) &&
					(Singleton<PersistentDatasManager>.Instance.mUserConfig.life == 0)
				)
			)
			{
				Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;
				if (!Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.isInvalid)
					Singleton<CastleBattleManager>.Instance.TakeRewards();
			}

			bool buttonGoInteractableState = fightButton.interactable;

			if (Singleton<CastleBattleManager>.Instance.wantToRetryFight)
			{
				InactiveButtons();
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER).InactiveButtons();
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER).InactiveButtons();
				zoneMask.SetActive(true);
			}
			else
			{
				ActiveButtons();
				zoneMask.SetActive(false);
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER).ActiveButtons();
				Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER).ActiveButtons();
				// Without a retry, both fight buttons become interactable here whatever the
				// opponent's state.
				buttonGoInteractableState = true;

			}
				
			fightButton.interactable = buttonGoInteractableState;
			quickFightButton.interactable = buttonGoInteractableState;
		}

		/// <summary>
		/// Redraws the battle number and circles from the count of beaten teams, using the same cap
		/// of 7 and the same circle rules as UpdateContent.
		/// </summary>
		private void CbkMovementFiniched()
		{
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				int defeatedTeamCount = 0;
				foreach (CastleBattleManager.CastleBattleTeam team in Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams)
				{
					if (team.isDefeated)
					{
						defeatedTeamCount++;
					}
				}
				if (defeatedTeamCount > 7)
				{
					defeatedTeamCount = 7;
				}

				currentBattleNumber.text = defeatedTeamCount + 1 + string.Empty;

				Color defaultColor = currentBattleCircleState[0].color;
				defaultColor.a = 1.0f;
				for (int i = 0; i < 8; i++)
				{
					currentBattleCircleState[i].enabled = (defeatedTeamCount >= i);
					if (i == defeatedTeamCount)
					{
						currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
					}
					else
					{
						currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
						currentBattleCircleState[i].color = defaultColor;
					}
				}
			}
		}

		/// <summary>
		/// Each time the page gains focus, the battle circles are redrawn.
		/// </summary>
		public override void Focus(bool _focus)
		{
			base.Focus(_focus);
			if (_focus)
				CbkMovementFiniched();
		}

		/// <summary>
		/// Polling loop that runs while isReady holds. With config present, each pass waits 0.2 s
		/// twice (about 0.4 s per pass); without config it waits once.
		/// </summary>
		public IEnumerator UpdateTimer()
		{
			// refreso stays true, so the home notification simply follows
			// mustShowHomeNotification.
			bool refreso = true;
			float timeStep = 0.2f;
			WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
			while (isReady)
			{
				if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
				{
					if (mMustCheckRefresh)
					{
						// Once the event end time has passed, the circles are reset to battle 1
						// and the castle battle screen is opened again with true. Clearing the
						// flag stops this from repeating until the next UpdateContent.
						float cbDeltaTime = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.endTime - Singleton<GameManager>.Instance.mServerTime;
						if (cbDeltaTime <= 0)
						{
							mMustCheckRefresh = false;
							currentBattleNumber.text = "1";
							Color _defaultColor = currentBattleCircleState[0].color;
							_defaultColor.a = 1.0f;
							for (int ind = 0; ind < 8; ind++)
							{
								currentBattleCircleState[ind].enabled = false;
								if (ind == 0)
								{
									currentBattleCircleState[ind].GetComponent<Animator>().enabled = true;
								}
								else
								{
									currentBattleCircleState[ind].GetComponent<Animator>().enabled = false;
									currentBattleCircleState[ind].color = _defaultColor;
								}
							}
							Singleton<NavigationManager>.Instance.NaviguateToCastleBattleScreen(true);
						}
					}

					// Countdown of the 10 minute streak window, computed as 600000 minus the
					// elapsed ms. For example, 150000 ms elapsed leaves 450 s, or 7.5 min, shown
					// as "07:30".
					if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin >= 2)
					{
						long today = Singleton<GameManager>.Instance.mServerTime;
						long deltaTime = today - Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakStartTime;
						long MINUTETIMER = 10 * 60 * 1000;
						if (deltaTime < MINUTETIMER && deltaTime >= 0)
						{
							float totalSeconds = (MINUTETIMER - deltaTime) / 1000f;
							float remainingMinutesWithSec = totalSeconds / 60;
							int remainingMinutes = Mathf.FloorToInt(remainingMinutesWithSec);
							int remainingSeconds = (int)((remainingMinutesWithSec - remainingMinutes) * 60);
							WinStreakTimerText.text = string.Format("{0:00}:{1:00}", remainingMinutes, remainingSeconds);
						}
						else
						{
							// A negative delta means the streak start is ahead of server time; it
							// writes "10:00". In that case and when the window has expired, the
							// streak widgets are hidden, but only if the timer is still visible,
							// so the hiding runs once.
							if (deltaTime < 0)
							{
								WinStreakTimerText.text = "10:00";
							}
							if (WinStreakTimerText.gameObject.activeSelf)
							{
								WinStreakTimerText.gameObject.SetActive(false);
								WinStreakBonusATKOFF.SetActive(true);
								WinStreakBonusHPOFF.SetActive(true);
								WinStreakTitleContainer.SetActive(false);
								slotStreakBonus.SetActive(false);
								slotLoop.SetActive(false);

								WinStreakATK.text = string.Empty;
								WinStreakHP.text = string.Empty;
							}
						}
					}
					else
					{
						if (WinStreakTimerText.gameObject.activeSelf)
						{
							WinStreakTimerText.gameObject.SetActive(false);
							WinStreakBonusATKOFF.SetActive(true);
							WinStreakBonusHPOFF.SetActive(true);
							WinStreakTitleContainer.SetActive(false);
							slotStreakBonus.SetActive(false);
							slotLoop.SetActive(false);

							WinStreakATK.text = string.Empty;
							WinStreakHP.text = string.Empty;
						}
					}

					// Minutes left until the event end, computed as floor(seconds/60) + 1. For
					// example, 125 s gives 2 + 1, shown as "03 min".
					int seconds = Mathf.FloorToInt((Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.endTime - Singleton<GameManager>.Instance.mServerTime) / 1000f);
					float minutesWithSec = seconds / 60f;
					int minutes = (int)Mathf.Floor(minutesWithSec) + 1;
					seconds = (int)((minutesWithSec - minutes) * 60);

					if (TimerRefresh != null)
					{
						TimerRefresh.text = string.Format("{0:00} min", minutes);
						// Red under 5 minutes, white at 5 or more. The green channel check keeps
						// the color from being reassigned on every tick.
						if (minutes < 5)
						{
							if (TimerRefresh.color.g != 0f)
							{
								TimerRefresh.color = new Color(1f, 0f, 0f);
							}
						}
						if (minutes >= 5)
						{
							if (TimerRefresh.color.g == 0f)
							{
								TimerRefresh.color = new Color(1f, 1f, 1f);
							}
						}
					}
					yield return waitForSecs;

					if (Singleton<EventManager>.Instance.mPointBoostEvent != null && Singleton<EventManager>.Instance.mCastleBattle != null)
					{
						int currentDay = 0;

						// Index of the current day since cb_start_date, counted in whole 24 hour
						// spans of ms. For example, 1.5 days after the start gives 1.
						currentDay = (int) Math.Floor((Singleton<GameManager>.Instance.mServerTime - (long) Singleton<EventManager>.Instance.mCastleBattle["cb_start_date"]) / (24.0 * 60 * 60 * 1000));

						// Where we are in the day ?
						bool boostEventRunning = false;
						// Today must have an entry in the days array. Each hours value is a ms
						// offset from UTC midnight, and a boost runs for 10 minutes from it, both
						// ends included. The time of day comes from the device's UTC clock, not
						// from server time.
						if (Singleton<EventManager>.Instance.mPointBoostEvent["days"].AsArray().Count > currentDay)
						{
							long msSinceBeginningOfUTCDay = (long)DateTime.UtcNow.TimeOfDay.TotalMilliseconds;

							long msBoostDuration = 10 * 60 * 1000;
							int hoursArrayNumber = Singleton<EventManager>.Instance.mPointBoostEvent["days"][currentDay]["hours"].AsArray().Count;
							for (int i = 0; i < hoursArrayNumber; i++)
							{
								long msHourStart = (int) Singleton<EventManager>.Instance.mPointBoostEvent["days"][currentDay]["hours"][i];

								if (msHourStart <= msSinceBeginningOfUTCDay && msHourStart + msBoostDuration >= msSinceBeginningOfUTCDay)
								{
									boostEventRunning = true;

									// Remaining boost time. For example, a start of 43200000
									// (12:00 UTC) checked at 12:03:30 leaves 390000 ms, shown as
									// "06:30".
									long msraining = msBoostDuration - msSinceBeginningOfUTCDay + msHourStart;
									long rainingSeconds = msraining / 1000;
									int rainingMinutes = Mathf.FloorToInt(rainingSeconds / 60);
									rainingSeconds -= rainingMinutes * 60;
									timerPointsBoost.text = string.Format("{0}" + rainingMinutes.ToString("D2") + ":" + rainingSeconds.ToString("D2"), string.Empty);
									if (!slotEventPointsBoost.activeSelf)
									{
										slotEventPointsBoost.SetActive(true);
									}
									break;
								}
							}
						}
						// The boost slot is hidden when no window matches, including days with no
						// entry.
						if (!boostEventRunning && slotEventPointsBoost.activeSelf)
						{
							slotEventPointsBoost.SetActive(false);
						}
					}
					yield return waitForSecs;
				}
				else
				{
					yield return waitForSecs;
				}

				// The notification object is toggled only when its state differs from the wanted
				// one.
				bool mustShowNotifHome = (Singleton<EventManager>.Instance.mustShowHomeNotification() == refreso);
				if (mustShowNotifHome != notificationHome.activeSelf)
				{
					notificationHome.SetActive(mustShowNotifHome);
				}
			}
		}

		/// <summary>
		/// Give-up callback used by the refill popup during a pending retry; it hands off to
		/// TakeRewards.
		/// </summary>
		private void AcceptDefeat()
		{
			Singleton<CastleBattleManager>.Instance.TakeRewards();
		}

		/// <summary>
		/// The popup is hidden first, and the life purchase runs in the hide callback. The left
		/// refill button uses BuyLife(true), while BuyLifeDiamond uses false.
		/// </summary>
		private void BuyLifeMini()
		{
			Singleton<MenuManager>.Instance.HidePopup(null, false, () =>
				{
					Singleton<CastleBattleManager>.Instance.BuyLife(true);
				});
		}

		private void BuyLifeDiamond()
		{
			Singleton<MenuManager>.Instance.HidePopup(null, false, () =>
				{
					Singleton<CastleBattleManager>.Instance.BuyLife(false);
				});
		}

		public void WantLeave()
		{
			Singleton<NavigationManager>.Instance.GotoHomeScreen();
		}

		/// <summary>
		/// Invalidates the current castle battle through the manager.
		/// </summary>
		private void AcceptLeave()
		{
			Singleton<CastleBattleManager>.Instance.InvalidateCastleBattle();
		}

		/// <summary>
		/// Back input is ignored while the page is not ready or is locked.
		/// </summary>
		public override void BackTrigger()
		{
			if (!isReady || isLocked())
			{
				return;
			}

			GotoHomeScreen();
		}

		public void OpenHelp()
		{
			Singleton<MenuManager>.Instance.ShowPopup(typeof(HelpMenu).Name, true);
		}

		public void OpenRewardList()
		{
            // Without event data the reward list cannot be filled, so the player is sent home once
            // a connection is available.
            if (Singleton<EventManager>.Instance.mCastleBattle == null)
            {
                Singleton<GameManager>.Instance.WaitForConnection(GotoHomeScreen);
                return;
            }
            
            // The cb_id value is cast to int and set, with the event type, on the reward list's
            // statics before it opens.
            CastleBattleRewardsList.eventID = (int) Singleton<EventManager>.Instance.mCastleBattle["cb_id"];
			CastleBattleRewardsList.eventType = "castle_battle";
			
			Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
		}

		/// <summary>
		/// The leaderboard statics are set before opening it, with the board name built as
		/// "castleBattle_" plus the event ID.
		/// </summary>
		public void OpenLeaderboard()
        {
            if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
            {
                LeaderboardMenu.eventID = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.ID;
                LeaderboardMenu.eventType = "castle_battle";
                LeaderboardMenu.boardName = "castleBattle_" + LeaderboardMenu.eventID;
                Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
            }
            else
            {
                Singleton<GameManager>.Instance.WaitForConnection(GotoHomeScreen);
            }
		}
		
		public void GotoHomeScreen()
		{
			Singleton<NavigationManager>.Instance.GotoHomeScreen();
		}

		/// <summary>
		/// Two-step tutorial. The first call swaps the first part for the second, and the next call
		/// closes the second part and marks the tutorial seen under nameID.
		/// </summary>
		public void HideContextualTuto()
		{
			if (contextualTuto.gameObject.activeSelf)
			{
				contextualTuto.DestroyPrefab();
				contextualTuto.gameObject.SetActive(false);
				contextualTuto2.gameObject.SetActive(true);
				contextualTuto2.InstantiatePrefab();
			}
			else
			{
				contextualTuto2.DestroyPrefab();
				contextualTuto2.gameObject.SetActive(false);
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID);
			}
		}

		/// <summary>
		/// Enables the fight buttons for the team under the team slider, saves that team as teamId,
		/// and shows that team's streak-boosted stats.
		/// </summary>
		public void CheckTeamAvaibility()
		{
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				// The team is looked up by an ID equal to the slider index.
				PersistentDatasManager.Team currentTeam = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.ID == clampSlider.currentIndex);
				bool teamAvailable = true;
				// teamAvailable stays true only when all five slots are -1, meaning the team is
				// empty. Fighting is therefore allowed only with at least one member and an
				// unbeaten opponent.
				for (int i = 0; i < 5; ++i)
				{
					if (currentTeam.slots[i] != -1)
					{
						teamAvailable = false;
					}
				}
				CastleBattleManager.CastleBattleTeam currentOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];
				fightButton.interactable = (!teamAvailable && !currentOpponent.isDefeated);
				buttonFightOff.SetActive(!fightButton.interactable);

				// Without quick fight, the off placeholder stays visible, and its own Button
				// follows the fight button's state.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 1)
				{
					quickFightButton.interactable = fightButton.interactable;
					quickFightButtonOff.GetComponent<Button>().interactable = fightButton.interactable;
					quickFightButtonOff.SetActive(!quickFightButton.interactable);
				}
				else
				{
					quickFightButtonOff.GetComponent<Button>().interactable = fightButton.interactable;
					quickFightButtonOff.SetActive(true);
				}
			}
			else
			{
				fightButton.interactable = false;
				buttonFightOff.SetActive(!fightButton.interactable);
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 1)
				{
					quickFightButton.interactable = false;
					quickFightButtonOff.SetActive(!quickFightButton.interactable);
				}
			}

			Singleton<CastleBattleManager>.Instance.teamId = clampSlider.currentIndex;
			// The quick fight hint shows once, and only when quick fight can be used and neither
			// the attack nor the RAZ hint is visible.
			if ((!contextualTutoAttack.activeSelf) && (!contextualTutoRAZ.activeSelf) && (quickFightButton.interactable) && (PlayerPrefs.GetInt("CB_QUICK_FIGHT") == 0))
			{
				contextualTutoQuickAttack.SetActive(true);
				PlayerPrefs.SetInt("CB_QUICK_FIGHT", 1);
				PlayerPrefs.Save();
			}
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				int winStreakCount = 0;

				long today = Singleton<GameManager>.Instance.mServerTime;
				long deltaTime = today - Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakStartTime;

				long MINUTETIMER = 10 * 60 * 1000;
				if (deltaTime < MINUTETIMER)
				{
					winStreakCount = Math.Min(Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin, 8);
				}

				double percentATKLoop = 0;
				double percentHPLoop = 0;
				// Same bonus formula as UpdateContent but with no minimum count. A count of 0
				// gives HP -5% and 1 gives 0% for both, and the checks below skip values that are
				// not positive, so nothing changes for either.
				if (winStreakCount % 2 == 0)
				{
					percentATKLoop = 100 * (0.05 * winStreakCount / 2);
					percentHPLoop = 100 * (0.05 * (winStreakCount - 2) / 2);
				}
				else
				{
					percentATKLoop = 100 * (0.05 * Convert.ToDouble(winStreakCount - 1) / 2);
					percentHPLoop = 100 * (0.05 * (winStreakCount - 1) / 2);
				}

				TeamPlayerSlot currentTeam = clampSlider.listContainer.GetChild(clampSlider.currentIndex).GetComponent<TeamPlayerSlot>();

				if (percentATKLoop > 0)
				{
					int newPercentATK = (int)Math.Floor(currentTeam.ATKTeam * (1 + percentATKLoop / 100));
					currentTeam.teamATK.text = newPercentATK.ToString();
					currentTeam.teamATK.color = new Color(1f, 1f, 0f);
				}

				if (percentHPLoop > 0)
				{
					int newPercentHP = (int)Math.Floor(currentTeam.HPTeam * (1 + percentHPLoop / 100));
					currentTeam.teamHP.text = newPercentHP.ToString();
					currentTeam.teamHP.color = new Color(1f, 1f, 0f);
				}

			}
		}

		// Clamp slider clamped event on this page
		public void ClampOpponentUpdate()
		{
			// Runs when the opponent slider settles. It is ignored until Enter has set isReady.
			if (!isReady)
			{
				return;
			}
			// The slider index becomes the selected opponent, and the label is 1-based; for
			// example, index 2 shows "3/8".
			Singleton<CastleBattleManager>.Instance.opponentId = opponentClampSlider.currentIndex;
			opponentNumber.text = (Singleton<CastleBattleManager>.Instance.opponentId + 1) + "/8";
			
			
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				CastleBattleManager.CastleBattleTeam currentOpponent = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];
				opponentName.text = currentOpponent.playerName;
				
				if (currentOpponent.isDefeated)
				{
					defeadtedText.SetActive(true);
					pointsContainer.SetActive(false);
				}
				else
				{
					defeadtedText.SetActive(false);
					pointsContainer.SetActive(true);
					opponentPointsForAWin.text = currentOpponent.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				
				opponentIcon.UpdateInfos(currentOpponent.pool_opponents[0], Singleton<CastleBattleManager>.Instance.opponentId, false, false, true, true, false, 12);
				
				opponentIcon.canPress = true;

				opponentLevel.text = currentOpponent.level.ToString();

				fightButton.interactable = !currentOpponent.isDefeated;
				buttonFightOff.SetActive(!fightButton.interactable);
			}

			// The team check runs last, so it decides the final fight button state, which also
			// takes an empty team into account.
			CheckTeamAvaibility();
		}

		/// <summary>
		/// Opens the general popup to confirm a diamond-paid refresh of the opponents. "XX" in the
		/// text is replaced with 1 and "YY" with the player's diamond balance.
		/// </summary>
		public void ForceRefresh()
		{
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Title");

			int diamondNumber = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
			popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Body").Replace("XX", "1").Replace("YY", diamondNumber.ToString());

			// The confirm button is hidden when the player has no diamonds.
			if (diamondNumber <= 0)
			{
				popupScript.buttonLeft.gameObject.SetActive(false);
			}
			else
			{
				popupScript.buttonLeft.gameObject.SetActive(true);
			}

			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Button_A");
			popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Refresh_Enemies_Warning_Button_B");

			// The left button confirms through the manager, and the right button only closes the
			// popup.
			popupScript.SetCallbackLeft(ConfirmRefresh);
			popupScript.SetCallbackRight(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));

			Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
		}

		private void ConfirmRefresh()
		{
			Singleton<CastleBattleManager>.Instance.ForceRefresh();
		}

		/// <summary>
		/// Three outcomes: quick fight without ownership opens an upsell popup to the upgrades
		/// section; having life starts the fight; having no life opens a refill popup.
		/// </summary>
		public void Fight(bool quick = false)
		{
			try
			{
				if ((quick) && (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 0))
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Body");

					popupScript.buttonRight.gameObject.SetActive(true);
					popupScript.buttonLeft.gameObject.SetActive(true);

					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");

					popupScript.SetCallbackRight(() =>
						Singleton<MenuManager>.Instance.HidePopup(popupScript));

					popupScript.SetCallbackLeft(() =>
						Singleton<MenuManager>.Instance.HidePopup(popupScript, true, () =>
						{
							BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.UPGRADES;
							Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
						}));
					Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
				}
				else
				{
					// Life available ?
					if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life > 0)
					{
						Singleton<NavigationManager>.Instance.popupCBFightIsOpenAccessor = false;
						animator.SetInteger("TransitionIndex", 1);
						// The fight uses the two sliders' current indices as the team and the
						// opponent, and passes the retry flag and the quick flag.
						Singleton<CastleBattleManager>.Instance.StartCastleBattleFight(clampSlider.currentIndex, opponentClampSlider.currentIndex, Singleton<CastleBattleManager>.Instance.wantToRetryFight, quick);
					}
					else
					{
						PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
						popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");
						int diamondNumber = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
						int miniDiamondNumber = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds;
						popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Body").Replace("XX", diamondNumber.ToString()).Replace("YY", miniDiamondNumber.ToString());
						// Button visibility
						if (diamondNumber <= 0)
						{
							// With no diamonds, the right button is made non-interactable rather
							// than hidden.
							popupScript.buttonRight.interactable = false;
						}
						else
						{
							popupScript.buttonRight.gameObject.SetActive(true);
						}

						if (miniDiamondNumber <= 0)
						{
							popupScript.buttonLeft.gameObject.SetActive(false);
						}
						else
						{
							popupScript.buttonLeft.gameObject.SetActive(true);
						}

						// Null diamond ?
						if ((diamondNumber == 0) && (miniDiamondNumber == 0))
						{
							popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");
							popupScript.buttonRight.interactable = true;
							popupScript.buttonRight.gameObject.SetActive(true);
							popupScript.buttonRight.onClick.RemoveAllListeners();
							popupScript.buttonRight.onClick.AddListener(() => Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name, false));
							popupScript.buttonRight.onClick.AddListener(() => Singleton<MenuManager>.Instance.HidePopup(popupScript));

							if (Singleton<CastleBattleManager>.Instance.wantToRetryFight)
							{
								// Give up
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Button_GiveUp");
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.SetCallbackLeft(AcceptDefeat);
							}
							else
							{
								popupScript.buttonLeft.gameObject.SetActive(false);
							}
						}
						else
						{
							popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_A");
							popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_B");

							popupScript.SetCallbackRight(BuyLifeDiamond);
							popupScript.SetCallbackLeft(BuyLifeMini);
						}

						Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
					}
				}
			}
			catch (Exception e)
			{
				// send a crashlytics log for catching the cause of this exception
				Singleton<GameManager>.Instance.WaitForConnection(() => Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false));
				// The error is recorded in Crashlytics, tagged with the selected CotC environment
				// name, and the support popup is queued to open after a connection.
				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Popup Confirm Fight", string.Empty + e.Message, e.StackTrace);
			}
		}

		/// <summary>
		/// The first pass runs in a single frame: it refreshes the selected opponent's slot and
		/// colors all eight nav dots, green for beaten teams and red otherwise. Each dot needs
		/// PICTO_TICK_ON and PICTO_TICK_OFF children.
		/// </summary>
		public IEnumerator UpdateIconInfos()
		{
			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				for (int i = 0; i < 8; i++)
				{
					if (i == Singleton<CastleBattleManager>.Instance.opponentId)
					{
						opponentClampSlider.listContainer.GetChild(i).GetComponent<OpponentPlayerSlot>().UpdateInfos(i);
					}
					bool _haveWin = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[i].isDefeated;
					Color _colorNav;
					if (_haveWin)
					{
						_colorNav = new Color(0.3f, 0.75f, 0.2f);
					}
					else
					{
						_colorNav = new Color(1f, 0.1f, 0f);
					}
					opponentClampSlider.navDots.GetChild(i).Find("PICTO_TICK_ON").GetComponent<UnityEngine.UI.Image>().color = _colorNav;
					opponentClampSlider.navDots.GetChild(i).Find("PICTO_TICK_OFF").GetComponent<UnityEngine.UI.Image>().color = _colorNav;
				}
			}

			if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
			{
				// Other opponent
				for (int i = 0; i < 8; i++)
				{
					if (i != Singleton<CastleBattleManager>.Instance.opponentId)
					{
						opponentClampSlider.listContainer.GetChild(i).GetComponent<OpponentPlayerSlot>().UpdateInfos(i);
					}
					yield return null;
				}
			}
		}

		/// <summary>
		/// Ends a pending retry: it clears both flags and then takes the rewards.
		/// </summary>
		public void Cancel()
		{
			Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;
			Singleton<NavigationManager>.Instance.popupCBFightIsOpenAccessor = false;
			Singleton<CastleBattleManager>.Instance.TakeRewards();
		}
	}
}
