/*
 * Runs the footer navigation bar of toggles and the notification badges over them. Enter refreshes
 * it once, and once the opening animation ends a coroutine repeats every 0.8 seconds while isReady
 * holds. Each tick recomputes the quest badge, then calls UpdateContent for the pack badge, the
 * home badge and each toggle's BASE/BASE_UP child pair. The toggle value-changed handlers route to
 * menus through MenuManager and ignore the switch-off transition; the home and story handlers also
 * ignore a click on the menu already shown. Leave and the button enable/disable overrides reset or
 * lock the same five toggles and leave the arena toggle out.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using CotcSdk;
using static BraneBex.Utility;

namespace BraneBex
{
    public class Footer : Menu
    {
        public GameObject notificationStory;
        [Tooltip("notification pour les new pack et special")]
        public GameObject notificationPack;
        public GameObject notificationHome;

        public Toggle buttonHome;
        public Toggle buttonQuest;
        public Toggle buttonChars;
        public Toggle buttonArena;
        public Toggle buttonChest;
        public Toggle buttonPacks;

        public GameObject firstTutoHomeStroke;
        public GameObject firstTutoStoryStroke;
        public GameObject firstTutoCharsStroke;
        public GameObject firstTutoPackStroke;

        public GameObject arenaLock;
        public Text arenaLvl;
        public GameObject arenaText;
        public GameObject raidText;

        public GameObject arenaPressedText;
        public GameObject raidPressedText;

        public override void Awake()
        {
            // nameID is assigned before base.Awake so it is already in place when the base setup
            // runs.
            nameID = MenuManager.FOOTER;
            
            base.Awake();
            
            // All tutorial strokes and all three badges start hidden; the pack and story badges
            // change later only once the tutorial has reached GOTO_SHOP.
            firstTutoCharsStroke.SetActive(false);
            firstTutoHomeStroke.SetActive(false);
            firstTutoPackStroke.SetActive(false);
            firstTutoStoryStroke.SetActive(false);

            notificationStory.SetActive(false);
            notificationPack.SetActive(false);
            notificationHome.SetActive(false);

            showHideLoading = false;
        }

        public override void Start()
        {
            base.Start();
        }

        public override void Enter()
        {
            base.Enter();

            UpdateContent();
        }

        /// <summary>
        /// Puts the five toggles back to their unpressed look (BASE shown, BASE_UP hidden) whatever
        /// their isOn value is; UpdateContent makes the pair match isOn again on the next Enter or
        /// tick.
        /// </summary>
        public override void Leave()
        {
            base.Leave();

            buttonHome.transform.Find("BASE").gameObject.SetActive(true);
            buttonHome.transform.Find("BASE_UP").gameObject.SetActive(false);
            
            buttonQuest.transform.Find("BASE").gameObject.SetActive(true);
            buttonQuest.transform.Find("BASE_UP").gameObject.SetActive(false);

            buttonChars.transform.Find("BASE").gameObject.SetActive(true);
            buttonChars.transform.Find("BASE_UP").gameObject.SetActive(false);

            buttonChest.transform.Find("BASE").gameObject.SetActive(true);
            buttonChest.transform.Find("BASE_UP").gameObject.SetActive(false);

            buttonPacks.transform.Find("BASE").gameObject.SetActive(true);
            buttonPacks.transform.Find("BASE_UP").gameObject.SetActive(false);
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            // Below GOTO_SHOP the pack badge is not touched at all, so it keeps the hidden state
            // it got in Awake.
            if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.GOTO_SHOP)
            {
                // notification sur les packs
                bool newPopup = false;
                // A stored id that differs from the current featured pack id, or from the specials
                // shop's specials_id, counts as a new offer; for example a stored 3 against a
                // featured 4 sets newPopup. When either event is null, its check is skipped.
                if (EventManager.Instance.mHeroPackFeatured != null && PersistentDatasManager.Instance.userDatas["hero_pack_featured_id"] != EventManager.Instance.mHeroPackFeatured.feat_pack_id)
                {
                    // true = new pack event avail for CE
                    newPopup = true;
                }
                if (EventManager.Instance.mSpecialsShop != null && PersistentDatasManager.Instance.userDatas["special_id"] != (int)EventManager.Instance.mSpecialsShop["specials_id"])
                {
                    // true = new pack event dispo
                    newPopup = true;
                }
                // The badge stays hidden while the buy menu is current, and also when there is no
                // current menu at all.
                if (newPopup && MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID != MenuManager.BUY_MENU)
                {
                    notificationPack.SetActive(true);
                }
                else
                {
                    notificationPack.SetActive(false);
                }
            }
        
            // Each toggle shows BASE when off and BASE_UP when on, so exactly one child of the
            // pair is active; the arena toggle has no pair handled here.
            buttonHome.transform.Find("BASE").gameObject.SetActive(!buttonHome.isOn);
            buttonHome.transform.Find("BASE_UP").gameObject.SetActive(buttonHome.isOn);
            
            buttonQuest.transform.Find("BASE").gameObject.SetActive(!buttonQuest.isOn);
            buttonQuest.transform.Find("BASE_UP").gameObject.SetActive(buttonQuest.isOn);

            buttonChars.transform.Find("BASE").gameObject.SetActive(!buttonChars.isOn);
            buttonChars.transform.Find("BASE_UP").gameObject.SetActive(buttonChars.isOn);

            buttonChest.transform.Find("BASE").gameObject.SetActive(!buttonChest.isOn);
            buttonChest.transform.Find("BASE_UP").gameObject.SetActive(buttonChest.isOn);

            buttonPacks.transform.Find("BASE").gameObject.SetActive(!buttonPacks.isOn);
            buttonPacks.transform.Find("BASE_UP").gameObject.SetActive(buttonPacks.isOn);

            // The home badge follows mustShowHomeNotification only away from the home menu. It is
            // forced off on the home menu or when no menu is current, and SetActive is called only
            // when the state actually changes.
            if (MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID != typeof(HomeMenu).Name)
            {
                bool tmpActive = EventManager.Instance.mustShowHomeNotification();
                if (notificationHome.activeSelf != tmpActive)
                {
                    notificationHome.SetActive(tmpActive);
                }
            }
            else if (notificationHome.activeSelf)
            {
                notificationHome.SetActive(false);
            }
        }

        /// <summary>
        /// Polling loop started by AnimationOpenEnded, which ends at the first check after isReady
        /// turns false. The quest scan reads _actualQuest with the counts of mUserQuests and of
        /// each chapter's quests, so it needs the two to line up index for index.
        /// </summary>
        IEnumerator UpdateButton()
        {
            float timeStep = 0.8f; 
            // One WaitForSeconds is built once and reused on every tick.
            var waitForSecs = new WaitForSeconds(timeStep);

            while (isReady)
            {
                if (QuestManager.Instance.mUserQuests != null && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.GOTO_SHOP)
                {
                    int n = QuestManager.Instance.mUserQuests.Count;
                    QuestManager.UserQuestChapter chapter = null;

                    //flag for quest event notification
                    bool hasNotification = false;

                    // A quest counts as ready when it is running and its realEndTime is at or
                    // before the server time; for example an end time of 1000 with a server time
                    // of 1005 raises the badge. The break only leaves the inner loop, so later
                    // chapters are still scanned, but they cannot clear the flag.
                    for (int i = 0; i < n; ++i)
                    {
                        chapter = QuestManager.Instance.mUserQuests[i];

                        for (int j = 0; j < chapter.quests.Count; ++j)
                        {
                            if (QuestManager.Instance._actualQuest[i].actualQuests[j].isRunning && QuestManager.Instance._actualQuest[i].actualQuests[j].realEndTime <= GameManager.Instance.mServerTime)
                            {
                                hasNotification = true;
                                break;
                            }
                        }
                    }
                    // The quest-list check sits inside the change test, so it only stops the badge
                    // from turning on; a badge already showing stays on while the quest list is
                    // current.
                    if (notificationStory.activeSelf != hasNotification)
                    {
                        if (hasNotification && MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == MenuManager.QUEST_LIST_MENU)
                        {
                            hasNotification = false;
                        }

                        notificationStory.SetActive(hasNotification);
                    }
                }
                
                // The rest of the footer is refreshed on the same 0.8 second beat, whether or not
                // the quest check ran.
                UpdateContent();

                yield return waitForSecs;
            }
        }

        /// <summary>
        /// Toggle callback that does nothing when the quest list is already current or when the
        /// toggle is being switched off.
        /// </summary>
        public void GotoStory(bool newValue)
        {
            if (MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == MenuManager.QUEST_LIST_MENU)
            {
                return;
            }

            if (!newValue)
            {
                return;
            }

            NaviguateToQuestListing(true);
        }
        /// <summary>
        /// GotoStory only reaches the true branch; the false branch releases MenuManager's menu
        /// lock and logs an error.
        /// </summary>
        void NaviguateToQuestListing(bool status)
        {
            if (status)
            {
                MenuManager.Instance.ShowMenu(MenuManager.QUEST_LIST_MENU);
            }
            else
            {
                MenuManager.Instance.UnlockMenu();
                Utility.LogError("cannot enter Quest Listing");
            }
        }

        /// <summary>
        /// Opens the chapter and quest of the first team, among the first team_slot teams, flagged
        /// isUsedForQuest, so mUserTeams needs at least team_slot entries. With no team flagged it
        /// falls back to chapter 0, quest 0. SetChapterQuest runs before CreateQuest, and the fight
        /// screen opens only on a successful callback; a failure leaves the current menu in place.
        /// </summary>
        public void OnLongPressedQuest()
        {
            int actualChapter = 0;
            int actualQuest = 0;
            for (int i = 0; i < PersistentDatasManager.Instance.mUserConfig.team_slot; i++)
            {
                
                if (PersistentDatasManager.Instance.mUserTeams[i].isUsedForQuest)
                {
                    actualChapter = PersistentDatasManager.Instance.mUserTeams[i].chapterId;
                    actualQuest = PersistentDatasManager.Instance.mUserTeams[i].questId;
                    break;
                }
            }
            QuestManager.Instance.SetChapterQuest(actualChapter, actualQuest);
            QuestManager.Instance.CreateQuest((success) => 
            {
                if (success)
                { 
                    MenuManager.Instance.ShowMenu(typeof(QuestFightScreen).Name);
                }
            });
        }

        /// <summary>
        /// Uses the same guards as GotoStory, but against the home menu.
        /// </summary>
        public void GotoHomeScreen(bool newValue)
        {
            if (MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == typeof(HomeMenu).Name)
            {
                return;
            }

            if (!newValue)
            {
                return;
            }

            NavToHome(true);
        }

        void NavToHome(bool success)
        {
            MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
        }

        public void GotoArena(bool newValue)
        {
            if (newValue)
            {
                // Players at or above the raid event's level enter the raid flow: the join page
                // unless the stored state is JOINED, and the raid list otherwise. For example,
                // event level 10, user level 12 and a non-JOINED state open RaidBossJoinPage. With
                // no raid event, or a lower level, it goes to the castle battle screen.
                if (RaidBossManager.Instance.mRaidBossEvent != null && PersistentDatasManager.Instance.mUserConfig.level >= RaidBossManager.Instance.mRaidBossEvent["level"].AsInt(0))
                {
                    //if raid boss not started, show the join page
                    if (RaidBossManager.Instance.mRaidBossConfig["state"].AsInt(0) != (int)RaidBossManager.eRAID_BOSS_STATE.JOINED)
                    {
                        MenuManager.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
                    }
                    else//if raid boss event
                    {
                        MenuManager.Instance.ShowMenu(typeof(RaidBossList).Name);
                    }
                }
                else//otherwise, navigate to CB
                {
                    NavigationManager.Instance.NaviguateToCastleBattleScreen(true);
                }
            }
        }

        public void GoToCharBox(bool newValue)
        {
            if (newValue)
            {
                MenuManager.Instance.ShowMenu(typeof(CharBoxMenu).Name);
            }
        }

        public void GoToWeapBox(bool newValue)
        {
            if (newValue)
            {
                MenuManager.Instance.ShowMenu(typeof(WeaponBoxMenu).Name);
            }
        }

        /// <summary>
        /// The asset bundle check runs on every change of this toggle, on or off, while the buy
        /// menu opens only when the toggle turns on.
        /// </summary>
        public void GoToPack(bool newValue)
        {
            if (newValue)
            {
				MenuManager.Instance.ShowMenu(MenuManager.BUY_MENU);
            }
            ResourceManager.Instance.CheckAssetBundles();
        }

        public override void AnimationOpenEnded()
        {
            // isReady is set before the coroutine starts because UpdateButton's loop tests it
            // first; each call starts another coroutine.
            isReady = true;
            StartCoroutine(UpdateButton());
        }

        /// <summary>
        /// Locks the five navigation toggles after the base handling; the arena toggle keeps its
        /// interactable state.
        /// </summary>
        public override void InactiveButtons(bool forceActive = false)
        {
            base.InactiveButtons(forceActive);
            buttonHome.interactable = false;
            buttonQuest.interactable = false;
            buttonChars.interactable = false;
            buttonChest.interactable = false;
            buttonPacks.interactable = false;
        }

        /// <summary>
        /// Mirrors InactiveButtons; forceActive is only passed on to the base.
        /// </summary>
        public override void ActiveButtons(bool forceActive = false)
        {
            base.ActiveButtons(forceActive);
            buttonHome.interactable = true;
            buttonQuest.interactable = true;
            buttonChars.interactable = true;
            buttonChest.interactable = true;
            buttonPacks.interactable = true;
        }
    }
}
