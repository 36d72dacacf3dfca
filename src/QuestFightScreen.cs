/*
 * Drives the quest map page. It shows the chosen chapter quest and lets the player pick a team,
 * then start, fast-forward or abort the quest, and it moves a marker along the map as sub-quests
 * pass on server time. Enter and UpdateContent read QuestManager and PersistentDatasManager to lay
 * out the page. AnimationOpenEnded then starts the UpdateTimer coroutine, which polls
 * UpdateQuestStatus while isReady holds. UpdateQuestStatus works out the current sub-quest from
 * elapsed time and calls switchDisplayState, which maps the four display states onto buttons,
 * potions, replay icons and team health. Manual heals go through SelectPotion, Heal and
 * UpdateAfterHeal, and AutoHealMercenary replays recorded heals once per sub-quest.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace BraneBex
{
	/// <summary>
	/// Public methods without override are mostly button handlers. Many of them return early while
	/// clampSlider.isMoving, so a quest action cannot start while a team swipe is still in
	/// progress.
	/// </summary>
	public class QuestFightScreen : Page
	{
	#region define

		public static string scene = "Page_QUEST";

		/// <summary>
		/// Display states, written to _state by switchDisplayState. Travelling covers the idle page
		/// before a start and any page with no running quest. Show-fight is a running sub-quest,
		/// finish means the map movement has arrived, and ending means the quest is over and waits
		/// for a check or for rewards to be collected.
		/// </summary>
		private const int StateTravelling = 10;
		private const int StateShowFight = 11;
		private const int StateFinishTravelling = 12;
		private const int StateEndingTravelling = 13;

		/// <summary>
		/// The chapter and quest on show, refreshed from QuestManager in Enter and UpdateContent.
		/// Both are zero-based and are displayed plus one.
		/// </summary>
		private int questId;
		private int chapterId;

		/// <summary>
		/// The quest selected when the page was entered, or the one last set by SelectNextQuest or
		/// SelectPreviousQuest. SelectTeam goes back to it when the newly chosen team is free.
		/// </summary>
		private int firstChapterIdSelected;
		private int firstQuestIdSelected;

		/// <summary>
		/// Scratch values for the sub-quest walk. UpdateContent uses subQuestTime as an absolute
		/// timestamp, and UpdateQuestStatus uses it as an offset into the current sub-quest.
		/// nbSubQuest is the number of sub-quests in the actual quest and bounds both loops.
		/// </summary>
		private double subQuestTime;
		private int    nbSubQuest;
		private int    subQuestDuration;
		private long   questTotalTime;

		/// <summary>
		/// The team bound to the shown quest, chosen in UpdateContent and reassigned by SelectTeam.
		/// When it is null, the start button and the team slider stay hidden.
		/// </summary>
		private PersistentDatasManager.Team team;

		public Text textQuestId;

		public TMP_Text ChapterTitle;
		public Text ChapterQuestTitle;

		public TMP_Text HeaderQuestId;
		public GameObject HeaderQuest;

		public GameObject[] stars;

		public GameObject buttonQuestModeNormal;
		public GameObject buttonQuestModeExpert;

		public Text questDuration;

		public Button[] replayButtons;
		public GameObject[] replayIcons;
		public GameObject[] unknowIcons;
		public GameObject[] exclamIcons;

		public GameObject mapBlackMask;

		public ClampSlider clampSlider;

		public GameObject dailyRushRegularDrop;
		public GameObject dailyRushChestDrop;
		public GameObject dailyRushExpDrop;

		public float redTonicSwapTextTime = 1f;
		public GameObject autoQuestModeOn;
		public GameObject autoQuestModeOff;
		public GameObject autoHealModeOn;
		public GameObject autoHealModeOff;
		[Header("redTonic")]
		public GameObject redTonicXPBoostOn;
		public TMP_Text redTonicBoostText;
		public TMP_Text redTonicBoostValue;
		public GameObject redTonicXPBoostOff;
		private float redTonicSwapTextTimer;
		/// <summary>
		/// Red tonic boost labels as (term suffix, multiplier) pairs. Start builds the list once
		/// from each multiplier above 1, and Update cycles through it.
		/// </summary>
		private List<KeyValuePair<string,int>> redTonicTextsToDisplay = new List<KeyValuePair<string,int>>();
		private int currentRedTonicTextIndex;
		public GameObject noPotionIcon;

		public GameObject popupMiniReq;
		public GameObject ATKMiniReqInvalid;
		public GameObject ATKMiniReqValid;
		public GameObject HPMiniReqInvalid;
		public GameObject HPMiniReqValid;
		public Text miniReqATK;
		public Text miniReqHP;

		public GameObject[] factionsInQuest;

		public GameObject slotChestAutoOff;
		public Animator chestsSlot;
		public Text[] chestsNumbers;
		public GameObject[] chestsOneMore;
		/// <summary>
		/// Chest counts per rarity group: index 0 is rarity_01, index 1 is rarity_02 or rarity_03,
		/// and index 2 is rarity_04. DisplayChests resets and refills them.
		/// </summary>
		private int[] nbChestsType = new int[3];

		[Header("AutoQuest loot display")]
		public GameObject slotChestAutoOn;
		public Animator chestsSlotOn;
		public Text[] chestsNumbersOn;
		public Text[] chestsNumbersTotalOn;
		public GameObject[] chestsOneMoreOn;

		public GameObject lootContainer;
		public TMP_Text lootMinis;
		public TMP_Text lootGold;
		public TMP_Text lootEmerald;
		public Text lootPlatinum;
		public Text lootRedStar;
		public Text lootRevivePotion;
		public GameObject questDropEventRoot;
		public Text lootQuestDropMercenaries;
		public Text lootQuestDropWeapons;


		[Header("AutoQuest loot END")]
		[Space(20)]
		public GameObject travelSpeedBonus;

		public GameObject noTeamWarning;
		public GameObject zonePotion;
		public GameObject buttonActivePotions;
		public Button[]   potions;
		public Text[]     potionsNumbers;

		public GameObject timersSlot;
		public Text       timers;

		public Button homeButton;
		public GameObject homeNotification;
		public GameObject abortsButton;
		public GameObject startButton;
		public GameObject forwardButton;
		public GameObject takeRewardsButton;

		public GameObject[] nbFactionsSlot;
		public Text[]       nbFactions;

		public Animator travelSprite;

		public Text upNextboss;

		/// <summary>
		/// Index of the sub-quest shown on the map. Sub-quests below this index count as completed
		/// for the replay icons and the chest tallies.
		/// </summary>
		private int         actualSubQuest = 0;
		public MapScroller mapScrollerObject;

		public GameObject playerPawnStateFightBack;
		public GameObject playerPawnStateFightFront;

		public TMP_Text[] nbAutoEmbeddedPotion;
		public TMP_Text nbAutoEmbeddedRedTonic;

		/// <summary>
		/// Written by switchDisplayState, CbkMovementFiniched and UpdateQuestStatus.
		/// </summary>
		private int _state = StateTravelling;
		public int  state    { get { return _state; } }
		public controlFxHeal fxHeal;

		public Text redTonicTimer;

		// Tuto
		public GameObject strokeTutoHome;
		public GameObject strokeTutoStart;
		public GameObject strokeTutoForward;

		public MultiContextualTutorial multiContextualTutorial;

		// Variables
		public int _potionSelected = -1;
		/// <summary>
		/// The selected potion: -1 is none, 0 small, 1 big and 2 revive, which matches the
		/// potionSprite indices and the checks in Heal. The code here changes it only through
		/// SelectPotion and UpdateAfterHeal.
		/// </summary>
		public int potionSelected { get { return _potionSelected; } }

		/// <summary>
		/// Handles to running coroutines, kept so that each one can be stopped before another
		/// starts. While autoHealMercenary is not null, switchDisplayState skips its own refresh of
		/// the embedded potion counts.
		/// </summary>
		private IEnumerator travelInfoSwitchState = null;
		private IEnumerator autoHealMercenary = null;

		public GameObject layerHurt;
		public GameObject hurtHalo;

		public GameObject maskTutoHome;
		public GameObject maskTutoCharbox;
		public GameObject maskTutoWeapbox;
		public GameObject maskTutoSwitchMode;
		public GameObject maskTutoItems;
		public GameObject maskTutoBack;
		public GameObject maskTutoAbort;
		public GameObject maskTutoStart;

		public GameObject buttonToBossContainer;

		public GameObject buttonCheck;
		public GameObject maskEndedCheck;

		public GameObject questLoopCountNode;
		public TMP_Text nbQuest;
		public TMP_Text nbQuestWin;
		public TMP_Text autoLoopMax;

		public GameObject buttonEditTeam;

		public GameObject animPersoMan;
		public GameObject animPersoWoman;

		/// <summary>
		/// Keeps UpdateContent and UpdateQuestStatus from both queuing RestartTravelling. It is set
		/// to false when a restart begins and back to true once the reload finds the quest no
		/// longer past its end.
		/// </summary>
		private bool isRestartTravellingAllowed;

	#endregion

	#region MonoBehaviour

		override public void Awake()
		{
			// This name also prefixes the contextual tutorial keys checked in UpdateContent and
			// HideContextualTuto, such as nameID + "_tuto_loot".
			nameID = typeof(QuestFightScreen).Name;
			base.Awake();
			clampSlider.sliderClamped = null;
			// Connects the map scroller's arrival callback to CbkMovementFiniched. Every tutorial
			// highlight, mask and mode toggle below is then set to off before Enter runs.
			mapScrollerObject.movementFinished = CbkMovementFiniched;
			mapScrollerObject.FreeLocationSprite();
			clampSlider.enabled = false;

			travelSprite.gameObject.SetActive(false);


			// Tuto
			strokeTutoHome.SetActive(false);
			strokeTutoStart.SetActive(false);
			strokeTutoForward.SetActive(false);
			multiContextualTutorial.gameObject.SetActive(false);

			autoQuestModeOn.SetActive(false);
			autoQuestModeOff.SetActive(true);
			autoHealModeOn.SetActive(false);
			autoHealModeOff.SetActive(true);

			redTonicXPBoostOn.SetActive(false);
			redTonicXPBoostOff.SetActive(true);

			noPotionIcon.SetActive(false);

			maskTutoHome.SetActive(false);
			maskTutoCharbox.SetActive(false);
			maskTutoWeapbox.SetActive(false);
			maskTutoSwitchMode.SetActive(false);
			maskTutoItems.SetActive(false);
			maskTutoBack.SetActive(false);
			maskTutoAbort.SetActive(false);
			maskTutoStart.SetActive(false);
		}

		public override void Start()
		{
			base.Start();
			mapScrollerObject.Init();
			buttonToBossContainer.SetActive(false);

			// Multipliers of 1 or less are left out. If none is above 1, the list stays empty and
			// Enter and Update never touch the boost labels.
			if (QuestManager.Instance.redTonicData.mercAtkMultiplier > 1f) {
				redTonicTextsToDisplay.Add(new KeyValuePair<string, int>("mercATK", QuestManager.Instance.redTonicData.mercAtkMultiplier));
			}
			if (QuestManager.Instance.redTonicData.mercHpMultiplier > 1f) {
				redTonicTextsToDisplay.Add(new KeyValuePair<string, int>("mercHP", QuestManager.Instance.redTonicData.mercHpMultiplier));
			}
			if (QuestManager.Instance.redTonicData.mercXPMultiplier > 1f) {
				redTonicTextsToDisplay.Add(new KeyValuePair<string, int>("mercXP", QuestManager.Instance.redTonicData.mercXPMultiplier));
			}
			if (QuestManager.Instance.redTonicData.playerXPMultiplier > 1f) {
				redTonicTextsToDisplay.Add(new KeyValuePair<string, int>("playerXP", QuestManager.Instance.redTonicData.playerXPMultiplier));
			}
		}

		public override void Leave()
		{
			// Resets the icons on the first team_slot children of the slider, disables the slider
			// and resets the map. Setting isReady to false ends the UpdateTimer loop at its next
			// check.
			base.Leave();
			int slot_id;
			TeamPlayerSlot ele;
			for (slot_id = 0; slot_id < PersistentDatasManager.Instance.mUserConfig.team_slot; ++slot_id)
			{
				ele = clampSlider.listContainer.GetChild (slot_id).GetComponent<TeamPlayerSlot> ();
				ele.ResetIcon ();
			}
			clampSlider.enabled = false;
			mapScrollerObject.Init();
			mapScrollerObject.FreeLocationSprite();
			isReady = false;
		}

		override public void Enter()
		{
			base.Enter();

			// TransitionIndex is 1 when arriving from the fight page or the mission result popup,
			// or when either previous-menu name is empty. Any other origin gets 0.
			if (MenuManager.Instance.LastMenu != string.Empty && lastMenu != string.Empty)
			{
				if (MenuManager.Instance.LastMenu == typeof(FightMenu2).Name || lastMenu == MenuManager.POPUP_MISSION_RESULT)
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

			// Records the quest as it was on entry, for SelectTeam.
			firstChapterIdSelected = QuestManager.Instance.chapterId;
			firstQuestIdSelected = QuestManager.Instance.questId;

			clampSlider.enabled = true;
			clampSlider.canMove = true;
			clampSlider.max = PersistentDatasManager.Instance.mUserConfig.team_slot;

			TeamPlayerSlot ele = null;
			int slot_id;
			// Missing slots are made by cloning child 0, so the container must already hold one
			// slot. With team_slot 3 and one child, two clones are added.
			for (slot_id = 0; slot_id < PersistentDatasManager.Instance.mUserConfig.team_slot; ++slot_id)
			{
				if (clampSlider.listContainer.childCount <= slot_id)
				{
					GameObject newTeamSlot = GameObject.Instantiate(clampSlider.listContainer.GetChild(0).gameObject) as GameObject;
					newTeamSlot.transform.SetParent(clampSlider.listContainer, false);
				}
				ele = clampSlider.listContainer.GetChild (slot_id).GetComponent<TeamPlayerSlot> ();
				ele.UpdateInfos (slot_id, true);
				int buttonPotion_id;
				// Each slot has five potion buttons, one per team position, and each one calls
				// Heal with its position.
				for (buttonPotion_id = 0; buttonPotion_id < 5; ++buttonPotion_id)
				{
					ele.buttonPotion [buttonPotion_id].healCallback = Heal;
				}
			}
			chapterId = QuestManager.Instance.chapterId;
			questId = QuestManager.Instance.questId;

			switchDisplayState (StateTravelling);

			// SwitchLootAQ saves the loot panel's visibility. The default of 1 shows the panel.
			int lootNodeConfig = PlayerPrefs.GetInt("lootNode", 1);
			if (lootNodeConfig == 1)
			{
				lootContainer.SetActive(true);
			}
			else
			{
				lootContainer.SetActive(false);
			}

			// The red tonic label starts at the first entry. When there is more than one entry,
			// Update rotates through the rest.
			if (redTonicTextsToDisplay.Count > 0) {
				currentRedTonicTextIndex = 0;
				KeyValuePair<string,int> currentText = redTonicTextsToDisplay[currentRedTonicTextIndex];
				var redTonicType = currentText.Key;

				redTonicBoostText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RED_TONIC_" + redTonicType);
				redTonicBoostValue.text = "*" + redTonicTextsToDisplay[currentRedTonicTextIndex].Value;
			}

			if (animPersoMan != null && animPersoWoman != null)
			{
				// GENDER_MAN is read with a default of 1, so a missing value shows the male
				// figure.
				if (PersistentDatasManager.Instance.userDatas["GENDER_MAN"].AsInt(1) == 1)
				{
					animPersoMan.SetActive(true);
					animPersoWoman.SetActive(false);
				}
				else
				{
					animPersoMan.SetActive(false);
					animPersoWoman.SetActive(true);
				}
			}

			// The auto-loop restart is allowed again each time the page is entered.
			isRestartTravellingAllowed = true;
		}

		public override void AnimationOpenStarted()
		{
			base.AnimationOpenStarted();

			// Tuto
			strokeTutoHome.SetActive(false);
			strokeTutoStart.SetActive(false);
			strokeTutoForward.SetActive(false);
			multiContextualTutorial.gameObject.SetActive(false);

			// Drops the auto heal handle so that switchDisplayState can start a fresh replay.
			// UpdateContent then lays out the page.
			autoHealMercenary = null;
			questDuration.text = "0";
			layerHurt.SetActive(false);
			hurtHalo.SetActive(false);

			UpdateContent();
		}

		public override void Focus(bool _focus)
		{
			base.Focus(_focus);

			// Repeats the gender check from Enter each time the page regains focus.
			if (_focus && animPersoMan != null && animPersoWoman != null)
			{
				if (PersistentDatasManager.Instance.userDatas["GENDER_MAN"].AsInt(1) == 1)
				{
					animPersoMan.SetActive(true);
					animPersoWoman.SetActive(false);
				}
				else
				{
					animPersoMan.SetActive(false);
					animPersoWoman.SetActive(true);
				}
			}
		}

	#endregion

	#region actions

		public void HideTuto()
		{
		}

		public void CbkMovementFiniched()
		{
			// Ignored until UpdateContent has set isReady. The first arrival switches to the
			// finish state. If SILENT_QUEST is 0 and the tutorial has reached the quest popup
			// step, it also opens the fight page on the current sub-quest, and setting isReady to
			// false stops UpdateTimer in the meantime.
			if (!isReady)
			{
				return;
			}

			if (_state != StateFinishTravelling)
			{
				switchDisplayState (StateFinishTravelling);

				if (PersistentDatasManager.Instance.userDatas["SILENT_QUEST"] == 0)
				{
					if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.SHOW_QUEST_POPUP_NORMAL)
					{
						isReady = false;
						MenuManager.Instance.LockMenu();
						MenuManager.Instance.HidePopup();
						StartCoroutine(MenuManager.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate (){
							FightMenu2 ele = (FightMenu2)MenuManager.Instance.GetMenu(typeof(FightMenu2).Name);
							ele.ShowQuestFight(actualSubQuest);
						}));
					}
				}
			}

			// _state is forced to finish even when it already was, so a later arrival skips the
			// scene load.
			_state = StateFinishTravelling;
		}

		void StateWaitStart()
		{
		}

		public override void Update()
		{
			base.Update();

			// Rotates the label only while the boost is shown and there are at least two entries.
			// With redTonicSwapTextTime 1 and three entries, the index goes 0, 1, 2, 0, changing
			// once per second. The timer restarts from 0, so any leftover time is dropped.
			if (redTonicTextsToDisplay.Count > 1 && redTonicXPBoostOn.activeSelf) {
				redTonicSwapTextTimer += Time.deltaTime;

				if (redTonicSwapTextTimer > redTonicSwapTextTime) {
					redTonicSwapTextTimer = 0;
					currentRedTonicTextIndex = ((currentRedTonicTextIndex + 1) % (redTonicTextsToDisplay.Count));
					redTonicBoostText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_RED_TONIC_" + redTonicTextsToDisplay[currentRedTonicTextIndex].Key);
					redTonicBoostValue.text = "*" + redTonicTextsToDisplay[currentRedTonicTextIndex].Value;
				}
			}
		}

		override public void UpdateContent()
		{
			// Rebuilds the page from QuestManager: header, titles, potion counts, no-potion flag,
			// team, stars, mode toggles, map path and position, minimum stats, factions, event
			// badges and tutorial overlays. It returns early when the page is disabled or closed,
			// when the chapter or quest index is past mUserQuests, or when the quest is
			// invalidated or in error. Only the full path reaches the tutorial overlays and sets
			// isReady.
			base.UpdateContent();

			if (!enabled || !IsOpen)
			{
				return;
			}

			autoQuestModeOn.SetActive(false);
			autoQuestModeOff.SetActive(true);
			autoHealModeOn.SetActive(false);
			autoHealModeOff.SetActive(true);
			redTonicXPBoostOn.SetActive(false);
			redTonicXPBoostOff.SetActive(true);

			noPotionIcon.SetActive(false);

			chapterId = QuestManager.Instance.chapterId;
			questId = QuestManager.Instance.questId;

			// Quest index 4 has a shorter layout. Replay buttons 1 to 3 are hidden, and its map
			// path uses 2 nodes instead of 8 or 5.
			if (questId == 4)
			{
				replayButtons[1].gameObject.SetActive(false);
				replayButtons[2].gameObject.SetActive(false);
				replayButtons[3].gameObject.SetActive(false);
			}
			else
			{
				replayButtons[1].gameObject.SetActive(true);
				replayButtons[2].gameObject.SetActive(true);
				replayButtons[3].gameObject.SetActive(true);
			}

			actualSubQuest = 0;
			_potionSelected = -1;

			// Counts above 99 are shown as 99+, so 99 shows as 99 and 150 as 99+. Index 3 is the
			// red tonic stock.
			int nb;
			nb = PersistentDatasManager.Instance.mUserConfig.small_potion;
			if (nb <= 99)
			{
				potionsNumbers [0].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [0].text = "99+";
			}

			nb = PersistentDatasManager.Instance.mUserConfig.big_potion;
			if (nb <= 99)
			{
				potionsNumbers [1].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [1].text = "99+";
			}

			nb = PersistentDatasManager.Instance.mUserConfig.revive_potion;
			if (nb <= 99)
			{
				potionsNumbers [2].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [2].text = "99+";
			}

			nb = PersistentDatasManager.Instance.mUserConfig.red_tonic;
			if (nb <= 99)
			{
				potionsNumbers [3].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [3].text = "99+";
			}

			mapScrollerObject.Init();

			// The displayed ids are one-based: chapterId 0 and questId 2 give 1.3.
			textQuestId.text = (chapterId + 1) + "." + (questId + 1);
			HeaderQuestId.text = (chapterId + 1) + "." + (questId + 1);

			// The term ids are zero-padded: chapter 0, quest 2 gives
			// Chapter/CHAPTER_01_MISSION_03. While a super quest event runs, _SUPER_ and the
			// two-digit event id are appended.
			string id = "Chapter/CHAPTER_" + (chapterId+1).ToString("D2") + "_MISSION_" + (questId+1).ToString("D2");

			if (EventManager.Instance.mSuperQuestEvent != null) {
				id += "_SUPER_" + EventManager.Instance.mSuperQuestEvent["event_id"].AsInt(1).ToString("D2");
			}
			ChapterQuestTitle.text = I2.Loc.LocalizationManager.GetTermTranslation(id);

			string chapterTitleID = "Chapter/CHAPTER_TITLE_" + (chapterId+1).ToString("D2");
			if (EventManager.Instance.mSuperQuestEvent != null)
			{
				chapterTitleID += "_SUPER_" + EventManager.Instance.mSuperQuestEvent["event_id"].AsInt(1).ToString("D2");
			}
			ChapterTitle.text = I2.Loc.LocalizationManager.GetTermTranslation(chapterTitleID);


			mapBlackMask.SetActive (true);

			bool noPotionInQuest = false;
			// A started or invalidated quest takes its no-potion flag from its own multiplier.
			// Otherwise the event list decides: a first entry of all matches every quest, and any
			// other entry is a one-based chapter_quest string, so chapter 0 quest 2 matches 1_3.
			QuestManager.eQuestState state = QuestManager.Instance.GetQuestState (chapterId, questId);
			if (state == QuestManager.eQuestState.STARTED || state == QuestManager.eQuestState.INVALIDATE)
			{
				if (QuestManager.Instance._actualQuest[chapterId].actualQuests[questId].noPotionsQuestsMultiplier > 0)
				{
					noPotionIcon.SetActive (true);
					noPotionInQuest = true;
				}
				else
				{
					noPotionIcon.SetActive (false);
					noPotionInQuest = false;
				}
			}
			else
			{
				if (EventManager.Instance.mNoPotionsQuests != null && !EventManager.Instance.mNoPotionsQuests.IsEmpty)
				{
					if (EventManager.Instance.mNoPotionsQuests ["quest_id"].AsArray () [0] == "all")
					{
						noPotionInQuest = true;
					}
					else
					{
						List<CotcSdk.Bundle> noPotionsQuest = EventManager.Instance.mNoPotionsQuests ["quest_id"].AsArray ();
						string questID = (chapterId + 1) + "_" + (questId + 1);
						for (int z = 0; z < noPotionsQuest.Count; z++)
						{
							if (noPotionsQuest [z] == questID)
							{
								noPotionInQuest = true;
								break;
							}
						}
					}
				}
			}

			// Team choice: a team already engaged on this exact quest comes first, then the team
			// QuestManager holds. If that team is busy elsewhere, the first free team whose ID is
			// within team_slot is taken. A null result shows the no-team warning.
			team = PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.isUsedForQuest && Item.chapterId == chapterId && Item.questId == questId);
			
			if (team == null)
			{
				team = PersistentDatasManager.Instance.mUserTeams[QuestManager.Instance.teamId];
				if (team.isUsedForQuest)
				{
					// La team est déjà engagé et il n'y a plus de team libre.
					team = PersistentDatasManager.Instance.mUserTeams.Find(Item => !Item.isUsedForQuest && Item.ID < PersistentDatasManager.Instance.mUserConfig.team_slot);
				}
			}
			else
			{
				startButton.SetActive(false);
			}

			int hpTeam = 0;
			int atkTeam = 0;
			if (team != null)
			{
				// The chosen team becomes QuestManager's current team and the slider jumps to it.
				// The ATK and HP totals of its slot feed the minimum requirement check below.
				QuestManager.Instance.teamId = team.ID;

				clampSlider.gameObject.SetActive (true);
				noTeamWarning.SetActive (false);
				buttonEditTeam.SetActive (true);

				clampSlider.Set( QuestManager.Instance.teamId );
				startButton.SetActive( true );

				TeamPlayerSlot ele = clampSlider.listContainer.GetChild (QuestManager.Instance.teamId).GetComponent<TeamPlayerSlot>();
				ele.noPotionsIcon.SetActive (noPotionInQuest);

				atkTeam = ele.ATKTeam;
				hpTeam = ele.HPTeam;

				int i;

				// Each filled position (slot value not -1) is reset to a one-line, full-life view
				// whose text shows the slider's max value.
				for (i = 0; i < 5; ++i)
				{
                    if (team.slots[i] != -1 && ele.mercenaries != null)
					{
						ele.mercenaries [i].state = 9;
						ele.mercenaries [i].zoneInfo1Line.SetActive (true);
						ele.mercenaries [i].slotinfo1LineLife.SetActive (true);
						ele.mercenaries [i].info1LineLife.text = ele.mercenaries [i].info1LineLifeSlider.maxValue.ToString ("N00", Utility.GetCurrentCultureInfo ());
						ele.mercenaries [i].UpdateColor ();

						ele.mercenaries [i].zonePictoTeam.SetActive (false);
					}
				}
			}
			else
			{
				noTeamWarning.SetActive (true);
				buttonEditTeam.SetActive (false);

				clampSlider.gameObject.SetActive (false);
				startButton.SetActive (false);
			}

			// Indexes past the user quest data stop the layout here, before the stars.
			if (chapterId >= QuestManager.Instance.mUserQuests.Count)
			{
				return;
			}
			if (questId >= QuestManager.Instance.mUserQuests [chapterId].quests.Count)
			{
				return;
			}

			int nbStars = QuestManager.Instance.mUserQuests [chapterId].quests [questId].stars;

			// Star i is shown when i is at most nbStars. With 2 stars, stars[0] and stars[1] are
			// on and stars[2] is off.
			for (int i = 1; i < 4; ++i)
			{
				stars [i - 1].SetActive (true);
				if (i > nbStars)
				{
					stars [i - 1].SetActive (false);
				}
			}

			if (QuestManager.Instance.mActualQuest != null)
			{
				// An invalidated quest shows its result only if the page is already ready, and a
				// quest in error waits for a connection. Both return before isReady is set below.
				if (state == QuestManager.eQuestState.INVALIDATE)
				{
					if (isReady)
					{
						ShowResult();
					}
					return;
				}
				if (state == QuestManager.eQuestState.ERROR)
				{
					GameManager.Instance.WaitForConnection (null);
					return;
				}

				if (QuestManager.Instance.mActualQuest.questMode == (int)QuestManager.eQuestMode.MODE_NORMAL)
				{
					buttonQuestModeNormal.SetActive(true);
					buttonQuestModeExpert.SetActive(false);
					questLoopCountNode.SetActive(false);
				}
				else
				{
					buttonQuestModeNormal.SetActive(false);
					buttonQuestModeExpert.SetActive(true);
					questLoopCountNode.SetActive(true);
				}

				// The path name is built from zero-based ids, for example pve_map_0_2. A started
				// quest first tries LoadPath and only creates the path when none loads.
				string mapName = "pve_map_" + QuestManager.Instance.chapterId + "_" + QuestManager.Instance.questId;
				int pathNodeSize = 8;
				if (QuestManager.Instance.questId == 4)
				{
					pathNodeSize = 2;
				}
				nbSubQuest = QuestManager.Instance.mActualQuest.questDescription.Count;

				if (QuestManager.Instance.GetQuestState (chapterId, questId) == QuestManager.eQuestState.STARTED)
				{
					if (!mapScrollerObject.LoadPath (mapName))
					{
						mapScrollerObject.CreatePath (mapName, pathNodeSize);
					}

					if (QuestManager.Instance.mActualQuest.autoQuest == 0)
					{
						autoQuestModeOn.SetActive (false);
						autoQuestModeOff.SetActive (true);
					}
					else
					{
						autoQuestModeOn.SetActive (true);
						autoQuestModeOff.SetActive (false);

						if (EventManager.Instance.mQuestDropEvent != null)
						{
							questDropEventRoot.SetActive(true);
						}
						nbQuest.text = "" + QuestManager.Instance.mActualQuest.nbQuest;
						nbQuestWin.text = "" + QuestManager.Instance.mActualQuest.nbQuestWin;
						autoLoopMax.text = "" + PersistentDatasManager.Instance.GetUserAutoLoopMaxValue();
					}

					if (QuestManager.Instance.mActualQuest.autoHeal == 0)
					{
						autoHealModeOn.SetActive (false);
						autoHealModeOff.SetActive (true);
					}
					else
					{
						autoHealModeOn.SetActive (true);
						autoHealModeOff.SetActive (false);
					}

					if (QuestManager.Instance.mActualQuest.redTonic == 0)
					{
						autoQuestModeOn.SetActive (false);
						autoQuestModeOff.SetActive (true);
					}
					else
					{
						autoQuestModeOn.SetActive (true);
						autoQuestModeOff.SetActive (false);
					}

					subQuestTime = QuestManager.Instance.mActualQuest.startTime;
					// Finds the sub-quest whose time window contains realEndTime by adding
					// durations to startTime. With four sub-quests of 60000 ms and realEndTime at
					// start + 150000, the sums are start + 60000, start + 120000 and then start +
					// 180000, which reaches the end, so actualSubQuest is 2. If no sum reaches the
					// end, the last index stays.
					for (int i = 0; i < nbSubQuest; ++i)
					{
						subQuestDuration = QuestManager.Instance.mActualQuest.questDescription[i].duration;
						actualSubQuest = i;

						if (subQuestTime + subQuestDuration >= QuestManager.Instance.mActualQuest.realEndTime)
						{
							break;
						}
						subQuestTime += subQuestDuration;
					}
					float subQuestTimeToSeconds = (float)subQuestTime / 1000f;
					mapScrollerObject.SetToLocation(actualSubQuest);
					mapScrollerObject.SetCurrentTimeMovement( subQuestTimeToSeconds );

					subQuestTime = 0;

					// Past realEndTime, an auto quest with loops left restarts travelling, and any
					// other quest shows the ending state. Before realEndTime, the page shows the
					// travelling state.
					if (GameManager.Instance.mServerTime >= QuestManager.Instance.mActualQuest.realEndTime)
					{
						if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest < PersistentDatasManager.Instance.GetUserAutoLoopMaxValue())
						{
							if (isRestartTravellingAllowed) {
								StartCoroutine(RestartTravelling());
							}
						}
						else
						{
							switchDisplayState(StateEndingTravelling);
						}
					}
					else
					{
						switchDisplayState (StateTravelling);
					}
				}
				else
				{
					if (QuestManager.Instance.questId == 4)
					{
						mapScrollerObject.CreatePath( "pve_map_" + QuestManager.Instance.chapterId +"_"+ QuestManager.Instance.questId, 2 );
					}
					else
					{
						mapScrollerObject.CreatePath( "pve_map_" + QuestManager.Instance.chapterId +"_"+ QuestManager.Instance.questId, 5 );
					}

					if (QuestManager.Instance.mActualQuest.autoQuest == 0)
					{
						autoQuestModeOn.SetActive (false);
						autoQuestModeOff.SetActive (true);
					}
					else
					{
						autoQuestModeOn.SetActive (true);
						autoQuestModeOff.SetActive (false);
					}

					if (QuestManager.Instance.mActualQuest.autoHeal == 0)
					{
						autoHealModeOn.SetActive (false);
						autoHealModeOff.SetActive (true);
					}
					else
					{
						autoHealModeOn.SetActive (true);
						autoHealModeOff.SetActive (false);
					}

					if (QuestManager.Instance.mActualQuest.redTonic == 0)
					{
						autoQuestModeOn.SetActive (false);
						autoQuestModeOff.SetActive (true);
					}
					else
					{
						autoQuestModeOn.SetActive (true);
						autoQuestModeOff.SetActive (false);
					}

					switchDisplayState (StateTravelling);
				}
				// The shown duration is the configured duration rounded up to whole minutes:
				// 150000 ms is 2.5 minutes and shows as 3. questTotalTime is then overwritten with
				// the actual quest's span.
				questTotalTime = (long)QuestManager.Instance.mUserQuests[chapterId].quests[questId].questDuration;
				questDuration.text = Mathf.CeilToInt((float)(questTotalTime / 60000d)).ToString();
				questTotalTime = QuestManager.Instance.mActualQuest.realEndTime - QuestManager.Instance.mActualQuest.startTime;

				int[] nbFactionsInQuest = {0,0,0};
				long miniReqUserHP = 0;
				long miniReqUserATK = 0;

				int miniReqEnemySize = 0;

				// Adds up enemy ATK and HP across every sub-quest of the current mode and counts
				// enemies per faction. Faction values 1 to 3 map to slots 0 to 2.
				foreach (QuestManager.UserSubQuest subQuest in QuestManager.Instance.mUserQuests [chapterId].quests [questId].subQuestMode [QuestManager.Instance.mActualQuest.questMode].subQuest)
				{
					miniReqEnemySize += subQuest.enemies.Count;
					foreach (QuestManager.UserSubQuestPool enemy in subQuest.enemies)
					{
						CharacterManager.Character c = CharacterManager.Instance.characters.Find (Item => Item.merc_id == enemy.characterID);
						if (c != null)
						{
							nbFactionsInQuest [c.faction - 1]++;
						}
						miniReqUserATK += enemy.ATK;
						miniReqUserHP += enemy.HP;
					}
				}

				// The requirement is a stat total divided by the average number of enemies per
				// sub-quest. With 4 sub-quests, 10 enemies and 5000 total ATK, the average is 2.5
				// and the ATK requirement is floor(5000 / 2.5) = 2000.
				double statMeaneEnemy = (double) miniReqEnemySize / (double) QuestManager.Instance.mUserQuests[chapterId].quests[questId].subQuestMode[QuestManager.Instance.mActualQuest.questMode].subQuest.Count;

				miniReqUserATK = (long) System.Math.Floor(miniReqUserATK / statMeaneEnemy);
				miniReqUserHP = (long) System.Math.Floor(miniReqUserHP / statMeaneEnemy);
				miniReqATK.text  = miniReqUserATK.ToString("N00", Utility.GetCurrentCultureInfo());
				miniReqHP.text = miniReqUserHP.ToString("N00", Utility.GetCurrentCultureInfo());

				// A requirement above the team's stat shows the invalid marker, and an equal or
				// lower one shows the valid marker. With no team, atkTeam and hpTeam stay 0, so
				// any positive requirement is marked invalid.
				if (miniReqUserATK > atkTeam)
				{
					ATKMiniReqInvalid.SetActive(true);
					ATKMiniReqValid.SetActive(false);
				}
				else
				{
					ATKMiniReqInvalid.SetActive(false);
					ATKMiniReqValid.SetActive(true);
				}

				if (miniReqUserHP > hpTeam)
				{
					HPMiniReqInvalid.SetActive(true);
					HPMiniReqValid.SetActive(false);
				}
				else
				{
					HPMiniReqInvalid.SetActive(false);
					HPMiniReqValid.SetActive(true);
				}

				if (nbFactionsInQuest[0] > 0)
				{
					factionsInQuest[0].SetActive(true);
				}
				else
				{
					factionsInQuest[0].SetActive(false);
				}

				if (nbFactionsInQuest[1] > 0)
				{
					factionsInQuest[1].SetActive(true);
				}
				else
				{
					factionsInQuest[1].SetActive(false);
				}

				if (nbFactionsInQuest[2] > 0)
				{
					factionsInQuest[2].SetActive(true);
				}
				else
				{
					factionsInQuest[2].SetActive(false);
				}
			}
			else
			{
				switchDisplayState (StateTravelling);
			}

			dailyRushRegularDrop.SetActive(false);
			dailyRushExpDrop.SetActive(false);
			dailyRushChestDrop.SetActive(false);
			// Daily rush badges read only the first entry. all_bonuses turns on all three badges.
			if (EventManager.Instance.mDailyRush != null && EventManager.Instance.mDailyRush.Count > 0)
			{
				if (EventManager.Instance.mDailyRush[0].gold_increase == 1 || EventManager.Instance.mDailyRush[0].ore_potion_chance == 1 || EventManager.Instance.mDailyRush[0].all_bonuses == 1)
				{
					if (!dailyRushRegularDrop.activeSelf) {
						dailyRushRegularDrop.SetActive(true);
					}
				}
				if (EventManager.Instance.mDailyRush[0].xp_increase == 1 || EventManager.Instance.mDailyRush[0].all_bonuses == 1)
				{
					if (!dailyRushExpDrop.activeSelf) {
						dailyRushExpDrop.SetActive(true);
					}
				}
				if (EventManager.Instance.mDailyRush[0].weapon_rarity_chance == 1 || EventManager.Instance.mDailyRush[0].all_bonuses == 1)
				{
					if (!dailyRushChestDrop.activeSelf) {
						dailyRushChestDrop.SetActive(true);
					}
				}
			}

			// Tutorial overlays, where the first match wins. The fast-forward step masks most
			// controls and points to start or forward depending on the quest state. The last step
			// shows prefab 1. After that come the one-time contextual tutorials, each marked seen
			// at once: loot (2), starter (3), and auto quest (4, only when auto_quest is enabled).
			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
			{
				TutorialManager.InactiveAllButtons();

				maskTutoHome.SetActive(true);
				maskTutoCharbox.SetActive(true);
				maskTutoWeapbox.SetActive(true);
				maskTutoSwitchMode.SetActive(true);
				maskTutoItems.SetActive(true);
				maskTutoBack.SetActive(true);
				maskTutoAbort.SetActive(true);

				if (QuestManager.Instance.GetQuestState(chapterId, questId) == QuestManager.eQuestState.CREATED)
				{
					multiContextualTutorial.gameObject.SetActive(true);
					multiContextualTutorial.InstantiatePrefab(0);
					forwardButton.SetActive(false);
					startButton.SetActive(true);
					startButton.GetComponent<Button>().interactable = false;
					strokeTutoStart.SetActive(false);
					strokeTutoForward.SetActive(false);
				}
				else if (QuestManager.Instance.GetQuestState(chapterId, questId) == QuestManager.eQuestState.STARTED)
				{
					forwardButton.SetActive(true);
					startButton.SetActive(false);
					forwardButton.GetComponent<Button>().interactable = true;
					strokeTutoStart.SetActive(false);
					strokeTutoForward.SetActive(true);

					// At this step, a quest that has already ended moves the guide from forward to
					// start and enables the check button.
					if(_state == StateEndingTravelling)
					{
						maskTutoWeapbox.SetActive(true);
						strokeTutoForward.SetActive(false);
						strokeTutoStart.SetActive(true);
						forwardButton.SetActive(false);
						buttonCheck.GetComponent<Button>().interactable = true;
					}
				}
				// Team swiping is blocked during these tutorial steps.
				clampSlider.canMove = false;
			}
			else if(TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.LAST_STEP)
			{
				clampSlider.canMove = false;
				multiContextualTutorial.gameObject.SetActive(true);
				multiContextualTutorial.InstantiatePrefab(1);
			}
			else if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID + "_tuto_loot"))
			{
				multiContextualTutorial.gameObject.SetActive(true);
				multiContextualTutorial.InstantiatePrefab(2);
				TutorialManager.Instance.SetContextualTutoSeen(nameID + "_tuto_loot");

				maskTutoHome.SetActive(false);
				maskTutoCharbox.SetActive(false);
				maskTutoWeapbox.SetActive(false);
				maskTutoSwitchMode.SetActive(false);
				maskTutoItems.SetActive(false);
				maskTutoBack.SetActive(false);
				maskTutoAbort.SetActive(false);
				maskTutoStart.SetActive(false);
			}
			else if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID + "_tuto_starter"))
			{
				multiContextualTutorial.gameObject.SetActive(true);
				multiContextualTutorial.InstantiatePrefab(3);
				TutorialManager.Instance.SetContextualTutoSeen(nameID + "_tuto_starter");

				maskTutoHome.SetActive(false);
				maskTutoCharbox.SetActive(false);
				maskTutoWeapbox.SetActive(false);
				maskTutoSwitchMode.SetActive(false);
				maskTutoItems.SetActive(false);
				maskTutoBack.SetActive(false);
				maskTutoAbort.SetActive(false);
				maskTutoStart.SetActive(false);
			}
			else if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID + "_auto_quest") && PersistentDatasManager.Instance.mUserConfig.auto_quest == 1)
			{
				multiContextualTutorial.gameObject.SetActive(true);
				multiContextualTutorial.InstantiatePrefab(4);
				TutorialManager.Instance.SetContextualTutoSeen(nameID + "_auto_quest");

				maskTutoHome.SetActive(false);
				maskTutoCharbox.SetActive(false);
				maskTutoWeapbox.SetActive(false);
				maskTutoSwitchMode.SetActive(false);
				maskTutoItems.SetActive(false);
				maskTutoBack.SetActive(false);
				maskTutoAbort.SetActive(false);
				maskTutoStart.SetActive(false);
			}
			else
			{
				multiContextualTutorial.gameObject.SetActive(false);

				maskTutoHome.SetActive(false);
				maskTutoCharbox.SetActive(false);
				maskTutoWeapbox.SetActive(false);
				maskTutoSwitchMode.SetActive(false);
				maskTutoItems.SetActive(false);
				maskTutoBack.SetActive(false);
			}


			// From here the page is ready. CbkMovementFiniched, SelectTeam, BackTrigger and
			// UpdateTimer all check isReady.
			isReady = true;

			// With -1 the index comparison in UpdateQuestStatus fails for every sub-quest. The
			// next tick therefore treats the current sub-quest as new and repeats the map move and
			// state switch.
			actualSubQuest = -1;

			// The raid boss shortcut appears only when a raid event and a raid config exist, the
			// config state is 1, the tutorial has reached the quest popup step and the player's
			// level meets the event level.
			if (RaidBossManager.Instance.mRaidBossEvent != null &&
				TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.SHOW_QUEST_POPUP_NORMAL &&
				RaidBossManager.Instance.mRaidBossConfig != null &&
				RaidBossManager.Instance.mRaidBossConfig["state"].AsInt (0) == 1)
			{
				if(PersistentDatasManager.Instance.mUserConfig.level >= RaidBossManager.Instance.mRaidBossEvent["level"].AsInt (0))
				{
					buttonToBossContainer.SetActive(true);
				}
				else
				{
					buttonToBossContainer.SetActive(false);
				}
			}
			else
			{
				buttonToBossContainer.SetActive(false);
			}
		}

		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();

			// The page becomes ready once the opening animation ends. Any pending result is shown,
			// and the polling coroutine starts.
			isReady = true;

			ShowResult();
			StartCoroutine(UpdateTimer());

			MenuManager.Instance.HideLoadingSprite();
		}

		private void OnApplicationFocus(bool focus)
		{
			// Losing focus resets the index to 0. On return, UpdateQuestStatus repeats the
			// sub-quest switch unless the current sub-quest is 0.
			if (!focus)
			{
				actualSubQuest = 0;
			}
		}

		public IEnumerator UpdateTimer()
		{
			// Polls while isReady holds. Each pass refreshes the home notification and the speed
			// bonus badge, waits 0.2 s, updates the quest status and waits another 0.2 s, so the
			// status updates about every 0.4 s.
			float timeStep = 0.2f;
			WaitForSeconds waitForSecs = new WaitForSeconds (timeStep);

			while (isReady)
			{
				if (isLocked()) {
					yield return null;
				}

				bool mustActiveNotification = EventManager.Instance.mustShowHomeNotification();

				if (mustActiveNotification != homeNotification.activeSelf) {
					homeNotification.SetActive (mustActiveNotification);
				}

				bool speedEvent = false;
				if (EventManager.Instance.mSpeedBonusQuest != null)
				{
					// Speed bonus windows are compared against UTC seconds since midnight. At
					// 13:30 UTC the time is 48600, and a window is active when the time lies
					// between sb_start_time and sb_end_time, inclusive. Any matching window turns
					// the badge on.
					long time = (long) System.DateTime.UtcNow.TimeOfDay.TotalSeconds;
			
					for (int i = 0 ; i < EventManager.Instance.mSpeedBonusQuest.AsArray().Count ; ++i)
					{
						int speedEndTime = EventManager.Instance.mSpeedBonusQuest [i] ["sb_end_time"];
						int speedStartTime = EventManager.Instance.mSpeedBonusQuest [i] ["sb_start_time"];
						if (time >= speedStartTime && time <= speedEndTime)
						{
							speedEvent = true;
						}
					}
					if (travelSpeedBonus.activeSelf != speedEvent)
					{
						travelSpeedBonus.SetActive(speedEvent);
					}
				}

				yield return waitForSecs;
				// Checked again after the wait, because the page may have closed or been locked in
				// the meantime.
				if (isReady && !isLocked ()) {
					UpdateQuestStatus ();
				}
				yield return waitForSecs;
			}
		}

		void OnApplicationPause(bool isPaused)
		{
			// Locks the page while the app is paused. On resume it unlocks only if the page is
			// ready, so a page still opening stays locked.
			if (isPaused)
			{
				Lock ();
			}
			else if (isReady)
			{
				Unlock ();
			}
		}

		private void UpdateQuestStatus ()
		{
			// Skipped while locked or in the ending state. For a running quest it updates the
			// countdown, then either handles completion or finds the sub-quest for the elapsed
			// time and, if that sub-quest changed, moves the map and shows its fight info. A
			// missing or stopped quest drops back to the travelling state.
			if (isLocked() || _state == StateEndingTravelling)
			{
				return ;
			}

			if (QuestManager.Instance.mActualQuest != null)
			{
				if (QuestManager.Instance.mActualQuest.isRunning)
				{
					long acutalQuestTimer = GameManager.Instance.mServerTime - QuestManager.Instance.mActualQuest.startTime;

					// The countdown uses endTime, not realEndTime. With 125500 ms left: 125.5 s,
					// minutes 2, seconds 125 - 120 = 5, shown as 02:05. Past the end, negative
					// values clamp to 00:00.
					float countdown = (float)(QuestManager.Instance.mActualQuest.endTime - GameManager.Instance.mServerTime) / 1000.0f;
					int minutes = Mathf.FloorToInt(countdown / 60f);
					int seconds = (int)countdown - minutes * 60;
					if (minutes < 0)
					{
						minutes = 0;
						seconds = 0;
					}
					if (seconds < 0)
					{
						seconds = 0;
					}
					timers.text = minutes.ToString("D2") + ":" + seconds.ToString("D2");

					// At or after realEndTime the map jumps to the end location. Its cleared label
					// shows only on a win, and its sprite is greyed out.
					if (GameManager.Instance.mServerTime >= QuestManager.Instance.mActualQuest.realEndTime)
					{
						mapScrollerObject.SetToLocation(actualSubQuest + 1);

						Transform objt = mapScrollerObject.TextClearContainer.transform.Find("TEXT_LOCATION_" + mapScrollerObject.getEndLocation);
						if (objt != null) {
							objt.gameObject.SetActive(QuestManager.Instance.mActualQuest.haveWin);
						}
						objt = mapScrollerObject.LocationsContainer.transform.Find("MAP_LOCATION_" + mapScrollerObject.getEndLocation + "/SPRITE");
						if (objt != null) {
							objt.GetComponent<Image>().color = new Color(0.5f, 0.5f, 0.5f);
						}

						// nbQuest counts the loops done. With an auto loop maximum of 10, 9 loops
						// done restarts travelling and 10 loops done shows the ending state.
						if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest < PersistentDatasManager.Instance.GetUserAutoLoopMaxValue())
						{
							if (isRestartTravellingAllowed) {
								StartCoroutine(RestartTravelling());
							}
						}
						else
						{
							switchDisplayState(StateEndingTravelling);
						}
					}
					else
					{
						subQuestTime = 0;
						// Converts elapsed time into a sub-quest and an offset. With sub-quests of
						// 60000 ms and 130000 ms elapsed, sub-quest 2 is found 10000 ms in. The
						// map moves there with 98% of the duration as travel time (58.8 s in this
						// case), starting 10 s into the movement.
						for (int i = 0; i < nbSubQuest; ++i)
						{
							subQuestDuration = QuestManager.Instance.mActualQuest.questDescription[i].duration;
							if ((subQuestTime + subQuestDuration) >= acutalQuestTimer)
							{
								subQuestTime = acutalQuestTimer - subQuestTime;
								// Only a change of sub-quest triggers the map move and state
								// switch. Later ticks within the same sub-quest do nothing here.
								if (i != actualSubQuest)
								{
									float subQuestTimeToSeconds = (float)subQuestTime / 1000f;
									actualSubQuest = i;
									mapScrollerObject.SetToLocation(i);
									mapScrollerObject.ToNextLocation(subQuestDuration * 0.98f / 1000f);
									mapScrollerObject.SetCurrentTimeMovement(subQuestTimeToSeconds);

									switchDisplayState(StateShowFight);

									int[] nbFactionsInQuest = {0,0,0};
									// Only non-mercenary characters are tallied, with factions 1
									// to 3 mapped to indexes 0 to 2. Any of them placed at
									// POSITION_BACK in this sub-quest marks the boss stage. That
									// hides the faction counts and sets the travel sprite's BOSS
									// flag.
									bool boss_part2 = false;
									foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.questDescription [i].characters)
									{
										if (!character.isMercenary)
										{
											nbFactionsInQuest[character.faction - 1]++;

											QuestManager.UserSubQuestPool tempChar = QuestManager.Instance.mUserQuests[chapterId].quests[questId].subQuestMode[QuestManager.Instance.mActualQuest.questMode].subQuest[i].enemies.Find(Item => Item.characterID == character.characterID && Item.enemyID == character.enemyID);
											if (tempChar != null && tempChar.position == (int) QuestManager.eENEMY_POSITION.POSITION_BACK) {
												boss_part2 = true;
											}
										}
									}

									for (int j = 0; j < 3; ++j)
									{
										if (nbFactionsInQuest[j] > 0 && !boss_part2)
										{
											nbFactionsSlot[j].SetActive(true);
											nbFactions[j].text = "x" + nbFactionsInQuest[j];
										}
										else
										{
											nbFactionsSlot[j].SetActive(false);
										}
									}

									// An earlier show or hide coroutine is stopped first, so an
									// older hide cannot turn the sprite off after this show.
									if (travelInfoSwitchState != null) {
										StopCoroutine(travelInfoSwitchState);
									}
									travelInfoSwitchState = desactivateAnimation(true, boss_part2);
									StartCoroutine(travelInfoSwitchState);

									_state = StateShowFight;
								}
								break;
							}
							subQuestTime += subQuestDuration;
						}
					}
				}
				else if (_state != StateTravelling)
				{
					switchDisplayState(StateTravelling);
				}
			}
			else if (_state != StateTravelling)
			{
				switchDisplayState(StateTravelling);
			}
		}

		private void switchDisplayState(int _newState)
		{
			// Applies one display state to the whole page and stores it in _state at the end. The
			// team's TeamPlayerSlot is found by using team.ID as a child index of the slider
			// container.
			TeamPlayerSlot teamSlot = null;
			if (team != null)
			{
				teamSlot = clampSlider.listContainer.GetChild (team.ID).GetComponent<TeamPlayerSlot>();
			}

			switch (_newState)
			{
				case StateTravelling:
					layerHurt.SetActive(false);
					hurtHalo.SetActive(false);

					HeaderQuest.SetActive(false);
					if (team != null)
					{
						startButton.SetActive(true);
					}
					else
					{
						startButton.SetActive(false);
					}
					abortsButton.SetActive(false);
					timersSlot.SetActive(false);
					forwardButton.SetActive(false);
					takeRewardsButton.SetActive(false);

					mapBlackMask.SetActive(true);

					popupMiniReq.SetActive (true);

					maskEndedCheck.SetActive(false);
					buttonCheck.SetActive(false);

					chestsSlot.gameObject.SetActive(false);

					// Before the start only the red tonic (index 3) can be chosen, and the three
					// healing potions are disabled.
					potions[0].interactable = false;
					potions[1].interactable = false;
					potions[2].interactable = false;
					potions[3].interactable = true;
					buttonActivePotions.SetActive(true);

					if (travelInfoSwitchState != null) {
						StopCoroutine(travelInfoSwitchState);
					}
					travelInfoSwitchState = desactivateAnimation(false, false);
					StartCoroutine(travelInfoSwitchState);

					// All four replay markers go back to unknown.
					for (int i = 0; i < 4; ++i)
					{
						replayIcons[i].SetActive (false);
						exclamIcons[i].SetActive (false);
						unknowIcons[i].SetActive (true);
						replayButtons[i].interactable = false;
					}

					playerPawnStateFightBack.SetActive(false);
					playerPawnStateFightFront.SetActive(false);

					if (teamSlot != null)
					{
						teamSlot.UpdateInfos(team.ID, true);
						
					}
					DisplayChests (true);

					slotChestAutoOff.SetActive(false);
					slotChestAutoOn.SetActive(false);

					autoQuestModeOn.SetActive(false);
					autoQuestModeOff.SetActive(true);
					autoHealModeOn.SetActive(false);
					autoHealModeOff.SetActive(true);
					redTonicXPBoostOn.SetActive(false);
					redTonicXPBoostOff.SetActive(true);
					questLoopCountNode.SetActive(false);

					nbAutoEmbeddedPotion[0].text = "0";
					nbAutoEmbeddedPotion[1].text = "0";
					nbAutoEmbeddedPotion[2].text = "0";
					break;
				case StateShowFight:
					zonePotion.SetActive(false);
					playerPawnStateFightBack.SetActive(false);
					playerPawnStateFightFront.SetActive(false);

					HeaderQuest.SetActive(true);
					HeaderQuestId.text = (chapterId + 1) + "." + (questId + 1);
					mapBlackMask.SetActive(false);
					startButton.SetActive(false);
					timersSlot.SetActive(true);
					forwardButton.SetActive(true);

					// Once an auto quest has completed a loop, the take-rewards button replaces
					// abort.
					if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest > 0)
					{
						abortsButton.SetActive(false);
						takeRewardsButton.SetActive(true);
					}
					else
					{
						abortsButton.SetActive(true);
						takeRewardsButton.SetActive(false);
					}

					popupMiniReq.SetActive (false);

					chestsSlot.gameObject.SetActive(true);

					buttonActivePotions.SetActive(true);
					// A healing potion is usable only if its stock is above zero. Once travelling
					// has begun, the red tonic can no longer be chosen.
					if (PersistentDatasManager.Instance.mUserConfig.small_potion > 0)
					{
						potions[0].interactable = true;
					}
					else
					{
						potions[0].interactable = false;
					}
					if (PersistentDatasManager.Instance.mUserConfig.big_potion > 0)
					{
						potions[1].interactable = true;
					}
					else
					{
						potions[1].interactable = false;
					}
					if (PersistentDatasManager.Instance.mUserConfig.revive_potion > 0)
					{
						potions[2].interactable = true;
					}
					else
					{
						potions[2].interactable = false;
					}
					potions[3].interactable = false;

					maskEndedCheck.SetActive(false);
					buttonCheck.SetActive(false);

					DisplayChests(true);

					// Sub-quests before the current one can be replayed, the current one shows the
					// exclamation mark, and later ones show as unknown. With actualSubQuest 2: 0
					// and 1 show replay, 2 shows the exclamation mark and 3 shows unknown.
					for (int i = 0; i < 4; ++i)
					{
						if (i < actualSubQuest)
						{
							replayIcons [i].SetActive (true);
							exclamIcons [i].SetActive (false);
							unknowIcons [i].SetActive (false);
							replayButtons[i].interactable = true;
						}
						else if (i == actualSubQuest)
						{
							replayIcons [actualSubQuest].SetActive (false);
							exclamIcons [actualSubQuest].SetActive (true);
							unknowIcons [actualSubQuest].SetActive (false);
							replayButtons[actualSubQuest].interactable = false;
						}
						else
						{
							replayIcons [i].SetActive (false);
							exclamIcons [i].SetActive (false);
							unknowIcons [i].SetActive (true);
							replayButtons[i].interactable = false;
						}
					}

					bool isDamaged = false;
					if (teamSlot != null)
					{
						foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.questDescription[actualSubQuest].characters)
						{
							// A character counts as the player's when it is a mercenary that is
							// not mind-controlled, or an enemy that is mind-controlled. Only those
							// found in the first five team positions are updated. Any HP different
							// from initialHP marks damage, and negative HP is shown as 0.
							if ((character.isMercenary && character.isMindControlled == 0) || (!character.isMercenary && character.isMindControlled > 0))
							{
								int teamSlotId = team.slots.IndexOf(character.ID);

								if (teamSlotId != -1 && teamSlotId < 5)
								{
									long hp = character.HP;

									if (character.HP != character.initialHP) {
										teamSlot.mercenaries [teamSlotId].zonePictoTeam.SetActive (true);
										isDamaged = true;
									}
									else {
										teamSlot.mercenaries [teamSlotId].zonePictoTeam.SetActive (false);
									}

									if (hp < 0)
									{
										hp = 0;
									}
									teamSlot.mercenaries[teamSlotId].info1LineLifeSlider.maxValue = character.initialHP;
									teamSlot.mercenaries[teamSlotId].info1LineLife.text = hp + "/" + character.initialHP;
									teamSlot.mercenaries[teamSlotId].SetLife(hp, false);
								}
							}
						}
					}
					if (layerHurt != null) {
						layerHurt.SetActive(isDamaged);
						hurtHalo.SetActive(isDamaged);
					}

					// Starts the heal replay when the current sub-quest has recorded heals and no
					// replay is already running.
					if (actualSubQuest != -1
						&& QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].charactersHeal.Count > 0
						&& autoHealMercenary == null)
					{
						autoHealMercenary = AutoHealMercenary ();
						StartCoroutine(autoHealMercenary);
					}
					// Without a replay, the embedded potion counts are the starting counts minus
					// the heals of sub-quests 0 to actualSubQuest, inclusive. With 5 small
					// potions, 2 used in sub-quest 0 and 1 in sub-quest 1, sub-quest 1 shows 2.
					if (autoHealMercenary == null)
					{
						int[] nbPotions = { QuestManager.Instance.mActualQuest.nbSmallPotions, QuestManager.Instance.mActualQuest.nbBigPotions, QuestManager.Instance.mActualQuest.nbRevivePotions};

						int iQuest = 0;
						foreach (QuestManager.ActualSubQuest subQuest in QuestManager.Instance.mActualQuest.questDescription)
						{
							if (iQuest > actualSubQuest)
							{
								break;
							}
							foreach (QuestManager.HealDescription healDesc in subQuest.charactersHeal)
							{
								nbPotions[healDesc.potionType] -= healDesc.nbPotions;
							}
							iQuest++;
						}
						nbAutoEmbeddedPotion[0].text = nbPotions[0].ToString();
						nbAutoEmbeddedPotion[1].text = nbPotions[1].ToString();
						nbAutoEmbeddedPotion[2].text = nbPotions[2].ToString();
					}

					if (QuestManager.Instance.mActualQuest.autoHeal == 1)
					{
						autoHealModeOff.SetActive(false);
						autoHealModeOn.SetActive(true);
					}
					else
					{
						autoHealModeOff.SetActive(true);
						autoHealModeOn.SetActive(false);
					}

					if (QuestManager.Instance.mActualQuest.redTonic > 0)
					{
						redTonicXPBoostOn.SetActive(true);
						redTonicXPBoostOff.SetActive(false);
					}
					else
					{
						redTonicXPBoostOn.SetActive(false);
						redTonicXPBoostOff.SetActive(true);
					}

					if (QuestManager.Instance.mActualQuest.autoQuest == 1)
					{
						autoQuestModeOff.SetActive(false);
						autoQuestModeOn.SetActive(true);
						questLoopCountNode.SetActive(true);
					}
					else
					{
						autoQuestModeOff.SetActive(true);
						autoQuestModeOn.SetActive(false);
						questLoopCountNode.SetActive(false);
					}

					break;
				case StateFinishTravelling:
					// Arrival at a location turns every potion off and the fight pawns on.
					// SelectPotion(-1) clears any selection and hides the potion buttons on the
					// team.
					HeaderQuest.SetActive(true);
					HeaderQuestId.text = (chapterId + 1) + "." + (questId + 1);
					mapBlackMask.SetActive(false);
					startButton.SetActive(false);
					popupMiniReq.SetActive (false);
					forwardButton.SetActive(true);
					potions[0].interactable = false;
					potions[1].interactable = false;
					potions[2].interactable = false;
					potions[3].interactable = false;
					buttonActivePotions.SetActive(true);
					zonePotion.SetActive(false);

					if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest > 0)
					{
						abortsButton.SetActive(false);
						takeRewardsButton.SetActive(true);
					}
					else
					{
						abortsButton.SetActive(true);
						takeRewardsButton.SetActive(false);
					}
					timersSlot.SetActive(true);

					maskEndedCheck.SetActive(false);
					buttonCheck.SetActive(false);


					SelectPotion(-1);

					for (int i = 0; i < 4; ++i)
					{
						if (i < actualSubQuest)
						{
							replayIcons [i].SetActive (true);
							exclamIcons [i].SetActive (false);
							unknowIcons [i].SetActive (false);
							replayButtons [i].interactable = true;
						}
						else if (i == actualSubQuest)
						{
							replayIcons [actualSubQuest].SetActive (false);
							exclamIcons [actualSubQuest].SetActive (true);
							unknowIcons [actualSubQuest].SetActive (false);
							replayButtons [actualSubQuest].interactable = false;
						}
						else
						{
							replayIcons [i].SetActive (false);
							exclamIcons [i].SetActive (false);
							unknowIcons [i].SetActive (true);
							replayButtons [i].interactable = false;
						}
					}

					playerPawnStateFightBack.SetActive(true);
					playerPawnStateFightFront.SetActive(true);

					if (autoHealMercenary == null)
					{
						// Uses the same tally as the fight state, including the current
						// sub-quest's heals.
						int[] nbPotions = { QuestManager.Instance.mActualQuest.nbSmallPotions, QuestManager.Instance.mActualQuest.nbBigPotions, QuestManager.Instance.mActualQuest.nbRevivePotions };

						int iQuest = 0;
						foreach (QuestManager.ActualSubQuest subQuest in QuestManager.Instance.mActualQuest.questDescription)
						{
							if (iQuest > actualSubQuest)
							{
								break;
							}
							foreach (QuestManager.HealDescription healDesc in subQuest.charactersHeal)
							{
								nbPotions[healDesc.potionType] -= healDesc.nbPotions;
							}
							iQuest++;
						}
						nbAutoEmbeddedPotion[0].text = nbPotions[0].ToString();
						nbAutoEmbeddedPotion[1].text = nbPotions[1].ToString();
						nbAutoEmbeddedPotion[2].text = nbPotions[2].ToString();
					}

					break;
				case StateEndingTravelling:
					// The quest is over. Controls are masked, and check or take-rewards is shown
					// depending on completed auto loops. Each player character in resultCharacters
					// has its info line hidden and its life set to 1.
					HeaderQuest.SetActive(true);
					HeaderQuestId.text = (chapterId + 1) + "." + (questId + 1);
					mapBlackMask.SetActive(true);
					layerHurt.SetActive(false);
					hurtHalo.SetActive(false);

					startButton.SetActive(false);
					timersSlot.SetActive(false);
					forwardButton.SetActive(false);
					abortsButton.SetActive(false);

					popupMiniReq.SetActive (false);

					chestsSlot.gameObject.SetActive(false);

					potions[0].interactable = false;
					potions[1].interactable = false;
					potions[2].interactable = false;
					potions[3].interactable = false;
					buttonActivePotions.SetActive(false);
					zonePotion.SetActive(false);

					maskEndedCheck.SetActive(true);
					if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest > 0)
					{
						buttonCheck.SetActive(false);
						takeRewardsButton.SetActive(true);
					}
					else
					{
						buttonCheck.SetActive(true);
						takeRewardsButton.SetActive(false);
					}

					if (travelInfoSwitchState != null) {
						StopCoroutine(travelInfoSwitchState);
					}
					travelInfoSwitchState = desactivateAnimation(false, false);
					StartCoroutine(travelInfoSwitchState);

					for (int i = 0; i < 4; ++i)
					{
						replayIcons [i].SetActive (false);
						exclamIcons [i].SetActive (false);
						unknowIcons [i].SetActive (true);
						replayButtons [i].interactable = false;
					}

					if (teamSlot != null)
					{
						foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.resultCharacters)
						{
							if ((character.isMercenary && character.isMindControlled == 0) || (!character.isMercenary && character.isMindControlled > 0))
							{
								int teamSlotId = team.slots.IndexOf(character.ID);

								if (teamSlotId != -1 && teamSlotId < 5)
								{
									teamSlot.mercenaries[teamSlotId].zonePictoTeam.SetActive(false);
									teamSlot.mercenaries[teamSlotId].zoneInfo1Line.SetActive(false);
									teamSlot.mercenaries[teamSlotId].SetLife(1);
								}
							}
						}
					}

					playerPawnStateFightBack.SetActive(false);
					playerPawnStateFightFront.SetActive(false);
					break;
			}

			// _state is written last, after the whole layout for the new state is in place.
			_state = _newState;
		}

		public IEnumerator desactivateAnimation (bool activate, bool isBoss)
		{
			// Showing activates the travel info sprite, waits two frames, then sets the BOSS
			// animator flag and the boss label, using the true boss text in expert mode. Hiding
			// sets BOSS first, waits two frames and then deactivates. If the sprite is already
			// inactive, hiding does nothing.
			if (activate)
			{
				travelSprite.gameObject.SetActive(activate);

				yield return new WaitForEndOfFrame();
				yield return new WaitForEndOfFrame();

				travelSprite.SetBool("BOSS", isBoss);

				if (isBoss && QuestManager.Instance.mActualQuest.questMode == (int)QuestManager.eQuestMode.MODE_EXPERT) {
					upNextboss.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_TRUE_BOSS");
				}
				else if (isBoss)
				{
					upNextboss.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_BOSS");
				}
			}
			else if (travelSprite.gameObject.activeSelf)
			{
				travelSprite.SetBool("BOSS", isBoss);

				yield return new WaitForEndOfFrame();
				yield return new WaitForEndOfFrame();

				travelSprite.gameObject.SetActive(activate);
			}
		}

		public void CheckStatus()
		{
			QuestManager.Instance.InvalidateQuest();
		}

		public void PrepareStartButton ()
		{
			// Before the quest popup tutorial step, the quest starts at once with auto quest, auto
			// heal and red tonic off. From that step on, the confirm popup handles the start.
			if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.SHOW_QUEST_POPUP_NORMAL)
			{
				QuestManager.Instance.autoQuestMode = false;
				QuestManager.Instance.autoHealMode = false;
				QuestManager.Instance.embeededRedTonic = 0;

				noPotionIcon.SetActive (false);

				QuestManager.Instance.StartQuest ();
			}
			else
			{
				MenuManager.Instance.ShowPopup(typeof(PopupConfirmQuest).Name, true);
			}
		}

		public void StartQuest ()
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			bool _noPotionInQuest = false;

			// Matches one-based chapter_quest strings, so chapter 0 quest 2 is checked against
			// 1_3. The check below adds the all wildcard.
			if (EventManager.Instance.mNoPotionsQuests != null)
			{
				List<CotcSdk.Bundle> noPotionsQuest = EventManager.Instance.mNoPotionsQuests ["quest_id"].AsArray ();
				string questID =  (chapterId + 1) + "_" + (questId + 1);
				for (int z = 0; z < noPotionsQuest.Count; z++)
				{
					if (noPotionsQuest [z] == questID)
					{
						_noPotionInQuest = true;
						break;
					}
				}
			}

			if (EventManager.Instance.mNoPotionsQuests != null && !EventManager.Instance.mNoPotionsQuests.IsEmpty)
			{
				if (EventManager.Instance.mNoPotionsQuests ["quest_id"].AsArray () [0] == "all" || _noPotionInQuest)
				{
					noPotionIcon.SetActive (true);
				}
				else
				{
					noPotionIcon.SetActive (false);
				}
			}
			else
			{
				noPotionIcon.SetActive (false);
			}

			// Without the auto_quest feature, auto quest mode is forced off.
			if (PersistentDatasManager.Instance.mUserConfig.auto_quest == 1)
			{
				autoQuestModeOn.SetActive (QuestManager.Instance.autoQuestMode);
				autoQuestModeOff.SetActive (!QuestManager.Instance.autoQuestMode);
			}
			else
			{
				QuestManager.Instance.autoQuestMode = false;
			}

			// Starts only when no quest is running and a team is set. The sub-quest index returns
			// to 0 for the new run.
			if (QuestManager.Instance.mActualQuest == null || !QuestManager.Instance.mActualQuest.isRunning)
			{
				startButton.SetActive (false);
				popupMiniReq.SetActive (false);
				if (team != null)
				{
					actualSubQuest = 0;
					QuestManager.Instance.StartQuest ();
				}
			}
		}

		public void AbortQuest ()
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			// An invalidated quest is aborted at once with true. Otherwise a confirm popup opens:
			// its left button calls ConfirmAbortQuest and its right button just closes it. The
			// auto quest texts are used once an auto quest has completed at least one loop.
			if (QuestManager.Instance.GetQuestState(chapterId, questId) == QuestManager.eQuestState.INVALIDATE)
			{
				MenuManager.Instance.HidePopup();
				QuestManager.Instance.AbortQuest(true);
				return;
			}

			PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu (MenuManager.POPUP_GENERAL);
			popup.buttonRight.gameObject.SetActive(true);
			popup.buttonLeft.gameObject.SetActive(true);

			if (QuestManager.Instance.mActualQuest.autoQuest == 0 || (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuest == 0))
			{
				popup.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_Quest_Title");
				popup.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_Quest_Body");

				popup.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_Quest_Button_B");
				popup.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_Quest_Button_A");
			}
			else
			{
				popup.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Abort_AutoQuest_Title");
				popup.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_AutoQuest_Body");

				popup.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_AutoQuest_Button_B");
				popup.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Abort_AutoQuest_Button_A");
			}

			popup.SetCallbackRight(delegate()
				{
					MenuManager.Instance.HidePopup(popup);
				});
			popup.SetCallbackLeft(ConfirmAbortQuest);

			MenuManager.Instance.ShowPopup(MenuManager.POPUP_GENERAL);
		}

		private void ConfirmAbortQuest()
		{

			// The state is checked again when the player confirms. A quest still started is
			// aborted with false. If it ended while the popup was open, the result is shown
			// instead.
			if (QuestManager.Instance.GetQuestState (chapterId, questId) == QuestManager.eQuestState.STARTED)
			{
				MenuManager.Instance.HidePopup();
				QuestManager.Instance.AbortQuest(false);
			}
			else
			{
				ShowResult();
			}
		}

		public void ShowResult()
		{
			// Acts only on an invalidated actual quest. A single run moves the map to the end and
			// opens the mission result popup, while an auto quest switches to the ending state.
			if (QuestManager.Instance.mActualQuest != null && QuestManager.Instance.GetQuestState(chapterId, questId) == QuestManager.eQuestState.INVALIDATE)
			{
				if (QuestManager.Instance.mActualQuest.autoQuest == 0)
				{
					// With 4 sub-quests, actualSubQuest becomes 3 and the map goes to location 4.
					actualSubQuest = nbSubQuest - 1;
					mapScrollerObject.SetToLocation(actualSubQuest + 1, true);
					MenuManager.Instance.HidePopup();
					MenuManager.Instance.ShowMenu(MenuManager.POPUP_MISSION_RESULT);
				}
				else
				{
					switchDisplayState(StateEndingTravelling);
				}
			}
		}

		/// <summary>
		/// Walks forward from the given quest, wrapping quests into chapters and chapters back to
		/// 0, until it finds a quest that is INITIAL or CREATED and whose previous quest and
		/// previous chapter are completed. It stops after one full turn. The position check
		/// chapter*10+quest is unique only while a chapter has fewer than 10 quests.
		/// </summary>
		private void foundFreeQuest(ref int nextChapterId, ref int nextQuestId)
		{
			int nbChapter = QuestManager.Instance.mUserQuests.Count;
			int nbQuest = QuestManager.Instance.mUserQuests[nextChapterId].quests.Count;
			int cChapter = QuestManager.Instance.chapterId;
			int cQuest = QuestManager.Instance.questId;
			bool isFree = false;
			// The first quest of chapter 0 has no previous quest or chapter to check, so its state
			// alone decides.
			do
			{
				nbQuest = QuestManager.Instance.mUserQuests[nextChapterId].quests.Count;

				QuestManager.eQuestState tmpEtat = QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId);
				if (tmpEtat == QuestManager.eQuestState.INITIAL || tmpEtat == QuestManager.eQuestState.CREATED)
				{
					isFree = true;
				}
				if (nextChapterId > 0 && !QuestManager.Instance.mUserQuests[nextChapterId - 1].isCompleted)
				{
					isFree = false;
				}
				if (nextQuestId > 0 && !QuestManager.Instance.mUserQuests[nextChapterId].quests[nextQuestId - 1].isCompleted)
				{
					isFree = false;
				}

				if(!isFree)
				{
					// Steps forward with wrap-around. In a chapter of 5 quests, quest 4 goes to
					// quest 0 and the chapter advances, and the chapter wraps to 0 after the last
					// one.
					nextQuestId = (nextQuestId + 1) % nbQuest;
					if (nextQuestId == 0)
					{
						nextChapterId = (nextChapterId + 1) % nbChapter;
					}
				}
			} while ((nextChapterId * 10 + nextQuestId) != (cChapter * 10 + cQuest) && !isFree);

			if (isFree)
			{
				QuestManager.Instance.SetChapterQuest(nextChapterId, nextQuestId);

				// An INITIAL or ERROR quest needs the page opened again through
				// NaviguateToQuestFightScreen. Any other state just refreshes the page in place.
				// The selectors below follow the same rule.
				if (QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.INITIAL ||
					QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.ERROR)
				{
					QuestManager.Instance.NaviguateToQuestFightScreen();
				}
				else
				{
					UpdateContent();
				}
			}
		}

		public void SelectTeam (bool value)
		{
			// Handles a team change from the slider and does nothing when value is false. The new
			// index is the sibling position of the selected navigation dot. If nothing is selected
			// or there is no event system, the slider's current index is used. Changing team stops
			// a running heal replay and unlocks the menu.
			if (!isReady || !clampSlider.canMove)
			{
				return ;
			}

			int newTeamId = 0;
			if(value)
			{
				if (EventSystem.current != null) {
					if (EventSystem.current.currentSelectedGameObject != null) {
						string navName = EventSystem.current.currentSelectedGameObject.name;
						Transform navObject = clampSlider.navDots.Find(navName);
						if (navObject != null) {
							newTeamId = navObject.GetSiblingIndex();
						}
					}
					else {
						newTeamId = clampSlider.currentIndex;
					}
				}
				else {
					newTeamId = clampSlider.currentIndex;
				}

				if (newTeamId != QuestManager.Instance.teamId && autoHealMercenary != null)
				{
					StopCoroutine(autoHealMercenary);
					MenuManager.Instance.UnlockMenu();
					fxHeal.DeactiveFxHeal();
				}

				autoHealMercenary = null;
			}
			else
			{
				return ;
			}	

			if (!clampSlider.gameObject.activeSelf)
			{
				clampSlider.Select(newTeamId);
			}

			// If the entry quest is started or invalidated, a free team goes through
			// foundFreeQuest to find another free quest. Otherwise a free team goes back to the
			// entry quest. In both branches, a team that is already engaged jumps to its own
			// quest.
			if (QuestManager.Instance.GetQuestState(firstChapterIdSelected, firstQuestIdSelected) == QuestManager.eQuestState.STARTED
				|| QuestManager.Instance.GetQuestState(firstChapterIdSelected, firstQuestIdSelected) == QuestManager.eQuestState.INVALIDATE)
			{
				QuestManager.Instance.teamId = newTeamId;
				// An out-of-range id falls back to team 0, for example index 3 with team_slot 3.
				if (QuestManager.Instance.teamId >= PersistentDatasManager.Instance.mUserConfig.team_slot)
				{
					QuestManager.Instance.teamId = 0;
				}
				team = PersistentDatasManager.Instance.mUserTeams [QuestManager.Instance.teamId];

				if (team.isUsedForQuest)
				{
					QuestManager.Instance.SetChapterQuest(team.chapterId, team.questId);

					if (QuestManager.Instance.GetQuestState(team.chapterId, team.questId) == QuestManager.eQuestState.INITIAL ||
						QuestManager.Instance.GetQuestState(team.chapterId, team.questId) == QuestManager.eQuestState.ERROR)
					{
						QuestManager.Instance.NaviguateToQuestFightScreen();
					}
					else
					{
						UpdateContent();
					}
				}
				else
				{
					// If the page has moved away from the entry quest, the search starts from the
					// entry quest and updates it through ref. Otherwise it starts from
					// QuestManager's current quest, using copies.
					if (firstChapterIdSelected != chapterId || firstQuestIdSelected != questId)
					{
						foundFreeQuest(ref firstChapterIdSelected, ref firstQuestIdSelected);
					}
					else
					{
						int nextChapterId = QuestManager.Instance.chapterId;
						int nextQuestId = QuestManager.Instance.questId;
						foundFreeQuest(ref nextChapterId, ref nextQuestId);
					}
				}
			}
			else
			{
				QuestManager.Instance.teamId = newTeamId;
				team = PersistentDatasManager.Instance.mUserTeams[QuestManager.Instance.teamId];

				if (team.isUsedForQuest)
				{
					QuestManager.Instance.SetChapterQuest(team.chapterId, team.questId);

					if (QuestManager.Instance.GetQuestState(team.chapterId, team.questId) == QuestManager.eQuestState.INITIAL ||
						QuestManager.Instance.GetQuestState(team.chapterId, team.questId) == QuestManager.eQuestState.ERROR)
					{
						QuestManager.Instance.NaviguateToQuestFightScreen();
					}
					else
					{
						UpdateContent();
					}
				}
				else
				{
					QuestManager.Instance.SetChapterQuest(firstChapterIdSelected, firstQuestIdSelected);
					if (QuestManager.Instance.GetQuestState(firstChapterIdSelected, firstQuestIdSelected) == QuestManager.eQuestState.INITIAL ||
						QuestManager.Instance.GetQuestState(firstChapterIdSelected, firstQuestIdSelected) == QuestManager.eQuestState.ERROR)
					{
						QuestManager.Instance.NaviguateToQuestFightScreen();
					}
					else
					{
						UpdateContent();
					}
				}
			}
		}

		public void SelectNextQuest ()
		{
			// Steps to the next quest, wrapping from a chapter's last quest to quest 0 of the next
			// chapter, and from the last chapter back to chapter 0. The result becomes the entry
			// quest used by SelectTeam.
			int nbChapter = QuestManager.Instance.mUserQuests.Count;
			int nextQuestId = questId + 1;
			int nextChapterId = chapterId;

			// For example, questId 4 in a five-quest chapter 1 gives chapter 2, quest 0. That
			// target is kept only if chapter 1 is completed; otherwise the selection falls back to
			// chapter 0, quest 0.
			if(nextQuestId >= QuestManager.Instance.mUserQuests[chapterId].quests.Count)
			{
				nextQuestId = 0;
				nextChapterId = (chapterId+1)%nbChapter;
			}

			if (nextChapterId > 0 && !QuestManager.Instance.mUserQuests[nextChapterId - 1].isCompleted)
			{
				nextChapterId = 0;
				nextQuestId = 0;
			}
			if (nextQuestId > 0 && !QuestManager.Instance.mUserQuests[nextChapterId].quests[nextQuestId - 1].isCompleted)
			{
				nextChapterId = 0;
				nextQuestId = 0;
			}

			if (autoHealMercenary != null)
			{
				StopCoroutine(autoHealMercenary);
				MenuManager.Instance.UnlockMenu();
				fxHeal.DeactiveFxHeal();
			}
			autoHealMercenary = null;

			firstChapterIdSelected = nextChapterId;
			firstQuestIdSelected = nextQuestId;

			QuestManager.Instance.SetChapterQuest(nextChapterId, nextQuestId);

			if (QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.INITIAL ||
				QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.ERROR)
			{
				QuestManager.Instance.NaviguateToQuestFightScreen();
			}
			else
			{
				UpdateContent();
			}
		}

		public void SelectPreviousQuest ()
		{
			// Steps back one quest, and from quest 0 goes to the previous chapter's last quest.
			// From the very first quest it wraps to the furthest point the player can reach.
			int nbChapter = QuestManager.Instance.mUserQuests.Count;
			int nextQuestId = questId - 1;
			int nextChapterId = chapterId;

			if (nextQuestId < 0)
			{
				nextChapterId = chapterId - 1;

				if (nextChapterId < 0)
				{
					// The target is the first chapter after the last completed one, clamped to the
					// last chapter, and inside it the first quest after the last completed one.
					// With chapters 0 and 1 completed out of 4, the chapter is 2, and with no
					// quest completed there, the quest is 0.
					nextChapterId = QuestManager.Instance.mUserQuests.FindLastIndex(Item => Item.isCompleted == true) + 1;
					if (nextChapterId == nbChapter)
				        nextChapterId--;

					nextQuestId = QuestManager.Instance.mUserQuests[nextChapterId].quests.FindLastIndex(Item => Item.isCompleted == true) + 1;
					if(nextQuestId == QuestManager.Instance.mUserQuests[nextChapterId].quests.Count)
						nextQuestId--;
				}
				else
				{
					nextQuestId = QuestManager.Instance.mUserQuests[nextChapterId].quests.Count - 1;
				}
			}

			if (autoHealMercenary != null)
			{
				StopCoroutine(autoHealMercenary);
				MenuManager.Instance.UnlockMenu();
				fxHeal.DeactiveFxHeal();
			}
			autoHealMercenary = null;

			firstChapterIdSelected = nextChapterId;
			firstQuestIdSelected = nextQuestId;
			QuestManager.Instance.SetChapterQuest(nextChapterId, nextQuestId);
			if (QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.INITIAL ||
				QuestManager.Instance.GetQuestState(nextChapterId, nextQuestId) == QuestManager.eQuestState.ERROR)
			{
				QuestManager.Instance.NaviguateToQuestFightScreen();
			}
			else
			{
				UpdateContent();
			}
		}

		public void SpeedQuest ()
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			// With no diamonds or mini diamonds, the diamond shop popup opens instead. Otherwise
			// the right button finishes the whole quest and the left button finishes only the
			// current sub-quest.
			int diams = PersistentDatasManager.Instance.mUserConfig.diamonds;
			int minidiams = PersistentDatasManager.Instance.mUserConfig.mini_diamonds;

			if (minidiams == 0 && diams == 0)
			{
				NavigationManager.Instance.ShowPopupDiamonds();
			}
			else
			{
				PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu (MenuManager.POPUP_GENERAL);
				popup.buttonLeft.interactable = true;
				popup.buttonRight.interactable = true;
				popup.buttonRight.gameObject.SetActive(true);
				popup.buttonLeft.gameObject.SetActive(true);

				popup.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Fast_Forwarding_Quest_Title");
				popup.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Fast_Forwarding_Quest_Body").Replace ("XX", diams.ToString()).Replace ("YY", minidiams.ToString());

				long questLeftTime = QuestManager.Instance.mActualQuest.endTime - GameManager.Instance.mServerTime;
				// Remaining milliseconds are divided by 360000 (six minutes) and rounded up:
				// 1000000 ms gives 2.78, shown as 3.
				int nbQuestLeft = (int) System.Math.Ceiling(questLeftTime / ((1000.0 * 60.0 * 60.0) / 10.0));
				popup.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Fast_Forwarding_Quest_Button_A").Replace ("XX", nbQuestLeft.ToString());

				popup.SetCallbackRight(delegate()
				{
					// After a successful full skip, a single run is invalidated. An auto quest
					// with loops left restarts travelling, and any other quest shows the ending
					// state.
					QuestManager.Instance.SpeedQuest (true, delegate(bool result)
						{
							if (result)
							{
								if (QuestManager.Instance.mActualQuest.autoQuest == 0)
								{
									QuestManager.Instance.InvalidateQuest();
								}
								else
								{
									if (QuestManager.Instance.mActualQuest.nbQuest < PersistentDatasManager.Instance.GetUserAutoLoopMaxValue()) 
									{
										StartCoroutine(RestartTravelling());
									}
									else
									{
										switchDisplayState(StateEndingTravelling);
									}
								}
							}
						});
				});
				int nbSubQuest = QuestManager.Instance.mActualQuest.questDescription.Count;
				long subQuestTime = QuestManager.Instance.mActualQuest.startTime;
				int i = 0;
				// Finds the end of the current sub-quest. If every sub-quest has already ended, i
				// stays at nbSubQuest and questLeftTime keeps the whole-quest value. The left
				// callback captures i and clamps it to the last index before opening that fight.
				for (i = 0; i < nbSubQuest; ++i)
				{
					subQuestTime += QuestManager.Instance.mActualQuest.questDescription[i].duration;
					if ((subQuestTime) > GameManager.Instance.mServerTime)
					{
						questLeftTime = subQuestTime - GameManager.Instance.mServerTime;
						break;
					}
				}
				nbQuestLeft = (int) System.Math.Ceiling(questLeftTime / ((1000.0 * 60.0 * 60.0) / 10.0));
				popup.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Fast_Forwarding_Quest_Button_B").Replace ("XX", nbQuestLeft.ToString());
				popup.SetCallbackLeft(delegate()
					{
					QuestManager.Instance.SpeedQuest (false, delegate(bool result)
						{
							if (result)
							{
								if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.SHOW_QUEST_POPUP_NORMAL)
								{
									isReady = false;
									StartCoroutine(MenuManager.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate (){
										FightMenu2 ele = (FightMenu2)MenuManager.Instance.GetMenu(typeof(FightMenu2).Name);
										if (i > nbSubQuest - 1)
										{
											i = nbSubQuest - 1;
										}
										ele.ShowQuestFight(i);
									}));
								}
								else
								{
									ResourceManager.Instance.AddLoadFunctionToQueue(CotCManager.Instance.DoPing);
									ResourceManager.Instance.StartLoadFunctionQueue(MenuManager.Instance.UpdateContentCbk);
								}
							}
						});
				});

				MenuManager.Instance.ShowPopup(MenuManager.POPUP_GENERAL);

				// During the fast-forward tutorial, only the whole-quest option is offered.
				if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
				{
					strokeTutoStart.SetActive(false);
					strokeTutoForward.SetActive(false);
					
					popup.buttonLeft.gameObject.SetActive(false);
				}

			}
		}

		public void SwitchMode ()
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			// Toggles normal and expert mode in QuestManager and mirrors expertModeOn on the two
			// mode buttons.
			QuestManager.Instance.SwitchMode ();

			if(QuestManager.Instance.expertModeOn)
			{
				buttonQuestModeNormal.SetActive(false);
				buttonQuestModeExpert.SetActive(true);
			}
			else
			{
				buttonQuestModeExpert.SetActive(false);
				buttonQuestModeNormal.SetActive(true);
			}
		}

		public void SwitchActivePotions ()
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			// Opens or closes the potion zone. Closing it while a potion is selected calls
			// SelectPotion with the same id, which toggles that selection off.
			zonePotion.SetActive(!zonePotion.activeSelf);

			if (!zonePotion.activeSelf && potionSelected != -1)
			{
				SelectPotion(potionSelected);
			}

			// The buy-potion suggestion appears when the zone opens and any healing potion is out
			// of stock, at most three times, counted in POPUP_BUY_POTION. Choosing OK sets the
			// counter to 3, so the suggestion stops appearing.
			if(zonePotion.activeSelf && PlayerPrefs.GetInt("POPUP_BUY_POTION", 0) < 3)
			{
				if(PersistentDatasManager.Instance.mUserConfig.small_potion <= 0
					|| PersistentDatasManager.Instance.mUserConfig.big_potion <= 0
					|| PersistentDatasManager.Instance.mUserConfig.revive_potion <= 0)
				{
					PlayerPrefs.SetInt("POPUP_BUY_POTION", PlayerPrefs.GetInt("POPUP_BUY_POTION", 0) + 1);

					PopupGeneral popupScript = (PopupGeneral) MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Can_Buy_Potion_Title");
					popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Can_Buy_Potion_Body");
					popupScript.buttonRight.gameObject.SetActive (true);
					popupScript.buttonLeft.gameObject.SetActive (true);
					popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/BTN_CANCEL");
					popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/BTN_OK");

					popupScript.SetCallbackRight (delegate
						{
							MenuManager.Instance.HidePopup (popupScript);
						});
					popupScript.SetCallbackLeft (delegate
						{
							PlayerPrefs.SetInt("POPUP_BUY_POTION", 3);

							MenuManager.Instance.HidePopup ();
							MenuManager.Instance.ShowMenu (MenuManager.BUY_MENU);
						});

					MenuManager.Instance.ShowPopup(popupScript);
					PlayerPrefs.Save();
				}
			}
		}

		public void SwitchLootAQ()
		{
			// Toggles the loot panel and saves the choice in lootNode, which Enter reads back.
			if (lootContainer != null)
			{
				lootContainer.SetActive(!lootContainer.activeSelf);
				PlayerPrefs.SetInt("lootNode", lootContainer.activeSelf ? 1 : 0);
				PlayerPrefs.Save();
			}
		}

		public void UpdateAfterHeal (bool isSuccess)
		{
			// Runs after a heal attempt. It refreshes the stock labels, redraws the life of each
			// player character in the current sub-quest and marks any character above 0 HP as
			// active. The selected potion stays selected while stock remains.
			int nb;
			nb = PersistentDatasManager.Instance.mUserConfig.small_potion;
			if (nb <= 99)
			{
				potionsNumbers [0].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [0].text = "99+";
			}

			nb = PersistentDatasManager.Instance.mUserConfig.big_potion;
			if (nb <= 99)
			{
				potionsNumbers [1].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [1].text = "99+";
			}

			nb = PersistentDatasManager.Instance.mUserConfig.revive_potion;
			if (nb <= 99)
			{
				potionsNumbers [2].text = nb.ToString ();
			}
			else
			{
				potionsNumbers [2].text = "99+";
			}

			bool isDamaged = false;
			TeamPlayerSlot teamSlot = clampSlider.listContainer.GetChild (team.ID).GetComponent<TeamPlayerSlot>();
			foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].characters)
			{
				if ((character.isMercenary && character.isMindControlled == 0) || (!character.isMercenary && character.isMindControlled > 0))
				{
					int teamSlotId = team.slots.IndexOf(character.ID);

					if (teamSlotId != -1 && teamSlotId < 5)
					{
						long hp = character.HP;
						if (hp < 0)
						{
							hp = 0;
						}

						if (hp != character.initialHP) {
							isDamaged = true;
							teamSlot.mercenaries [teamSlotId].zonePictoTeam.SetActive (true);
						}
						else {
							teamSlot.mercenaries [teamSlotId].zonePictoTeam.SetActive (false);
						}
						teamSlot.mercenaries[teamSlotId].info1LineLifeSlider.maxValue = character.initialHP;
						teamSlot.mercenaries [teamSlotId].info1LineLife.text = hp + "/" + character.initialHP;
						teamSlot.mercenaries [teamSlotId].SetLife (hp);

						if (hp > 0)
						{
							teamSlot.mercenaries[teamSlotId].makeItActive = true;
						}
					}
				}
			}

			if (layerHurt != null) {
				layerHurt.SetActive(isDamaged);
				hurtHalo.SetActive(isDamaged);
			}

			int tempPotionSelected = potionSelected;
			// The selection is cleared before SelectPotion is called, so the call selects the
			// potion instead of toggling it off. With no stock left, no potion ends up selected.
			_potionSelected = -1;

			if (tempPotionSelected == 0 && PersistentDatasManager.Instance.mUserConfig.small_potion != 0)
			{
				SelectPotion (tempPotionSelected);
			}
			else if (tempPotionSelected == 1 && PersistentDatasManager.Instance.mUserConfig.big_potion != 0)
			{
				SelectPotion (tempPotionSelected);
			}
			else if (tempPotionSelected == 2 && PersistentDatasManager.Instance.mUserConfig.revive_potion != 0)
			{
				SelectPotion (tempPotionSelected);
			}
			else
			{
				SelectPotion(-1);
			}
			// The heal effect plays only on success, but the labels refresh either way.
			if (isSuccess) {
				fxHeal.gameObject.SetActive(true);
				StartCoroutine(fxHeal.StartAnim());
			}
		}


		public void SelectPotion (int potionID)
		{
			// Choosing the current id toggles it off, and any other id selects it. Every potion
			// button on the team is then hidden, and for a selection, the button and its potion
			// sprite appear on each eligible mercenary. Small and big potions need HP above 0 and
			// below buffHP, and revive needs HP of 0 or less.
			bool isActive = true;
			if (_potionSelected == potionID)
			{
				isActive = false;
				_potionSelected = -1;
			}
			else
			{
				_potionSelected = potionID;
			}

			// If the sub-quest index is not valid yet, the method logs an error and stops after
			// updating the selection.
			if (QuestManager.Instance.mActualQuest.questDescription.Count <= actualSubQuest)
			{
				Utility.LogError ("SelectPotion: should not be called yet");
				return;
			}

			TeamPlayerSlot teamSlot = clampSlider.listContainer.GetChild (team.ID).GetComponent<TeamPlayerSlot>();
			foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].characters)
			{
				if (character.isMercenary)
				{
					int teamSlotId = team.slots.IndexOf(character.ID);

					if (teamSlotId != -1 && teamSlotId < 5)
					{
						teamSlot.buttonPotion [teamSlotId].gameObject.SetActive (false);
						for (int j = 0; j < 3; ++j)
						{
							teamSlot.buttonPotion [teamSlotId].potionSprite [j].SetActive (false);
						}

						if (potionID == -1)
						{
							continue ;
						}

						if (potionID == 0 || potionID == 1)
						{
							if (character.HP > 0 && character.HP < character.buffHP)
							{
								teamSlot.buttonPotion[teamSlotId].gameObject.SetActive(isActive);
								teamSlot.buttonPotion[teamSlotId].potionSprite[potionID].SetActive(isActive);
							}
						}
						else if(character.HP <= 0)
						{
							teamSlot.buttonPotion[teamSlotId].gameObject.SetActive(isActive);
							teamSlot.buttonPotion[teamSlotId].potionSprite[potionID].SetActive(isActive);
						}
					}
				}
			}
		}

		private void DisplayChests(bool playAnimation = true)
		{
			// Works in two passes. For an auto quest, the first pass counts chests by rarity
			// across all loops from mActualQuestLoots and fills the loot and chest totals. The
			// second pass, in either mode, counts chests from the completed sub-quests (indices
			// below actualSubQuest, at most four) and writes them to the labels for the current
			// mode.
			nbChestsType[0] = 0;
			nbChestsType[1] = 0;
			nbChestsType[2] = 0;

			if (QuestManager.Instance.mActualQuest == null)
			{
				return;
			}

			if (QuestManager.Instance.mActualQuest.autoQuest == 1)
			{
				slotChestAutoOff.SetActive(false);
				slotChestAutoOn.SetActive(true);

				chestsOneMoreOn[0].SetActive(false);
				chestsOneMoreOn[1].SetActive(false);
				chestsOneMoreOn[2].SetActive(false);

				// Totaux
				lootEmerald.text = "0";
				lootGold.text = "0";
				lootMinis.text = "0";
				lootPlatinum.text = "0";
				lootRedStar.text = "0";
				lootRevivePotion.text = "0";
				lootQuestDropMercenaries.text = "0";
				lootQuestDropWeapons.text = "0";

				for (int j = 0; j < 3; j++)
				{
					chestsNumbersTotalOn[j].text = "0";
				}
			}
			else
			{
				slotChestAutoOff.SetActive(true);
				slotChestAutoOn.SetActive(false);

				chestsOneMore[0].SetActive(false);
				chestsOneMore[1].SetActive(false);
				chestsOneMore[2].SetActive(false);
			}

			if (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuestLoots != null && QuestManager.Instance.mActualQuestLoots.weaponIDs != null)
			{
				for (int i = 0; i < QuestManager.Instance.mActualQuestLoots.weaponIDs.Count; i++)
				{
					int weaponID = QuestManager.Instance.mActualQuestLoots.weaponIDs[i];

					// A oneMore marker appears when any chest in that group carries an ATK or HP
					// oneMore bonus.
					int weaponOneMore = QuestManager.Instance.mActualQuestLoots.oneMoreATKs[i] + QuestManager.Instance.mActualQuestLoots.oneMoreHPs[i];

					WeaponsManager.Weapon tempWeapon;
					if (weaponID != -1)
					{
						tempWeapon = WeaponsManager.Instance.weapons.Find(Item => Item.weapon_id == weaponID);

						if (tempWeapon != null)
						{
							if (tempWeapon.weapon_rarity == "rarity_01")
							{
								nbChestsType [0]++;

								if (weaponOneMore > 0)
								{
									chestsOneMoreOn[0].gameObject.SetActive(true);
								}
							}
							else if (tempWeapon.weapon_rarity == "rarity_02" || tempWeapon.weapon_rarity == "rarity_03")
							{
								nbChestsType [1]++;

								if (weaponOneMore > 0)
								{
									chestsOneMoreOn[1].gameObject.SetActive(true);
								}
							}
							else if (tempWeapon.weapon_rarity == "rarity_04")
							{
								nbChestsType [2]++;

								if (weaponOneMore > 0)
								{
									chestsOneMoreOn[2].gameObject.SetActive(true);
								}
							}
						}
					}
				}

				lootEmerald.text = "" + QuestManager.Instance.mActualQuestLoots.emerald;
				lootGold.text = "" + QuestManager.Instance.mActualQuestLoots.gold;
				lootMinis.text = "" + QuestManager.Instance.mActualQuestLoots.mini_diamonds;
				lootPlatinum.text = "" + QuestManager.Instance.mActualQuestLoots.ore_platinum;
				lootRedStar.text = "" + QuestManager.Instance.mActualQuestLoots.red_star;
				lootRevivePotion.text = "" + QuestManager.Instance.mActualQuestLoots.revive_potion;

				//OVERRIDE IF QUEST(S) EVENT
				if (EventManager.Instance.mQuestDropEvent != null)
				{
					if (QuestManager.Instance.mActualQuest.haveWin || (QuestManager.Instance.mActualQuest.autoQuest == 1 && QuestManager.Instance.mActualQuest.nbQuestWin > 0))
					{
						QuestManager.Instance.loadActualQuestLoots(delegate(bool success)
							{
								if (!success)
								{
									Debug.LogError("LOADQUESTLOOT FAILED");
								}

								int eventId = (int) EventManager.Instance.mQuestDropEvent["event_id"];

								if (QuestManager.Instance.mActualQuestLoots.questDropID == eventId)
								{
									lootQuestDropMercenaries.text = QuestManager.Instance.mActualQuestLoots.dropMercID.Count.ToString();
									lootQuestDropWeapons.text = QuestManager.Instance.mActualQuestLoots.dropWeaponID.Count.ToString();
								}
							});
					}
				}

				for (int j = 0; j < 3; j++)
				{
					chestsNumbersTotalOn[j].text = "" + nbChestsType[j];
				}
			}

			// The counts restart for the current run.
			nbChestsType[0] = 0;
			nbChestsType[1] = 0;
			nbChestsType[2] = 0;

			for (int i = 0; i < 4; ++i)
			{
				if (i < actualSubQuest)
				{
					int weaponID = QuestManager.Instance.mActualQuest.questDescription[i].lootWeaponID;

					int weaponOneMore = QuestManager.Instance.mActualQuest.questDescription[i].oneMoreATK + QuestManager.Instance.mActualQuest.questDescription[i].oneMoreHP;

					WeaponsManager.Weapon tempWeapon;
					if (weaponID != -1)
					{
						tempWeapon = WeaponsManager.Instance.weapons.Find(Item => Item.weapon_id == weaponID);

						if (tempWeapon != null)
						{
							if (tempWeapon.weapon_rarity == "rarity_01")
							{
								nbChestsType [0]++;

								if (weaponOneMore > 0)
								{
									if(QuestManager.Instance.mActualQuest.autoQuest == 0)
									{
										chestsOneMore[0].gameObject.SetActive(true);
									}
									else
									{
										chestsOneMoreOn[0].gameObject.SetActive(true);
									}
								}
							}
							else if (tempWeapon.weapon_rarity == "rarity_02" || tempWeapon.weapon_rarity == "rarity_03")
							{
								nbChestsType [1]++;

								if (weaponOneMore > 0)
								{
									if(QuestManager.Instance.mActualQuest.autoQuest == 0)
									{
										chestsOneMore[1].gameObject.SetActive(true);
									}
									else
									{
										chestsOneMoreOn[1].gameObject.SetActive(true);
									}
								}
							}
							else if (tempWeapon.weapon_rarity == "rarity_04")
							{
								nbChestsType [2]++;

								if (weaponOneMore > 0)
								{
									if(QuestManager.Instance.mActualQuest.autoQuest == 0)
									{
										chestsOneMore[2].gameObject.SetActive(true);
									}
									else
									{
										chestsOneMoreOn[2].gameObject.SetActive(true);
									}
								}
							}
						}
					}
				}
			}

			if (QuestManager.Instance.mActualQuest.autoQuest == 0)
			{
				chestsSlot.gameObject.SetActive(true);
			}
			else
			{
				chestsSlotOn.gameObject.SetActive(true);
			}

			// The highest group index with a non-zero count picks the trigger: 1 wood and 2 gold
			// chests give Gold. With no chests the value stays -1 and no trigger fires.
			int percentToDisplay = -1;
			for (int i = 0; i < 3; i++)
			{
				if (QuestManager.Instance.mActualQuest.autoQuest == 0)
				{
					chestsNumbers[i].text = nbChestsType[i].ToString();
				}
				else
				{
					chestsNumbersOn[i].text = nbChestsType[i].ToString();
				}

				if (nbChestsType[i] != 0)
				{
					percentToDisplay = i;
				}
			}

			if (playAnimation)
			{
				switch (percentToDisplay)
				{
					case 0:
						if (QuestManager.Instance.mActualQuest.autoQuest == 0)
						{
							chestsSlot.SetTrigger("Wood");
						}
						else
						{
							chestsSlotOn.SetTrigger("Wood");
						}
						break;
					case 1:
						if (QuestManager.Instance.mActualQuest.autoQuest == 0)
						{
							chestsSlot.SetTrigger("Silver");
						}
						else
						{
							chestsSlotOn.SetTrigger("Silver");
						}
						break;
					case 2:
						if (QuestManager.Instance.mActualQuest.autoQuest == 0)
						{
							chestsSlot.SetTrigger("Gold");
						}
						else
						{
							chestsSlotOn.SetTrigger("Gold");
						}
						break;
				}
			}
		}

		/** show fight **/
		public void ShowFight(int subQuestId)
		{
			// Opens the fight page for a sub-quest, clamped to the last index: asking for 5 when
			// there are 4 sub-quests shows sub-quest 3.
			animator.SetInteger("TransitionIndex", 1);
			StartCoroutine(MenuManager.Instance.LoadSceneAndShowMenu("Page_FIGHT", delegate (){
				FightMenu2 ele = (FightMenu2)MenuManager.Instance.GetMenu(typeof(FightMenu2).Name);
				MenuManager.Instance.HideHeader();
				int nbSubQuest = QuestManager.Instance.mActualQuest.questDescription.Count;
				if (subQuestId > nbSubQuest - 1)
				{
					subQuestId = nbSubQuest - 1;
				}
				ele.ShowQuestFight(subQuestId);
			}));

		}

		override public void BackTrigger()
		{
			// Back goes to the quest list only when the page is ready, not locked, and the
			// tutorial has reached its last step.
			if (!isReady || isLocked()) {
				return ;
			}

			if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.LAST_STEP)
			{
				return;
			}

			animator.SetInteger ("TransitionIndex", 0);
			MenuManager.Instance.ShowMenu (MenuManager.QUEST_LIST_MENU);
		}

		public void GotoHome()
		{
			animator.SetInteger ("TransitionIndex", 0);
			NavigationManager.Instance.GotoHomeScreen ();
		}

		public void GotoMercenaries()
		{
			animator.SetInteger ("TransitionIndex", 0);
			MenuManager.Instance.ShowMenu (typeof(CharBoxMenu).Name);
		}

		public void GotoTeam()
		{
			animator.SetInteger ("TransitionIndex", 0);

			// Opens the team editor on the current team, if there is one.
			if (team != null)
			{
				TeamsMenu._currentTeamIndex = team.ID;
			}
			MenuManager.Instance.ShowMenu (MenuManager.TEAMS_MENU);
		}

		public void GotoWeapons()
		{
			animator.SetInteger ("TransitionIndex", 0);
			MenuManager.Instance.ShowMenu (typeof(WeaponBoxMenu).Name);
		}


		public void GotoRaid()
		{
			// Below the event's level, a message popup with only a close button appears. Otherwise
			// a config state other than 1 opens the join page, and state 1 opens the list.
			if (RaidBossManager.Instance.mRaidBossEvent != null)
			{
				if(PersistentDatasManager.Instance.mUserConfig.level < RaidBossManager.Instance.mRaidBossEvent["level"].AsInt(0))
				{
					PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu (MenuManager.POPUP_GENERAL);

					popup.SetInfos(I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/RaidBoss_Level_Title"), I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/RaidBoss_Min_Level_Body").Replace("XX", RaidBossManager.Instance.mRaidBossEvent["level"]), "YES", "NO");

					popup.buttonRight.gameObject.SetActive (false);
					popup.buttonLeft.gameObject.SetActive (false);
					popup.closeButton.gameObject.SetActive (true);

					MenuManager.Instance.ShowPopup(popup, false);
				}
				else
				{
					if (RaidBossManager.Instance.mRaidBossConfig["state"] != 1)
					{
						MenuManager.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
					}
					else
					{
						MenuManager.Instance.ShowMenu(typeof(RaidBossList).Name);
					}
				}
			}
		}

		public override void AnimationClosedStarted()
		{
			// On closing, hides the travel sprite, the heal effect and the hurt layer, and stops
			// the heal replay.
			base.AnimationClosedStarted();

			if (travelInfoSwitchState != null) {
				StopCoroutine(travelInfoSwitchState);
			}
			travelInfoSwitchState = desactivateAnimation(false, false);
			StartCoroutine(travelInfoSwitchState);

			fxHeal.DeactiveFxHeal();
			layerHurt.SetActive(false);
			hurtHalo.SetActive(false);
			if (autoHealMercenary != null)
			{
				StopCoroutine(autoHealMercenary);
			}
			autoHealMercenary = null;
		}

		public void Heal (int slotID)
		{
			if (clampSlider.isMoving)
			{
				return;
			}

			int merc_id = team.slots [slotID];

			// Potion button handler for a team position. In the fight state with a potion
			// selected, it finds the sub-quest for the current server time and asks QuestManager
			// to heal the mercenary if the potion fits. In the finish state it only refreshes the
			// embedded potion counts.
			switch (state)
			{
			case StateShowFight:
				{
					if (potionSelected == -1)
						break;

					QuestManager.ActualSubQuestCharacters charTmp = null;
					if (QuestManager.Instance.mActualQuest != null && !QuestManager.Instance.mActualQuest.isInvalid)
					{
						long acutalQuestTimer = GameManager.Instance.mServerTime - QuestManager.Instance.mActualQuest.startTime;
						int nbSubQuest = QuestManager.Instance.mActualQuest.questDescription.Count;

						long subQTime = 0;
						// The current sub-quest is the first whose cumulative end exceeds the
						// elapsed time, found from the server clock rather than from
						// actualSubQuest. With 130000 ms elapsed and sub-quests of 60000 ms, that
						// is index 2.
						for (int i = 0; i < nbSubQuest; ++i)
						{
							subQTime += QuestManager.Instance.mActualQuest.questDescription [i].duration;

							if (subQTime > acutalQuestTimer)
							{
								charTmp = QuestManager.Instance.mActualQuest.questDescription [i].characters.Find (Item => Item.ID == merc_id && Item.isMercenary == true);

								if (potionSelected == 0)
								{
									if (charTmp.HP > 0 && charTmp.HP < charTmp.buffHP) // les managers injectent les HP  buffés
									{
										QuestManager.Instance.HealMercenary (merc_id, potionSelected);
									}
								}
								else if (potionSelected == 1)
								{
									if (charTmp.HP > 0 && charTmp.HP < charTmp.buffHP)
									{
										QuestManager.Instance.HealMercenary (merc_id, potionSelected);
									}
								}
								else if (potionSelected == 2)
								{
									if (charTmp.HP <= 0)
									{
										QuestManager.Instance.HealMercenary (merc_id, potionSelected);
									}
								}

								break;
							}
						}
					}
				}
				break;
			case StateFinishTravelling:
				{
					// Here the count stops before the current sub-quest's heals, because iQuest
					// breaks once it passes actualSubQuest - 1.
					int[] nbPotions = { QuestManager.Instance.mActualQuest.nbSmallPotions, QuestManager.Instance.mActualQuest.nbBigPotions, QuestManager.Instance.mActualQuest.nbRevivePotions};

					int iQuest = 0;
					foreach (QuestManager.ActualSubQuest subQuest in QuestManager.Instance.mActualQuest.questDescription)
					{
						if (iQuest > actualSubQuest -1)
						{
							break;
						}
						foreach (QuestManager.HealDescription healDesc in subQuest.charactersHeal)
						{
							nbPotions[healDesc.potionType] -= healDesc.nbPotions;
						}
						iQuest++;
					}
					nbAutoEmbeddedPotion[0].text = nbPotions[0].ToString();
					nbAutoEmbeddedPotion[1].text = nbPotions[1].ToString();
					nbAutoEmbeddedPotion[2].text = nbPotions[2].ToString();
				}
				break;
			}
		}

		public IEnumerator AutoHealMercenary ()
		{
			// Replays the heals recorded for the current sub-quest only once. The sequence: show
			// each healed mercenary's HP before the heal, lock the menu, wait 2 s and play the
			// heal effect. Then each healed HP is revealed with its potion icon, 0.2 s apart,
			// followed by a 1 s wait. Finally the potion buttons are hidden, the counts refreshed,
			// the sub-quest saved as seen, the menu unlocked and the handle cleared.
			if (actualSubQuest == -1 || actualSubQuest >= QuestManager.Instance.mActualQuest.questDescription.Count)
			{
				Utility.LogError ("Condition Error");
				autoHealMercenary = null;
				yield break ;
			}

			// The key is made from chapter, quest and sub-quest, for example
			// actualSubQuestHealSeen_0_2_1. Once it is set to 1, the replay is skipped.
			if (PlayerPrefs.GetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + actualSubQuest, 0) == 1)
			{
				autoHealMercenary = null;
				yield break;
			}

			TeamPlayerSlot teamSlot = null;
			if (team != null)
			{
				teamSlot = clampSlider.listContainer.GetChild (team.ID).GetComponent<TeamPlayerSlot>();
			}
			foreach (QuestManager.HealDescription healDesc in QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].charactersHeal)
			{
				int teamSlotId = team.slots.IndexOf(healDesc.ID);
				if (teamSlotId != -1 && teamSlotId < 5)
				{
					QuestManager.ActualSubQuestCharacters val = QuestManager.Instance.mActualQuest.questDescription[actualSubQuest].characters.Find(Item => Item.internalID == healDesc.internalID);

					// HP before the heal is the current HP minus the healed amount: 800 HP after a
					// 300 heal shows 500 first.
					teamSlot.mercenaries[teamSlotId].info1LineLife.text = (val.HP - healDesc.HP) + "/" + val.initialHP;
					teamSlot.mercenaries[teamSlotId].SetLife(val.HP - healDesc.HP, false);

					for (int j = 0; j < 3; ++j)
					{
						teamSlot.buttonPotion[teamSlotId].potionSprite[j].SetActive(false);
					}
				}
			}
			MenuManager.Instance.LockMenu();

			// These counts leave out this sub-quest's heals. The tally after the animation
			// includes them.
			int[] nbPotions = { QuestManager.Instance.mActualQuest.nbSmallPotions, QuestManager.Instance.mActualQuest.nbBigPotions, QuestManager.Instance.mActualQuest.nbRevivePotions};

			int iQuest = 0;
			foreach (QuestManager.ActualSubQuest subQuest in QuestManager.Instance.mActualQuest.questDescription)
			{
				if (iQuest > actualSubQuest -1)
				{
					break;
				}
				foreach (QuestManager.HealDescription healDesc in subQuest.charactersHeal)
				{
					nbPotions[healDesc.potionType] -= healDesc.nbPotions;
				}
				iQuest++;
			}
			nbAutoEmbeddedPotion[0].text = nbPotions[0].ToString();
			nbAutoEmbeddedPotion[1].text = nbPotions[1].ToString();
			nbAutoEmbeddedPotion[2].text = nbPotions[2].ToString();

			yield return new WaitForSeconds (2.0f);
			fxHeal.gameObject.SetActive(true);
			StartCoroutine(fxHeal.StartAnim());
			foreach (QuestManager.HealDescription healDesc in QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].charactersHeal)
			{
				int iMercSlot = team.slots.IndexOf(healDesc.ID);

				if (iMercSlot != -1 && iMercSlot < 5)
				{
					QuestManager.ActualSubQuestCharacters val = QuestManager.Instance.mActualQuest.questDescription[actualSubQuest].characters.Find(Item => Item.internalID == healDesc.internalID);
					teamSlot.mercenaries[iMercSlot].info1LineLife.text = val.HP + "/" + val.initialHP;
					teamSlot.mercenaries[iMercSlot].SetLife(val.HP);

					teamSlot.buttonPotion[iMercSlot].gameObject.SetActive(true);
					teamSlot.buttonPotion[iMercSlot].potionSprite[healDesc.potionType].SetActive(true);
				}
				yield return new WaitForSeconds (0.2f);
			}
			yield return new WaitForSeconds (1.0f);

			foreach (QuestManager.ActualSubQuestCharacters character in QuestManager.Instance.mActualQuest.questDescription [actualSubQuest].characters)
			{
				if (character.isMercenary)
				{
					int teamSlotId = team.slots.IndexOf(character.ID);

					if (teamSlotId != -1 && teamSlotId < 5)
					{
						teamSlot.buttonPotion [teamSlotId].gameObject.SetActive (false);
						for (int j = 0; j < 3; ++j)
						{
							teamSlot.buttonPotion [teamSlotId].potionSprite [j].SetActive (false);
						}
					}
				}
			}

			nbPotions[0] = QuestManager.Instance.mActualQuest.nbSmallPotions;
			nbPotions[1] = QuestManager.Instance.mActualQuest.nbBigPotions;
			nbPotions[2] = QuestManager.Instance.mActualQuest.nbRevivePotions;
			iQuest = 0;
			foreach (QuestManager.ActualSubQuest subQuest in QuestManager.Instance.mActualQuest.questDescription)
			{
				if (iQuest > actualSubQuest)
				{
					break;
				}
				foreach (QuestManager.HealDescription healDesc in subQuest.charactersHeal)
				{
					nbPotions[healDesc.potionType] -= healDesc.nbPotions;
				}
				iQuest++;
			}
			nbAutoEmbeddedPotion[0].text = nbPotions[0].ToString();
			nbAutoEmbeddedPotion[1].text = nbPotions[1].ToString();
			nbAutoEmbeddedPotion[2].text = nbPotions[2].ToString();

			PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + actualSubQuest, 1);
			PlayerPrefs.Save();

			MenuManager.Instance.UnlockMenu();
			autoHealMercenary = null;
		}

		public void HideContextualTuto()
		{
			// In the fast-forward step, closing the tutorial re-enables start, points to it and
			// restores the masks. In the last step, it ends the tutorial, re-enables all buttons
			// and follows up with the loot tutorial. Otherwise, if the starter tutorial has not
			// been seen, it forces a resource reload.
			multiContextualTutorial.DestroyPrefab();
			multiContextualTutorial.gameObject.SetActive(false);

			if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
			{
				startButton.GetComponent<Button>().interactable = true;
				forwardButton.GetComponent<Button>().interactable = false;
				strokeTutoStart.SetActive(true);

				maskTutoHome.SetActive(true);
				maskTutoCharbox.SetActive(true);
				maskTutoWeapbox.SetActive(true);
				maskTutoSwitchMode.SetActive(true);
				maskTutoItems.SetActive(true);
				maskTutoBack.SetActive(true);
				maskTutoAbort.SetActive(true);
			}
			else if(TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.LAST_STEP)
			{
				TutorialManager.SetStep (TutorialManager.eTUTO_STEP.TUTO_ENDED, true);
				TutorialManager.ActiveAllButtons();

				multiContextualTutorial.gameObject.SetActive(true);
				multiContextualTutorial.InstantiatePrefab(2);
				TutorialManager.Instance.SetContextualTutoSeen(nameID + "_tuto_loot");

				maskTutoHome.SetActive(false);
				maskTutoCharbox.SetActive(false);
				maskTutoWeapbox.SetActive(false);
				maskTutoSwitchMode.SetActive(false);
				maskTutoItems.SetActive(false);
				maskTutoBack.SetActive(false);
				maskTutoAbort.SetActive(false);
				maskTutoStart.SetActive(false);
			}
			else if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID + "_tuto_starter"))
			{
				ResourceManager.Instance.ForceReload();
			}
		}

		private IEnumerator RestartTravelling()
		{
			// Shows the loading sprite, locks the menu, waits 3 s and reloads the user quests. If
			// the quest is still running past realEndTime, it tries again. Otherwise a ping
			// completes, and then the sprite hides, the menu unlocks and the page is rebuilt. A
			// failed reload waits for a connection.
			isRestartTravellingAllowed = false;

			MenuManager.Instance.ShowLoadingSprite();
			MenuManager.Instance.LockMenu();

			yield return new WaitForSeconds(3);

			QuestManager.Instance.loadUserQuests(delegate(bool success)
			{
				if (success)
				{
					if (QuestManager.Instance.mActualQuest.realEndTime < GameManager.Instance.mServerTime && QuestManager.Instance.mActualQuest.isRunning)
					{
						StartCoroutine(RestartTravelling());
					}
					else 
					{
						CotCManager.Instance.DoPing(delegate(bool success2)
							{
								MenuManager.Instance.HideLoadingSprite();
								MenuManager.Instance.UnlockMenu();
								UpdateContent();
							});

						// The restart is allowed again here, before the ping returns. The retry
						// and failure paths leave the flag false.
						isRestartTravellingAllowed = true;
					}
				}
				else
				{
					GameManager.Instance.WaitForConnection(null);
				}
			});
		}
	#endregion
	}
}
