/*
 * Shows the end-of-battle popup for castle battle. After the castle battle config loads,
 * RetrieveInfos works out the win-streak attack and health bonuses, the loop bonus, and the
 * highest participation reward level the current leaderboard score reaches. It records a newly
 * reached level in persistent user data and fills the reward view, then picks a starting state.
 * Update walks the states on a countdown timer, revealing tier, bonus and rewards in turn.
 * BackTrigger either cuts the current wait short or, once the sequence has ended, queues data
 * loads and leaves for the castle battle screen.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupParticipationRewards : Popup
    {
        public GameObject nodeBonus;
        public GameObject nodeAtkBonus;
        public GameObject nodeHpBonus;
        public GameObject nodeLoopBonus;
        public Text atkBonus;
        public Text hpBonus;
        public Text currentLoop;
        public Text loopMultiplier;

        public ItemViewParticipation rewards;
        /// <summary>
        /// Wins counted toward the current streak, capped at 8 in RetrieveInfos; the bonus
        /// percentages are derived from it.
        /// </summary>
        private int nbWinStreak;

        public TextMeshProUGUI tier;
        public Animator tierAnimator;

        /// <summary>
        /// Set by RetrieveInfos only when a new participation level was recorded on this opening;
        /// decides whether the sequence visits SHOW_REWARDS.
        /// </summary>
        private bool reachAParticipationLevel = false;
        /// <summary>
        /// Static switch read in RetrieveInfos: true plays the tier animation and starts the timed
        /// sequence at ENTER, false skips the tier reveal.
        /// </summary>
        public static bool showTier = false;

        new public static string scene = "Popup_BATTLE_PARTICIPATION_REWARDS";

        /// <summary>
        /// Steps of the reveal sequence; Update advances ENTER, SHOW_TIER, SHOW_BONUS and
        /// SHOW_REWARDS once timer drops below zero, while WAITING and END stand still.
        /// </summary>
        enum eSTATE
        {
            WAITING,
            ENTER,
            SHOW_TIER,
            SHOW_BONUS,
            SHOW_REWARDS,
            END
        };

        eSTATE mState;
        /// <summary>
        /// Seconds left in the current step; Update subtracts frame time every frame in every
        /// state.
        /// </summary>
        float timer = 0;

        override public void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            // Hides bonus, rewards and tier animation and parks the state in WAITING, so nothing
            // advances before the config callback has filled them in.
            nodeBonus.SetActive(false);
            rewards.gameObject.SetActive(false);
            mState = eSTATE.WAITING;
            tier.text = "" + LeaderboardMenu.currentTier;
            tierAnimator.gameObject.SetActive(false);
            
            // The rest of the setup happens in RetrieveInfos, handed over as the callback of the
            // config load.
            Singleton<CastleBattleManager>.Instance.LoadCastleBattleConfig(RetrieveInfos);
        }

        public void RetrieveInfos(bool success)
        {
            double atkBonusCalcul = 0;
            double hpBonusCalcul = 0;
            nbWinStreak = 0;
            // Gives the first timed step half a second.
            timer = 0.5f;
            if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig != null)
            {
                // The streak counts only while the gap between server time and winStreakStartTime
                // is under 600,000 (10*60*1000); otherwise nbWinStreak stays 0 and no streak bonus
                // shows.
                long delayS = Singleton<GameManager>.Instance.mServerTime - Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakStartTime;
                long maxDelayMS = 10 * 60 * 1000;
                if (delayS < maxDelayMS)
                {
                    int countFightWin = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.winStreakCountFightWin;
                    // Caps the streak at 8, so the largest bonus is +20% attack and +15% health.
                    nbWinStreak = Math.Min(countFightWin, 8);
                }

                currentLoop.text = "" + Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoop;
                loopMultiplier.text = "x" + Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoopMultiplier;
                // The loop row shows only for a loop above 0; its texts are set either way.
                if (Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.currentLoop > 0)
                    nodeLoopBonus.SetActive(true);
                else
                    nodeLoopBonus.SetActive(false);
            }
            // One win gives no bonus. Each pair of wins adds 5% attack; health trails one pair
            // behind on an even count and equals attack on an odd one. Example: 4 wins gives
            // +10% atk and +5% hp, 5 wins gives +10% and +10%, 8 wins gives +20% atk and +15% hp.
            if (nbWinStreak > 1)
            {
                if (nbWinStreak % 2 == 0)
                {
                    atkBonusCalcul = 100 * (0.05 * nbWinStreak / 2);
                    hpBonusCalcul = 100 * (0.05 * (nbWinStreak - 2) / 2);
                }
                else
                {
                    atkBonusCalcul =
                          100 * (0.05 * Convert.ToDouble(nbWinStreak - 1) / 2);
                    hpBonusCalcul = 100 * (0.05 * (nbWinStreak - 1) / 2);
                }
                atkBonus.text = "+" + atkBonusCalcul + "%";
                hpBonus.text = "+" + hpBonusCalcul + "%";
                // With 2 wins the health bonus is 0, so only the attack row is shown.
                if (atkBonusCalcul > 0)
                    nodeAtkBonus.SetActive(true);
                if (hpBonusCalcul > 0)
                    nodeHpBonus.SetActive(true);
            }
            else
            {
                // With fewer than two wins both texts read +0% and both rows are hidden.
                atkBonus.text = "+" + atkBonusCalcul + "%";
                hpBonus.text = "+" + hpBonusCalcul + "%";
                nodeAtkBonus.SetActive(false);
                nodeHpBonus.SetActive(false);
            }

            // index is the next participation level number expected; after the scan, index - 1 is
            // how many levels in a row the score reaches. Example: thresholds 100, 300, 600 and a
            // score of 350 stop at level 3, leaving index 3 and lastReachedId on the level 2
            // entry.
            int index = 1;
            reachAParticipationLevel = false;
            int parseId;
            int lastReachedId = -1;
            int cb_reward_id = (int)Singleton<EventManager>.Instance.mCastleBattle["cb_reward_id"];
            for (parseId = 0; parseId < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; parseId++)
            {
                string name = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["name"];
                string category = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["category"];
                // Only Castle battle entries with this event's cb_reward_id count, and among them
                // only the one named for the next expected level, so levels must be listed in
                // ascending order; a name out of sequence is skipped without advancing index.
                if (category == "Castle battle" && cb_reward_id == (int)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["cb_reward_id"])
                {
                    if (name == "Participation reward level " + index)
                    {
                        float parameter = 0f;
                        // The threshold may be stored as a double or an integer; any other type
                        // leaves it at 0.
                        if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["parameter"].Type == CotcSdk.Bundle.DataType.Double)
                             parameter = (float)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["parameter"];
                        else if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["parameter"].Type == CotcSdk.Bundle.DataType.Integer)
                            parameter = (long)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[parseId]["parameter"];

                        if ((long)parameter <= LeaderboardMenu.currentScore)
                        {
                            reachAParticipationLevel = true;
                            lastReachedId = parseId;
                        }
                        else
                        {
                            // Stopping here leaves parseId on the first unreached level;
                            // lastReachedId holds the last reached one.
                            break;
                        }
                        index++;
                    }
                }
            }

            // Last level already granted, 0 when nothing is stored.
            int participationRewardLevel = Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_ParticipationReward"].AsInt(0);

            // alert : Even if there is a participation level reached it has been already updated
            // Can't have two rewards with same score parameter.
            if (reachAParticipationLevel && participationRewardLevel != index - 1)
            {
                // Runs only when the reached level differs from the stored one, so reopening with
                // the same score grants nothing again; the new level is written to user data and
                // saved below.
                rewards.points.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
                rewards.level.text = (index - 1).ToString("D2");
                Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_ParticipationReward"] = index - 1;
                // reset
                for (int i = 0; i < rewards.rewards.Length; i++)
                {
                    rewards.rewards[i].SetActive(false);
                }
                rewards.iconMerc.transform.parent.gameObject.SetActive(false);
                rewards.iconWeapon.transform.parent.gameObject.SetActive(false);

                // Loot presents
                int j = 0;
                foreach (var item in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[lastReachedId].AsDictionary())
                {
                    // First pass: every key outside the excluded list is read as an item quantity;
                    // nonzero ones fill slots from 0 upward, leaving at least the last two slots
                    // unused, and each key needs an entry in Utility.iconSpriteMapping.
                    if (item.Key != "cb_reward_id" && item.Key != "name" && item.Key != "category" && item.Key != "requirement" && item.Key != "parameter" && item.Key != "cb_points" && j < rewards.rewards.Length - 2 && item.Key != "merc_id" && item.Key != "weapon_id")
                    {
                        int qty = (int)item.Value;
                        if (qty != 0)
                        {
                            rewards.rewards[j].SetActive(true);
                            rewards.rewardsIcon[j].sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[item.Key]);
                            // Quantities above 999 are divided by 1000 in integer arithmetic
                            // before formatting, so 2500 shows as x2k.
                            if (qty > 999)
                                rewards.rewardsQty[j].text = "x" + (qty / 1000).ToString("0.##", Utility.GetCurrentCultureInfo()) + "k";
                            else
                                rewards.rewardsQty[j].text = "x" + qty;

                            j++;
                        }
                    }
                }

                // Second pass: only merc_id and weapon_id matter here; a positive id shows the
                // matching character or weapon icon beside the item slots.
                foreach (var item in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[lastReachedId].AsDictionary())
                {
                    if (item.Key != "cb_reward_id" && item.Key != "name" && item.Key != "category" && item.Key != "requirement" && item.Key != "parameter" && item.Key != "cb_points")
                    {
                        if (item.Key == "merc_id")
                        {
                            int mercId = (int)item.Value;
                            if (mercId > 0)
                            {
                                // The icon uses the character's maximum evolution.
                                CharacterManager.Character character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercId);

                                rewards.iconMerc.UpdateInfos(character, false, false, true, true, false, 11);
                                rewards.iconMerc.transform.parent.gameObject.SetActive(true);
                            }
                        }
                        else if (item.Key == "weapon_id")
                        {
                            int weapon_id = (int)item.Value;
                            if (weapon_id > 0)
                            {
                                WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weapon_id);

                                rewards.iconWeapon.UpdateInfos(weapon, false, false, 11);
                                rewards.iconWeapon.transform.parent.gameObject.SetActive(true);
                            }
                        }
                    }
                }
                rewards.gameObject.SetActive(true);
                // Persists the level written above.
                Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
            }
            else
            {
                reachAParticipationLevel = false;
            }

            // Both branches show the tier animator; with showTier the sequence starts at ENTER and
            // runs through SHOW_TIER, otherwise it jumps to the first stage with content: bonus
            // rows, then rewards, then END.
            if (showTier)
            {
                mState = eSTATE.ENTER;

                tierAnimator.gameObject.SetActive(true);
                tierAnimator.SetTrigger("PLAY");
            }
            else
            {
                tierAnimator.gameObject.SetActive(true);
                tierAnimator.SetTrigger("ROTATE");

                if (nodeAtkBonus.activeSelf || nodeHpBonus.activeSelf || nodeLoopBonus.activeSelf)
                {
                    mState = eSTATE.SHOW_BONUS;
                    nodeBonus.SetActive(true);
                }
                else if (reachAParticipationLevel)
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
            // The countdown runs in every state, so BackTrigger's reset to 0 takes effect on the
            // next frame.
            timer -= Time.deltaTime;
            switch (mState)
            {
                case eSTATE.WAITING: break;
                case eSTATE.ENTER:
                    {
                        if (timer < 0)
                        {
                            // ENTER waits out the initial 0.5 s, then gives the tier 0.1 s.
                            timer = 0.1f;
                            mState = eSTATE.SHOW_TIER;
                        }
                        break;
                    }

                case eSTATE.SHOW_TIER:
                    {
                        if (timer < 0)
                        {
                            // After the tier, the next step lasts 1 s; bonus rows come first when
                            // any is active, otherwise rewards, otherwise END.
                            timer = 1f;
                            if (nodeAtkBonus.activeSelf || nodeHpBonus.activeSelf || nodeLoopBonus.activeSelf)
                            {
                                mState = eSTATE.SHOW_BONUS;
                                nodeBonus.SetActive(true);
                            }
                            else if (reachAParticipationLevel)
                            {
                                mState = eSTATE.SHOW_REWARDS;
                            }
                            else
                            {
                                mState = eSTATE.END;
                            }
                        }
                        break;
                    }
                case eSTATE.SHOW_BONUS:
                    {
                        if (timer < 0)
                        {
                            timer = 0.1f;
                            if (reachAParticipationLevel)
                            {
                                mState = eSTATE.SHOW_REWARDS;
                                // Reveals the reward view; it may already be active from
                                // RetrieveInfos.
                                rewards.gameObject.SetActive(true);
                            }
                            else
                            {
                                mState = eSTATE.END;
                            }
                        }
                        break;
                    }
                case eSTATE.SHOW_REWARDS:
                    {
                        if (timer < 0)
                        {
                            timer = 0.1f;
                            mState = eSTATE.END;
                        }
                        break;
                    }

                case eSTATE.END: break;
            }
        }

        public override void BackTrigger()
        {
            // Input is ignored until the popup is ready and unlocked.
            if (!isReady || isLocked())
            {
                return;
            }

            // Before END, a back press only zeroes the timer, so the current step finishes on the
            // next frame; repeated presses skip through the sequence.
            if (mState != eSTATE.END)
            {
                timer = 0;
                return;
            }
            // Leaving END right away means further presses only zero the timer and do not queue
            // the loads again.
            mState = eSTATE.WAITING;
            // check if needs to update assetbundles
            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<ResourceManager>.Instance.CheckAssetBundles);
            // Load User achievements
            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
            // Starts the queued loads, passing the castle battle navigation to the queue runner.
            Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<NavigationManager>.Instance.NaviguateToCastleBattleScreen);

        }

    }
}
