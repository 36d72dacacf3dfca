/*
 * Runs the raid boss list page. On Enter, UpdateContent uses the current event data to decide
 * where the player goes: home, a level popup, the join page, the event popup, a team prompt, or a
 * leaderboard fetch. Refresh then reloads the event and, on success, starts CreateList, which
 * sorts the configured bosses into display groups and passes them to the scroll adapter. After the
 * open animation, UpdateTimer counts down to the event end and keeps the notification dots
 * current. Tutorial hints depend on PlayerPrefs flags that the Open and Close handlers set to 1.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine.UI;
using I2.Loc;
using TMPro;

namespace BraneBex
{
	public class RaidBossList : Page
	{
		public static string scene = "Page_RAID_BOSS_LIST";

		public RaidBossScrollRectAdapter scrollRectAdapter;

		public TMP_Text timeLeft;
		public TMP_Text teamRank, tierText;
		public TMP_Text currentScore;
		public GameObject[] infosBulle;
		public GameObject tutoHand;
		public Text cptBossText;

		public GameObject noBossContainer;
		public GameObject friendsNotification;

		public GameObject notificationHome, notificationStory;

		/// <summary>
		/// Refresh's callback copies this value into timerToRefresh each time an event load
		/// finishes.
		/// </summary>
		public float timeBeforeMustRefresh = 30.0f;
		private float timerToRefresh = 30.0f;

		/// <summary>
		/// UpdateContent sets these from the clock. UpdateTimer then advances current by its own
		/// step instead of rereading the clock, and compares against the seconds in tDelta to
		/// detect when the displayed second changes.
		/// </summary>
		private DateTime cb_end_date, current;
		private TimeSpan tDelta;

		/// <summary>
		/// Set while CreateList runs, so a second run waits until the first has handed its models
		/// to the adapter.
		/// </summary>
		private bool isCreatingList = false;

		public RaidBossList() : base()
		{
		}

		/// <summary>
		/// Sets nameID before base.Awake. It then removes every model row placed under the adapter
		/// content, so only rows built from CreateList data ever appear.
		/// </summary>
		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();

			//nullify model list
			Transform[] toDestroy = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
			// Children are copied into an array first, because detaching while enumerating the
			// transform would change what the loop visits.
			int idx = 0;
			foreach (Transform child in scrollRectAdapter.adapterParams.content.transform)
			{
				toDestroy[idx++] = child;
			}
			// Detaching drops childCount at once, since Destroy only takes effect at the end of
			// the frame.
			scrollRectAdapter.adapterParams.content.transform.DetachChildren();

			for (int i = 0; i < idx; i++)
			{
				toDestroy[i].gameObject.SetActive(false);
				GameObject.Destroy(toDestroy[i].gameObject);
				toDestroy[i] = null;
			}
			toDestroy = null;

			// Every hint starts hidden; CreateList shows only those whose PlayerPrefs flag is
			// still 0.
			if (infosBulle != null)
			{
				idx = 0;
				for (; idx < infosBulle.Length; idx++)
				{
					infosBulle[idx].SetActive(false);
				}
			}
			if (tutoHand != null)
				tutoHand.SetActive(false);
		}

		public override void Enter()
		{
			base.Enter();

			notificationHome.SetActive(false);
			notificationStory.SetActive(false);

			// UpdateContent runs on the event data already loaded; Refresh then fetches fresh data
			// and rebuilds the list.
			UpdateContent();

			Refresh();
		}

		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();
			// The countdown starts only once the page is open. UpdateTimer exits at once if
			// isReady is false.
			StartCoroutine(UpdateTimer());
		}

		public override void UpdateContent()
		{
			base.UpdateContent();

			if (RaidBossManager.Instance.mRaidBossEvent == null)
			{
				NavigationManager.Instance.GotoHomeScreen();
				return;
			}

			// When the player is below the event's required level, "XX" in the text is replaced by
			// that level. Only the left button is active, and it leaves to home. The close button
			// is hidden, so the popup can only be dismissed by leaving.
			if (PersistentDatasManager.Instance.mUserConfig.level < RaidBossManager.Instance.mRaidBossEvent["level"].AsInt())
			{
				PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Level_Title"),
				LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Min_Level_Body").Replace("XX", RaidBossManager.Instance.mRaidBossEvent["level"]),
				"YES", "NO");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.SetCallbackLeft(
					() =>
					{
						MenuManager.Instance.HidePopup(popupScript);
						NavigationManager.Instance.GotoHomeScreen();
					});
				popupScript.closeButton.gameObject.SetActive(false);
				MenuManager.Instance.ShowPopup(popupScript, true, null);
				return;
			}

			cb_end_date = Utility.FromUnixTime(RaidBossManager.Instance.mRaidBossEvent["rb_end_date"]);
			current = DateTime.UtcNow;
			tDelta = cb_end_date.Subtract(current);
			// For example, an end 90061 seconds away shows "1d, 1h, 01m, 01s". Once the end has
			// passed, the components become negative.
			timeLeft.text = string.Format("{0}d, {1}h, {2:00}m, {3:00}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);

			// This is the raid_id whose event popup was last seen; it defaults to 0 when unset.
			int viewEventSeen = PersistentDatasManager.Instance.userDatas["raid_boss_Viewed_ID"].AsInt(0);

			// teamBounds stays null without a "team" key. The team test below checks Has("team")
			// first, so the null is never indexed.
			Bundle teamBounds = null;
			if (RaidBossManager.Instance.mRaidBossConfig.Has("team"))
			{
				teamBounds = RaidBossManager.Instance.mRaidBossConfig["team"];
			}

			// The first matching branch wins. A state other than 1 sends the player to the join
			// page. A nonzero raid_id not yet seen opens the event popup. An empty team opens the
			// team prompt. Otherwise the leaderboard is loaded.
			if (PersistentDatasManager.Instance.mUserConfig.level < RaidBossManager.Instance.mRaidBossEvent["level"].AsInt())
			{
				MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
			}
			else if (RaidBossManager.Instance.mRaidBossConfig["state"] != 1)
			{
				MenuManager.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
			}
			else if (RaidBossManager.Instance.mRaidBossEvent["raid_id"] != 0 && RaidBossManager.Instance.mRaidBossEvent["raid_id"] != viewEventSeen)
			{
				PopupGenericEvent.eventType = "raid_boss";
				MenuManager.Instance.ShowPopup(
					typeof(PopupGenericEvent).Name);
			}
			else if ((!RaidBossManager.Instance.mRaidBossConfig.Has("team") || teamBounds.AsArray().Count == 0 || teamBounds[0].AsArray().Count == 0 ||
			teamBounds[0].AsArray().FindIndex((Bundle Item) => { return Item.AsInt() != -1; }) == -1) || RaidBossManager.Instance.justJoinRaidBoss)
			{
				// The team counts as empty when "team" is missing, has no entries, its first entry
				// is empty, or every value in that entry is -1 (for example [[-1,-1,-1]]). Setting
				// justJoinRaidBoss also forces this branch, and the flag is cleared here so the
				// prompt appears once. OK runs OpenTeam.
				RaidBossManager.Instance.justJoinRaidBoss = false;
				PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.SetInfos(string.Empty, LocalizationManager.GetTermTranslation("PopUps/RaidBoss_FirstEnter"),
				LocalizationManager.GetTermTranslation("UI/BTN_OK"), "NO");
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.SetCallbackLeft(OpenTeam);
				MenuManager.Instance.ShowPopup(popupScript, true, null);
			}
			else
			{
				LeaderboardMenu.GetLeaderboardInfos(RaidBossManager.Instance.mRaidBossEvent["raid_id"], "raid_boss", () =>
				{
					teamRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
					currentScore.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
					tierText.text = LeaderboardMenu.currentTier.ToString();
					// A zero score shows dashes instead of rank and tier. "N00" formats with the
					// culture's group separators and no decimals.
					if (LeaderboardMenu.currentScore == 0)
					{
						tierText.text = "-";
						teamRank.text = "-";
					}
				}
				);
			}

			friendsNotification.SetActive(TchatManager.Instance.HaveUnreadMessage());
		}

		public void Refresh()
		{
			// The loading sprite is hidden either at the end of CreateList or here, when the load
			// fails or returns no event.
			MenuManager.Instance.ShowLoadingSprite();
			RaidBossManager.Instance.LoadRaidBossEvent(true, (bool isSuccess) =>
			{
				timerToRefresh = timeBeforeMustRefresh;
				if (isSuccess)
				{
					if (RaidBossManager.Instance.mRaidBossEvent != null)
					{
						StartCoroutine(CreateList());
						return;
					}
				}
				MenuManager.Instance.HideLoadingSprite();
			});
		}

		private IEnumerator CreateList()
		{
			// Polls every 0.2 seconds until a run already in progress finishes.
			while (isCreatingList)
			{
				yield return new WaitForSeconds(0.2f);
			}

			isCreatingList = true;

			List<RaidBossScrollRectAdapter.sBossDatas> bossShown = new List<RaidBossScrollRectAdapter.sBossDatas>();
			// Inside this coroutine, timeLeft is this local number (fleeTimeEnd minus server
			// time), not the label field of the same name.
			long timeLeft = 0;
			List<Bundle> datas = RaidBossManager.Instance.mRaidBossConfig["boss_list"].AsArray();
			// This cap of 6 is shared by the first and third groups only. Fled bosses and finished
			// bosses are listed regardless of it.
			int maxBossActif = 6;

			if (datas.Count == 0)
			{
				noBossContainer.SetActive(true);
			}
			else
			{
				noBossContainer.SetActive(false);
				//on affiche d'abord les boss actifs non termins et non fuit
				for (int i = 0; i < datas.Count; i++)
				{
					Bundle raidBossData = datas[i];
					// Group 1: accepted, not collected, alive and still in their flee window. For
					// example, with 8 such bosses only the first 6 are shown, and no unaccepted
					// boss gets a slot.
					timeLeft = raidBossData["fleeTimeEnd"].AsLong() - GameManager.Instance.mServerTime;
					if (raidBossData["accepted"].AsBool() &&
					!raidBossData["collected"].AsBool() &&
					raidBossData["HP"].AsLong() > 0 &&
					timeLeft > 0 &&
					maxBossActif > 0)
					{
						RaidBossScrollRectAdapter.sBossDatas modelData = new RaidBossScrollRectAdapter.sBossDatas();
						modelData.datas = raidBossData;
						modelData.onBossFlee = MarkedBossAsFleed;
						bossShown.Add(modelData);
						maxBossActif--;
					}
				}

				//puis les boss actifs non termins et fuit
				for (int i = 0; i < datas.Count; i++)
				{
					Bundle raidBossData = datas[i];
					// Group 2: accepted, alive bosses whose flee time has passed.
					timeLeft = raidBossData["fleeTimeEnd"].AsLong() - GameManager.Instance.mServerTime;
					if (raidBossData["accepted"].AsBool() &&
					!raidBossData["collected"].AsBool() &&
					raidBossData["HP"].AsLong() > 0 &&
					timeLeft <= 0)
					{
						RaidBossScrollRectAdapter.sBossDatas modelData = new RaidBossScrollRectAdapter.sBossDatas();
						modelData.datas = raidBossData;
						modelData.onBossFlee = MarkedBossAsFleed;
						bossShown.Add(modelData);
					}
				}

				//ensuite les boss actifs non acceptés
				for (int i = 0; i < datas.Count; i++)
				{
					Bundle raidBossData = datas[i];
					// Group 3: bosses not yet accepted and not collected, whatever their HP.
					if (!raidBossData["accepted"].AsBool() &&
					!raidBossData["collected"].AsBool() &&
					maxBossActif > 0)
					{
						RaidBossScrollRectAdapter.sBossDatas modelData = new RaidBossScrollRectAdapter.sBossDatas();
						modelData.datas = raidBossData;
						modelData.onBossFlee = MarkedBossAsFleed;
						bossShown.Add(modelData);
						maxBossActif--;
					}
				}
				//enfin les boss termins non récupérés
				for (int i = 0; i < datas.Count; i++)
				{
					Bundle raidBossData = datas[i];
					// Group 4: accepted, defeated bosses not yet collected. HP > 0 in group 2
					// keeps these two groups from overlapping.
					if (raidBossData["accepted"].AsBool() &&
					!raidBossData["collected"].AsBool() &&
					raidBossData["HP"].AsLong() <= 0)
					{
						RaidBossScrollRectAdapter.sBossDatas modelData = new RaidBossScrollRectAdapter.sBossDatas();
						modelData.datas = raidBossData;
						modelData.onBossFlee = MarkedBossAsFleed;
						bossShown.Add(modelData);
					}
				}
			}

			// Shows how many slots groups 1 and 3 used, from 0 to 6.
			cptBossText.text = string.Empty + (6 - maxBossActif);

			yield return null;
			yield return null;
			yield return null;



			// PlayerPrefs.GetInt returns 0 for a missing key, so every hint shows on first use.
			// Hints 0, 1 and 2 match parts 2, 3 and 4 and are closed by CloseInfoQuest,
			// CloseInfoTeam and CloseInfoAllies.
			if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_1") == 0 && bossShown.Count > 0)
			{
				tutoHand.SetActive(true);
				InactiveButtons(false);
			}
			else
			{
				if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_2") == 0)
				{
					infosBulle[0].SetActive(true);
				}

				if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_3") == 0)
				{
					infosBulle[1].SetActive(true);
				}

				if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_4") == 0)
				{
					infosBulle[2].SetActive(true);
				}
			}

			// Init runs before the models are passed in. The flag is cleared before the loading
			// sprite is hidden, so a waiting run can proceed.
			scrollRectAdapter.Init();
			scrollRectAdapter.OnReceivedNewModels(bossShown);

			isCreatingList = false;

			MenuManager.Instance.HideLoadingSprite();
		}

		/// <summary>
		/// Each boss model receives this as onBossFlee; with an empty body, a flee leaves the page
		/// unchanged.
		/// </summary>
		private void MarkedBossAsFleed()
		{
		}

		public override void Update()
		{
			base.Update();

			if (!isReady)
			{
				return;
			}
		}

		/// <summary>
		/// Wakes every 0.4 seconds and rewrites the label only when the seconds component changes.
		/// For example, a second that lasts across two wakes is drawn once.
		/// </summary>
		public IEnumerator UpdateTimer()
		{
			if (!isReady)
			{
				yield break;
			}

			float timeStep = 0.4f;
			var waitForSecs = new WaitForSeconds(timeStep);

			while (isReady)
			{
				yield return waitForSecs;

				current = current.AddSeconds(timeStep);
				int second = tDelta.Seconds;
				tDelta = cb_end_date.Subtract(current);

				if (tDelta.Seconds != second)
				{
					timeLeft.text = string.Format("{0}d, {1}h, {2:00}m, {3:00}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
				}

				if (QuestManager.Instance.mUserQuests != null && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.Quest_FIRST_QUEST)
				{
					int chap_count = QuestManager.Instance.mUserQuests.Count;
					QuestManager.UserQuestChapter quchap = null;
					bool showstory = false;
					for (int i = 0; i < chap_count; i++)
					{
						quchap = QuestManager.Instance.mUserQuests[i];
						for (int j = 0; j < quchap.quests.Count; j++)
						{
							// The outer index i walks mUserQuests and _actualQuest in parallel,
							// and j walks their quests. The break leaves only the inner loop, so
							// later chapters are still scanned.
							if (QuestManager.Instance._actualQuest[i].actualQuests[j].isRunning)
							{
								if (QuestManager.Instance._actualQuest[i].actualQuests[j].realEndTime <= GameManager.Instance.mServerTime)
								{
									showstory = true;
									break;
								}
							}
						}
					}

					// The story dot is set only when its state differs, and stays off while the
					// quest list menu is current.
					if (notificationStory.activeSelf != showstory)
					{
						if (showstory && MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == MenuManager.QUEST_LIST_MENU)
						{
							showstory = false;
						}

						notificationStory.SetActive(showstory);
					}

					bool showhome = EventManager.Instance.mustShowHomeNotification();
					if (notificationHome.activeSelf != showhome)
					{
						notificationHome.SetActive(showhome);
					}
				}
			}
		}

		public override void BackTrigger()
		{
			if (!isReady || isLocked())
			{
				return;
			}

			// Returns to the fight screen when the player came from it; otherwise goes home.
			if (MenuManager.Instance.LastMenu == typeof(QuestFightScreen).Name)
			{
				MenuManager.Instance.ShowMenu(typeof(QuestFightScreen).Name);
			}
			else
			{
				NavigationManager.Instance.GotoHomeScreen();
			}
		}

		public void OpenRewardList()
		{
			// The target menu reads these static fields when it opens, so they are set before
			// ShowMenu.
			CastleBattleRewardsList.eventID = RaidBossManager.Instance.mRaidBossEvent["raid_id"];
			CastleBattleRewardsList.eventType = "raid_boss";
			MenuManager.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
		}

		public void OpenLeaderboard()
		{
			LeaderboardMenu.eventID = RaidBossManager.Instance.mRaidBossEvent["raid_id"];
			LeaderboardMenu.eventType = "raid_boss";
			// For example, raid_id 12 gives "raid_boss_12".
			LeaderboardMenu.boardName = "raid_boss_" + LeaderboardMenu.eventID;
			MenuManager.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
		}

		public void OpenRules()
		{
			MenuManager.Instance.ShowPopup(typeof(PopupScoreAttackRules).Name);
		}

		public void OpenQuest()
		{
			MenuManager.Instance.ShowMenu(MenuManager.QUEST_LIST_MENU);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_2", 1);
			PlayerPrefs.Save();
		}

		public void OpenHelp()
		{
			MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name);
		}

		public void OpenAllies()
		{
			MenuManager.Instance.ShowMenu(typeof(RaidBossAllies).Name);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_4", 1);
			PlayerPrefs.Save();
		}

		public void OpenTeam()
		{
			// This also closes the first-enter popup that calls OpenTeam.
			MenuManager.Instance.HidePopup(null, false);
			MenuManager.Instance.ShowMenu(typeof(CharactersListRaidBossSelect).Name);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_3", 1);
			PlayerPrefs.Save();
		}

		public void CloseInfoQuest()
		{
			// Each Close handler hides its hint and saves its flag, so the hint stays hidden in
			// later runs of CreateList.
			infosBulle[0].SetActive(false);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_2", 1);
			PlayerPrefs.Save();
		}

		public void CloseInfoTeam()
		{
			infosBulle[1].SetActive(false);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_3", 1);
			PlayerPrefs.Save();
		}

		public void CloseInfoAllies()
		{
			infosBulle[2].SetActive(false);
			PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_4", 1);
			PlayerPrefs.Save();
		}

		public void OpenPhotonTchat()
		{
			MenuManager.Instance.ShowPopup(typeof(PagePhotonTchat).Name);
		}
	}
}
