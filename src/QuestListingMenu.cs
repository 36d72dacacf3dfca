/*
 * Builds and refreshes the scrolling list of story chapters and their quests, then keeps the
 * per-quest timers and the daily rush countdown current while the page is open. Enter sets isReady
 * and reopens the reload gate. When the open animation ends, UpdateContent runs CreateList and
 * UpdateTimer starts, looping until Leave clears isReady. CreateList instantiates each chapter and
 * its quest items once, caches them in chapterItem by chapter index, and on later calls only
 * updates their visuals. A chapter unlocks once the previous chapter is completed, and a quest
 * unlocks once the previous quest in its chapter is completed.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Collections;
using CotcSdk;

using I2.Loc;

namespace BraneBex
{
    public class QuestListingMenu : Page
    {
        public ChaptersScrollList scrollListScript;
        /// <summary>
        /// Chapter containers indexed by chapter number, built on the first CreateList and reused
        /// afterwards; UpdateChapterHeight, UpdateTimer and HideSecondTutoChar index into it and
        /// need it filled.
        /// </summary>
        private ChapterItem[] chapterItem;

        [Tooltip("Container for a chapter")]
        public GameObject prefabItemContainer;
        [Tooltip("One quest")]
        public GameObject prefabItemArea;
        [Tooltip("One chapter")]
        public GameObject prefabItemChapter;

        /// <summary>
        /// Holds the rush countdown; CreateList shows it whenever a daily rush exists and hides it
        /// otherwise.
        /// </summary>
        public GameObject slotBonuTimer;

        public Text textBonusTimer;

        /// <summary>
        /// Page-level badges for a rush that covers every quest; CreateList shows either the
        /// regular drop badge alone or any mix of the other four.
        /// </summary>
        public GameObject dailyRushRegularDropChance;
        public GameObject dailyRushChestDropChance;
        public GameObject dailyRushExpIncrease;
        public GameObject dailyRushGoldIncrease;
        public GameObject dailyRushItemIncrease;

        /// <summary>
        /// Each text receives "x" followed by the rush multiplier when its badge is shown.
        /// </summary>
        public Text dailyRushRegularDropChanceMultiplier;
        public Text dailyRushChestDropChanceMultiplier;
        public Text dailyRushExpIncreaseMultiplier;
        public Text dailyRushGoldIncreaseMultiplier;
        public Text dailyRushItemIncreaseMultiplier;

        /// <summary>
        /// Second-tutorial elements are hidden on every Enter; HideSecondTutoChar later hides the
        /// character and shows the hand.
        /// </summary>
        public GameObject secondTuto;
        public GameObject secondTutoHand;
        public GameObject secondTutoHighlightQuest1_3;
        public Button secondTutoChar;

        public Image background;
        /// <summary>
        /// Sprite name looked up through the resource manager on every Enter; Leave clears the
        /// sprite again.
        /// </summary>
        public string backgroundName = "BG_STORY_08_BLUR_TEST";
        /// <summary>
        /// Gate that allows only one user-quest reload from UpdateTimer to be in flight; it closes
        /// when a reload starts, takes the load callback's result, and is reset to true on every
        /// Enter.
        /// </summary>
        private Boolean canRefreshAQ = true;


        /// <summary>
        /// Removes any children already under the content panel so CreateList starts from an empty
        /// panel, and keeps scrolling off until the open animation ends.
        /// </summary>
        public override void Awake()
        {
            this.nameID = MenuManager.QUEST_LIST_MENU;
            base.Awake();
            this.scrollListScript.GetComponent<ScrollRect>().enabled = false;

            // Children are copied into an array first because detaching and destroying them while
            // enumerating the transform would change the collection being walked.
            Transform[] children = new Transform[scrollListScript.contentPanel.transform.childCount];
            int i = 0;
            foreach (Transform child in scrollListScript.contentPanel.transform)
            {
                children[i++] = child;
            }
            // Destroy only takes effect at the end of the frame, so detaching now drops childCount
            // to zero at once; CreateList treats any existing child at a chapter's position as an
            // already built chapter.
            scrollListScript.contentPanel.transform.DetachChildren();

            for (int j = 0; j < i; ++j)
            {
                // Deactivating hides each child immediately, before the deferred Destroy removes
                // it.
                children[j].gameObject.SetActive(false);
                GameObject.Destroy(children[j].gameObject);
                children[j] = null;
            }
        }


        /// <summary>
        /// Clearing isReady ends the UpdateTimer loop at its next check; scrolling stays disabled
        /// until the next open animation finishes.
        /// </summary>
        public override void Leave()
        {
            base.Leave();
            this.isReady = false;

            this.scrollListScript.GetComponent<ScrollRect>().enabled = false;
            background.sprite = null;
        }


        /// <summary>
        /// Runs once the page is on screen: it enables scrolling, builds or refreshes the list,
        /// starts the timer coroutine and hides the loading sprite.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();

            this.scrollListScript.GetComponent<ScrollRect>().enabled = true;
            this.UpdateContent();
            base.StartCoroutine(UpdateTimer());
            Singleton<MenuManager>.Instance.HideLoadingSprite();

            // The contextual tutorial is marked seen before the chapter description opens, so it
            // appears only on the first visit to this page; ChapterDescription.ID is set to 0
            // before it is shown.
            if (!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(this.nameID))
            {
                Singleton<TutorialManager>.Instance.SetContextualTutoSeen(this.nameID);
                ChapterDescription.ID = 0;
                Singleton<MenuManager>.Instance.ShowMenu(typeof(ChapterDescription).Name);
            }
        }


        /// <summary>
        /// Loads the background, hides every second-tutorial element and marks the page ready;
        /// isReady must already be true when AnimationOpenEnded starts UpdateTimer, or its loop
        /// exits at once.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
            background.sprite = Singleton<ResourceManager>.Instance.GetSprite(backgroundName);

            TutorialManager.eTUTO_STEP step = TutorialManager.GetStep();

            this.secondTuto.SetActive(false);
            this.secondTutoHand.SetActive(false);
            this.secondTutoChar.gameObject.SetActive(false);
            this.secondTutoHighlightQuest1_3.SetActive(false);

            this.isReady = true;
            canRefreshAQ = true;
        }


        /// <summary>
        /// The array is allocated only on the first call, sized to the chapter count at that
        /// moment; later calls keep it so CreateList reuses the chapters already built.
        /// </summary>
        public override void UpdateContent()
        {
            base.UpdateContent();
            if (this.chapterItem == null)
            {
                this.chapterItem = new ChapterItem[Singleton<QuestManager>.Instance.mUserQuests.Count];
            }

            this.CreateList();
        }


        /// <summary>
        /// First sets the page-level daily rush badges, then walks the chapters from last to first.
        /// Any chapter not yet present is built, and each unlocked chapter has its stars, bonuses,
        /// event badges and lock state refreshed.
        /// </summary>
        protected void CreateList()
        {
            bool rushForAll = false;
            EventManager.DailyRush dailyRush = null;

            // Only the first daily rush entry counts; a null or empty list leaves dailyRush null,
            // which hides the timer slot and every page badge further down.
            if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count != 0)
            {
                dailyRush = Singleton<EventManager>.Instance.mDailyRush[0];
            }

            // A first quest_id of "all" means the rush covers every quest, so its bonuses are
            // shown once at page level instead of on individual quests.
            if (dailyRush != null && dailyRush.quest_id[0] == "all")
            {
                rushForAll = true;
            }

            if (dailyRush != null)
            {
                this.slotBonuTimer.SetActive(true);

                if (rushForAll)
                {
                    // With all_bonuses equal to 1 only the regular drop badge is shown, with the
                    // multiplier as text, so a multiplier of 2 gives "x2". Otherwise each flag
                    // equal to 1 shows its own badge independently, and any other value hides it.
                    if (dailyRush.all_bonuses == 1)
                    {
                        if (!dailyRushRegularDropChance.activeSelf)
                        {
                            dailyRushRegularDropChance.SetActive(true);
                        }

                        this.dailyRushRegularDropChanceMultiplier.text = "x" + dailyRush.daily_rush_multiplier;

                        dailyRushGoldIncrease.SetActive(false);
                        dailyRushItemIncrease.SetActive(false);
                        dailyRushChestDropChance.SetActive(false);
                        dailyRushExpIncrease.SetActive(false);
                    }
                    else
                    {
                        dailyRushRegularDropChance.SetActive(false);

                        if (dailyRush.gold_increase == 1)
                        {
                            if (!dailyRushGoldIncrease.activeSelf)
                            {
                                dailyRushGoldIncrease.SetActive(true);
                            }

                            this.dailyRushGoldIncreaseMultiplier.text = "x" + dailyRush.daily_rush_multiplier;
                        }
                        else
                        {
                            dailyRushGoldIncrease.SetActive(false);
                        }
                        if (dailyRush.ore_potion_chance == 1)
                        {
                            if (!dailyRushItemIncrease.activeSelf)
                            {
                                dailyRushItemIncrease.SetActive(true);
                            }

                            this.dailyRushItemIncreaseMultiplier.text = "x" + dailyRush.daily_rush_multiplier;
                        }
                        else
                        {
                            dailyRushItemIncrease.SetActive(false);
                        }
                        if (dailyRush.xp_increase == 1)
                        {
                            if (!dailyRushExpIncrease.activeSelf)
                            {
                                dailyRushExpIncrease.SetActive(true);
                            }

                            this.dailyRushExpIncreaseMultiplier.text = "x" + dailyRush.daily_rush_multiplier;
                        }
                        else
                        {
                            dailyRushExpIncrease.SetActive(false);
                        }
                        if (dailyRush.weapon_rarity_chance == 1)
                        {
                            if (!dailyRushChestDropChance.activeSelf)
                            {
                                dailyRushChestDropChance.SetActive(true);
                            }

                            this.dailyRushChestDropChanceMultiplier.text = "x" + dailyRush.daily_rush_multiplier;
                        }
                        else
                        {
                            dailyRushChestDropChance.SetActive(false);
                        }
                    }
                }
                else
                {
                    // A rush aimed at specific quests keeps the timer slot visible but hides every
                    // page badge; those quests get their bonus slots in the quest loop below.
                    dailyRushRegularDropChance.SetActive(false);
                    dailyRushGoldIncrease.SetActive(false);
                    dailyRushItemIncrease.SetActive(false);
                    dailyRushChestDropChance.SetActive(false);
                    dailyRushExpIncrease.SetActive(false);
                }
            }
            else
            {
                this.slotBonuTimer.SetActive(false);
                dailyRushRegularDropChance.SetActive(false);
                dailyRushGoldIncrease.SetActive(false);
                dailyRushItemIncrease.SetActive(false);
                dailyRushChestDropChance.SetActive(false);
                dailyRushExpIncrease.SetActive(false);
            }

            ChapterHeaderItem chapterHeader;
            int nbrOfChapters = Singleton<QuestManager>.Instance.mUserQuests.Count;
            QuestManager.UserQuestChapter chapter;

            List<Bundle> noPotionsQuests = null;
            // The no-potion quest list is read once here; the quest loop compares each quest key
            // against it.
            if (Singleton<EventManager>.Instance.mNoPotionsQuests != null)
            {
                noPotionsQuests = Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray();
            }

            Transform currQuest = null;
            bool isSuperQuestEvent = false;
            if (Singleton<EventManager>.Instance.mSuperQuestEvent != null)
            {
                isSuperQuestEvent = true;
            }

            // Chapters are walked from last to first, and chapter i lives at child index
            // nbrOfChapters - i - 1, so the last chapter is the panel's first child. With 5
            // chapters, chapter 4 is child 0 and chapter 0 is child 4.
            for (int i = nbrOfChapters - 1; i >= 0; i--)
            {
                currQuest = null;
                // A child already at that index is taken to be this chapter from an earlier call,
                // so only its visuals are refreshed; otherwise the chapter is instantiated now.
                if (this.scrollListScript.contentPanel.transform.childCount > nbrOfChapters - i - 1)
                {
                    currQuest = this.scrollListScript.contentPanel.transform.GetChild(nbrOfChapters - i - 1);
                }


                chapter = Singleton<QuestManager>.Instance.mUserQuests[i];
                if (currQuest == null)
                {
                    // Instantiate Chapter Container
                    this.chapterItem[i] = Singleton<ResourceManager>.Instance.InstantiatePrefab(this.prefabItemContainer).GetComponent<ChapterItem>();
                    // Quest items are created from last to first and appended, so a chapter's
                    // children run from its highest quest index down to quest 0, with the header
                    // appended last.
                    this.chapterItem[i].iChapter = i;
                    this.chapterItem[i].questItem = new QuestItem[chapter.quests.Count];

                    // Fill Chapter container with every quest
                    for (int j = chapter.quests.Count - 1; j >= 0; j--)
                    {
                        // Instantiate Quest and fill it
                        this.chapterItem[i].questItem[j] = Singleton<ResourceManager>.Instance.InstantiatePrefab(this.prefabItemArea).GetComponent<QuestItem>();
                        // Passing false keeps the prefab's local layout values instead of
                        // preserving its world position.
                        this.chapterItem[i].questItem[j].transform.SetParent(this.chapterItem[i].transform, false);

                        // param is declared inside the loop, so each listener captures its own
                        // zero-based "chapter_quest" string. Chapter 1, quest 3 gives "1_3", which
                        // the click handler splits back into 1 and 3 before selecting the quest
                        // and navigating to its fight screen.
                        string param = string.Empty + i + "_" + j;
                        this.chapterItem[i].questItem[j].action.onClick.AddListener(() =>
                            {
                                string[] arrParam = param.Split('_');
                                int iChapter = Convert.ToInt32(arrParam[0]);
                                int iArea = Convert.ToInt32(arrParam[1]);
                                Singleton<QuestManager>.Instance.SetChapterQuest(iChapter, iArea);
                                Singleton<QuestManager>.Instance.NaviguateToQuestFightScreen();
                            });

                        this.chapterItem[i].questItem[j].questId.text = string.Empty + (j + 1);

                        // Keys use one-based, two-digit numbers, so i = 0 and j = 2 give
                        // "Chapter/CHAPTER_01_MISSION_03". During a super quest event the event id
                        // is appended, for example "_SUPER_05", falling back to 1 when the id
                        // cannot be read as an int.
                        string questTitleKey = "Chapter/CHAPTER_" + (i + 1).ToString("D2") + "_MISSION_" + (j + 1).ToString("D2");
                        if (isSuperQuestEvent)
                        {
                            questTitleKey = questTitleKey + "_SUPER_" + Singleton<EventManager>.Instance.mSuperQuestEvent["event_id"].AsInt(1).ToString("D2");
                        }
                        this.chapterItem[i].questItem[j].questTitle.text = LocalizationManager.GetTermTranslation(questTitleKey);
                        this.chapterItem[i].questItem[j].questId.text = string.Empty + (j + 1);
                        // Every new quest item starts hidden; the unlock checks further down
                        // decide whether it is shown.
                        this.chapterItem[i].questItem[j].gameObject.SetActive(false);

                        // When the prefab has them, the gold picto is shown only on quest index 3
                        // and the XP picto only on quest index 4, in every chapter.
                        if (this.chapterItem[i].questItem[j].pictoIncreaseGold != null)
                        {
                            if (j == 3)
                            {
                                this.chapterItem[i].questItem[j].pictoIncreaseGold.SetActive(true);
                            }
                            else
                            {
                                this.chapterItem[i].questItem[j].pictoIncreaseGold.SetActive(false);
                            }
                        }
                        if (this.chapterItem[i].questItem[j].pictoIncreaseXp != null)
                        {
                            if (j == 4)
                            {
                                this.chapterItem[i].questItem[j].pictoIncreaseXp.SetActive(true);
                            }
                            else
                            {
                                this.chapterItem[i].questItem[j].pictoIncreaseXp.SetActive(false);
                            }
                        }
                    }

                    // Add Chapter header
                    chapterHeader = Singleton<ResourceManager>.Instance.InstantiatePrefab(this.prefabItemChapter).GetComponent<ChapterHeaderItem>();
                    chapterHeader.transform.SetParent(this.chapterItem[i].transform, false);
                    chapterHeader.container = this.chapterItem[i];
                    this.chapterItem[i].header = chapterHeader;


                    // Chapter titles use one-based two-digit numbers while the icon name uses the
                    // raw index, so chapter 0 gets "Chapter/CHAPTER_TITLE_01" and sprite
                    // "TILESET_PICTO_CHAPTER_0".
                    string chapterTitleKey = "Chapter/CHAPTER_TITLE_" + (i + 1).ToString("D2");
                    if (isSuperQuestEvent)
                    {
                        chapterTitleKey = chapterTitleKey + "_SUPER_" + Singleton<EventManager>.Instance.mSuperQuestEvent["event_id"].AsInt(1).ToString("D2");
                    }
                    chapterHeader.chapterTitle.text = LocalizationManager.GetTermTranslation(chapterTitleKey);
                    chapterHeader.chapterId = i;
                    chapterHeader.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("TILESET_PICTO_CHAPTER_" + i);


                    // Add Container in Scroll Panel
                    this.chapterItem[i].name = "ChapterItem " + i;
                    // Appending to the content panel is what places this chapter at child index
                    // nbrOfChapters - i - 1 for the next call.
                    this.chapterItem[i].transform.SetParent(this.scrollListScript.contentPanel, false);
                }

                // The header's bonus slot is hidden on every pass; bonuses are shown per quest or
                // at page level instead.
                this.chapterItem[i].header.slotBonus.SetActive(false);

                // A later chapter is clickable and visible only once the previous chapter is
                // completed. A locked chapter is hidden and its quest visuals are skipped, so they
                // stay as last set until it unlocks. Chapter 0 is always shown.
                if (i > 0) // Chapter's display
                {
                    this.chapterItem[i].uiAccordionElement.interactable = Singleton<QuestManager>.Instance.mUserQuests[i - 1].isCompleted;

                    if (Singleton<QuestManager>.Instance.mUserQuests[i - 1].isCompleted == true) // If all quests of previous chapter are completed
                    {
                        this.chapterItem[i].gameObject.SetActive(true);
                    }
                    else if (Singleton<QuestManager>.Instance.mUserQuests[i - 1].isCompleted == false) // If not
                    {
                        this.chapterItem[i].gameObject.SetActive(false);

                        continue;
                    }
                }
                else
                {
                    this.chapterItem[i].gameObject.SetActive(true);
                }

                // Quests are refreshed from last to first, and each pass first resets the
                // notification, timer and auto-quest counter; UpdateTimer shows the timer and
                // counter again for running quests.
                for (int iQuest = chapter.quests.Count - 1; iQuest >= 0; iQuest--)
                {
                    // Reset Visual
                    this.chapterItem[i].questItem[iQuest].notification.SetActive(false);
                    this.chapterItem[i].questItem[iQuest].slotTimer.SetActive(false);
                    this.chapterItem[i].questItem[iQuest].countQuestRoot.SetActive(false);

                    // Display stars (stars are already visible by default in Unity)
                    int nbStars = chapter.quests[iQuest].stars;
                    // Each of the three star slots shows child 0 when its position is within the
                    // star count and child 1 otherwise. With 2 stars, slots 0 and 1 show child 0
                    // and slot 2 shows child 1; a count of 3 or more fills all three, and 0 or
                    // less fills none.
                    for (int st = 1; st < 4; st++)
                    {
                        if (st <= nbStars)
                        {
                            this.chapterItem[i].questItem[iQuest].stars[st-1].transform.GetChild(0).gameObject.SetActive(true);
                            this.chapterItem[i].questItem[iQuest].stars[st-1].transform.GetChild(1).gameObject.SetActive(false);
                        }
                        else
                        {
                            this.chapterItem[i].questItem[iQuest].stars[st-1].transform.GetChild(0).gameObject.SetActive(false);
                            this.chapterItem[i].questItem[iQuest].stars[st-1].transform.GetChild(1).gameObject.SetActive(true);
                        }

                    }

                    // Per-quest bonus slots appear only for a rush that lists specific quests.
                    // Keys are one-based, so chapter index 0 and quest index 2 match "1_3"; the
                    // badge rules mirror the page-level ones above.
                    if (dailyRush != null && !rushForAll && dailyRush.quest_id.Contains((i + 1) + "_" + (iQuest + 1)))
                    {
                        this.chapterItem[i].questItem[iQuest].slotBonus.SetActive(true);

                        if (dailyRush.all_bonuses == 1)
                        {
                            this.chapterItem[i].questItem[iQuest].dailyRushAll.SetActive(true);
                            this.chapterItem[i].questItem[iQuest].dailyRushAllText.text = "x" + dailyRush.daily_rush_multiplier;
                            this.chapterItem[i].questItem[iQuest].dailyRushExp.SetActive(false);
                            this.chapterItem[i].questItem[iQuest].dailyRushChest.SetActive(false);
                            this.chapterItem[i].questItem[iQuest].dailyRushGold.SetActive(false);
                            this.chapterItem[i].questItem[iQuest].dailyRushPotion.SetActive(false);
                        }
                        else
                        {
                            this.chapterItem[i].questItem[iQuest].dailyRushAll.SetActive(false);
                            if (dailyRush.gold_increase == 1)
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushGold.SetActive(true);
                                this.chapterItem[i].questItem[iQuest].dailyRushGoldText.text = "x" + dailyRush.daily_rush_multiplier;
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushGold.SetActive(false);
                            }
                            if (dailyRush.ore_potion_chance == 1)
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushPotion.SetActive(true);
                                this.chapterItem[i].questItem[iQuest].dailyRushPotionText.text = "x" + dailyRush.daily_rush_multiplier;
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushPotion.SetActive(false);
                            }
                            if (dailyRush.xp_increase == 1)
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushExp.SetActive(true);
                                this.chapterItem[i].questItem[iQuest].dailyRushExpText.text = "x" + dailyRush.daily_rush_multiplier;
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushExp.SetActive(false);
                            }
                            if (dailyRush.weapon_rarity_chance == 1)
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushChest.SetActive(true);
                                this.chapterItem[i].questItem[iQuest].dailyRushChestText.text = "x" + dailyRush.daily_rush_multiplier;
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].dailyRushChest.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        this.chapterItem[i].questItem[iQuest].slotBonus.SetActive(false);
                    }



                    // Display NoPotionQuest Logo
                    bool isNoPotionsQuest = false;
                    // Running or invalidated quests use the multiplier stored on their own
                    // instance and ignore the current event. Other quests follow the event: a
                    // first quest_id of "all" marks every quest, and otherwise the one-based key
                    // must appear in the list.
                    QuestManager.eQuestState state = Singleton<QuestManager>.Instance.GetQuestState(i, iQuest);
                    if (state == QuestManager.eQuestState.STARTED || state == QuestManager.eQuestState.INVALIDATE)
                    {
                        if (Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[iQuest].noPotionsQuestsMultiplier > 0)
                        {
                            isNoPotionsQuest = true;
                        }
                        else
                        {
                            isNoPotionsQuest = false;
                        }
                    }
                    else if (Singleton<EventManager>.Instance.mNoPotionsQuests != null && !Singleton<EventManager>.Instance.mNoPotionsQuests.IsEmpty)
                    {
                        if (Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray()[0] == "all")
                        {
                            isNoPotionsQuest = true;
                        }
                        else
                        {
                            string questKey = (i + 1) + "_" + (iQuest + 1);
                            if (Singleton<EventManager>.Instance.mNoPotionsQuests != null)
                            {
                                for (int k = 0; k < noPotionsQuests.Count; k++)
                                {
                                    if (noPotionsQuests[k] == questKey)
                                    {
                                        isNoPotionsQuest = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    this.chapterItem[i].questItem[iQuest].noPotion.SetActive(isNoPotionsQuest);

                    // Display Lootbox Emerald Bonus
                    if (Singleton<EventManager>.Instance.mEmeraldDropEvent != null && Singleton<PersistentDatasManager>.Instance.mQuestEmeraldCap != null)
                    {
                        // Requires both the event and the stored per-quest caps. emeraldToDrop is
                        // read per chapter and quest and defaults to false; a missing type
                        // defaults to "emerald", which selects the emerald label over the other
                        // one.
                        Bundle eventEmeraldDropData = Singleton<EventManager>.Instance.mEmeraldDropEvent;

                        bool emerald_event = eventEmeraldDropData["emeraldToDrop"][i][iQuest].AsBool(false);
                        this.chapterItem[i].questItem[iQuest].emeraldEvent.SetActive(emerald_event);
                        if (this.chapterItem[i].questItem[iQuest].emeraldEventName != null)
                        {
                            if (String.Compare(eventEmeraldDropData["type"].AsString("emerald"), "emerald") == 0)
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldEventName.text = LocalizationManager.GetTermTranslation("UI/TEXT_EMS_STORY");
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldEventName.text = LocalizationManager.GetTermTranslation("UI/TEXT_MINIS_STORY");
                            }
                        }

                        // Set the values
                        if (emerald_event)
                        {
                            // emeralds stays 0 unless the stored entry's eventID, which defaults
                            // to 0, equals the current event_id.
                            int emeralds = 0;
                            // We check if the event stored in the list is the same event as the current one
                            // Otherwise the content is from an other event
                            // Minis don't need to have same event since they are limited by period and not by volume
                            if ((Bundle)Singleton<PersistentDatasManager>.Instance.mQuestEmeraldCap[i][iQuest]["eventID"].AsInt(0) == eventEmeraldDropData["event_id"])
                            {
                                emeralds = Singleton<PersistentDatasManager>.Instance.mQuestEmeraldCap[i][iQuest]["emerald"];
                            }

                            // Values above 999 are shown in thousands with at most one decimal in
                            // the current culture. 1540 gives "1.5k", or "1,5k" where a comma is
                            // the separator; 1000 gives "1k" and 999 stays "999". The cap follows
                            // the same rule.
                            if (emeralds > 999)
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldDrop.text = string.Empty + (emeralds / 1000.0f).ToString("0.#", Utility.GetCurrentCultureInfo()) + "k";
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldDrop.text = string.Empty + emeralds;
                            }

                            if (Singleton<EventManager>.Instance.mEmeraldDropEvent["limit_cap"] > 999)
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldCap.text = string.Empty + (Singleton<EventManager>.Instance.mEmeraldDropEvent["limit_cap"].AsFloat(0) / 1000.0f).ToString("0.#", Utility.GetCurrentCultureInfo()) + "k";
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].emeraldCap.text = string.Empty + Singleton<EventManager>.Instance.mEmeraldDropEvent["limit_cap"];
                            }
                        }
                    }
                    else
                    {
                        // Without the event or the stored caps, the emerald badge is hidden
                        // outright.
                        this.chapterItem[i].questItem[iQuest].emeraldEvent.SetActive(false);
                    }

                    // A later quest unlocks when the previous quest in its chapter is completed.
                    // It becomes clickable at once but is only made visible while the chapter's
                    // accordion is open, and an unlocked quest that is not yet completed gets the
                    // notification. A locked quest is hidden and unclickable.
                    if (iQuest > 0) // Quest's display
                    {
                        if (chapter.quests[iQuest - 1].isCompleted == true) // If previous quest is completed
                        {
                            if (this.chapterItem[i].uiAccordionElement.isOn)
                            {
                                this.chapterItem[i].questItem[iQuest].gameObject.SetActive(true);
                                this.chapterItem[i].questItem[iQuest].action.interactable = true;
                            }
                            else
                            {
                                this.chapterItem[i].questItem[iQuest].action.interactable = true;
                            }

                            if (chapter.quests[iQuest].isCompleted == false) // If not completed yet, flag for new quest content
                            {
                                this.chapterItem[i].questItem[iQuest].notification.SetActive(true);
                            }
                        }
                        else // display as unknown
                        {
                            this.chapterItem[i].questItem[iQuest].gameObject.SetActive(false);
                            this.chapterItem[i].questItem[iQuest].action.interactable = false;
                        }
                    }
                    else
                    {
                        // The first quest of a shown chapter is always clickable, and its
                        // visibility follows the accordion's open state.
                        if (chapter.quests[iQuest].isCompleted == false)
                        {
                            this.chapterItem[i].questItem[iQuest].notification.SetActive(true);
                        }

                        bool isOpen = this.chapterItem[i].uiAccordionElement.isOn;
                        this.chapterItem[i].questItem[iQuest].gameObject.SetActive(isOpen);
                        this.chapterItem[i].questItem[iQuest].action.interactable = true;
                    }
                }
            }

            // Unity cannot start a coroutine on an inactive GameObject, so the height refresh is
            // only scheduled while the page is active.
            this.isReady = true;
            if (this.gameObject.activeSelf == true)
            {
                StartCoroutine(this.UpdateChapterHeight());
            }
        }



        /// <summary>
        /// After the wait, forces every chapter's accordion element to refresh. This relies on
        /// chapterItem holding every chapter, which CreateList ensures by building each chapter
        /// before the lock check can skip it.
        /// </summary>
        protected IEnumerator UpdateChapterHeight()
        {
            // Several frames to be sure elements are well positionned
            yield return null;
            yield return null;
            yield return null;
            yield return null;

            int nbrOfChapters = Singleton<QuestManager>.Instance.mUserQuests.Count;
            for (int iChapter = nbrOfChapters - 1; iChapter >= 0; iChapter--)
            {
                chapterItem[iChapter].uiAccordionElement.ForceRefresh();
            }
        }

        /// <summary>
        /// Shows the auto-quest counter only while autoQuest is positive, with the instance's quest
        /// count and the user's auto-loop maximum as separate texts, such as "3" and "10". The
        /// activeSelf checks avoid redundant SetActive calls on every tick.
        /// </summary>
        public void UpdateAutoQuestUI(QuestManager.ActualQuest actualQuest, QuestItem questItem)
        {
            // Auto Quest count
            if (actualQuest.autoQuest > 0)
            {
                if (!questItem.countQuestRoot.activeSelf)
                {
                    questItem.countQuestRoot.SetActive(true);
                }

                questItem.nbQuest.text = string.Empty + actualQuest.nbQuest;
                questItem.autoLoopMax.text = string.Empty + Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue();
            }
            else
            {
                if (questItem.countQuestRoot.activeSelf)
                {
                    questItem.countQuestRoot.SetActive(false);
                }
            }
        }



        /// <summary>
        /// Runs while isReady stays true and waits 0.1 seconds twice per pass, so the rush
        /// countdown and the quest timers refresh about every 0.2 seconds. When a finished auto
        /// quest still has loops left, it may ask QuestManager to reload the user quests.
        /// </summary>
        public IEnumerator UpdateTimer()
        {
            QuestManager.eQuestState questState = QuestManager.eQuestState.INITIAL;

            float timeStep = 0.1f;
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

            int itemCnt;

            while (this.isReady)
            {
                // The chapter count is captured before the first wait and is used for the quest
                // pass after it.
                itemCnt = Singleton<QuestManager>.Instance.mUserQuests.Count;
                bool needAQReload = false;

                if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count != 0)
                {
                    EventManager.DailyRush dailyRush = Singleton<EventManager>.Instance.mDailyRush[0];
                    // dr_end_date is milliseconds since the Unix epoch in UTC, so 86400000 would
                    // mean one day after the epoch.
                    DateTime endTimestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    endTimestamp = endTimestamp.AddMilliseconds(Convert.ToDouble(dailyRush.dr_end_date));

                    DateTime timestamp = System.DateTime.UtcNow;
                    TimeSpan tDelta = endTimestamp - timestamp;

                    if (!this.textBonusTimer.gameObject.activeSelf)
                    {
                        this.textBonusTimer.gameObject.SetActive(true);
                    }

                    // Only the largest unit is shown: 1 day 5 hours gives "1 day(s)", 3 hours 20
                    // minutes gives "03 hr(s)" and 45 minutes gives "45 min(s)". Once the end has
                    // passed, days and hours are no longer positive, so the minutes branch is
                    // used.
                    if (tDelta.Days > 0)
                    {
                        this.textBonusTimer.text = tDelta.Days + " day(s)";
                    }
                    else if (tDelta.Hours > 0)
                    {
                        this.textBonusTimer.text = tDelta.Hours.ToString("D2") + " hr(s)";
                    }
                    else
                    {
                        this.textBonusTimer.text = tDelta.Minutes.ToString("D2") + " min(s)";
                    }
                }

                yield return waitForSecs;

                // Uses the same unlock rule as CreateList, skipping quests in locked chapters and
                // quests whose predecessor is not completed, so only items that can be visible are
                // updated.
                for (int i =0;i<itemCnt;i++)
                {
                    QuestManager.UserQuestChapter chapter = Singleton<QuestManager>.Instance.mUserQuests[i];
                    if (i > 0)
                    {
                        if (!Singleton<QuestManager>.Instance.mUserQuests[i - 1].isCompleted)
                            continue;
                    }
                    for (int j = 0; j < chapter.quests.Count;j++)
                    {
                        if (j > 0)
                        {
                            if (!Singleton<QuestManager>.Instance.mUserQuests[i].quests[j-1].isCompleted)
                                continue;
                        }

                        QuestItem questItem = chapterItem[i].questItem[j];
                        QuestManager.ActualQuest actualQuest = Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j];

                        questState = Singleton<QuestManager>.Instance.GetQuestState(i, j);

                        // A started quest shows the auto-quest counter and a countdown; the
                        // end-quest text is set when the timer slot is first shown and is kept
                        // once the end time has passed.
                        if (questState == QuestManager.eQuestState.STARTED)
                        {
                            //Update AutoQuest UI
                            UpdateAutoQuestUI(actualQuest, questItem);


                            //Update Quest end-up countdown

                            if (!questItem.slotTimer.activeSelf)
                            {
                                questItem.slotTimer.SetActive(true);
                                questItem.time.text = LocalizationManager.GetTermTranslation("UI/TEXT_END_QUEST");
                            }


                            if (actualQuest.realEndTime > Singleton<GameManager>.Instance.mServerTime)
                            {
                                // endTime and mServerTime are treated as milliseconds: the floor
                                // of their difference divided by 1000 gives whole seconds, which
                                // are split into hours, minutes and seconds. 5400 seconds gives
                                // 1.5 hours, so the hours are 01, then 0.5 times 60 gives 30
                                // minutes with 0 seconds left, shown as "01:30:00".
                                int remainingTime = Mathf.FloorToInt((Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].endTime - Singleton<GameManager>.Instance.mServerTime) / 1000.0f);
                                float timeDiffH = (remainingTime) / 3600.0f;
                                int timeDiffHH = Mathf.FloorToInt(timeDiffH);

                                float timeDiffM = (timeDiffH - timeDiffHH) * 60;
                                int timeDiffMM = (int)Mathf.Floor(timeDiffM);

                                int timeDiffS = (int)((timeDiffM - timeDiffMM) * 60);
                                questItem.time.text = timeDiffHH.ToString("D2") + ":" + timeDiffMM.ToString("D2") + ":" + timeDiffS.ToString("D2");
                            }
                            else
                            {
                                questItem.time.text = LocalizationManager.GetTermTranslation("UI/TEXT_END_QUEST");

                                // the autoquest is still launched but the reward has not been claimed yet. So there's no rewards, the player can't launch another autoquest.
                                // In that case, we have to reload userQuests to know if a new autoquest instance has been successfully launched.
                                if (actualQuest.autoQuest > 0 && actualQuest.nbQuest < Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue())
                                {
                                    needAQReload = true;
                                }
                            }
                        }
                        else if (questState == QuestManager.eQuestState.INVALIDATE)
                        {
                            // An invalidated quest shows the end-quest text, rewritten only when
                            // it differs. It also shows the auto-quest counter, with the maximum
                            // overwritten by the current count so both texts read the same value.
                            if (!questItem.slotTimer.activeSelf)
                            {
                                questItem.slotTimer.SetActive(true);
                            }

                            if (questItem.slotTimer.activeSelf)
                            {
                                string textExpiredQuest = LocalizationManager.GetTermTranslation("UI/TEXT_END_QUEST");
                                if (questItem.time.text != textExpiredQuest)
                                {
                                    questItem.time.text = textExpiredQuest;
                                }
                            }

                            //Update AutoQuest UI
                            UpdateAutoQuestUI(actualQuest, questItem);

                            questItem.autoLoopMax.text = questItem.nbQuest.text;
                        }
                        else if (questState == QuestManager.eQuestState.ERROR)
                        {
                            // The error text is written only when the slot is first shown.
                            if (!questItem.slotTimer.activeSelf)
                            {
                                questItem.slotTimer.SetActive(true);
                                questItem.time.text = "ERROR";
                            }
                        }
                        else
                        {
                            // Any other state hides the timer and the auto-quest counter and
                            // clears the timer text.
                            if (questItem.slotTimer.activeSelf == true)
                            {
                                questItem.slotTimer.SetActive(false);
                                questItem.time.text = string.Empty;
                            }

                            if (questItem.countQuestRoot.activeSelf == true)
                            {
                                questItem.countQuestRoot.SetActive(false);
                            }
                        }
                    }
                }

                // A reload only starts when the gate is open. The callback reopens the gate only
                // if the load reports done, so after a failed load no new reload starts until
                // Enter resets the gate.
                if(needAQReload && canRefreshAQ){
                    canRefreshAQ = false;
                    Singleton<QuestManager>.Instance.loadUserQuests(delegate(bool isDone){
                        canRefreshAQ = isDone;
                    });
                }

                yield return waitForSecs;
            }
        }

        /// <summary>
        /// Moves the tutorial on: scrolling is frozen, quest 0 of chapter 0 becomes unclickable and
        /// quest 1 clickable, and the pointing hand replaces the character. It needs chapter 0 to
        /// be built with at least two quests.
        /// </summary>
        public void HideSecondTutoChar()
        {
            this.scrollListScript.GetComponent<ScrollRect>().enabled = false;

            this.chapterItem[0].questItem[0].action.interactable = false;
            this.chapterItem[0].questItem[1].action.interactable = true;

            this.secondTutoChar.gameObject.SetActive(false);

            this.secondTutoHand.SetActive(true);
        }

        public void ScrollToTop()
        {
            // In a ScrollRect, a vertical normalized position of 1 is the top of the content.
            this.scrollListScript.GetComponent<ScrollRect>().verticalNormalizedPosition = 1.0f;
        }

        public override void BackTrigger()
        {
            // Back is ignored while the page is not ready or is locked, and before tutorial step
            // TUTO_STEP_13; otherwise it returns to the home screen.
            if (isReady == false || isLocked())
                return;

            if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.TUTO_STEP_13)
                return;

            Singleton<NavigationManager>.Instance.GotoHomeScreen();
        }

    }
}
