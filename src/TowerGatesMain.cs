/*
 * Drives the Tower Gates event page. It draws the ten-node round track, the loop and leaderboard
 * figures, the team's life bars, potion stock and drop odds, and routes the player to fights,
 * replays, resets and shops. Nearly every value is read from the shared TowerGatesManager config
 * and event bundles. Enter sets isReady and calls Init, which builds the track and the team slots
 * and then calls UpdateContent for everything else. Enter also starts the UpdateTimer coroutine,
 * which runs while isReady stays true. Heals run Heal or SelectPotion, then
 * TowerGatesManager.Heal, then UpdateAfterHeal, which refreshes the displays and reselects the
 * potion.
 */
using System.Collections;
using CotcSdk;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex {
	public class TowerGatesMain : Page {
		#region ScriptParameters

		#region In Header
		public TMP_Text currentLoopNumber;
		public Text currentLoopTotalTitle;
		public TMP_Text currentBattleNumber;
		public Image[] currentBattleCircleState;
		public Text remainingAttempts;
		[Tooltip("les points des loops en cours. ce n'est pas le score dans le leaderboard")]
		public Text loopPoints;
		public Text teamRank;
		public Text tierText;
		[Tooltip("les points de la loop en cours")]
		public Text currentLoopPoints;
		#endregion

		#region In Middle
		/// <summary>
		/// Number of slots reserved for the player's own mercenaries in the combined arrays. The
		/// friend slots start at this index, so slot 5 is the friend with the defaults.
		/// </summary>
		public int expectedTeamMercs = 5;
		public int expectedFriendTeamMercs = 1;
		#endregion

		#region In Footer
		// Fight Button
		public Button fightButton;
		public Button quickFightButton;
		public Button quickFightButtonOff;
		public GameObject notificationHome;
		#endregion

		#region Other
		// team
		public TeamPlayerSlot teamSlot;
		// replay
		public Button[] replayButtons;
		public GameObject[] replayIcons;
		public GameObject[] unknowIcons;
		public GameObject[] exclamIcons;
		// potion
		public GameObject zonePotion;
		public GameObject buttonActivePotions;
		public Button[] potions;
		public Text[] potionsNumbers;
		/// <summary>
		/// Index of the armed potion, or -1 when none is armed. In UpdateAfterHeal, 0, 1 and 2 pair
		/// with the small, big and revive stock. SelectPotion treats 3 as an immediate whole-team
		/// action.
		/// </summary>
		public int _potionSelected = -1;
		public int potionSelected { get { return _potionSelected; } }
		// Life
		public GameObject layerHurt;
		public GameObject hurtHalo;
		// heal
		public controlFxHeal fxHeal;
		// timers
		public GameObject timersSlot;
		public Text timers;
		public GameObject timeRemaining;
		public Color timerOk = new Color(1f, 1f, 1f);
		public Color timerNOk = new Color(1f, 1f, 1f);
		#endregion

		// contextual tuto
		public ContextualTutorial contextualTuto;
		public GameObject contextualTuto1;
		public GameObject contextualTuto2;
		public GameObject contextualTuto3;
		public GameObject contextualTuto4;

		//infos player
		public PlayerInfosSlot popupInfosPlayer;

		public GameObject enemiesBoostContainer;
		public TMP_Text enemiesBoost;

		public ButtonCharacterList iconMercDrop;
		public ButtonWeaponList iconWeaponDrop;
		public TMP_Text dropMerc;
		public TMP_Text dropWeapon;

		// anim perso
		public GameObject[] animPersoMan;
		public GameObject[] animPersoWoman;

		#endregion

		static private Callback bmg;

		/// <summary>
		/// Returns a fixed-size array with the "team" entries in slots 0 to expectedTeamMercs-1 and
		/// the "friendTeam" entries after them. Extra source entries are dropped and missing ones
		/// stay null. For example, a three-member team with the defaults leaves slots 3 and 4 null,
		/// and slot 5 holds the friend. If the config is null, every slot stays null.
		/// </summary>
		public CotcSdk.Bundle[] CombinedTeamAndFriendTeamConfig {
			get {
				CotcSdk.Bundle[] combinedTeamConfig = new CotcSdk.Bundle[expectedTeamMercs + expectedFriendTeamMercs];
				if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig != null) {
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("team")) {
						var teamConfig = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["team"].AsArray();
						for (int i = 0; i < expectedTeamMercs; i++) {
							if (i < teamConfig.Count) {
								combinedTeamConfig[i] = teamConfig[i];
							}
						}
					}
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("friendTeam")) {
						var friendTeamConfig = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["friendTeam"].AsArray();
						for (int i = 0; i < expectedFriendTeamMercs; i++) {
							if (i < friendTeamConfig.Count) {
								combinedTeamConfig[expectedTeamMercs + i] = friendTeamConfig[i];
							}
						}
					}
				}
				return combinedTeamConfig;
			}
		}

		/// <summary>
		/// Same layout as CombinedTeamAndFriendTeamConfig but from the life lists. Callers pair the
		/// two arrays by index and check that ID equals mercenaryID before trusting a pair.
		/// </summary>
		public CotcSdk.Bundle[] CombinedTeamAndFriendTeamLifeConfig {
			get {
				CotcSdk.Bundle[] combinedTeamConfig = new CotcSdk.Bundle[expectedTeamMercs + expectedFriendTeamMercs];
				if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig != null) {
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("teamLife")) {
						var teamConfig = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["teamLife"].AsArray();
						for (int i = 0; i < expectedTeamMercs; i++) {
							if (i < teamConfig.Count) {
								combinedTeamConfig[i] = teamConfig[i];
							}
						}
					}
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("friendTeamLife")) {
						var friendTeamConfig = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["friendTeamLife"].AsArray();
						for (int i = 0; i < expectedFriendTeamMercs; i++) {
							if (i < friendTeamConfig.Count) {
								combinedTeamConfig[expectedTeamMercs + i] = friendTeamConfig[i];
							}
						}
					}
				}
				return combinedTeamConfig;
			}
		}

		override public void Awake() {
			// Set before base.Awake. Enter later uses it as the key for HaveSeenContextualTuto.
			nameID = GetType().Name;

			base.Awake();

			// Resets all ten track nodes to the unknown, non-replayable look. replayIcons,
			// exclamIcons, unknowIcons and replayButtons each need at least ten entries.
			for (int i = 0; i < 10; i++) {
				replayIcons[i].SetActive(false);
				exclamIcons[i].SetActive(false);
				unknowIcons[i].SetActive(true);
				replayButtons[i].interactable = false;
			}
		}

		override public void Start() {
			base.Start();
		}

		override public void Leave() {
			base.Leave();
		}

		override public void Enter() {
			base.Enter();

			Singleton<MenuManager>.Instance.HideFooter();

			Singleton<MenuManager>.Instance.ShowHeader(MenuManager.HEADER);

			// TransitionIndex 1 is used when returning from FightMenu2, the same value ShowFight
			// sets before leaving for a fight. Every other origin, including none, uses 0.
			if (Singleton<MenuManager>.Instance.LastMenu != string.Empty) {
				if (Singleton<MenuManager>.Instance.LastMenu == typeof(FightMenu2).Name) {
					animator.SetInteger("TransitionIndex", 1);
				} else {
					animator.SetInteger("TransitionIndex", 0);
				}
			} else {
				animator.SetInteger("TransitionIndex", 0);
			}

			// Set before Init, because UpdateContent, which Init calls, returns at once while
			// isReady is false. The timer loop also depends on it.
			isReady = true;

			Init();

			StartCoroutine(UpdateTimer());

			if (contextualTuto != null) {
				if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID)) {
					contextualTuto.gameObject.SetActive(true);
					contextualTuto.InstantiatePrefab();
				} else {
					contextualTuto.gameObject.SetActive(false);
				}
			}

			// Shows only the first tutorial part whose flag is still 0. Once CloseContextualTuto
			// stores 1 under that key, the next Enter moves on to the next part.
			if (PlayerPrefs.GetInt("TG_TUTO_PART_1", 0) == 0) {
				contextualTuto1.SetActive(true);
			} else if (PlayerPrefs.GetInt("TG_TUTO_PART_2", 0) == 0) {
				contextualTuto2.SetActive(true);
			} else if (PlayerPrefs.GetInt("TG_TUTO_PART_3", 0) == 0) {
				contextualTuto3.SetActive(true);
			} else if (PlayerPrefs.GetInt("TG_TUTO_PART_4", 0) == 0) {
				contextualTuto4.SetActive(true);
			}
		}

		public void Init() {
			int lastClearedNode = 0;
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig != null) {
				// round is the current round counted from 1, so the last cleared node index is
				// round-1, capped at 9. For example, round 4 gives 3, and round 0 gives -1, which
				// lights no circle.
				lastClearedNode = Mathf.Min(9, Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1);
				bool haveWinLastRound = false;
				if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("haveWinLastRound")) {
					haveWinLastRound = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["haveWinLastRound"].AsBool(false);
				}
				if (Singleton<MenuManager>.Instance.LastMenu != string.Empty && Singleton<MenuManager>.Instance.LastMenu == typeof(TowerGatesFight).Name && haveWinLastRound) {
					// After a won fight the screen first shows the previous node, so
					// CbkMovementFiniched, once the circles are drawn, can then move the marker
					// one step forward from the reloaded round.
					lastClearedNode -= 1;
				}

				currentLoopNumber.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOWER_GATES_LOOP").Replace("XX", Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"].AsString());
				currentLoopTotalTitle.text = LocalizationManager.GetTermTranslation("UI/TEXT_TOTAL_LOOP_PTS").Replace("XX", Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"].AsString());

				currentBattleNumber.text = (lastClearedNode + 1).ToString();
				// The first circle's colour with alpha forced to 1 is applied to every non-current
				// circle. The current circle keeps its own colour and gets its animator enabled.
				Color color = currentBattleCircleState[0].color;
				color.a = 1f;
				for (int i = 0; i < 10; i++) {
					currentBattleCircleState[i].enabled = lastClearedNode >= i;
					if (i == lastClearedNode) {
						currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
					} else {
						currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
						currentBattleCircleState[i].color = color;
					}
				}
				// This holds only when the step back above was applied. In that case the track is
				// redrawn from the reloaded round, which also calls Unlock.
				if (lastClearedNode < Mathf.Min(9, Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1)) {
					CbkMovementFiniched();
				}
				// Three attempts minus defeats, floored at zero. For example, one defeat shows "2"
				// and five defeats show "0".
				remainingAttempts.text = Mathf.Max(0, 3 - Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["teamDefeats"].AsInt(0)).ToString();
			}

			CotcSdk.Bundle[] combinedTeamConfig = CombinedTeamAndFriendTeamConfig;
			teamSlot.UpdateInfos(combinedTeamConfig, 21, false);
			for (int i = 0; i < combinedTeamConfig.Length; i++) {
				// Each slot's potion button calls Heal with its own slot index.
				teamSlot.buttonPotion[i].healCallback = Heal;
			}

			UpdateContent();

			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight > 0) {
				quickFightButton.interactable = true;
				quickFightButtonOff.gameObject.SetActive(false);
			} else {
				quickFightButton.interactable = false;
				quickFightButtonOff.gameObject.SetActive(true);
			}

			// From loop 2 on, enemies scale linearly. For example, hp_value_increase 0.1 at loop 3
			// gives 1 + 0.1*2 = 1.2, printed with "G2" as "1.2".
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"].AsInt(0) > 1) {
				enemiesBoostContainer.SetActive(true);
				float hpValue = 1 + Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["hp_value_increase"].AsFloat(0) * ((int)Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"] - 1);
				float atkValue = 1 + Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["atk_value_increase"].AsFloat(0) * ((int)Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"] - 1);
				enemiesBoost.text = "ATK x" + atkValue.ToString("G2", Utility.GetCurrentCultureInfo()) + " HP x" + hpValue.ToString("G2", Utility.GetCurrentCultureInfo());
			} else {
				enemiesBoostContainer.SetActive(false);
			}
		}

		public void ForceAnimMovement() {
			CbkMovementFiniched();
		}

		/// <summary>
		/// Persists the flag at once, so the tutorial choice in Enter survives a restart.
		/// </summary>
		public void CloseContextualTuto(string name) {
			PlayerPrefs.SetInt(name, 1);
			PlayerPrefs.Save();
		}

		public override void UpdateContent() {
			if (!isReady) return;

			base.UpdateContent();

			// Without a config the page cannot be drawn, so it sends the player home instead.
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig == null) {
				GotoHomeScreen();
				return;
			}

			// Leaderboard data is fetched only when the cached static event type or ID belongs to
			// another event. Otherwise the values already held by LeaderboardMenu are shown. A
			// score of 0 shows "-" for both rank and tier.
			if (LeaderboardMenu.eventType != "tower_gates" || LeaderboardMenu.eventID != Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["ID"]) {
				LeaderboardMenu.GetLeaderboardInfos((int)Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["ID"], "tower_gates", () => {
					teamRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
					tierText.text = LeaderboardMenu.currentTier.ToString();
					if (LeaderboardMenu.currentScore == 0) {
						teamRank.text = "-";
						tierText.text = "-";
					}
				});
            } else {
				teamRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
				tierText.text = LeaderboardMenu.currentTier.ToString();
				if (LeaderboardMenu.currentScore == 0) {
					teamRank.text = "-";
					tierText.text = "-";
				}
			}

			loopPoints.text = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["totalPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());
			currentLoopPoints.text = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loopPoints"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());

			// Nodes below round-1 are replayable, node round-1 shows the exclamation icon and the
			// gender animation, and later nodes stay unknown. For example, round 4 makes nodes 0
			// to 2 replayable, marks node 3 and hides 4 to 9.
			for (int i = 0; i < 10; i++) {
				if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1 == i) {
					exclamIcons[i].SetActive(true);
					replayIcons[i].SetActive(false);
					unknowIcons[i].SetActive(false);
					replayButtons[i].interactable = false;
					if (animPersoMan != null) {
						// GENDER_MAN defaults to 1, so a missing value shows the male figure.
						if (Singleton<PersistentDatasManager>.Instance.userDatas["GENDER_MAN"].AsInt(1) == 1) {
							animPersoMan[i].SetActive(true);
							animPersoWoman[i].SetActive(false);
						} else {
							animPersoMan[i].SetActive(false);
							animPersoWoman[i].SetActive(true);
						}
					}
				} else {
					exclamIcons[i].SetActive(false);
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1 < i) {
						replayIcons[i].SetActive(false);
						unknowIcons[i].SetActive(true);
						replayButtons[i].interactable = false;
					} else {
						replayIcons[i].SetActive(true);
						unknowIcons[i].SetActive(false);
						replayButtons[i].interactable = true;
					}
				}
			}

			teamSlot.noPotionsIcon.SetActive(false);
			UpdatePotionsCountDisplay();

			UpdateMercenariesLifeDisplay();

			remainingAttempts.text = Mathf.Max(0, 3 - Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["teamDefeats"].AsInt(0)).ToString();

			int lastClearedNode = Mathf.Min(9, Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1);
			int rewardID = Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["reward_id"].AsInt(0);

			// Picks the first tier reward, in list order, whose reward_id matches and whose name
			// contains this text. Its merc and weapon fill the drop icons, and its parameter, a
			// fraction, becomes the base percentage.
			string name = "Regular Rewards loop " + Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["loop"];
			float percentage = 0;
			foreach (var rewards in Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards) {
				if (rewards["reward_id"] == rewardID && rewards["name"].AsString().Contains(name)) {
					var character = Singleton<CharacterManager>.Instance.characters.Find((CharacterManager.Character Item) => {
						return Item.merc_id == rewards["merc_id"].AsInt(0);
					});
					if (character != null) {
						iconMercDrop.UpdateInfos(character, false, false, true, true, false, 10);
						iconMercDrop.canPress = true;
					}
					var weapon = Singleton<WeaponsManager>.Instance.weapons.Find((WeaponsManager.Weapon Item) => {
						return Item.weapon_id == rewards["weapon_id"].AsInt(0);
					});
					if (weapon != null) {
						iconWeaponDrop.UpdateInfos(weapon, false, false, 14);
						iconWeaponDrop.canPress = true;
					}
					percentage = rewards["parameter"].AsFloat(0) * 100;
					break;
				}
			}

			name = "Fight Inc Drop";
			// Adds the per-fight increase once per cleared node. For example, a base of 0.05 and
			// an increase of 0.01 at lastClearedNode 3 give 5 + 3 = 8, shown with "G3" as "8%".
			// The total is then capped at 100.
			foreach (var rewards in Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards) {
				if (rewards["reward_id"] == rewardID && rewards["name"].AsString().Contains(name)) {
					percentage += lastClearedNode * rewards["parameter"].AsFloat(0) * 100;
					break;
				}
			}

			if (percentage > 100) {
				percentage = 100;
			}

			dropMerc.text = percentage.ToString("G3", Utility.GetCurrentCultureInfo()) + "%";
			// The weapon label copies the text before the perfect bonus is appended, so only the
			// merc label carries that suffix.
			if (dropWeapon != null) {
				dropWeapon.text = dropMerc.text;
			}
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["perfectBonus"].AsInt(0) > 0) {
				foreach (var rewards in Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards) {
					if (rewards["reward_id"] == rewardID && rewards["name"].AsString().Contains("Perfect Inc Drop")) {
						// Appends the bonus count and the per-bonus percentage. For example, two
						// bonuses with a parameter of 0.01 add "+2x1%".
						dropMerc.text += "+" + Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["perfectBonus"].AsInt(0) + "x" + rewards["parameter"].AsFloat(0) * 100 + "%";
						break;
					}
				}
			}

		}

		override public void Focus(bool _focus) {
			base.Focus(_focus);

			// On regaining focus, only the figure on the current node is switched back on. Other
			// nodes are left as they are.
			if (_focus) {
				for (int i = 0; i < 10; i++) {
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1 == i) {
						if (animPersoMan != null) {
							if (Singleton<PersistentDatasManager>.Instance.userDatas["GENDER_MAN"].AsInt(1) == 1) {
								animPersoMan[i].SetActive(true);
								animPersoWoman[i].SetActive(false);
							} else {
								animPersoMan[i].SetActive(false);
								animPersoWoman[i].SetActive(true);
							}
						}
					}
				}
			}
		}

		override public void AnimationOpenEnded() {
			base.AnimationOpenEnded();

			// update config for display
			var endTime = Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["end_date"].AsLong(0) + 600000;
			if (endTime <= Singleton<GameManager>.Instance.mServerTime || Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["ID"].AsInt(0) != Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["event_id"].AsInt(0)) {
				Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] = 0;
			}

			// State 0 or 6 leads to team selection, 1 creates a run, 5 shows the defeat popup and
			// 4 the end popup. Any other state stays on this page.
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 0 || Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 6) {
				Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesSelectTeam).Name);
			} else if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 1) { // Create
				Singleton<TowerGatesManager>.Instance.CreateTowerGates(Singleton<MenuManager>.Instance.UpdateContentCbk);
			} else if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 5) { // Fail
				Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesDefeated).Name);
			} else if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 4) { // Win
				Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesEnded).Name);
			}
		}

		public IEnumerator UpdateTimer() {
			bool trueVal = true;
			timeRemaining.gameObject.SetActive(false);
			timers.text = "2:00";
			// With no config the coroutine ends at once, leaving the countdown hidden and the
			// default text set above.
			if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig != null) {
				long timeLeft = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["quickLoopBonusEnd"].AsLong(0) - Singleton<GameManager>.Instance.mServerTime;

				while (isReady) {
					// The countdown is shown and updated only in state 3. In other states the loop
					// keeps running just for the home notification.
					if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == 3) {
						if (!timeRemaining.activeSelf) {
							timeRemaining.gameObject.SetActive(true);
						}

						timeLeft = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["quickLoopBonusEnd"].AsLong(0) - Singleton<GameManager>.Instance.mServerTime;
						float timeInSec = timeLeft / 1000f;
						float timeInMin = timeInSec / 60;

						// Splits milliseconds into minutes and seconds. For example, 95500 gives
						// 95.5 s and 1.59 min, so minLeft is 1 and sec is 35, displayed as
						// "01:35". Negative values show "00:00" in timerNOk.
						int minLeft = Mathf.FloorToInt(timeInMin);
						int sec = (int)((timeInMin - minLeft) * 60);

						if (timeLeft < 0) {
							if (sec == 0) {
								sec = 60;
								minLeft++;
							}
							timers.text = "00:00";
							timers.color = timerNOk;
						} else {
							timers.text = string.Format("{0:00}:{1:00}", minLeft, sec);
							timers.color = timerOk;
						}
					}

					// Polls slightly faster than once a second, so the displayed seconds do not
					// skip. After each wait it syncs the home notification badge, touching it only
					// when its state must change.
					yield return new WaitForSeconds(0.9f);

					bool mustShowNotifHome = (Singleton<EventManager>.Instance.mustShowHomeNotification() == trueVal);
					if (mustShowNotifHome != notificationHome.activeSelf) {
						notificationHome.SetActive(mustShowNotifHome);
					}
				}
			}
		}

		/// <summary>
		/// Redraws the track from the unadjusted round, using the same drawing as Init, then calls
		/// Unlock.
		/// </summary>
		private void CbkMovementFiniched() {
			int lastClearedNode = Mathf.Min(9, Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["round"].AsInt(0) - 1);
			currentBattleNumber.text = (lastClearedNode + 1).ToString();
			Color color = currentBattleCircleState[0].color;
			color.a = 1f;
			for (int i = 0; i < 10; i++) {
				currentBattleCircleState[i].enabled = lastClearedNode >= i;
				if (i == lastClearedNode) {
					currentBattleCircleState[i].GetComponent<Animator>().enabled = true;
				} else {
					currentBattleCircleState[i].GetComponent<Animator>().enabled = false;
					currentBattleCircleState[i].color = color;
				}
			}
			Unlock();
		}

		public void SwitchActivePotions() {
			zonePotion.SetActive(!zonePotion.activeSelf);
			// Closing the potion zone with a potion armed passes the same ID to SelectPotion. That
			// toggles the selection off and hides every slot's heal button.
			if (!zonePotion.activeSelf) {
				if (potionSelected != -1) {
					SelectPotion(potionSelected);
				}
			}
		}

		public void Heal(int slotID) {

			// Does nothing unless a potion is armed. Out-of-range slots, empty slots and unsynced
			// slots are also ignored.
			if (potionSelected == -1) return;

			CotcSdk.Bundle[] combinedTeamConfig = CombinedTeamAndFriendTeamConfig;
			CotcSdk.Bundle[] combinedTeamLifeConfig = CombinedTeamAndFriendTeamLifeConfig;

			CotcSdk.Bundle mercenary = slotID < combinedTeamConfig.Length ? combinedTeamConfig[slotID] : null;
			CotcSdk.Bundle mercenaryLife = slotID < combinedTeamLifeConfig.Length ? combinedTeamLifeConfig[slotID] : null;

			if (mercenary == null || mercenaryLife == null) return;
			if (mercenary["ID"].AsInt(0) != mercenaryLife["mercenaryID"].AsInt(0)) {
				Utility.LogError("teamConfig and teamLifeConfig not synchro!");
				return;
			}

			float initialHp = mercenaryLife["initialHP"].AsFloat(0);
			float hpPercentage = mercenaryLife["leftHP"].AsFloat(0);
			// leftHP is a fraction of initialHP. For example, 1200 * 0.5 gives 600 current HP.
			// Results are floored and never negative.
			int currentHp = Mathf.Max(0, Mathf.FloorToInt(initialHp * hpPercentage));

			// Slots below expectedTeamMercs belong to "team", and later slots to "friendTeam".
			string team = slotID < expectedTeamMercs ? "team" : "friendTeam";
			int mercenaryID = mercenary["ID"].AsInt(0);

			// Potions 0 and 1 apply only to a mercenary that is alive and below full HP. Potion 2
			// applies only to one at 0 HP. Anything else sends no request, and the result arrives
			// through UpdateAfterHeal.
			if (potionSelected == 0) {
				if (currentHp > 0 && currentHp < Mathf.FloorToInt(initialHp)) {
					Singleton<TowerGatesManager>.Instance.Heal(team, mercenaryID, potionSelected, UpdateAfterHeal);
				}
			} else if (potionSelected == 1) {
				if (currentHp > 0 && currentHp < Mathf.FloorToInt(initialHp)) {
					Singleton<TowerGatesManager>.Instance.Heal(team, mercenaryID, potionSelected, UpdateAfterHeal);
				}
			} else if (potionSelected == 2) {
				if (currentHp == 0) {
					Singleton<TowerGatesManager>.Instance.Heal(team, mercenaryID, potionSelected, UpdateAfterHeal);
				}
			}
		}

		public void UpdateAfterHeal(bool isSuccess) {
			UpdatePotionsCountDisplay();
			UpdateMercenariesLifeDisplay();


			// The selection is cleared before reselecting, so SelectPotion sees a new choice
			// instead of a repeat, which would toggle it off. The potion stays armed only while
			// its stock is above zero; otherwise SelectPotion(-1) hides every button.
			int sendBackPotionSelectedID = potionSelected;
			_potionSelected = -1;
			if (sendBackPotionSelectedID == 0 && Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion > 0) {
				SelectPotion(sendBackPotionSelectedID);
			} else if (sendBackPotionSelectedID == 1 && Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion > 0) {
				SelectPotion(sendBackPotionSelectedID);
			} else if (sendBackPotionSelectedID == 2 && Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion > 0) {
				SelectPotion(sendBackPotionSelectedID);
			} else {
				SelectPotion(-1);
			}

			if (isSuccess) {
				fxHeal.gameObject.SetActive(true);
                StartCoroutine(fxHeal.StartAnim());
			}
		}

		public void SelectPotion(int potionID) {
			bool active = true;

			// Choosing the armed potion again disarms it, and active=false then hides every button
			// in the loop below.
			if (_potionSelected == potionID) {
				active = false;
				_potionSelected = -1;
			} else {
				_potionSelected = potionID;
			}
			// Potion 3 needs no target. It is sent at once for the whole "team" with mercenaryID
			// -1 and is never left armed.
			if (potionSelected == 3) {
				Singleton<TowerGatesManager>.Instance.Heal("team", -1, potionSelected, UpdateAfterHeal);
				_potionSelected = -1;
				return;
			}

			float initialHp = 0f;
			float hpPercentage = 0f;
			int currentHp = 0;

			CotcSdk.Bundle[] combinedTeamConfig = CombinedTeamAndFriendTeamConfig;
			CotcSdk.Bundle[] combinedTeamLifeConfig = CombinedTeamAndFriendTeamLifeConfig;

			for (int i = 0; i < combinedTeamConfig.Length; i++) {
				if (combinedTeamConfig[i] != null && combinedTeamLifeConfig[i] != null) {
					if (combinedTeamConfig[i]["ID"].AsInt(0) != combinedTeamLifeConfig[i]["mercenaryID"].AsInt(0)) {
						Utility.LogError("teamConfig and teamLifeConfig not synchro!");
						continue;
					}

					initialHp = combinedTeamLifeConfig[i]["initialHP"].AsFloat(0);
					hpPercentage = combinedTeamLifeConfig[i]["leftHP"].AsFloat(0);
					currentHp = Mathf.Max(0, Mathf.FloorToInt(initialHp * hpPercentage));

					// Every button and sprite is hidden first, then shown only where the potion
					// applies: 0 and 1 on living, hurt mercenaries and 2 on dead ones.
					// potionSprite has three entries, so only IDs 0 to 2 reach here.
					teamSlot.buttonPotion[i].gameObject.SetActive(false);
					for (int j = 0; j < 3; j++) {
						teamSlot.buttonPotion[i].potionSprite[j].SetActive(false);
					}

					if (potionID == -1) continue;

					if (potionID == 0 || potionID == 1) {
						if (currentHp > 0 && currentHp < Mathf.FloorToInt(initialHp)) {
							teamSlot.buttonPotion[i].gameObject.SetActive(active);
							teamSlot.buttonPotion[i].potionSprite[potionID].SetActive(active);
						}
					} else {
						if (currentHp == 0) {
							teamSlot.buttonPotion[i].gameObject.SetActive(active);
							teamSlot.buttonPotion[i].potionSprite[potionID].SetActive(active);
						}
					}
				}
			}
		}

		private void UpdatePotionsCountDisplay() {
			int quantity = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
			// Counts above 99 are shown as "99+" so they fit the label.
			if (quantity <= 99) {
				potionsNumbers[0].text = quantity.ToString();
			} else {
				potionsNumbers[0].text = "99+";
			}

			quantity = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
			if (quantity <= 99) {
				potionsNumbers[1].text = quantity.ToString();
			} else {
				potionsNumbers[1].text = "99+";
			}

			quantity = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
			if (quantity <= 99) {
				potionsNumbers[2].text = quantity.ToString();
			} else {
				potionsNumbers[2].text = "99+";
			}
		}

		private void UpdateMercenariesLifeDisplay() {
			bool gotPictoTeam = false;

			// Stays true when no slot has a valid, synced pair, so the fight button is disabled
			// then too.
			bool teamIsFullyDead = true;

			float initialHp = 0f;
			float hpPercentage = 0f;
			int currentHp = 0;

			CotcSdk.Bundle[] combinedTeamConfig = CombinedTeamAndFriendTeamConfig;
			CotcSdk.Bundle[] combinedTeamLifeConfig = CombinedTeamAndFriendTeamLifeConfig;

			for (int i = 0; i < combinedTeamConfig.Length; i++) {
				if (combinedTeamConfig[i] != null && combinedTeamLifeConfig[i] != null) {
					if (combinedTeamConfig[i]["ID"].AsInt(0) != combinedTeamLifeConfig[i]["mercenaryID"].AsInt(0)) {
						Utility.LogError("teamConfig and teamLifeConfig not synchro!");
						continue;
					}

					initialHp = combinedTeamLifeConfig[i]["initialHP"].AsFloat(0);
					hpPercentage = combinedTeamLifeConfig[i]["leftHP"].AsFloat(0);
					currentHp = Mathf.Max(0, Mathf.FloorToInt(initialHp * hpPercentage));

					if (currentHp > 0) {
						teamIsFullyDead = false;
					}

					// The same state value that Init passes to UpdateInfos.
					teamSlot.mercenaries[i].state = 21;
					teamSlot.mercenaries[i].info1LineLifeSlider.maxValue = initialHp;
					teamSlot.mercenaries[i].SetLife(currentHp, false);
					teamSlot.mercenaries[i].zoneInfo1Line.SetActive(true);
					teamSlot.mercenaries[i].slotinfo1LineLife.SetActive(true);
					teamSlot.mercenaries[i].info1LineLife.text = string.Format("{0}/{1}", currentHp, initialHp);
					teamSlot.mercenaries[i].canPress = true;

					// The last slot is the friend's mercenary when a player-info popup is
					// assigned. A tap opens that player's info by gamerId. A long press shows a
					// detail view built from the stats stored in the config, because the mercenary
					// does not belong to the user.
					if (i == combinedTeamConfig.Length - 1 && popupInfosPlayer != null) {
						teamSlot.mercenaries[i].user_mercenary_id = -1;
						var gamerId = combinedTeamConfig[i]["gamerId"].AsString(string.Empty);
						teamSlot.mercenaries[i].onPressedCallback = () => {
							popupInfosPlayer.OpenPlayerInfos(gamerId);
						};
						// Listeners are cleared before adding, so repeated refreshes do not stack
						// several detail handlers on one slot.
						teamSlot.mercenaries[i].onLongPress.RemoveAllListeners();
						// A per-iteration copy, so each closure keeps its own slot index rather
						// than the loop variable.
						int index = i;
						teamSlot.mercenaries[index].onLongPress.AddListener(() => {
							CharacterDetailsMenu details = (CharacterDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
							CastleBattleManager.CastleBattleOpponent teamMercenaries = new CastleBattleManager.CastleBattleOpponent();
							teamMercenaries.ATK = (int)combinedTeamConfig[index]["ATK"];
							teamMercenaries.HP = (int)combinedTeamConfig[index]["HP"];
							teamMercenaries.characterID = (int)combinedTeamConfig[index]["characterID"];
							teamMercenaries.ID = (int)combinedTeamConfig[index]["ID"];
							teamMercenaries.isLeader = (bool)combinedTeamConfig[index]["isLeader"];
							teamMercenaries.level = (int)combinedTeamConfig[index]["level"];
							teamMercenaries.SPD = (int)combinedTeamConfig[index]["SPD"];

							teamMercenaries.weapon = new CastleBattleManager.CastleBattleOpponentWeapon();
							if (combinedTeamConfig[index].Has("weaponData")) {
								teamMercenaries.weapon.ATK = (int)combinedTeamConfig[index]["weaponData"]["ATK"];
								teamMercenaries.weapon.HP = (int)combinedTeamConfig[index]["weaponData"]["HP"];
								teamMercenaries.weapon.procRate = (int)combinedTeamConfig[index]["weaponData"]["procRate"];
								teamMercenaries.weapon.weaponID = (int)combinedTeamConfig[index]["weaponData"]["weaponID"];
							} else {
								// -1 marks a mercenary without weapon data.
								teamMercenaries.weapon.weaponID = -1;
							}
							details.ShowCustomMercenary(teamMercenaries);
						});

					} else {
						// The player's own mercenaries are opened by their ID in the user's
						// roster.
						int index = i;
						teamSlot.mercenaries[index].onLongPress.RemoveAllListeners();
						teamSlot.mercenaries[index].onLongPress.AddListener(() => {
							CharacterDetailsMenu details = (CharacterDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
							details.ShowUserMercenary((int)combinedTeamConfig[index]["ID"]);
						});
					}

					// A slot below its floored initial HP gets the hurt icon. If any slot is hurt,
					// the hurt layer and halo are also shown.
					if (Mathf.FloorToInt(initialHp) > currentHp) {
						teamSlot.mercenaries[i].zonePictoTeam.SetActive(true);
						gotPictoTeam = true;
					} else {
						teamSlot.mercenaries[i].zonePictoTeam.SetActive(false);
					}
				}
			}

			fightButton.interactable = !teamIsFullyDead;
			// Quick fight needs both stock above zero and a living team. With no stock the "off"
			// overlay is shown instead.
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight > 0) {
				quickFightButton.interactable = !teamIsFullyDead;
				quickFightButtonOff.gameObject.SetActive(false);
			} else {
				quickFightButton.interactable = false;
				quickFightButtonOff.gameObject.SetActive(true);
			}

			if (layerHurt != null) {
				layerHurt.SetActive(gotPictoTeam);
				hurtHalo.SetActive(gotPictoTeam);
			}
		}

		/// <summary>
		/// Replays a past fight. Only on success does it switch TransitionIndex, hide the header,
		/// load the fight scene and then start the replay on the loaded menu.
		/// </summary>
		public void ShowFight(int fightID) {
			Singleton<TowerGatesManager>.Instance.ShowFight(fightID, (bool isSuccess) => {
				if (isSuccess) {
					animator.SetInteger("TransitionIndex", 1);
					Singleton<MenuManager>.Instance.HideHeader();
					StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(TowerGatesFight.scene, () => {
						TowerGatesFight menu = (TowerGatesFight)Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesFight).Name);
						menu.ShowTowerGatesFight();
					}));
				}
			});
		}

		public void Fight(bool quickFight = false) {
			// A quick fight with no stock opens a purchase offer instead. The left (OK) button
			// opens the upgrades section of the buy menu, and the right button just closes the
			// popup.
			if (quickFight && Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 0) {
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Can_Buy_QuickFight_Body");
				popupScript.buttonRight.gameObject.SetActive(true);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");

				popupScript.SetCallbackRight(() => {
					Singleton<MenuManager>.Instance.HidePopup(popupScript, false, null);
				});

				popupScript.SetCallbackLeft(() => {
					Singleton<MenuManager>.Instance.HidePopup(popupScript, true, () => {
						BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.UPGRADES;
						Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
					});
				});

				Singleton<MenuManager>.Instance.ShowPopup(popupScript, false, null);
				return;
			}

			// The potion zone is closed before fighting, which also disarms any selected potion.
			if (zonePotion.activeSelf) {
				SwitchActivePotions();
			}

			Singleton<TowerGatesManager>.Instance.StartFight(quickFight);
		}

		/// <summary>
		/// Asks for confirmation. Only the left button is shown, and confirming aborts the current
		/// run before returning to team selection.
		/// </summary>
		public void Reset() {
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/TowerGates_Title"), LocalizationManager.GetTermTranslation("PopUps/TowerGates_Reset_Body"), LocalizationManager.GetTermTranslation("UI/BTN_START_NEW_GAME"), "NO");

			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.SetCallbackLeft(() => {
				Singleton<TowerGatesManager>.Instance.AbortTowerGates(() => {
					Singleton<MenuManager>.Instance.HidePopup(popupScript, true, null);
					Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesSelectTeam).Name);
				});
			});

			popupScript.buttonRight.gameObject.SetActive(false);
			Singleton<MenuManager>.Instance.ShowPopup(popupScript, true, null);
		}

		public void OpenHelp() {
			Singleton<MenuManager>.Instance.ShowPopup(typeof(HelpMenu).Name);
		}

		public void OpenRewardList() {
			// The static fields are set before ShowMenu so the target menu can read which event to
			// list.
			CastleBattleRewardsList.eventID = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["ID"];
			CastleBattleRewardsList.eventType = "tower_gates";
			Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
		}

		public void OpenLeaderboard() {
			LeaderboardMenu.eventID = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["ID"];
			LeaderboardMenu.eventType = "tower_gates";
			// The board name is "tower_gates_" followed by the event ID, for example
			// "tower_gates_12".
			LeaderboardMenu.boardName = "tower_gates_" + LeaderboardMenu.eventID;
			Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
		}

		public void GotoHomeScreen() {
			Singleton<NavigationManager>.Instance.GotoHomeScreen();
		}

		public void OpenRules() {
			Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesRules).Name);
		}

		public void GotoBuyPotion() {
			BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.RESOURCES;
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
		}

		override public void BackTrigger() {
			// Back is ignored until the page is ready or while it is locked.
			if (!isReady || isLocked()) return;

			GotoHomeScreen();
		}

		// close contextual tuto
		public void HideContextualTuto() {
			// Destroys the prefab that Enter instantiated for the unseen contextual tutorial, then
			// hides its holder.
			if (contextualTuto.gameObject.activeSelf) {
				contextualTuto.DestroyPrefab();
				contextualTuto.gameObject.SetActive(false);
			}
		}

		static public string scene = "Page_TOWER_GATES_MAIN";
	}
}
