/*
 * Drives the home screen page: it shows a rotating mercenary from the favourite team with its
 * stats, cycles three backgrounds with fades, and builds badges and event banners from the
 * managers' cached data. Enter resets the visuals, shows a mercenary and calls UpdateContent,
 * which recomputes the notifications, picks one featured event container by priority and fills the
 * chest and event timers. When the open animation ends, the UpdateTimer coroutine ticks about
 * every 0.9 seconds while the page is ready. Each tick refreshes the countdowns and starts
 * TransitionFade when the rotation countdown runs out. TransitionFade darkens the backgrounds and
 * character, switches background and mercenary, then brightens them again. The other public
 * methods are button handlers that open menus or popups, plus a rewarded-video flow that posts one
 * randomly chosen reward as a transaction.
 */
using System;
using System.Collections;
using Fabric.Crashlytics;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    ///     Display a listed menu on buttons. When you click on an item we move on the according screen
    /// </summary>
    public class HomeMenu : Page
    {
        /// <summary>
        /// Static scene name for this page, shared by all instances.
        /// </summary>
        public static string scene = "Page_HOME";

        /// <summary>
        /// Current version game display on the top right of the screen
        /// </summary>
        public Text version;

        /// <summary>
        /// Cloud effects, one per background, indexed by mCurrentBG. That index cycles 0, 1, 2, so
        /// the array needs at least three entries. TransitionFade turns on only the clouds of the
        /// background it switches to.
        /// </summary>
        public Animator[] cloudsFX;

        /// <summary>
        /// Confetti and the new-mercenary badge are shared by the featured hero pack check and the
        /// specials shop check in UpdateContent, and either check can switch them on.
        /// </summary>
        public GameObject confettisFX;
        public GameObject newMercAvailable;
        /// <summary>
        /// These texts tell which of the two offers is new: the hero pack or the specials shop.
        /// </summary>
        public GameObject packMercNewText;
        public GameObject specialNewText;

        /// <summary>
        /// Daily rush countdown text, rewritten on every UpdateTimer tick from the cached
        /// dr_end_date.
        /// </summary>
        public TMP_Text dailyRushTimeLeft;
        public GameObject dailyRushText;

        /// <summary>
        /// Shown when the daily_rush_id stored in the user data differs from the ID of the current
        /// daily rush.
        /// </summary>
        public GameObject dailyRushNotification;

        /// <summary>
        /// Each event has a container and a text showing whole days left. UpdateContent leaves at
        /// most one of the arena, raid, tower gates and score attack containers shown.
        /// </summary>
        public GameObject arenaContainer;
        public TMP_Text arenaEndstext;

        public GameObject towerGatesContainer;
        public TMP_Text towerGatesEndstext;

        public GameObject scoreAttackContainer;
        public TMP_Text scoreAttackEndstext;

        public GameObject raidContainer;
        public TMP_Text raidEndstext;

        public GameObject weaponfeatContainer;
        /// <summary>
        /// Countdown to whichever of the wood and gold chests opens sooner. Only that chest's icon
        /// is enabled.
        /// </summary>
        public TMP_Text weaponFeatChestTime;
        public Image weaponFeatWoodChest;
        public Image weaponFeatGoldChest;
        /// <summary>
        /// Moment the displayed chest opens. UpdateContent or Focus sets it, and every UpdateTimer
        /// tick compares it with currentTime.
        /// </summary>
        DateTime chestOpenDateTime;
        /// <summary>
        /// Time left until chestOpenDateTime. UpdateTimer compares its old seconds part with the
        /// new one and skips rewriting the text when they match.
        /// </summary>
        TimeSpan tDeltaChest;
        /// <summary>
        /// Clock used only for the chest countdown. UpdateContent reads it from UtcNow, then each
        /// UpdateTimer tick advances it by 0.9 seconds without rereading the real clock.
        /// </summary>
        DateTime currentTime;

        public GameObject moreEventsContainer;
        /// <summary>
        /// New marker, shown when any event's stored viewed ID differs from that event's current
        /// ID.
        /// </summary>
        public GameObject moreEventsNew;

        /// <summary>
        /// Badges for new pending allies or unread chat, unseen inbox messages, and completed
        /// achievements not yet in the last-seen list. All three are rebuilt on every
        /// UpdateContent.
        /// </summary>
        public GameObject friendsNotification;
        public GameObject inboxNotification;
        public GameObject achvmtNotification;

        public Text raidBossTime;
        //////////////////////////////////////////////////////////////////////////
        // SYSTEM BACKGROUND

        /// <summary>
        ///     Time in second before transition
        /// </summary>
        float mTimer = 5.0f;
        /// <summary>
        /// Time in second before transition start
        /// </summary>
        [Tooltip("Time before transition start")]
        public float mTimeBetweenTransition = 5.0f;

        /// <summary>
        /// Top and bottom background images owned by MenuManager. Enter fills these two entries,
        /// and TransitionFade fades them together.
        /// </summary>
        private Image[] BGS;

        /// <summary>
        ///     Current background index
        /// </summary>
        int mCurrentBG = 2;

        /// <summary>
        ///     Background name to switch
        /// </summary>
        public string[] BgNameToSwitch;

        /// <summary>
        /// Time in second for transition
        /// </summary>
        [Tooltip("Transition time")]
        public float mTransitionTime = 0.5f;

        /// <summary>
        ///     The timer transition.
        /// </summary>
        float mTimerTransition = 1;

        //////////////////////////////////////////////////////////////////////////
        // CHARACTER

        /// <summary>
        ///     The m character sprite.
        /// </summary>
        public Image characterSprite;

        /// <summary>
        ///     The character position when menu screen is opned
        /// </summary>
        private Vector3 characterStartPosition;

        /// <summary>
        ///     The character offset position
        /// </summary>
        public Vector3 mCharacterOffsetPosition;

        //////////////////////////////////////////////////////////////////////////
        //// STATS BAR and INFO
        ///
        public TMP_Text mercName;
        /// <summary>
        /// Stat panel filled by UpdateMercenaryStats. It is cleared to empty strings and default
        /// slider values when no mercenary can be shown.
        /// </summary>
        public TMP_Text mercJob;
        public TMP_Text mercLevel;
        public TMP_Text mercPower;
        public Image mercFaction;
        /// <summary>
        /// Effect layer that copies the faction sprite; it is set right after mercFaction.
        /// </summary>
        public Image mercFactionFX;
        public TMP_Text mercRarity;

        /// <summary>
        /// The sliders hold stats that include the equipped weapon's bonus. The texts beside them
        /// show the mercenary's own values.
        /// </summary>
        public Slider mercHPSlider;
        public TMP_Text mercHPText;

        public Slider mercATKSlider;
        public TMP_Text mercATKText;

        public Slider mercSPDSlider;
        public TMP_Text mercSPDText;

        public GameObject mercSlotStats;
        /// <summary>
        /// Triggered with PLAY each time a mercenary is shown, and with STOP when the close
        /// animation starts.
        /// </summary>
        public Animator mercStatsFactionAnim;
        /// <summary>
        /// Slot of the favourite team shown now, from 0 to 4. It starts at 0, so the first
        /// ShowNextMercenay checks slot 1 first.
        /// </summary>
        int mCurrentMercenaryIndex;

        /// <summary>
        ///     Auto Translate Speed by pixels/secondes
        /// </summary>
        [Tooltip("Auto Translate Speed by pixels/secondes")]
        public float autoTranslateSpeed = 300f;


        /// <summary>
        ///     Maximum pixles offset
        /// </summary>
        [Tooltip("Maximum pixles offset")]
        public float maxOffset = 50f;

        /// <summary>
        ///     Can be dragged.
        /// </summary>
        public bool canBeDragged;

        /// <summary>
        /// The drag direction.
        /// </summary>
        public enum eDragDirection
        {
            /// <summary>
            /// No drag: TransitionFade adds no drift and shows the next mercenary.
            /// </summary>
            NONE,
            /// <summary>
            /// Drifts the offset positive and shows the previous mercenary.
            /// </summary>
            RIGHT,
            /// <summary>
            /// Drifts the offset negative and shows the next mercenary.
            /// </summary>
            LEFT,
        };


        /// <summary>
        ///     The m clamp slider.
        /// </summary>
        public ClampSlider clampSlider;

        /// <summary>
        /// Ray effect animator, enabled in Enter and disabled in Awake and Leave.
        /// </summary>
        public Animator fxRays;
        /// <summary>
        /// Enabled only for characters whose merc_levitation equals 1.
        /// </summary>
        public Animator levitationAnimator;

        /// <summary>
        /// Shown only when the home ad placement has a video available. It is hidden as soon as
        /// playback starts.
        /// </summary>
        public GameObject buttonPlayAds;
        public Image iconAds;

        public GameObject missionHighlight;

        /// <summary>
        /// News highlight and its text. Both are shown when an unseen inbox message of type NEWS is
        /// among the newest twenty messages.
        /// </summary>
        public GameObject inboxNewsHighlight;
        public GameObject inboxNewsUpdateText;
        ///////////////////////////////////////////////////////////////////Heroe's day 
        public GameObject zoneHeroDay;
        /// <summary>
        /// Hero day period shown as a month/day range without a year.
        /// </summary>
        public Text heroDayPeriod;


        ///////////////////////////////////////////////////////////////////Power warps day 
        public GameObject powerWarpContainer;
        /// <summary>
        /// Power warps countdown text, rewritten on every UpdateTimer tick from the cached
        /// pw_end_date.
        /// </summary>
        public TMP_Text powerWarpTimeLeft;

        /// <summary>
        /// At most one of faction and profession is left shown. Profession is checked last, so it
        /// wins when both are set.
        /// </summary>
        public GameObject powerWarpFaction;
        public GameObject powerWarpProfession;
        public Image powerWarpFactionIcon;
        public Image powerWarpProfessionIcon;

        /// <summary>
        /// Shown on the first refresh that sees a new power warps event ID, then hidden on later
        /// refreshes.
        /// </summary>
        public GameObject powerWarpNotification;
        public TMPro.TMP_Text powerWarpBuffText;

        /// <summary>
        /// Friends tutorial hint. It is shown during the first three refreshes that see a tower
        /// gates event, or a raid whose config state is 1.
        /// </summary>
        public GameObject tutoContextuelFriends;
        /// <summary>
        /// Chapters hint, shown when any of the first three user quests is not completed.
        /// </summary>
        public GameObject tutoContextuelCompleteChapters;

        public GameObject giftsButton;
        /// <summary>
        /// Gift animation, shown on day 1 of an active daily login, or when a starter pack promo or
        /// a raid event exists.
        /// </summary>
        public GameObject giftsAnimation;

        /// <summary>
        /// Optional. When it is assigned, Focus reloads the global chat messages into it.
        /// </summary>
        public DisplayGlobalChatHistory chatHistory;

        /// <summary>
        /// Cached end dates of the daily rush and power warps, converted once so each UpdateTimer
        /// tick only subtracts UtcNow.
        /// </summary>
        DateTime dr_end_date;
        DateTime pw_end_date;


        /// <summary>
        ///     Awake this instance.
        /// </summary>
        public override void Awake()
        {
            // nameID is assigned before base.Awake, so the base already has the page name when it
            // runs.
            nameID = typeof(HomeMenu).Name;
            base.Awake();
            // Only the array is created here. Enter fills its two slots from MenuManager, which is
            // why the fade code null-checks them.
            BGS = new Image[2];
            // Effects, badges and the character sprite start hidden so nothing shows before Enter
            // and UpdateContent decide what to display.
            fxRays.enabled = false;
            characterSprite.sprite = null;
            confettisFX.SetActive(false);
            newMercAvailable.SetActive(false);
            packMercNewText.SetActive(false);
            specialNewText.SetActive(false);
            dailyRushNotification.SetActive(false);
            levitationAnimator.enabled = false;
            missionHighlight.SetActive(false);
            inboxNewsHighlight.SetActive(false);
            inboxNewsUpdateText.SetActive(false);
            tutoContextuelFriends.SetActive(false);
            tutoContextuelCompleteChapters.SetActive(false);
        }

        /// <summary>
        /// Drops the references to the MenuManager background images held in BGS.
        /// </summary>
        void OnDestroy()
        {
            // Anti memory leaks
            BGS[0] = null;
            BGS[1] = null;
        }

        public override void Leave()
        {
            // Undoes what Enter and TransitionFade left on screen: rays, character position and
            // sprite, levitation, current clouds, confetti and highlights.
            base.Leave();
            fxRays.enabled = false;
            // Restores the unshifted position so the next Enter reads it as
            // characterStartPosition. Without this, Update's offset would be applied on top of an
            // already shifted position.
            characterSprite.transform.localPosition = characterStartPosition;
            characterSprite.sprite = null;
            levitationAnimator.enabled = false;
            // Turns off the clouds of the current background. TransitionFade turns on the clouds
            // of the next one.
            cloudsFX[mCurrentBG].gameObject.SetActive(false);
            confettisFX.SetActive(false);
            missionHighlight.SetActive(false);
            inboxNewsHighlight.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();

            fxRays.enabled = true;
            version.text = Application.version;
            // Restarts the automatic rotation countdown that UpdateTimer decrements.
            mTimer = mTimeBetweenTransition;

            if (clampSlider != null)
            {
                // The clamp slider is optional and is reset to 0 only when assigned.
                clampSlider.Set(0);
            }

            // The background images come from MenuManager. BGS only borrows them, and OnDestroy
            // drops the references.
            BGS[0] = MenuManager.Instance.BgTop;
            BGS[1] = MenuManager.Instance.BgBottom;

            // Captured before any drift is applied, so Update's start-minus-offset placement
            // begins from the real resting place.
            characterStartPosition = characterSprite.transform.localPosition;
            canBeDragged = true;

            // Resets both backgrounds to opaque white, since a fade cut short by leaving may have
            // left them dimmed.
            for (int i = 0; i < 2; i++)
            {
                BGS[i].color = new Color(1, 1, 1, 1);
            }

            // Shows the background for mCurrentBG, which keeps the value the last transition left
            // it at.
            MenuManager.Instance.SwitchBackground(BgNameToSwitch[mCurrentBG]);
            
            // Each Enter advances to the next filled slot of the favourite team, so the shown
            // mercenary changes between visits.
            ShowNextMercenay();

            // Full color is restored only when a sprite was found; with no mercenary the sprite
            // stays null.
            if (characterSprite.sprite != null)
            {
                characterSprite.color = new Color(1, 1, 1, 1);
            }
            // Fills the badges and event banners. The per-tick timers start later, when the open
            // animation ends.
            UpdateContent();
        }


        public override void UpdateContent()
        {
            base.UpdateContent();
            // The gift animation is hidden first and switched back on near the end if a gift
            // condition holds.
            giftsAnimation.SetActive(false);

            // With no daily rush data, both the label and the countdown are hidden.
            if (EventManager.Instance.mDailyRush == null)
            {
                dailyRushTimeLeft.gameObject.SetActive(false);
                dailyRushText.gameObject.SetActive(false);
            }
            else
            {
                dailyRushTimeLeft.gameObject.SetActive(true);
                dailyRushText.gameObject.SetActive(true);
                // Only the first entry is used. Its end date is cached for UpdateTimer, and its ID
                // is compared with the last one the user saw.
                if (EventManager.Instance.mDailyRush.Count != 0)
                {
                    dr_end_date = Utility.FromUnixTime(EventManager.Instance.mDailyRush[0].dr_end_date);
                    if (PersistentDatasManager.Instance.userDatas["daily_rush_id"] != EventManager.Instance.mDailyRush[0].daily_rush_id)
                    {
                        dailyRushNotification.SetActive(true);
                    }
                    else
                    {
                        dailyRushNotification.SetActive(false);
                    }
                }
                else
                {
                    // An empty list hides the label and the notification but leaves the countdown
                    // object active.
                    dailyRushText.gameObject.SetActive(false);
                    dailyRushNotification.SetActive(false);
                }
            }

            // Friends badge: on if any pending ally's customId is missing from mLastAlliesPending,
            // or if the chat has unread messages.
            friendsNotification.SetActive(false);
            if(AlliesManager.Instance.mUserAlliesPending != null) {
                for (int i = 0, icount = AlliesManager.Instance.mUserAlliesPending.AsArray().Count; i < icount; i++) {
                    string id = AlliesManager.Instance.mUserAlliesPending[i]["customId"].AsString(null);
                    if(PersistentDatasManager.Instance.mLastAlliesPending.Contains(id) == false) {
                        friendsNotification.SetActive(true);
                        break;
                    }
                }
            }
            if(TchatManager.Instance.HaveUnreadMessage()) {
                friendsNotification.SetActive(true);
            }
            // The inbox badges start off and are rebuilt from the cached inbox, if one is loaded.
            inboxNotification.SetActive(false);
            inboxNewsHighlight.SetActive(false);
            inboxNewsUpdateText.SetActive(false);
            if(PersistentDatasManager.Instance.mUserInbox != null){
                int icount = PersistentDatasManager.Instance.mUserInbox.Count;
                if(icount > 0) {
                    // Only the newest twenty messages are scanned, from last to first.
                    int inboxCountLoad = 20;
                    // Example: with 35 messages, j runs from 34 down to 15; with 8 messages, from
                    // 7 down to 0.
                    for (int i = System.Math.Max(icount - inboxCountLoad, 0), j = icount - 1; j >= i ; j--) {
                        // A message is unseen when its ID is not in mLastInboxMessageIds. Any
                        // unseen message lights the inbox badge.
                        if(PersistentDatasManager.Instance.mLastInboxMessageIds.Contains((int)PersistentDatasManager.Instance.mUserInbox[j]["ID"]) == false) {
                            if(!inboxNotification.activeSelf) {
                                inboxNotification.SetActive(true);
                            }
                            // The first unseen NEWS message lights the news highlight and ends the
                            // scan. Unseen non-news messages let the scan continue.
                            if(PersistentDatasManager.Instance.mUserInbox[j]["type"] == "NEWS") {
                                inboxNewsHighlight.SetActive(true);
                                inboxNewsUpdateText.SetActive(true);
                                break;
                            }
                        }
                    }
                }
            }
            // Achievement badge: on for the first achievement whose user progress reaches 100 and
            // whose ID is not in mLastAchievementIds.
            achvmtNotification.SetActive(false);
            if(PersistentDatasManager.Instance.mAchievements != null)
            {
                int icount = PersistentDatasManager.Instance.mAchievements.Count;
                for (int i = 0; i < icount; i++)
                {
                    Bundle achievement = PersistentDatasManager.Instance.mAchievements[i];
                    // Achievements the user has no entry for are skipped.
                    if(PersistentDatasManager.Instance.mUserAchievements.ContainsKey((string)achievement["achiev_name"]) == false)
                    {
                        continue;
                    }
                    AchievementDefinition userAchievement = PersistentDatasManager.Instance.mUserAchievements[(string)achievement["achiev_name"]];
                    int progress = 0;
                    // Progress is truncated to a whole percent, so 0.999 gives 99 and does not
                    // count. Only exactly 100 does.
                    progress = (int)(userAchievement.Progress * 100);
                    if(progress == 100 && !PersistentDatasManager.Instance.mLastAchievementIds.Contains((int)achievement["achiev_id"])){
                        achvmtNotification.SetActive(true);
                        break;
                    }
                }
            }

            // START UPDATE EVENT DISPLAY
            bool arena = false;
            // Flags for the featured event choice below. Each is set when its manager holds an
            // event with a non-zero ID; for the chest, when a featured weapon exists.
            bool chest = false;
            bool towerGates = false;
            bool scoreAttack = false;
            bool raid = false;
            // Starts true and no branch here sets it false, so the more-events container is
            // activated on every refresh.
            bool moreEvents = true;

            Bundle cb = EventManager.Instance.mCastleBattle;
            // A castle battle counts as active only when its cb_id is not 0.
            if (cb != null && cb["cb_id"] != 0)
            {
                arena = true;
                DateTime endDate = Utility.FromUnixTime((long)cb["cb_end_date"]);
                TimeSpan timeDiff = endDate - DateTime.UtcNow;
                // Whole days left, truncated: 2 days and 23 hours shows 2.
                arenaEndstext.text = "" + timeDiff.Days;

				// Counts the refreshes that see this event, up to three, in PlayerPrefs. From the
				// fourth refresh on, the stored value stays at 3.
				if (PlayerPrefs.GetInt("CB_FRIENDS", 0) < 3) {
					int cb_friends_count = PlayerPrefs.GetInt("CB_FRIENDS", 0) + 1;
					PlayerPrefs.SetInt("CB_FRIENDS", cb_friends_count);
					PlayerPrefs.Save ();
				}
            }
            else
            {
            }

            //CONDITION POUR LE TOWER GATES EVENT
            if (TowerGatesManager.Instance.mTowerGatesEvent != null && TowerGatesManager.Instance.mTowerGatesEvent["event_id"] != 0) {
                towerGates = true;
				// The tower gates counter also shows the friends tutorial, but only while the
				// counter is below 3, so at most three refreshes show it.
				if (PlayerPrefs.GetInt("TG_FRIENDS", 0) < 3) {
					int count = PlayerPrefs.GetInt("TG_FRIENDS", 0) + 1;
					PlayerPrefs.SetInt("TG_FRIENDS", count);
					PlayerPrefs.Save();
					tutoContextuelFriends.SetActive(true);
				}
            } else {
                // Hidden here when absent. The priority chain below handles the case where it is
                // shown.
                towerGatesContainer.SetActive(false);
            }

            //CONDITION POUR LE SCORE ATTACK EVENT
            if (ScoreAttackManager.Instance.mScoreAttackEvent != null && ScoreAttackManager.Instance.mScoreAttackEvent["score_id"] != 0) {

                scoreAttack = true;
				if (PlayerPrefs.GetInt("SBS_FRIENDS", 0) < 3) {
					int score_friends_count = PlayerPrefs.GetInt("SBS_FRIENDS", 0) + 1;
					PlayerPrefs.SetInt("SBS_FRIENDS", score_friends_count);
					PlayerPrefs.Save();
				}
            } else {

            }

            if (RaidBossManager.Instance.mRaidBossEvent != null && RaidBossManager.Instance.mRaidBossEvent["raid_id"] != 0)
            {
                raid = true;
				// The raid counter advances, and the friends hint shows, only while the raid
				// config exists with state 1.
				if(RaidBossManager.Instance.mRaidBossConfig != null && RaidBossManager.Instance.mRaidBossConfig["state"] == 1  && PlayerPrefs.GetInt("RAID_BOSS_FRIENDS", 0) < 3) {
					int rb_friends_count = PlayerPrefs.GetInt("RAID_BOSS_FRIENDS", 0) + 1;
					PlayerPrefs.SetInt("RAID_BOSS_FRIENDS", rb_friends_count);
					PlayerPrefs.Save();
					tutoContextuelFriends.SetActive(true);
				}
            }
            else
            {
                raidContainer.SetActive(false);
            }

            // Starts the chest clock from real time. UpdateTimer then advances it in fixed steps.
            currentTime = DateTime.UtcNow;
            if (EventManager.Instance.mWeaponFeatured != null)
            {
                chest = true;
                bool requestSave=false;
                // A zero or missing stored open time is set to now, so a first-time player waits a
                // full timer before either chest opens.
                if(PersistentDatasManager.Instance.userDatas["lastTimeOpen_wood_chest"].AsLong(0) == 0) {
                    PersistentDatasManager.Instance.userDatas["lastTimeOpen_wood_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                    requestSave = true;
                }
                if(PersistentDatasManager.Instance.userDatas["lastTimeOpen_gold_chest"].AsLong(0) == 0) {
                    PersistentDatasManager.Instance.userDatas["lastTimeOpen_gold_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                    requestSave = true;
                }
                // Saves only when one of the two timestamps was just initialized.
                if( requestSave) {
                    PersistentDatasManager.Instance.SaveUserDatas();
                }

                DateTime endDate = Utility.FromUnixTime((long)(EventManager.Instance.mWeaponFeatured["end_date"]));
                TimeSpan timeDiff = endDate - DateTime.UtcNow;

                // Open time is the last open time plus the timer in minutes converted to
                // milliseconds. A 30 minute timer adds 30 * 60 * 1000 = 1,800,000.
                DateTime ch1 = Utility.FromUnixTime(PersistentDatasManager.Instance.userDatas["lastTimeOpen_wood_chest"].AsLong(0) + EventManager.Instance.mWeaponFeatured["timer_wood_chest"].AsLong(0) * 60 * 1000); // in ms
                DateTime ch2 = Utility.FromUnixTime(PersistentDatasManager.Instance.userDatas["lastTimeOpen_gold_chest"].AsLong(0) + EventManager.Instance.mWeaponFeatured["timer_gold_chest"].AsLong(0) * 60 * 1000); // in ms

                // Shows the chest that opens sooner. When ch1 > ch2 the gold chest is sooner; on a
                // tie the wood chest is shown.
                if (ch1 > ch2)
                {
                    tDeltaChest = ch2 - currentTime;
                    chestOpenDateTime = ch2;
                    weaponFeatGoldChest.enabled = true;
                    weaponFeatWoodChest.enabled = false;
                }
                else
                {
                    tDeltaChest = ch1 - currentTime;
                    chestOpenDateTime = ch1;
                    weaponFeatGoldChest.enabled = false;
                    weaponFeatWoodChest.enabled = true;                    
                }

                // Shows the ready text once the open time is reached. Otherwise the largest
                // non-zero unit decides the format.
                if (chestOpenDateTime <= currentTime)
                {
                    weaponFeatChestTime.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
                } else
                {
                    // Examples: 1 day 3 hours gives "1 day(s)"; 2 hours 5 minutes gives "02h
                    // 05min"; 4 minutes 7 seconds gives "4m, 7s".
                    if (tDeltaChest.Days > 0)
                    {
                        weaponFeatChestTime.text = tDeltaChest.Days + " day(s)";
                    }
                    else if (tDeltaChest.Hours > 0)
                    {
                        weaponFeatChestTime.text = tDeltaChest.Hours.ToString("D2") + "h " + tDeltaChest.Minutes.ToString("D2") + "min";
                    }
                    else
                    {
                        weaponFeatChestTime.text = tDeltaChest.Minutes + "m, " + tDeltaChest.Seconds + "s";
                    }
                }
            } else
            {
                // With no featured weapon, the chest container is hidden.
                weaponfeatContainer.SetActive(false);
            }

            // Emerald drop and quest drop events are reached only through the more-events
            // container.
            if (EventManager.Instance.mEmeraldDropEvent != null || EventManager.Instance.mQuestDropEvent != null)
            {
                moreEvents = true;
            }

            if (moreEvents)
            {
                moreEventsContainer.SetActive(true);
            }
            // CURRENT EVENT DISPLAY
            if (arena)
            {
                // Castle battle has top priority. Only its container is shown, and any other
                // active event or chest is reached through the more-events container.
                arenaContainer.SetActive(true);
                towerGatesContainer.SetActive(false);
                scoreAttackContainer.SetActive(false);
                raidContainer.SetActive(false);
                if (towerGates || scoreAttack || raid || chest)
                {
                    moreEventsContainer.SetActive(true);
                }
            }
            else if(raid)
            {
                // Raid comes second. Its days left are computed only here, when it is the featured
                // event.
                raidContainer.SetActive(true);
                DateTime endDate = Utility.FromUnixTime((long)RaidBossManager.Instance.mRaidBossEvent["rb_end_date"]);
                TimeSpan timeDiff = endDate - DateTime.UtcNow;
                raidEndstext.text = "" + timeDiff.Days;

                arenaContainer.SetActive(false);
                towerGatesContainer.SetActive(false);
                scoreAttackContainer.SetActive(false);
                raidContainer.SetActive(true);
                if (chest)
                {
                    moreEventsContainer.SetActive(true);
                }
            } else if (towerGates)
            {
                // Tower gates come third. Each branch shows its own container, hides the others
                // and writes its own days-left text.
                towerGatesContainer.SetActive(true);
                DateTime endDate = Utility.FromUnixTime((long)TowerGatesManager.Instance.mTowerGatesEvent["end_date"]);
                TimeSpan timeDiff = endDate - DateTime.UtcNow;
                towerGatesEndstext.text = "" + timeDiff.Days;

                arenaContainer.SetActive(false);
                towerGatesContainer.SetActive(true);
                scoreAttackContainer.SetActive(false);
                raidContainer.SetActive(false);
                if (scoreAttack || raid || chest)
                {
                    moreEventsContainer.SetActive(true);
                }
            } else if (scoreAttack)
            {
                // Score attack is featured only when no arena, raid or tower gates event is
                // active.
                scoreAttackContainer.SetActive(true);
                DateTime endDate = Utility.FromUnixTime((long)ScoreAttackManager.Instance.mScoreAttackEvent["sa_end_date"]);
                TimeSpan timeDiff = endDate - DateTime.UtcNow;
                scoreAttackEndstext.text = "" + timeDiff.Days;

                arenaContainer.SetActive(false);
                towerGatesContainer.SetActive(false);
                scoreAttackContainer.SetActive(true);
                raidContainer.SetActive(false);
                if (raid || chest)
                {
                    moreEventsContainer.SetActive(true);
                }
            }

            //// DISPLAY A NEW MARKER FOR NEW EVENT
            if (PersistentDatasManager.Instance.userDatas != null)
            {
                // The marker is rebuilt each refresh. Any one event whose current ID differs from
                // its stored viewed ID turns it on.
                moreEventsNew.SetActive(false);
                int viewedEventID = PersistentDatasManager.Instance.userDatas["tower_gates_Viewed_ID"].AsInt(0);
                if (TowerGatesManager.Instance.mTowerGatesEvent != null && viewedEventID != TowerGatesManager.Instance.mTowerGatesEvent["event_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

                viewedEventID = PersistentDatasManager.Instance.userDatas["score_attack_Viewed_ID"].AsInt(0);
                // Falls back to an older key name when the newer one holds 0. Castle battle does
                // the same below.
                if(viewedEventID == 0) {
                    viewedEventID = PersistentDatasManager.Instance.userDatas["scoreAttackViewed_ID"].AsInt(0);
                }
                if (ScoreAttackManager.Instance.mScoreAttackEvent != null && viewedEventID != ScoreAttackManager.Instance.mScoreAttackEvent["score_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

                viewedEventID = PersistentDatasManager.Instance.userDatas["emerald_drop_Viewed_ID"].AsInt(0);
                if(EventManager.Instance.mEmeraldDropEvent != null && viewedEventID != EventManager.Instance.mEmeraldDropEvent["event_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

                viewedEventID = PersistentDatasManager.Instance.userDatas["quest_drop_Viewed_ID"].AsInt(0);
                if (EventManager.Instance.mQuestDropEvent != null && viewedEventID != EventManager.Instance.mQuestDropEvent["event_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

                if (EventManager.Instance.mWeaponFeatured != null && PersistentDatasManager.Instance.userDatas["weapon_featured_Viewed_ID"].AsInt(0) != EventManager.Instance.mWeaponFeatured["event_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

                viewedEventID = PersistentDatasManager.Instance.userDatas["castle_battle_Viewed_ID"].AsInt(0);
                if( viewedEventID == 0) {
                    viewedEventID = PersistentDatasManager.Instance.userDatas["castleBattleViewed_ID"].AsInt(0);
                }
                if(cb != null && viewedEventID != cb["cb_id"].AsInt(0))
                {
                    moreEventsNew.SetActive(true);
                }

            }
          
            // Confetti and the badge are reset before the two offer checks. Either check can then
            // turn them on, and neither turns the other's off.
            confettisFX.SetActive(false);
            newMercAvailable.SetActive(false);
            // Offers are announced only once the tutorial has reached the buy menu step.
            if (EventManager.Instance.mHeroPackFeatured != null && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.BUY_MENU_PAGE)
            {
                if (PersistentDatasManager.Instance.userDatas["hero_pack_featured_id"] != EventManager.Instance.mHeroPackFeatured.feat_pack_id)
                {
                    confettisFX.SetActive(true);
                    newMercAvailable.SetActive(true);                    
                    packMercNewText.SetActive(true);
                } else {
                    packMercNewText.SetActive(false);
                }                
            } else {
                packMercNewText.SetActive(false);
            }

            // logic hack who need to be smarter
            if (EventManager.Instance.mSpecialsShop != null && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.BUY_MENU_PAGE) {
                if (PersistentDatasManager.Instance.userDatas["special_id"] != (int)EventManager.Instance.mSpecialsShop["specials_id"]) {
                    confettisFX.SetActive(true);
                    newMercAvailable.SetActive(true);
                    specialNewText.SetActive(true);
                } else {
                    specialNewText.SetActive(false);
                }
            } else {
                specialNewText.SetActive(false);
            }

            if(EventManager.Instance.mHeroDay != null && TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.BUY_MENU_PAGE)
            {
                // Milliseconds since the Unix epoch. They are compared with the hero day start and
                // promo end, which use the same unit.
                System.TimeSpan dif = DateTime.UtcNow - Utility.unixStartDateTime;
                
                // The zone is shown for start <= now < promo end.
                if (dif.TotalMilliseconds >= EventManager.Instance.mHeroDay.hd_pack_start_date && dif.TotalMilliseconds < EventManager.Instance.mHeroDay.hd_promo_pack_end_date)
                {
                    zoneHeroDay.SetActive(true);
                    DateTime tmp1 = Utility.FromUnixTime(EventManager.Instance.mHeroDay.hd_pack_start_date);
                    DateTime tmp2 = Utility.FromUnixTime(EventManager.Instance.mHeroDay.hd_promo_pack_end_date);
                    // Example: March 14 to March 21 gives "3/14-3/21".
                    heroDayPeriod.text = string.Format("{0}/{1}-{2}/{3}", tmp1.Month, tmp1.Day, tmp2.Month, tmp2.Day);
                }
                else
                {
                    zoneHeroDay.SetActive(false);
                }
            }
            else
            {
                zoneHeroDay.SetActive(false);
            }

            if (raid)
            {
                // Skips CheckEventsReward when a super, extreme or revenge raid has not been
                // viewed yet, no popup is open and the raid config state is 1. In every other
                // case, including when no raid is active, the reward check runs.
                if (((RaidBossManager.Instance.mRaidBossEvent["super"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_SUPER_VIEWED", 0) == 0) ||
                (RaidBossManager.Instance.mRaidBossEvent["extreme"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_EXTREME_VIEWED", 0) == 0) ||
                (RaidBossManager.Instance.mRaidBossEvent["revenge"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_REVENGE_VIEWED", 0) == 0)) && (MenuManager.Instance.CurrentPopup == null && RaidBossManager.Instance.mRaidBossConfig != null && RaidBossManager.Instance.mRaidBossConfig["state"].AsInt(0) == 1)){
                    // No notification needed
                } else {
                    GameManager.Instance.CheckEventsReward();
                }
            } else {
                GameManager.Instance.CheckEventsReward();
            }
            
            // Power Warps
            if (EventManager.Instance.mPowerWarpsEvent == null)
            {
                // The power warps block runs only when its container is assigned.
                if (powerWarpContainer != null) {
                    powerWarpContainer.SetActive(false);
                    powerWarpTimeLeft.gameObject.SetActive(false);                    
                    powerWarpFaction.gameObject.SetActive(false);
                    powerWarpProfession.gameObject.SetActive(false);
                }
            }
            else
            {
                
                if (powerWarpContainer != null)
                {
                    powerWarpContainer.SetActive(true);
                    powerWarpTimeLeft.gameObject.SetActive(true);
                    if (EventManager.Instance.mPowerWarpsEvent["faction"].AsString("NONE") != "NONE") {
                        powerWarpFaction.SetActive(true);
                        powerWarpProfession.SetActive(false);
                        // The faction icon index comes from Utility.factionMapping, giving a
                        // sprite name of PICTO_FACTION_ plus that index.
                        int index =  Utility.factionMapping[EventManager.Instance.mPowerWarpsEvent["faction"]];
                        powerWarpFactionIcon.sprite = ResourceManager.Instance.GetSprite("PICTO_FACTION_" + index);
                    }
                    // Checked after faction, so a set profession hides the faction icon.
                    if (EventManager.Instance.mPowerWarpsEvent["profession"].AsString("NONE") != "NONE") {
                        powerWarpFaction.SetActive(false);
                        powerWarpProfession.SetActive(true);
                        int index =  Utility.professionMapping[EventManager.Instance.mPowerWarpsEvent["profession"]];
                        powerWarpProfessionIcon.sprite = ResourceManager.Instance.GetSprite("PICTO_JOB_" + index);
                    }
                    // The multiplier is compared as a float, so 1.5 counts as above 1. When both
                    // ATK and HP are above 1, HP overwrites ATK.
                    if (EventManager.Instance.mPowerWarpsEvent["ATK_multiplier"].AsFloat(0) > 1) {
                        powerWarpBuffText.text = "ATK x" + Utility.FloatToString(EventManager.Instance.mPowerWarpsEvent["ATK_multiplier"].AsFloat(0), 1);
                    }
                    if (EventManager.Instance.mPowerWarpsEvent["HP_multiplier"].AsFloat(0) > 1) {
                        powerWarpBuffText.text = "HP x" + Utility.FloatToString(EventManager.Instance.mPowerWarpsEvent["HP_multiplier"].AsFloat(0), 1);
                    }
                    // Cached here and at the start of UpdateTimer for the per-tick countdown.
                    pw_end_date = Utility.FromUnixTime((long)EventManager.Instance.mPowerWarpsEvent["end_date"]);

                    // On first sight, the event ID is stored in userDatas without saving. The
                    // notification shows on this refresh only, because the next refresh finds the
                    // IDs equal.
                    if (PersistentDatasManager.Instance.userDatas["power_warps_Viewed_ID"].AsInt(0) != EventManager.Instance.mPowerWarpsEvent["event_id"].AsInt(0))
                    {
                        PersistentDatasManager.Instance.userDatas["power_warps_Viewed_ID"] = EventManager.Instance.mPowerWarpsEvent["event_id"].AsInt(0);
                        powerWarpNotification.SetActive(true);
                    }
                    else {
                        powerWarpNotification.SetActive(false);
                    }
                }
            }
            // Daily login gifts animate only when the current day ID is 1. mDailyLoginSuccess is
            // read whenever an active daily login exists.
            if ( EventManager.Instance.mDailyLogin != null 
                 && EventManager.Instance.mDailyLogin["daily_login_id"] != 0 
                 && EventManager.Instance.mDailyLoginSuccess["current_day_id"] == 1) {
                giftsAnimation.SetActive(true);
            }else if ( EventManager.Instance.mStarterPackPromo != null 
                               || RaidBossManager.Instance.mRaidBossEvent != null)
            {
                giftsAnimation.SetActive(true);
            }
            // The gifts button is shown on every refresh; only its animation depends on the
            // conditions above.
            giftsButton.SetActive(true);


            
            // Reads mUserQuests[0] to [2], so the list needs at least three entries. Once shown,
            // the hint is not hidden by this method.
            for (int i = 0; i < 3; i++) {
                if (!QuestManager.Instance.mUserQuests[i].isCompleted)
                {
                    tutoContextuelCompleteChapters.SetActive(true);
                    break;
                }
            }


            // Ad availability is checked again in Focus, since it can change while the page is
            // open.
            buttonPlayAds.SetActive(AdsManager.Instance.IsVideoAvailable(AdsManager.eZoneName.HomePlacement));
            
        }
        /// <summary>
        /// On focus this instance.
        /// </summary>
        public override void Focus(bool _focus)
        {
            // Only regaining focus does any work here; losing focus just calls the base.
            base.Focus(_focus);
            if (_focus)
            {
                buttonPlayAds.SetActive(AdsManager.Instance.IsVideoAvailable(AdsManager.eZoneName.HomePlacement));
                if (EventManager.Instance.mWeaponFeatured != null)
                {
                    DateTime endDate = Utility.FromUnixTime((long)(EventManager.Instance.mWeaponFeatured["end_date"]));
                    TimeSpan timeDiff = endDate - DateTime.UtcNow;

                    // Same chest selection and formatting as UpdateContent. It uses the stored
                    // currentTime rather than reading the clock again.
                    DateTime ch1 = Utility.FromUnixTime(PersistentDatasManager.Instance.userDatas["lastTimeOpen_wood_chest"].AsLong(0) + EventManager.Instance.mWeaponFeatured["timer_wood_chest"].AsLong(0) * 60 * 1000); // in ms
                    DateTime ch2 = Utility.FromUnixTime(PersistentDatasManager.Instance.userDatas["lastTimeOpen_gold_chest"].AsLong(0) + EventManager.Instance.mWeaponFeatured["timer_gold_chest"].AsLong(0) * 60 * 1000); // in ms
                    if (ch1 > ch2)
                    {
                        tDeltaChest = ch2 - currentTime;
                        chestOpenDateTime = ch2;
                        weaponFeatGoldChest.enabled = true;
                        weaponFeatWoodChest.enabled = false;
                    }
                    else
                    {
                        tDeltaChest = ch1 - currentTime;
                        chestOpenDateTime = ch1;
                        weaponFeatGoldChest.enabled = false;
                        weaponFeatWoodChest.enabled = true;                        
                    }

                    if (chestOpenDateTime <= currentTime)
                    {
                        weaponFeatChestTime.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
                    }
                    else
                    {
                        if (tDeltaChest.Days > 0)
                        {
                            weaponFeatChestTime.text = tDeltaChest.Days + " day(s)";
                        }
                        else if (tDeltaChest.Hours > 0)
                        {
                            weaponFeatChestTime.text = tDeltaChest.Hours.ToString("D2") + "h " + tDeltaChest.Minutes.ToString("D2") + "min";
                        }
                        else
                        {
                            weaponFeatChestTime.text = tDeltaChest.Minutes + "m, " + tDeltaChest.Seconds + "s";
                        }
                    }
                } else
                {
                    weaponfeatContainer.SetActive(false);
                }
                // Reloads the global chat history asynchronously, with chatHistory.UpdateContent
                // as the callback.
                if(chatHistory != null)
                {
                    TchatManager.Instance.LoadLatestMessages("Global", chatHistory.UpdateContent);
                }
            }
        }

        /// <summary>
        /// Per-tick refresher started by AnimationOpenEnded. It loops while isReady is true and
        /// updates the daily rush, power warps, chest countdown and rotation timer.
        /// </summary>
        private IEnumerator UpdateTimer()
        {
            // One wait object is reused for every tick. 0.9 seconds is also the step added to
            // currentTime and removed from mTimer below.
            WaitForSeconds wait1Secs = new WaitForSeconds(0.9f);

            // Caches the end dates once at start. UpdateContent may overwrite them later.
            if ( EventManager.Instance.mDailyRush != null && EventManager.Instance.mDailyRush.Count != 0)
            {
                dr_end_date = Utility.FromUnixTime(EventManager.Instance.mDailyRush[0].dr_end_date);
            }
            if (EventManager.Instance.mPowerWarpsEvent != null)
            {
                pw_end_date = Utility.FromUnixTime((long)EventManager.Instance.mPowerWarpsEvent["end_date"]);
            }

            // UPDATE TIMER
            while (isReady)
            {
                // DAILY RUSH
                if (EventManager.Instance.mDailyRush != null)
                {
                    if (EventManager.Instance.mDailyRush.Count != 0)
                    {
                        // This countdown reads the real clock. Examples: 1 day 2 hours shows "1
                        // day(s)"; 3 hours shows "03 hr(s)"; 45 minutes shows "45 min(s)".
                        TimeSpan _remainingSeconds = dr_end_date - DateTime.UtcNow;

                        if (_remainingSeconds.Days > 0)
                        {
                            dailyRushTimeLeft.text = _remainingSeconds.Days + " day(s)";
                        }
                        else if (_remainingSeconds.Hours > 0)
                        {
                            dailyRushTimeLeft.text = _remainingSeconds.Hours.ToString("D2") + " hr(s)";
                        }
                        else
                        {
                            dailyRushTimeLeft.text = _remainingSeconds.Minutes.ToString("D2") + " min(s)";
                        }

                        // Re-shows the label and countdown if they were hidden, for example after
                        // the list was empty.
                        if (!dailyRushText.gameObject.activeSelf)
                        {
                            dailyRushText.gameObject.SetActive(true);
                            dailyRushTimeLeft.gameObject.SetActive(true);
                        }
                    }
                    else if (dailyRushText.gameObject.activeSelf)
                    {
                        dailyRushText.gameObject.SetActive(false);
                        dailyRushTimeLeft.gameObject.SetActive(false);
                    }
                }
                else if (dailyRushText.gameObject.activeSelf)
                {
                    dailyRushText.gameObject.SetActive(false);
                    dailyRushTimeLeft.gameObject.SetActive(false);
                }

                // POWERWARPS
                if (powerWarpContainer != null) {                
                    // The container follows, on every tick, whether a power warps event exists.
                    if (EventManager.Instance.mPowerWarpsEvent != null)
                    {
                        TimeSpan _remainingSeconds = pw_end_date - DateTime.UtcNow;
                        if (_remainingSeconds.Days > 0)
                        {
                            powerWarpTimeLeft.text = _remainingSeconds.Days + " day(s)";
                        }
                        else if (_remainingSeconds.Hours > 0)
                        {
                            powerWarpTimeLeft.text = _remainingSeconds.Hours.ToString("D2") + " hr(s)";
                        }
                        else
                        {
                            powerWarpTimeLeft.text = _remainingSeconds.Minutes.ToString("D2") + " min(s)";
                        }
                        if (!powerWarpContainer.gameObject.activeSelf)
                        {
                            powerWarpContainer.gameObject.SetActive(true);
                        }
                    }
                    else if (powerWarpContainer.gameObject.activeSelf)
                    {
                        powerWarpContainer.gameObject.SetActive(false);
                    }
                }
                // WEAPON FEATURED CHEST
                yield return wait1Secs;
                // The chest clock advances by the wait length instead of being reread, so it moves
                // only with the ticks of this coroutine.
                currentTime = currentTime.AddSeconds(0.9f);
                if (chestOpenDateTime <= currentTime)
                {
                    weaponFeatChestTime.text = LocalizationManager.GetTermTranslation("UI/TEXT_CHEST_READY");
                }
                else
                {
                    int oldSecond = tDeltaChest.Seconds;
                    tDeltaChest = chestOpenDateTime - currentTime;
                    // The text is rewritten only when the seconds part changes.
                    if (tDeltaChest.Seconds!= oldSecond)
                    {
                        if (tDeltaChest.Days > 0)
                        {
                            weaponFeatChestTime.text = tDeltaChest.Days + " day(s)";
                        }
                        else if (tDeltaChest.Hours > 0)
                        {
                            weaponFeatChestTime.text = tDeltaChest.Hours.ToString("D2") + "h " + tDeltaChest.Minutes.ToString("D2") + "min";
                        }
                        else
                        {
                            weaponFeatChestTime.text = tDeltaChest.Minutes + "m, " + tDeltaChest.Seconds + "s";
                        }
                    }
                }


                // HOME ROTATION MERCENARY
                if (canBeDragged && isReady)
                {
                    // With mTimeBetweenTransition at 5, mTimer goes 4.1, 3.2, 2.3, 1.4, 0.5, -0.4.
                    // The sixth tick starts the fade, about 5.4 seconds in.
                    mTimer -= 0.9f;
                    if (mTimer <= 0)
                    {
                        // Reset before the fade starts, and again by TransitionFade when it ends.
                        mTimer = mTimeBetweenTransition;
                        StartCoroutine(TransitionFade());
                    }
                }
            }
        }

        /// <summary>
        /// Update this instance.
        /// </summary>
        public override void Update()
        {
            base.Update();
            // Once ready, the sprite is placed at its start position minus
            // mCharacterOffsetPosition every frame. A positive x offset therefore moves it toward
            // negative x.
            if (!isReady)
            {
                return;
            }
            
            // no slide anymore
            characterSprite.transform.localPosition = characterStartPosition - mCharacterOffsetPosition;
        }

        /// <summary>
        /// Manages the transition fade.
        /// </summary>
        /// <returns>The transition fade.</returns>
        public IEnumerator TransitionFade(eDragDirection direction = eDragDirection.NONE)
        {
            // Clearing canBeDragged stops UpdateTimer from starting another transition until this
            // one ends.
            canBeDragged = false;
            mTimerTransition = mTransitionTime;
            Color color = new Color(1, 1, 1);


            //// Manage direction
            float offsetDirection = 0;
            // A drag gives the character a horizontal drift of autoTranslateSpeed pixels per
            // second. At 300 over a 0.5 second fade, it moves 150 pixels.
            if (direction == eDragDirection.RIGHT)
            {
                offsetDirection =  autoTranslateSpeed;
            } else if (direction == eDragDirection.LEFT)
            {
                offsetDirection = - autoTranslateSpeed;
            }


            // Fade-out: brightness is the remaining time over mTransitionTime. With 0.5 seconds,
            // at 0.25 seconds left the backgrounds and character are at half brightness. Leaving
            // the page ends the loop early.
            while (mTimerTransition > 0 && IsOpen)
            {
                mTimerTransition -= Time.deltaTime;
                float colors = mTimerTransition/mTransitionTime ;

                for (int i = 0; i < 2; i++)
                {
                    color.r = colors;
                    color.g = colors;
                    color.b = colors;

                    if (BGS[i] != null)
                    {
                        BGS[i].color = color;
                    }
                }

                characterSprite.color = color;
                mCharacterOffsetPosition.x += offsetDirection * Time.deltaTime;
                yield return null;
            }
            // Switches off the old clouds and advances the background index through 0, 1, 2 and
            // back to 0. mCurrentBG starts at 2, so the first transition goes to 0. The index
            // moves even if the page has closed.
            cloudsFX[mCurrentBG].gameObject.SetActive(false);
            mCurrentBG = (mCurrentBG + 1) % 3;
            // A page closed mid-fade stops here, without switching background or mercenary.
            // AnimationClosedEnded restores the colors.
            if (IsOpen == false)
            {
                yield break;
            }

            MenuManager.Instance.SwitchBackground(BgNameToSwitch[mCurrentBG]);
            cloudsFX[mCurrentBG].gameObject.SetActive(true);
            // Dragging right goes back one slot; no direction or a left drag goes forward.
            if (direction == eDragDirection.RIGHT)
            {
                ShowPreviousMercenary();
            } else
            {
                ShowNextMercenay();
            }
    
            // Fade-in adds frame time back until the timer reaches 1. Brightness is again the
            // timer over mTransitionTime.
            while (mTimerTransition < 1 && IsOpen)
            {
                mTimerTransition += Time.deltaTime;
                float colors = mTimerTransition / mTransitionTime;

                for (int i = 0; i < 2; i++)
                {
                    color.r = colors;
                    color.g = colors;
                    color.b = colors;

                    if (BGS[i] != null)
                    {
                        BGS[i].color = color;
                    }
                }
                characterSprite.color = color;
                yield return null;
            }

            // Re-enables the rotation countdown, clears the drift offset and restarts the
            // countdown from its full length.
            canBeDragged = true;
            mCharacterOffsetPosition.x = 0;
            mTimer = mTimeBetweenTransition;
            if (IsOpen == false)
            {
                yield break;
            }
        }


        /// <summary>
        ///     Shows the next mercenay.
        /// </summary>
        public void ShowNextMercenay()
        {
            // Find Favorite Team Charater
            PersistentDatasManager.Team team = PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.isFavourite == true);
            // Shows the favourite team's next filled slot. A slot holding -1 is empty.
            PersistentDatasManager.Mercenary mercenary = null;

            int ID = -1;
            int maxAttempts = 5;
            // At most five steps around the five slots. Example: index 3 with slots [-1, 12, -1,
            // -1, -1] tries 4, then 0, then 1, and stops on ID 12. If every slot is -1, ID stays
            // -1.
            while (ID == -1 && maxAttempts > 0)
            {
                --maxAttempts;
                mCurrentMercenaryIndex = (mCurrentMercenaryIndex + 1) % 5;
                ID = team.slots[mCurrentMercenaryIndex];
            }

            // Looks up the user mercenary by the slot's ID. For -1 it finds nothing unless a
            // mercenary has that ID.
            mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find(Item => Item.ID == ID);

            
            // IF NO MERCENARY TAKE A RANDON MERC
            if (mercenary == null)
            {
                // Fallback: a random activated mercenary, chosen by flooring a random float
                // between 0 and the count. With none activated, mercenary stays null and the stats
                // are cleared.
                List<PersistentDatasManager.Mercenary> mercenaries = PersistentDatasManager.Instance.mUserMercenaries.FindAll(Item => Item.isActivated == true);
                int mercenariesCount = mercenaries.Count;
                if (mercenariesCount != 0)
                {
                    int random = (int)Math.Floor(UnityEngine.Random.Range(0f, mercenariesCount));
                    mercenary = mercenaries[random];
                }
            }
            UpdateMercenaryStats(mercenary);
            // Clears the drift so the new character starts at its start position.
            mCharacterOffsetPosition.x = 0;
        }

        /// <summary>
        /// Mirror of ShowNextMercenay that steps backwards through the favourite team's five slots.
        /// </summary>
        public void ShowPreviousMercenary()
        {
            // Find Favorite Team Charater
            PersistentDatasManager.Team team = PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.isFavourite == true);
            PersistentDatasManager.Mercenary mercenary = null;

            int ID = -1;
            int maxAttempts = 5;
            while (ID == -1 && maxAttempts > 0)
            {
                --maxAttempts;
                // Steps backwards, wrapping from 0 to 4. Example: index 1 with slots [5, -1, -1,
                // -1, 9] tries 0 and stops on ID 5; from index 0, the next try is 4.
                mCurrentMercenaryIndex = mCurrentMercenaryIndex - 1;
                if (mCurrentMercenaryIndex < 0)
                {
                    mCurrentMercenaryIndex = 4;
                }
                ID = team.slots[mCurrentMercenaryIndex];
            }

            mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find(Item => Item.ID == ID);

            
            // IF NO MERCENARY TAKE A RANDON MERC
            if (mercenary == null)
            {
                List<PersistentDatasManager.Mercenary> mercenaries = PersistentDatasManager.Instance.mUserMercenaries.FindAll(Item => Item.isActivated == true);
                int mercenariesCount = mercenaries.Count;
                if (mercenariesCount != 0)
                {
                    int random = (int)Math.Floor(UnityEngine.Random.Range(0f, mercenariesCount));
                    mercenary = mercenaries[random];
                }
            }
            UpdateMercenaryStats(mercenary);
            mCharacterOffsetPosition.x = 0;
        }




        /// <summary>
        /// Fills the portrait and stat panel from a mercenary and its character definition, or
        /// clears them when the mercenary is null.
        /// </summary>
        private void UpdateMercenaryStats(PersistentDatasManager.Mercenary mercenary)
        {
            if (mercenary != null)
            {
                // The sprite name pads the character ID to five digits, so ID 42 gives
                // character_00042. The name term pads to two, so ID 7 gives merc_name_07.
                characterSprite.sprite = ResourceManager.Instance.GetSprite("character_" + (mercenary.characterID).ToString("D5"));
                mercSlotStats.SetActive(true);
                // Static data such as class, faction, power, rarity and levitation comes from the
                // character list entry matched on characterID.
                CharacterManager.Character character = CharacterManager.Instance.characters.Find(Item => Item.merc_id == mercenary.characterID);
                mercName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + mercenary.characterID.ToString("D2"));
                mercJob.text = LocalizationManager.GetTermTranslation("class_" + character.class_id);
                mercFaction.sprite = ResourceManager.Instance.GetSprite("PICTO_FACTION_SQUARE_" + (character.faction));
                mercFactionFX.sprite = mercFaction.sprite;
                mercPower.text = character.merc_power.ToString();

                mercLevel.text = mercenary.level.ToString();
                // The rarity term is rarity_0 plus the rarity number, so rarity 3 gives rarity_03.
                mercRarity.text = LocalizationManager.GetTermTranslation("rarity_0" + character.merc_rarity);

                mercStatsFactionAnim.SetTrigger("PLAY");


                int mercenaryATK = mercenary.ATK;
                int mercenaryHP = (int)mercenary.HP;

                // A non-zero userWeaponID adds the found weapon's ATK and HP to the slider values
                // only.
                if (mercenary.userWeaponID != 0)
                {
                    PersistentDatasManager.Weapon weapon = PersistentDatasManager.Instance.mUserWeapons.Find(Item => Item.ID == mercenary.userWeaponID);

                    if (weapon != null)
                    {
                        mercenaryATK += weapon.ATK;
                        mercenaryHP += weapon.HP;
                    }
                }

                mercATKSlider.value = mercenaryATK;
                mercHPSlider.value = mercenaryHP;
                mercSPDSlider.value = mercenary.SPD;
                // N00 formats with group separators and no decimals in the current culture, for
                // example 12345 as 12,345 in English.
                mercATKText.text = mercenary.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
                mercHPText.text = mercenary.HP.ToString("N00", Utility.GetCurrentCultureInfo());
                mercSPDText.text = mercenary.SPD.ToString();
                if (character.merc_levitation == 1)
                {
                    levitationAnimator.enabled = true;
                } else
                {
                    levitationAnimator.enabled = false;
                }

            } else
            {
                // With no mercenary: empty texts, zero ATK and HP, and a speed of 1.
                characterSprite.sprite = null;
                mercSlotStats.SetActive(false);
                mercName.text = string.Empty;
                mercJob.text = string.Empty;
                mercLevel.text = string.Empty;
                mercFaction.sprite = null;
                mercFactionFX.sprite = mercFaction.sprite;
                mercPower.text = string.Empty;
                mercRarity.text = string.Empty;

                mercATKSlider.value = 0;
                mercHPSlider.value = 0;
                mercSPDSlider.value = 1;

                mercATKText.text = "0";
                mercHPText.text = "0";
                mercSPDText.text = "1";
            }
        }



        #region NAVIGATION

        /// <summary>
        /// Goto achievements
        /// </summary>
        public void GotoAchievements()
        {
            // Uses the same navigation method as the other menu callbacks; the success flag is
            // ignored.
            NavToAchievements(true);
        }
        private void NavToAchievements(bool success) {
            MenuManager.Instance.ShowMenu(typeof(AchievementsMenu).Name);
        }
        /// <summary>
        /// Goto friends
        /// </summary>
        public void GotoAlliesMenu()
        {
            // Locks the menu, queues the ally friendship load, and opens the allies menu when the
            // queue finishes. NavToAllies ignores the success flag.
            MenuManager.Instance.LockMenu();
            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(AlliesManager.Instance.loadAllyFriendship));
            ResourceManager.Instance.StartLoadFunctionQueue(new Callback_OperationDone(NavToAllies));
        }
        void NavToAllies(bool success) {
            MenuManager.Instance.ShowMenu(typeof(AlliesMenu).Name);
        }
        /// <summary>
        /// Goto inbox
        /// </summary>
        public void GotoInbox()
        {
            // The inbox is loaded only the first time; once cached, the menu opens directly.
            if(PersistentDatasManager.Instance.mUserInbox == null) {
                ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserInbox);
                ResourceManager.Instance.StartLoadFunctionQueue(new Callback_OperationDone(NavToInbox));
            } else {
                NavToInbox(true);
            }

        }
        void NavToInbox(bool success) {
            MenuManager.Instance.ShowMenu(typeof(InboxMenuList).Name);

        }
        /// <summary>
        /// Goto shop
        /// </summary>
        public void GotoPack()
        {
            // Opens the buy menu through its MenuManager name constant.
            MenuManager.Instance.ShowMenu(MenuManager.BUY_MENU);
        }
        /// <summary>
        /// Goto story  -  display page of story chapters
        /// </summary>
        public void GotoStory()
        {
            // Story navigation goes through NavigationManager instead of opening a menu here.
            NavigationManager.Instance.GotoQuestListingScreen();
        }

        /// <summary>
        /// Goto arena
        /// </summary>
        public void GotoArena()
        {
            // The generic event popup is given its event through the static eventType, so it must
            // be set before ShowPopup.
            PopupGenericEvent.eventType = "castle_battle";
            MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
        }

        public void GotoMoreEvents()
        {
            // Opens the events menu, where non-featured events and the chest are reached.
            MenuManager.Instance.ShowMenu(typeof(EventsMenu).Name);
        }

        public void GotoLeaderboard()
        {
            // Uses the event ID one below the current castle battle. For example, cb_id 12 gives
            // eventID 11 and the board castleBattle_11.
            LeaderboardMenu.eventID = (int)EventManager.Instance.mCastleBattle["cb_id"] - 1;
            LeaderboardMenu.eventType = "castle_battle";
            LeaderboardMenu.boardName = "castleBattle_" + LeaderboardMenu.eventID;
            MenuManager.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
        }
        public void GotoTowerGates()
        {
            PopupGenericEvent.eventType = "tower_gates";
            MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
        }

        public void GotoScoreAttack()
        {
            PopupGenericEvent.eventType = "score_attack";
            MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
        }

        public void GotoRaidBoss()
        {
            if (RaidBossManager.Instance.mRaidBossEvent != null)
            {
                // Players at or above the raid level join directly when the raid config exists and
                // its state is not 1. Otherwise, including state 1, the generic raid popup opens.
                // With no raid event, nothing happens.
                if (PersistentDatasManager.Instance.mUserConfig.level >= RaidBossManager.Instance.mRaidBossEvent["level"].AsInt(0) && RaidBossManager.Instance.mRaidBossConfig != null && RaidBossManager.Instance.mRaidBossConfig["state"] != 1)
                {
                    MenuManager.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
                    MenuManager.Instance.HidePopup();
                }
                else
                {
                    PopupGenericEvent.eventType = "raid_boss";
                    MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
                }
            }
        }
        #endregion



        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
            // Each finished open animation starts a new UpdateTimer, which stops once isReady
            // turns false.
            StartCoroutine(UpdateTimer());
        }

        public override void AnimationClosedStarted()
        {
            base.AnimationClosedStarted();
            // Stops the faction animation and hides the highlight and confetti as the close
            // begins.
            mercStatsFactionAnim.SetTrigger("STOP");
            missionHighlight.SetActive(false);
            confettisFX.SetActive(false);
        }

        public override void AnimationClosedEnded()
        {
            base.AnimationClosedEnded();
            // Restores both backgrounds to white, since a fade cut short by closing leaves them
            // dimmed.
            Color color = new Color(1, 1, 1, 1);

            for (int i = 0; i < 2; i++)
            {
                if (BGS[i] != null)
                {
                    BGS[i].color = color;
                }
            }
        }

        #region Weapon Featured
        public void OpenWeaponFeatured(){
            
            // The chest rewards popup handles opening the featured weapon chests.
            MenuManager.Instance.ShowPopup(typeof(PopupChestRewards).Name);
        }
        #endregion

        public void OpenDailyRush(){
            // Opens the daily rush popup; the badge state is recomputed on the next UpdateContent.
            MenuManager.Instance.ShowPopup(typeof(PopupDailyRush).Name);
        }

        public void OpenPhotonTchat()
        {
            // Opens the chat page as a popup.
            MenuManager.Instance.ShowPopup(typeof(PagePhotonTchat).Name);
        }

        #region AdColony
        public void PlayVideoAds()
        {
            // Hidden before playback so the video cannot be started twice. UpdateContent or Focus
            // shows it again when a video is available.
            buttonPlayAds.SetActive(false);
            AdsManager.Instance.PlayAVideo(AdsManager.eZoneName.HomePlacement, OnVideoFinished);
        }

        void OnVideoFinished(bool ad_was_shown)
        {
            // Clears the pending sync flag and resets the music once the ad ends, whether or not
            // it was shown.
            GameManager.Instance.mustDoSynchWhenPossible = false;
            SoundManager.Instance.PlayMusic(null);
            if (ad_was_shown)
            {
                Bundle reward = Bundle.CreateObject();
                List<string> possibleRewards = new List<string>();
                Bundle rewardData = null;
                // Collects reward keys from tier rewards in category Video named Video Watching,
                // skipping descriptive keys and keeping those with a non-zero amount. If several
                // entries match, keys from all of them are collected, but rewardData ends as the
                // last match.
                for (int i = 0; i < CastleBattleManager.Instance.mCastleBattleTierRewards.Count; i++) {
                    string rewardName = (string)CastleBattleManager.Instance.mCastleBattleTierRewards[i]["name"];
                    string category = (string)CastleBattleManager.Instance.mCastleBattleTierRewards[i]["category"];
                    if (category == "Video" && rewardName == "Video Watching")
                    {
                        rewardData = CastleBattleManager.Instance.mCastleBattleTierRewards[i];
                        foreach (KeyValuePair<string, Bundle> kvp in rewardData.AsDictionary())
                        {
                            if (kvp.Key == "cb_points" || kvp.Key == "player_xp" || kvp.Key == "Item" || kvp.Key == "name" || kvp.Key == "cb_reward_id" || kvp.Key == "requirement" || kvp.Key == "parameter" || kvp.Key == "category" || kvp.Key == "merc_id" || kvp.Key == "weapon_id")
                            {
                                continue;
                            }
                            // Example: an entry with A = 10, B = 0 and C = 5, beyond the skipped
                            // keys, yields the keys A and C.
                            if ((int)kvp.Value != 0)
                            {
                                possibleRewards.Add(kvp.Key);
                            }
                        }
                    }
                }
                // With no rewardable key, an error is logged and nothing is granted.
                if (possibleRewards.Count == 0)
                {
                    Utility.LogError("Missing rewards");
                    return;
                }
              
                // The integer Range excludes its maximum, so each collected key is equally likely.
                // The reward bundle then holds only that key with its amount.
                int selectedReward = Mathf.FloorToInt(UnityEngine.Random.Range(0, possibleRewards.Count));
                string rewardChoosed = possibleRewards[selectedReward];
                reward[rewardChoosed] = rewardData[rewardChoosed];

                //make post transaction
                CotCManager.Instance.Gamer.Transactions.Post(reward, "video reward").Catch(delegate (Exception ex)
                {
                    // On failure, the error is logged, the support popup is shown once the
                    // connection returns, and a Crashlytics custom exception tagged with the
                    // selected CotC environment name is recorded.
                    CotcException e = ex as CotcException;
                    Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                    GameManager.Instance.WaitForConnection(() => {
                        MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
                    });

                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " video reward ", "" + e.ErrorCode + " " + e.Message, e.StackTrace);

                }).Done(delegate (TransactionResult result)
                {
                    // On success, the general popup is reused: xX becomes the amount and yY the
                    // translated reward key, and only the left button is shown, labelled OK.
                    PopupGeneral popupWatchAds = ((PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL));
                    popupWatchAds.title.text = LocalizationManager.GetTermTranslation("PopUps/Ads_Rewards_Title");
                    popupWatchAds.content.text = LocalizationManager.GetTermTranslation("PopUps/Ads_Rewards_Body").Replace("xX", (string)reward[rewardChoosed]).Replace("yY", LocalizationManager.GetTermTranslation(rewardChoosed));
                    popupWatchAds.buttonRight.gameObject.SetActive(false);
                    popupWatchAds.buttonLeft.gameObject.SetActive(true);
                    popupWatchAds.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                    // OK and close both hide the popup and refresh the menus, so the badges and ad
                    // button are rebuilt.
                    popupWatchAds.SetCallbackLeft(() => {
                        MenuManager.Instance.HidePopup(null, false);
                        MenuManager.Instance.UpdateContent();
                    });
                    popupWatchAds.SetCallbackClose(() => {
                        MenuManager.Instance.HidePopup(null, false);
                        MenuManager.Instance.UpdateContent();
                    });
                    MenuManager.Instance.ShowPopup(popupWatchAds);

                    // The local config takes the balance that the transaction result returns for
                    // the granted key.
                    PersistentDatasManager.Instance.mUserConfig[rewardChoosed] = (int)result.Balance[rewardChoosed];


                });
            }
        }

        #endregion
        #region NAVIGATE 
        public void NavToHelp()
        {
            // Opens the help page as a popup.
            MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name);
        }
        #endregion

        public void OpenDailyDetails () {
            // Opens the popup listing all daily login details.
            MenuManager.Instance.ShowPopup(typeof(PopupDailyLoginAll).Name);
        }

        public void OpenPromoList () {
            // Opens the popup listing current promotions.
            MenuManager.Instance.ShowPopup(typeof(PopupPromoList).Name);
        }
    }
}
