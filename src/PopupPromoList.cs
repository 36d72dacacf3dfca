/*
 * Promotion hub popup. Enter shows or hides the daily-login, promo-pack and auto-quest entries
 * from event and user state. It also fills the auto-quest unlock text. The Open methods are button
 * handlers that open the matching popup or menu, or jump to a quest. Some of them hide this popup
 * first.
 */
using System;
using UnityEngine;
using I2.Loc;
using TMPro;

namespace BraneBex
{
    public class PopupPromoList : Popup
    {
        public static string scene = "Popup_PROMO_LIST"; // Name of the scene to load
        public GameObject dailyLogin, promoPack, autoQuest;
        public TMP_Text autoQuestDescription;

        public override void Awake()
        {
            base.Awake();

            nameID = GetType().Name;
        }

        public override void Enter()
        {
            base.Enter();

            // The daily-login entry needs event data with a non-zero daily_login_id.
            if (Singleton<EventManager>.Instance.mDailyLogin != null && Singleton<EventManager>.Instance.mDailyLogin["daily_login_id"] != 0)
                dailyLogin.SetActive(true);
            else
                dailyLogin.SetActive(false);

            // The promo entry is shown when either a starter pack promotion or a raid boss event
            // exists.
            if (Singleton<EventManager>.Instance.mStarterPackPromo != null || Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
                promoPack.SetActive(true);
            else
                promoPack.SetActive(false);

            // At auto_quest 5 or more the auto-quest entry is hidden.
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest >= 5)
            {
                autoQuest.SetActive(false);
            }
            else
            {
                autoQuest.SetActive(true);
                // Every X and Y in the translated text becomes auto_quest + 1, so auto_quest 2
                // shows 3 in both places.
                autoQuestDescription.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONSTOP_UNLOCK").Replace("X", (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1).ToString()).Replace("Y", (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1).ToString());
            }
        }

        public void OpenDailyDetails()
        {
            // The event is checked again on click, since its state may have changed since Enter.
            if (Singleton<EventManager>.Instance.mDailyLogin != null && Singleton<EventManager>.Instance.mDailyLogin["daily_login_id"] != 0)
            {
                // dl_end_date is a Unix time, converted with Utility.FromUnixTime and compared
                // with the current UTC time; an expired event hides its entry instead of opening.
                DateTime endDate = Utility.FromUnixTime((long)Singleton<EventManager>.Instance.mDailyLogin["dl_end_date"]);
                if (endDate > DateTime.UtcNow)
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupDailyLoginAll).Name);
                else
                    dailyLogin.SetActive(false);
            }
            else
            {
                dailyLogin.SetActive(false);
            }
        }

        public void OpenQuest()
        {
            // This popup is hidden before chapter 0, quest 0 is selected and the quest fight
            // screen is opened.
            Singleton<MenuManager>.Instance.HidePopup(this);
            Singleton<QuestManager>.Instance.SetChapterQuest(0, 0);
            Singleton<QuestManager>.Instance.NaviguateToQuestFightScreen(false);
        }

        public void OpenPromoPack()
        {
            // BuyDiamonds is shown with true as the second argument.
            Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name, true);
        }

        public void OpenMissions()
        {
            // The popup is hidden first, then the achievements menu is shown.
            Singleton<MenuManager>.Instance.HidePopup(this);
            Singleton<MenuManager>.Instance.ShowMenu(typeof(AchievementsMenu).Name);
        }

        public void OpenReferral()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(GodFather).Name);
        }

        public void OpenSupport()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
        }
    }
}
