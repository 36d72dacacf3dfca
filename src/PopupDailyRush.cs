/*
 * Shows the current daily rush and the next one from EventManager.mDailyRush, where index 0 is the
 * current rush and index 1 the next. Enter stores the current rush's end time. UpdateContent turns
 * bonus widgets on or off from the rush flags and writes the multiplier into each widget it shows.
 * After the opening animation ends, UpdateTimer refreshes the remaining-time text every 0.4
 * seconds until isReady turns false, which BackTrigger does after hiding the popup. When closing
 * finishes, the current menu's content is refreshed.
 */
using System;
using System.Collections;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupDailyRush : Popup
    {
        public Text dailyRushTimeLeft;

        /// <summary>
        /// Widgets for the current rush; the next-prefixed fields below mirror them for the
        /// following rush.
        /// </summary>
        public GameObject dailyRushRegularDropChance;
        public Text dailyRushRegularDropChanceText;

        public GameObject dailyRushChestDropChance;
        public Text dailyRushChestDropChanceText;

        public GameObject dailyRushExpIncrease;
        public Text dailyRushExpIncreaseText;

        public GameObject dailyRushGoldIncrease;
        public Text dailyRushGoldIncreaseText;

        public GameObject dailyRushItemIncrease;
        public Text dailyRushItemIncreaseText;


        public GameObject nextDailyRushRegularDropChance;
        public Text nextDailyRushRegularDropChanceText;

        public GameObject nextDailyRushChestDropChance;
        public Text nextDailyRushChestDropChanceText;

        public GameObject nextDailyRushExpIncrease;
        public Text nextDailyRushExpIncreaseText;

        public GameObject nextDailyRushGoldIncrease;
        public Text nextDailyRushGoldIncreaseText;

        public GameObject nextDailyRushItemIncrease;
        public Text nextDailyRushItemIncreaseText;

        /// <summary>
        /// End of the current rush in UTC, set in Enter and read by UpdateTimer.
        /// </summary>
        DateTime dr_end_date;
        DateTime current;
        TimeSpan tDelta;
        public GameObject nextEmpty;

        public static string scene = "Popup_DAILY_RUSH";

        public override void Awake()
        {
            this.nameID = this.GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            // nextEmpty is turned on at every Enter, and again by UpdateContent when there is no
            // rush.
            nextEmpty.SetActive(true);

            // An empty list leaves dr_end_date at its earlier value. UpdateContent treats an empty
            // list the same as a null one.
            if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count != 0)
                dr_end_date = Utility.FromUnixTime(Singleton<EventManager>.Instance.mDailyRush[0].dr_end_date);

            UpdateContent();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();
            // With no rush, only the time text is hidden; the bonus widgets keep whatever state
            // they had.
            if (Singleton<EventManager>.Instance.mDailyRush == null || Singleton<EventManager>.Instance.mDailyRush.Count == 0)
            {
                dailyRushTimeLeft.gameObject.SetActive(false);

                nextEmpty.SetActive(true);

                return;
            }
            dailyRushTimeLeft.gameObject.SetActive(true);

            // Stores the current rush ID in the user data, saving only when the ID has changed.
            if (Singleton<PersistentDatasManager>.Instance.userDatas["daily_rush_id"] != Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_id)
            {
                Singleton<PersistentDatasManager>.Instance.userDatas["daily_rush_id"] = Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_id;
                Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
            }

            // When all_bonuses equals 1, a single widget shows the multiplier and the four
            // separate ones are hidden. Otherwise gold_increase, ore_potion_chance, xp_increase
            // and weapon_rarity_chance each turn on their own widget when equal to 1.
            if (Singleton<EventManager>.Instance.mDailyRush[0].all_bonuses == 1)
            {
                if (!dailyRushRegularDropChance.activeSelf)
                    dailyRushRegularDropChance.SetActive(true);

                // Every shown widget gets the same daily_rush_multiplier, formatted by
                // Utility.FloatToString with 1 and prefixed with "x".
                dailyRushRegularDropChanceText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_multiplier, 1);

                dailyRushGoldIncrease.SetActive(false);
                dailyRushExpIncrease.SetActive(false);
                dailyRushItemIncrease.SetActive(false);
                dailyRushChestDropChance.SetActive(false);
            }
            else
            {
                dailyRushRegularDropChance.SetActive(false);

                if (Singleton<EventManager>.Instance.mDailyRush[0].gold_increase == 1)
                {
                    if (!dailyRushGoldIncrease.activeSelf)
                        dailyRushGoldIncrease.SetActive(true);

                    dailyRushGoldIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_multiplier, 1);
                }
                else
                {
                    dailyRushGoldIncrease.SetActive(false);
                }

                if (Singleton<EventManager>.Instance.mDailyRush[0].ore_potion_chance == 1)
                {
                    if (!dailyRushItemIncrease.activeSelf)
                        dailyRushItemIncrease.SetActive(true);

                    dailyRushItemIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_multiplier, 1);
                }
                else
                {
                    dailyRushItemIncrease.SetActive(false);
                }

                if (Singleton<EventManager>.Instance.mDailyRush[0].xp_increase == 1)
                {
                    if (!dailyRushExpIncrease.activeSelf)
                        dailyRushExpIncrease.SetActive(true);

                    dailyRushExpIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_multiplier, 1);
                }
                else
                {
                    dailyRushExpIncrease.SetActive(false);
                }

                if (Singleton<EventManager>.Instance.mDailyRush[0].weapon_rarity_chance == 1)
                {
                    if (!dailyRushChestDropChance.activeSelf)
                        dailyRushChestDropChance.SetActive(true);

                    dailyRushChestDropChanceText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[0].daily_rush_multiplier, 1);
                }
                else
                {
                    dailyRushChestDropChance.SetActive(false);
                }
            }

            // NEXT DAILY RUSH

            if (Singleton<EventManager>.Instance.mDailyRush.Count > 1)
            {
                // The next rush's widgets are updated only when a second entry exists; with a
                // single entry they keep the state from an earlier call. The rules are the same as
                // for the current rush, applied to mDailyRush[1].
                if (Singleton<EventManager>.Instance.mDailyRush[1].all_bonuses == 1)
                {
                    if (!nextDailyRushRegularDropChance.activeSelf)
                        nextDailyRushRegularDropChance.SetActive(true);

                    nextDailyRushRegularDropChanceText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[1].daily_rush_multiplier, 1);

                    nextDailyRushGoldIncrease.SetActive(false);
                    nextDailyRushExpIncrease.SetActive(false);
                    nextDailyRushItemIncrease.SetActive(false);
                    nextDailyRushChestDropChance.SetActive(false);
                }
                else
                {
                    nextDailyRushRegularDropChance.SetActive(false);

                    if (Singleton<EventManager>.Instance.mDailyRush[1].gold_increase == 1)
                    {
                        if (!nextDailyRushGoldIncrease.activeSelf)
                            nextDailyRushGoldIncrease.SetActive(true);

                        nextDailyRushGoldIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[1].daily_rush_multiplier, 1);
                    }
                    else
                    {
                        nextDailyRushGoldIncrease.SetActive(false);
                    }

                    if (Singleton<EventManager>.Instance.mDailyRush[1].ore_potion_chance == 1)
                    {
                        if (!nextDailyRushItemIncrease.activeSelf)
                            nextDailyRushItemIncrease.SetActive(true);

                        nextDailyRushItemIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[1].daily_rush_multiplier, 1);
                    }
                    else
                    {
                        nextDailyRushItemIncrease.SetActive(false);
                    }

                    if (Singleton<EventManager>.Instance.mDailyRush[1].xp_increase == 1)
                    {
                        if (!nextDailyRushExpIncrease.activeSelf)
                            nextDailyRushExpIncrease.SetActive(true);

                        nextDailyRushExpIncreaseText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[1].daily_rush_multiplier, 1);
                    }
                    else
                    {
                        nextDailyRushExpIncrease.SetActive(false);
                    }

                    if (Singleton<EventManager>.Instance.mDailyRush[1].weapon_rarity_chance == 1)
                    {
                        if (!nextDailyRushChestDropChance.activeSelf)
                            nextDailyRushChestDropChance.SetActive(true);

                        nextDailyRushChestDropChanceText.text = "x" + Utility.FloatToString(Singleton<EventManager>.Instance.mDailyRush[1].daily_rush_multiplier, 1);
                    }
                    else
                    {
                        nextDailyRushChestDropChance.SetActive(false);
                    }
                }
            }

            // NEXT DAILY RUSH END
        }

        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
            // isReady is set before the coroutine starts because its loop runs only while isReady
            // is true.
            isReady = true;
            StartCoroutine(UpdateTimer());
        }

        public override void AnimationClosedEnded()
        {
            base.AnimationClosedEnded();

            // Refreshes the menu beneath the popup once the popup has finished closing.
            if (Singleton<MenuManager>.Instance.CurrentMenu != null)
                Singleton<MenuManager>.Instance.CurrentMenu.UpdateContent();
        }

        public IEnumerator UpdateTimer()
        {
            current = DateTime.UtcNow;
            // A single WaitForSeconds of 0.4 seconds is reused for every step.
            float timeStep = .4f;
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

            // The loop ends at the first wake-up after isReady turns false.
            while (isReady)
            {
                yield return waitForSecs;

                // The remaining time is computed only while the rush list has entries.
                if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count != 0)
                {
                    tDelta = dr_end_date - DateTime.UtcNow;
                    // Only the largest unit is shown: 1 day 3 hours gives "1 day(s)", 5 hours 20
                    // minutes gives "05 hr(s)", and 45 minutes gives "45 min(s)".
                    if (tDelta.Days > 0)
                        dailyRushTimeLeft.text = tDelta.Days + " day(s)";
                    else if (tDelta.Hours > 0)
                        dailyRushTimeLeft.text = tDelta.Hours.ToString("D2") + " hr(s)";
                    else
                        dailyRushTimeLeft.text = tDelta.Minutes.ToString("D2") + " min(s)";
                }
            }
        }

        public override void BackTrigger()
        {
            // Ignored until the popup is ready and while it is locked.
            if (!isReady || isLocked())
                return;

            Singleton<MenuManager>.Instance.HidePopup(this);
            // Dropping isReady after HidePopup stops UpdateTimer at its next step and blocks
            // repeated back presses.
            isReady = false;
        }
    }
}
