/*
 * When the popup opens, shows the reward for the current daily-login day, read from
 * EventManager.mDailyLogin. Any click, touch or back press replaces it with PopupDailyLoginAll,
 * which lists all days. When no new login day is pending, Enter opens the generic event popup for
 * "castle_battle" instead.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupDailyLogin : Popup
    {
        //Content
        public Text currentRealDay;
        public Text currentRealMaxDay;
        public SlotDailyBonus slotDailyBonus;
        public GameObject stars;

        public static string scene = "Popup_DAILY_LOGIN";

        public override void Awake()
        {
            this.nameID = this.GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
            stars.SetActive(true);

            // The reward branch runs only when a daily login exists and both daily_login_id and
            // day_id are nonzero.
            if (Singleton<EventManager>.Instance.mDailyLogin != null && Singleton<EventManager>.Instance.mDailyLogin["daily_login_id"] != 0 && Singleton<EventManager>.Instance.mDailyLogin["day_id"] != 0)
            {
                // day_id is cleared at once, so a later Enter does not show the same day again.
                Singleton<EventManager>.Instance.mDailyLogin["day_id"] = 0;

                // With an empty reward list the popup stays open but shows no reward.
                if (Singleton<EventManager>.Instance.mDailyLogin["rewards"].AsArray().Count == 0)
                {
                    return;
                }

                System.DateTime now = DateTime.UtcNow;
                now.Subtract(new TimeSpan(-8, 0, 0));

                // last_day stores the UTC day of the month, for example 14, and is saved only when
                // it changes.
                if (now.Day != Singleton<PersistentDatasManager>.Instance.userDatas["last_day"])
                {
                    Singleton<PersistentDatasManager>.Instance.userDatas["last_day"] = now.Day;
                    Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
                }

                //Analytic 
                Singleton<GameManager>.Instance.googleAnalytics.LogEvent("EVENTS", "DAILY_LOGIN_" + (string)Singleton<EventManager>.Instance.mDailyLogin["daily_login_id"], "DAY", (long)Singleton<EventManager>.Instance.mDailyLogin["daily_id"]);

                System.DateTime EndTimeUtc = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mDailyLogin["dl_end_date"]);
                System.DateTime StartTimeUtc = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mDailyLogin["dl_start_date"]);

                // current_day_id counts from 1, so day 3 reads rewards[2] and fills slot index 2.
                var currentDayID = (int)Singleton<EventManager>.Instance.mDailyLoginSuccess["current_day_id"];

                // Start and end dates appear as month/day with no padding, for example "3/14".
                currentRealDay.text = String.Format("{0}/{1}", StartTimeUtc.Month, StartTimeUtc.Day);
                currentRealMaxDay.text = String.Format("{0}/{1}", EndTimeUtc.Month, EndTimeUtc.Day);

                var dailyLoginRewardGroup = Singleton<EventManager>.Instance.mDailyLogin["rewards"][currentDayID - 1];

                foreach (var reward in dailyLoginRewardGroup.AsDictionary())
                {
                    // Shows the first entry that is not one of the two ID keys and has a positive
                    // amount; entries with zero amounts are skipped.
                    if (reward.Key != "daily_login_id" && reward.Key != "day_id" && (int)reward.Value > 0)
                    {
                        slotDailyBonus.UpdateBonus(currentDayID - 1, (int)reward.Value, reward.Key, true);
                        break;
                    }
                }
            }
            else if (Singleton<EventManager>.Instance.mDailyLogin != null && Singleton<EventManager>.Instance.mDailyLogin["daily_login_id"] != 0 && Singleton<EventManager>.Instance.mDailyLogin["rewards"].AsArray().Count != 0)
            {
                // Both remaining cases open the castle battle event popup.
                ShowCastleBattle();
            }
            else
            {
                ShowCastleBattle();
            }
        }

        public override void AnimationClosedStarted()
        {
            base.AnimationClosedStarted();
            stars.SetActive(false);
        }

        public void ShowCastleBattle()
        {
            // The static eventType is set before the popup is shown.
            PopupGenericEvent.eventType = "castle_battle";
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
        }

        /// <summary>
        /// Once the popup is ready, any mouse press or touch counts as a back press.
        /// </summary>
        public override void Update()
        {
            if (!isReady)
                return;

            if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
                BackTrigger();
        }

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            // Closing this popup always opens the all-days popup next.
            Singleton<MenuManager>.Instance.HidePopup(this);
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupDailyLoginAll).Name);
        }
    }
}
