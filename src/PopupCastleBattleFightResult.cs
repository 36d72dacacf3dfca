/*
 * Shows the result of a castle battle fight as a popup and animates the player's XP gain. Enter
 * reads the fight held by CastleBattleManager and fills the bonus lines and loot slots. It also
 * computes the total points, the XP gained and the level the player will reach, and marks the
 * opponent's ally status. Update then runs a state machine that starts when the opening animation
 * ends. It fills the XP slider threshold by threshold, showing a level-up panel at each crossing,
 * and waits for a tap to swap phase1 for phase2. TakeRewards, Replay and Invit respond to buttons,
 * and the back key goes through TakeRewards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Enter indexes linesTextBonus, so Awake must have cached it before the first Enter.
    /// </summary>
    public class PopupCastleBattleFightResult : Popup
    {

        /// <summary>
        /// Each child is a loot slot carrying an ItemQuestReward. Enter hides them all, then shows
        /// one per loot kind in dictionary order.
        /// </summary>
        public GameObject SlotLoots;
        /// <summary>
        /// Each child is one bonus line. Its Text components are cached in linesTextBonus.
        /// </summary>
        public GameObject SlotBonus;
        /// <summary>
        /// Holds one array per SlotBonus child. Enter writes index 0 as the label and index 1 as
        /// the value, so every bonus line needs at least two Text components.
        /// </summary>
        private Text[][] linesTextBonus;
        public TMP_Text defeatOrVictoryTitle;
        public Text totalPoints;
        public GameObject bonusTitle;
        /// <summary>
        /// Visible only when the manager's wantToRetryFight flag is set.
        /// </summary>
        public GameObject winStreakReinstated;
               
        /// <summary>
        /// The level the XP bar currently shows. It starts at the saved level in Enter and rises as
        /// the animation crosses thresholds or a tap skips ahead.
        /// </summary>
        private int mPlayerLevel = 1;
        private int mNextPlayerLevel = 1;
        public Text opponentName;
        public ButtonCharacterList opponentIcon;
        public Text opponentLevel;
        public Text requestSent;
        /// <summary>
        /// Disabled when the opponent is already an ally or a request to them is pending.
        /// </summary>
        public Button buttonRequestAlly;

        /// <summary>
        /// The loot and XP screen. A tap in DisplayScore hides it and shows phase2.
        /// </summary>
        public GameObject phase1;
        public GameObject slotLevelUp;
        public Slider sliderXP;
        public Text textXPGained;
        public Text textNextXP;
        /// <summary>
        /// The xp_required of the level below the displayed one, or 0 at level 1. The slider's
        /// value and maxValue are offsets from it.
        /// </summary>
        private long previousXPLevelUp;
        public Text rankUpValueFrom;
        public Text rankUpValueTo;
        /// <summary>
        /// jaugeIncreaseSpeed is the number of seconds a full bar takes to fill.
        /// </summary>
        [Tooltip("Vitesse de remplissage de la jauge entièrement en xx secondes, on normalise ensuite")]
        public float jaugeIncreaseSpeed = 1f;
        /// <summary>
        /// Slider units per second, equal to maxValue / jaugeIncreaseSpeed. With a bar of 500 and a
        /// speed of 1 it is 500 per second, so every level's bar fills in the same time. It is
        /// recomputed at each level-up.
        /// </summary>
        private float jaugeIncreaseNormalizedSpeed = 1000f;
        /// <summary>
        /// Accumulated XP from every reward line of the fight; it is reset at the start of each
        /// Enter before the rewards are summed.
        /// </summary>
        private float player_xp_gained;

        public GameObject phase2;
        public static string scene = "Page_BATTLE_VICTORY";


        /// <summary>
        /// The flow runs in this order. WaitEnter idles until the opening animation ends, then
        /// DisplayLoot waits out mTimerEffect. AnimPlayerXP fills the bar and may bounce through
        /// RankUp. DisplayScore waits for a tap, and WaitLeave idles.
        /// </summary>
        enum States
        {
            WaitEnter = 0,
            DisplayLoot,
            AnimPlayerXP,
            RankUp,
            DisplayScore,
            WaitLeave
        }
        private States mStates;
        /// <summary>
        /// A countdown in seconds shared by DisplayLoot and RankUp. DisplayLoot uses whatever value
        /// is left, so with 0 it passes on the first frame.
        /// </summary>
        private float mTimerEffect;
        /// <summary>
        /// Update returns at once while this is false.
        /// </summary>
        private bool IsReady = false;

        private static Callback_OperationDone axe;
        /// <summary>
        /// The level the player reaches once the fight XP is added, computed in Enter. A tap that
        /// skips the animation jumps straight to it.
        /// </summary>
        private int newLevel = 1;
        /// <summary>
        /// The opponent team's customId. It is compared against the ally and request lists and
        /// passed to SearchAlly.
        /// </summary>
        private string allyCode = String.Empty;

        public override void Awake()
        {
            // The nameID is the runtime type name, assigned before base.Awake runs.
            nameID = GetType().Name;
            base.Awake();
            sliderXP.value = 0;
            opponentIcon.icon.sprite = null;

            phase1.SetActive(true);
            slotLevelUp.SetActive(false);
            phase2.SetActive(false);
            // Caches the Text components of every bonus line once, so Enter can fill them without
            // searching again.
            int count = SlotBonus.transform.childCount;
            linesTextBonus = new Text[count][];
            Transform t;
            for (int i = 0; i < count; ++i)
            {
                t = SlotBonus.transform.GetChild(i);
                linesTextBonus[i] = t.GetComponentsInChildren<Text>();
            }

        }

        // Use this for initialization
        public override void Start()
        {
            base.Start();
        }

        public override void Enter()
        {
            base.Enter();
            // The state is reset to WaitEnter further down, so Update stays idle until
            // AnimationOpenEnded sets DisplayLoot.
            IsReady = true;
            slotLevelUp.SetActive(false);
            sliderXP.value = 0;
            player_xp_gained = 0;
            Singleton<CastleBattleManager>.Instance.wantAllOut = false;

            // The transition index is 1 when coming from FightMenu2 or when no previous menu is
            // recorded, and 0 otherwise.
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

            // Hides every slot from the previous showing so that only the lines filled for this
            // fight appear.
            foreach (Transform child in SlotLoots.transform)
            {
                child.gameObject.SetActive(false);
            }

            foreach (Transform child in SlotBonus.transform)
            {
                child.gameObject.SetActive(false);
            }

            winStreakReinstated.SetActive(Singleton<CastleBattleManager>.Instance.wantToRetryFight);

            // lootsDico sums each loot property across all rewards. lootsNameList keeps the first
            // occurrence of each reward name, so a name gets at most one bonus line.
            Dictionary<string, long> lootsDico = new Dictionary<string, long>();
            List<string> lootsNameList = new List<string>();
            int iUIReward = 0;
            long reward_total_point = 0;
            // The multiplier applied to the cb_points of later rewards. It starts at 1 and is
            // replaced, not compounded, by each loop multiplier reward.
            double mulBonusDone = 1;

            if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight != null)
            {
                if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin)
                {
                    foreach (var reward in Singleton<CastleBattleManager>.Instance.mCastleBattleFight.rewards)
                    {
                        // A repeated name gets no new bonus line, but it still adds to loot, XP
                        // and points below.
                        if (lootsNameList.FindIndex(Item => Item == reward.name) == -1)
                        {
                            lootsNameList.Add(reward.name);
                            // Bonus lines are capped at the number of SlotBonus children, and any
                            // extra is only logged.
                            if (iUIReward < SlotBonus.transform.childCount)
                            {
                                linesTextBonus[iUIReward][0].text = I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/"+reward.name);
                                // A loop multiplier line shows "x parameter". Any other reward
                                // shows only when its cb_points is nonzero. Otherwise iUIReward
                                // does not advance: the label written above stays hidden and the
                                // next reward reuses that line.
                                if(reward.name.Contains("Loop multiplier"))
                                {
                                    SlotBonus.transform.GetChild(iUIReward).gameObject.SetActive(true);
                                    linesTextBonus[iUIReward][1].text = "x " + reward.parameter;
                                    linesTextBonus[iUIReward][0].text = I2.Loc.LocalizationManager.GetTermTranslation("Arena Rewards/Loop multiplier");

                                    ++iUIReward;
                                }      
                                else if (reward.cb_points != 0)
                                {
                                    SlotBonus.transform.GetChild(iUIReward).gameObject.SetActive(true);
                                    linesTextBonus[iUIReward][1].text = reward.cb_points.ToString("N00",Utility.GetCurrentCultureInfo());
                                    ++iUIReward;

                                }
                            }
                            else
                            {
                                Utility.LogError("Too much win bonus");
                            }
                        }
                        // Reflection treats every property of the reward type as a loot amount,
                        // except the indexer "Item", the identity and description fields,
                        // player_xp and cb_points. Only Int32 and Int64 values are counted; any
                        // other type leaves v at 0, and zero amounts are skipped.
                        foreach (PropertyInfo prop in typeof(CastleBattleManager.CastleBattleFightRewards).GetProperties())
                        {
                            if (prop.Name == nameof(reward.cb_points) || prop.Name == nameof(reward.player_xp)|| prop.Name == "Item" || prop.Name == nameof(reward.name) || prop.Name == nameof(reward.cb_reward_id) || prop.Name == nameof(reward.requirement) || prop.Name == nameof(reward.parameter) || prop.Name == nameof(reward.category) || prop.Name == nameof(reward.merc_id) || prop.Name == nameof(reward.weapon_id))
                            {
                                if (prop.Name == nameof(reward.player_xp))
                                {
                                    // The XP is floored after each reward. Two rewards of 1.5 give
                                    // floor(1.5) = 1, then floor(2.5) = 2.
                                    player_xp_gained += (float)reward[prop.Name];
                                    player_xp_gained = Mathf.Floor(player_xp_gained);
                                }
                                continue;
                            }
                            Type t = reward[prop.Name].GetType();
                            long v = 0;
                            if (t == typeof(Int32))
                            {
                                v = Convert.ToInt64((Int32)reward[prop.Name]);
                            }
                            else if (t == typeof(Int64))
                            {
                                v = (long)reward[prop.Name];
                            }
                            if (v != 0)
                            {
                                if (!lootsDico.ContainsKey(prop.Name))
                                {
                                    lootsDico.Add(prop.Name, v);
                                }
                                else
                                {
                                    lootsDico[prop.Name] += v;
                                }
                            }
                        }

                        // Each reward adds its cb_points times the current multiplier. A loop
                        // multiplier also scales the running total. Rewards of 100, then loop x2,
                        // then 50 give 100, then 200, then 200 + 100 = 300.
                        reward_total_point += (long)(reward.cb_points * mulBonusDone);
                        if(reward.name.Contains("Loop multiplier"))
                        {                            
                            mulBonusDone = reward.parameter;
                            reward_total_point = (long)(reward_total_point * mulBonusDone);                            
                        }
                    }

                    // The point boost scales the whole total after all rewards; 300 with x1.5
                    // becomes 450, truncated to a long. It also shows its own bonus line when one
                    // is free.
                    if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight.pointBoostMultiplier != 1f)
                    {
                        if (iUIReward < SlotBonus.transform.childCount)
                        {
                            SlotBonus.transform.GetChild(iUIReward).gameObject.SetActive(true);
                            linesTextBonus[iUIReward][0].text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_POINT_BOOST");
                            linesTextBonus[iUIReward][1].text = "x " + Singleton<CastleBattleManager>.Instance.mCastleBattleFight.pointBoostMultiplier;

                        }
                        else
                        {
                            Utility.LogError("Too much bonus : point boost event mul");
                        }
                        reward_total_point = (long) (reward_total_point * Singleton<CastleBattleManager>.Instance.mCastleBattleFight.pointBoostMultiplier);
                        iUIReward++;
                    }

                    // The index is reused for loot slots. Loot kinds beyond the slot count are
                    // logged and skipped.
                    iUIReward = 0;
                    foreach (string s in lootsDico.Keys)
                    {
                        if (iUIReward >= SlotLoots.transform.childCount)
                        {
                            Utility.LogError("More rewards than UI Icon");
                            continue;
                        }
                        SlotLoots.transform.GetChild(iUIReward).gameObject.SetActive(true);
                        SlotLoots.transform.GetChild(iUIReward).GetComponent<ItemQuestReward>().UpdateContent(s, lootsDico[s]);
                        iUIReward++;
                    }

                    totalPoints.text = reward_total_point.ToString("N00",Utility.GetCurrentCultureInfo());
                }
                else
                {
                    // On a loss the points read 0 and every loot and bonus slot stays hidden. The
                    // gained XP stays 0, so the bar does not move.
                    totalPoints.text = "0";
                }

                #region OpponentInfo
                // The opponent team is looked up by opponentId. The icon shows the first entry of
                // its opponent pool and cannot be pressed.
                CastleBattleManager.CastleBattleTeam opponentTeam = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];
                opponentName.text = opponentTeam.playerName;
                opponentLevel.text = opponentTeam.level.ToString();
                opponentIcon.UpdateInfos(opponentTeam.pool_opponents[0], Singleton<CastleBattleManager>.Instance.opponentId, false, false, true, true);

                opponentIcon.canPress = false;

                allyCode = (string)opponentTeam.customId;
                requestSent.gameObject.SetActive(false);
                buttonRequestAlly.interactable = true;

                // Both scans run: first the allies, then the pending requests. If the code appears
                // in both, the request-sent text written last is what shows.
                int friendCount = Singleton<AlliesManager>.Instance.mUserAllies.AsArray().Count;

                String opponentCustomId = String.Empty;
                for (int f = 0; f < friendCount; ++f)
                {
                    opponentCustomId = Singleton<AlliesManager>.Instance.mUserAllies[f]["customId"].AsString(null);
                    if (opponentCustomId == allyCode)
                    {
                        requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_FRIENDS");
                        requestSent.gameObject.SetActive(true);
                        buttonRequestAlly.interactable = false;
                        break;
                    }
                }

                friendCount = Singleton<AlliesManager>.Instance.mUserAlliesRequest.AsArray().Count;
                opponentCustomId = String.Empty;

                for (int f = 0; f < friendCount; ++f)
                {
                    opponentCustomId = Singleton<AlliesManager>.Instance.mUserAlliesRequest[f]["customId"].AsString(null);
                    if (opponentCustomId == allyCode)
                    {

                        requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
                        requestSent.gameObject.SetActive(true);
                        buttonRequestAlly.interactable = false;
                        break;
                    }
                }

                #endregion

                mStates = States.WaitEnter;
                textXPGained.text = "+" + Math.Floor(player_xp_gained);

                // Config entry k holds the xp_required to leave level k+1. The current bar
                // therefore spans entry level-2 (or 0 at level 1) to entry level-1.
                mPlayerLevel = Singleton<PersistentDatasManager>.Instance.mUserConfig.level;
                long mPlayerMaxLevelXP = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                if (mPlayerLevel > 1)
                {
                    previousXPLevelUp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                }
                else
                {
                    previousXPLevelUp = 0;
                }

                long current_player_level_max_xp = mPlayerMaxLevelXP;
                newLevel = mPlayerLevel;
                int mPlayerLevelUpCount = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig.AsArray().Count;
                long player_xp_total = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp;
                player_xp_total = player_xp_total + (long)player_xp_gained;
                // Finds the first threshold from the current level that the new total has not
                // reached. With thresholds [100, 250, 450], level 1 and 80 + 200 = 280 XP, the
                // scan checks j = 0 and j = 1, then stops at j = 2, so newLevel is 3. When the
                // total passes every threshold, or the level equals the entry count, newLevel
                // stays the current level.
                if (mPlayerLevelUpCount != mPlayerLevel)
                {
                    for (int j = mPlayerLevel - 1; j < mPlayerLevelUpCount; j++)
                    {
                        if (player_xp_total < Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[j]["xp_required"].AsLong(0))
                        {
                            newLevel = j + 1;
                            break;
                        }
                    }
                }
            
                // Shows the XP still needed before the gain and places the slider at the pre-fight
                // XP. At level 2 with 150 XP and the thresholds above, maxValue is 150 and value
                // is 50.
                textNextXP.text = (mPlayerMaxLevelXP - Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp).ToString("N00",Utility.GetCurrentCultureInfo());
                sliderXP.maxValue = mPlayerMaxLevelXP - previousXPLevelUp;
                sliderXP.value = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp - previousXPLevelUp;

                jaugeIncreaseNormalizedSpeed = sliderXP.maxValue / jaugeIncreaseSpeed;
            }
            else
            {
                // Without a fight result there is nothing to show, so the player returns to the
                // home screen.
                Singleton<NavigationManager>.Instance.GotoHomeScreen();
            }
        }

        // Update is called once per frame
        public override void Update()
        {
            if (!IsReady) { return; }
            switch (mStates)
            {
                case States.WaitEnter:
                    break;
                case States.DisplayLoot:
                    // The countdown gives the loot a moment on screen before the XP bar moves.
                    mTimerEffect -= Time.deltaTime;
                    if (mTimerEffect <= 0)
                    {
                        mStates = States.AnimPlayerXP;
                    }
                    break;
                case States.AnimPlayerXP:
                    // The target is the final XP measured from the current bar's base. It is
                    // recomputed every frame because previousXPLevelUp moves up at each level-up.
                    float add_value_xp = (player_xp_gained + Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp) - previousXPLevelUp;
                    if (sliderXP.value < add_value_xp)
                    {
                        sliderXP.value += Time.deltaTime * jaugeIncreaseNormalizedSpeed;

                        // On reaching the target, the fill is clamped and the bar is rebuilt from
                        // the config for mPlayerLevel, then the flow waits for a tap.
                        if (sliderXP.value >= add_value_xp)
                        {
                            sliderXP.value = add_value_xp;
                            mStates = States.DisplayScore;
                            if (mPlayerLevel > 1)
                            {
                                previousXPLevelUp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                            }
                            else
                            {
                                previousXPLevelUp = 0;
                            }
                            long max_xp_required = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                            sliderXP.maxValue = max_xp_required - previousXPLevelUp;
                            long player_xp_total = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp + (long)player_xp_gained;
                            textNextXP.text = (max_xp_required - player_xp_total).ToString("N00",Utility.GetCurrentCultureInfo());
                            sliderXP.value = player_xp_total - previousXPLevelUp;
                        }

                        // A full bar with XP still to gain rolls over. The base moves up to the
                        // current threshold and the next level's span becomes the max. At level 1
                        // with a max of 100 and a target of 280, the new max is 250 - 100 = 150
                        // and the level becomes 2.
                        if (sliderXP.value >= sliderXP.maxValue) //il est rempli mais ya plus de xp a gagner
                        {
                            sliderXP.value = 0;
                            previousXPLevelUp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                            long xpnext = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel]["xp_required"].AsLong(0);
                            textNextXP.text = xpnext.ToString("N00",Utility.GetCurrentCultureInfo());
                            sliderXP.maxValue = xpnext- previousXPLevelUp;
                            jaugeIncreaseNormalizedSpeed = sliderXP.maxValue / jaugeIncreaseSpeed;
                            mStates = States.RankUp;
                            rankUpValueFrom.text = ""+mPlayerLevel;
                            rankUpValueTo.text = "" + (mPlayerLevel + 1);
                            mPlayerLevel++;
                            slotLevelUp.SetActive(true);
                            slotLevelUp.GetComponent<Animator>().SetTrigger("PLAY");

                            mTimerEffect = 1.1f;
                        }
                        // A tap skips the fill. It shows a level-up only if newLevel is above the
                        // saved level, and then sets the bar directly to its final state for
                        // newLevel.
                        if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
                        {
                            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < newLevel)
                            {
                                mStates = States.RankUp;
                                rankUpValueFrom.text = "" + mPlayerLevel;
                                rankUpValueTo.text = "" + newLevel;
                                slotLevelUp.SetActive(true);
                                
                                slotLevelUp.GetComponent<Animator>().SetTrigger("PLAY");
                                
                                mTimerEffect = 1.1f;
                            }
                            else
                            {
                                mStates = States.DisplayScore;
                            }
                            mPlayerLevel = newLevel;
                            if (mPlayerLevel > 1)
                            {
                                previousXPLevelUp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                            }
                            else
                            {
                                previousXPLevelUp = 0;
                            }
                            long max_xp_required = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                            sliderXP.maxValue = max_xp_required - previousXPLevelUp;
                            long player_xp_total = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp + (long)player_xp_gained;
                            textNextXP.text = (max_xp_required - player_xp_total).ToString("N00",Utility.GetCurrentCultureInfo());
                            sliderXP.value = player_xp_total - previousXPLevelUp;
                        }
                    }
                    else if (sliderXP.value <= sliderXP.maxValue)
                    {
                        mStates = States.DisplayScore;
                        mPlayerLevel = newLevel;
                        if (mPlayerLevel > 1)
                        {
                            previousXPLevelUp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 2]["xp_required"].AsLong(0);
                        }
                        else
                        {
                            previousXPLevelUp = 0;
                        }
                            
                        long max_xp_required = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[mPlayerLevel - 1]["xp_required"].AsLong(0);
                        sliderXP.maxValue = max_xp_required - previousXPLevelUp;
                        long player_xp_total = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp + (long)player_xp_gained;
                        textNextXP.text = (max_xp_required - player_xp_total).ToString("N00", Utility.GetCurrentCultureInfo());
                        sliderXP.value = player_xp_total - previousXPLevelUp;
                    }
                    break;
                case States.RankUp:
                    // Counts down the 1.1 seconds set on entry while the level-up panel plays,
                    // then resumes AnimPlayerXP to keep filling the new bar.
                    if (!slotLevelUp.activeSelf)
                    {
                        slotLevelUp.SetActive(true);
                    }
                    if (mTimerEffect > 0)
                    {
                        mTimerEffect -= Time.deltaTime;
                        if (mTimerEffect <= 0)
                        {
                            mStates = States.AnimPlayerXP;
                        }
                    }
                    break;
                case States.DisplayScore:
                    // The first tap after the score switches to the second screen and leaves the
                    // state machine idle.
                    if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
                    {
                        phase1.SetActive(false);
                        phase2.SetActive(true);
                        mStates = States.WaitLeave;
                    }
                    break;
                case States.WaitLeave:
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Ignored until the popup is ready and unlocked. The popup locks before the request, so
        /// repeated presses return early.
        /// </summary>
        public void TakeRewards()
        {
            if (!isReady || isLocked())
            {
                return;
            }
            Lock();
            Singleton<CastleBattleManager>.Instance.TakeRewards(new Callback_OperationDone(delegate (bool isSuccess) {
                if (isSuccess)
                {
                }
            }));
        }

        /// <summary>
        /// The end of the opening animation is what starts the loot and XP sequence.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
            mStates = States.DisplayLoot;
            IsReady = true;
        }

        /// <summary>
        /// The menu is locked before navigating. If FightMenu2 is loaded, this popup hides and then
        /// calls its Replay. Otherwise the Page_FIGHT scene is loaded first, and the menu is
        /// fetched after hiding to call ShowCastleBattleFight.
        /// </summary>
        public void Replay()
        {
            if (!isReady || isLocked())
            {
                return;
            }
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.LockMenu();
            FightMenu2 menu = ((FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name));
            if (menu != null)
            {
                Singleton<MenuManager>.Instance.HidePopup(this, true, new Action(() => {
                    menu.Replay();
                }));

            }
            else
            {
                StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", new Callback(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(this, true, new Action(() => {
                        menu = ((FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name));
                        menu.ShowCastleBattleFight();
                    }));
                })));
            }
        }

        /// <summary>
        /// Sends the search for allyCode and at once shows the request-sent text and disables the
        /// button, without waiting for a result.
        /// </summary>
        public void Invit()
        {
            Singleton<AlliesManager>.Instance.SearchAlly(allyCode, true);
            requestSent.gameObject.SetActive(true);
            requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
            buttonRequestAlly.interactable = false;
        }

        /// <summary>
        /// The back key uses the same ready and lock guard, then collects the rewards.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
            {
                return;
            }
            TakeRewards();
        }
    }
}
