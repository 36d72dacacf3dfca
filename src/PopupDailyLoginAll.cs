/*
 * Lists every day of the current daily-login event, one SlotDailyBonus per day, together with the
 * event's start and end dates. The slots are the SlotDailyBonus components under bonusContainer,
 * cached once in Start. Enter hides them all, then shows one slot for each rewarded day and marks
 * the days up to current_day_id. A click, touch or back press closes the popup, unless the event
 * reward check keeps it open.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupDailyLoginAll : Popup
    {
        //Content
        public Transform bonusContainer;
        public Text currentRealDay;
        public Text currentRealMaxDay;

        //Reward images placeholders
        public Sprite revivePotion;
        public Sprite gold;
        public Sprite smallPotion;
        public Sprite bigPotion;
        public Sprite oreCopper;
        public Sprite oreBronze;
        public Sprite oreSilver;
        public Sprite orePlatinum;
        public Sprite diamonds;
        public Sprite miniDiamonds;
        public Sprite playerXP;

        SlotDailyBonus[] bonus;

        public static string scene = "Popup_DAILY_LOGIN_ALL";
        /// <summary>
        /// Awake and every BackTrigger reset this to false.
        /// </summary>
        public static bool openFromHomeButton = false;

        public override void Awake()
        {
            this.nameID = this.GetType().Name;
            base.Awake();
            openFromHomeButton = false;
        }

        /// <summary>
        /// The cached slot array is indexed by reward day in Enter, so it needs at least as many
        /// slots as "rewards" has days.
        /// </summary>
        public override void Start()
        {
            base.Start();
            //Content
            bonus = bonusContainer.GetComponentsInChildren<SlotDailyBonus>();
        }

        public override void Enter()
        {
            base.Enter();
            // Every slot is hidden first, so a day with no positive reward stays hidden.
            foreach (SlotDailyBonus sdb in bonus)
                sdb.gameObject.SetActive(false);

            System.DateTime EndTimeUtc = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mDailyLogin["dl_end_date"]);
            System.DateTime StartTimeUtc = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mDailyLogin["dl_start_date"]);

            currentRealDay.text = StartTimeUtc.Month + "/" + StartTimeUtc.Day;
            currentRealMaxDay.text = EndTimeUtc.Month + "/" + EndTimeUtc.Day;

            var currentDayID = (int)Singleton<EventManager>.Instance.mDailyLoginSuccess["current_day_id"];
            for (int i = 0; i < Singleton<EventManager>.Instance.mDailyLogin["rewards"].AsArray().Count; i++)
            {
                var dailyLoginRewardGroup = Singleton<EventManager>.Instance.mDailyLogin["rewards"][i];

                foreach (var reward in dailyLoginRewardGroup.AsDictionary())
                {
                    if (reward.Key != "daily_login_id" && reward.Key != "day_id")
                    {
                        if ((int)reward.Value > 0)
                        {
                            bonus[i].gameObject.SetActive(true);
                            // The last argument marks days already reached: with current_day_id 3,
                            // days 0, 1 and 2 get true and later days get false.
                            bonus[i].UpdateBonus(i, (int)reward.Value, reward.Key, (currentDayID - 1 >= i));
                            break;
                        }
                    }
                }
            }
        }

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

            // Cleared first, so further taps in Update do nothing, even when the popup stays open.
            isReady = false;

            // Opened from GeneralMenu or from the home button, the popup always closes; otherwise
            // it closes only when CheckEventsReward returns false.
            if ((Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(GeneralMenu).Name) || openFromHomeButton)
            {
                Singleton<MenuManager>.Instance.HidePopup(this);
            }
            else
            {
                //prevent user from quickclosing the event message 
                if (!Singleton<GameManager>.Instance.CheckEventsReward())
                {
                    Singleton<MenuManager>.Instance.HidePopup(this);
                }
            }

            // The flag lasts for only one close.
            openFromHomeButton = false;
        }
    }
}
