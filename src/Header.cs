/*
 * Shows the header bar: player name, gold, diamonds, mini diamonds, level, an XP bar and up to
 * five life slots, all read from the user config in PersistentDatasManager. UpdateContent redraws
 * all of it. Once the opening animation ends, AnimationOpenEnded sets isReady and starts
 * UpdateTimer, which loops for as long as isReady holds. While lives are missing it shows a refill
 * countdown, and once a full refill period has passed it queues a server reload whose callback
 * redraws the header. The buttons open the general menu, profile, shop and life popups, and a
 * black mask covers the header while its buttons are inactive.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class Header : Menu
    {
        public Text displayName;
        public Text gold;
        public Slider jaugeXp;
        public Text XpLeft;
        public Text level;
        public Text diamond;
        public Text miniDiamonds;
        public GameObject fullIn;
        public Text refillLivesTime;
        public Transform[] lifes;
        public GameObject blackMask;
        /// <summary>
        /// Set true when a life reload is queued and cleared in cbk_update_life. Without it, every
        /// tick past the refill threshold would queue another reload while the first one is still
        /// running.
        /// </summary>
        bool isUpdatingLife = false;
        public GameObject tutoContextuel;

        public override void Awake()
        {
            nameID = MenuManager.HEADER;
            base.Awake();
            showHideLoading = false;
            // Hidden on Awake. UpdateContent shows it at most once, when the level is at least 6
            // and TutorialManager has no record of it being seen.
            tutoContextuel.gameObject.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            UpdateContent();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();
            displayName.text = Singleton<PersistentDatasManager>.Instance.user_name;
            gold.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.gold.ToString("N00", Utility.GetCurrentCultureInfo());
            level.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.level.ToString();
            diamond.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds.ToString("N00", Utility.GetCurrentCultureInfo());
            miniDiamonds.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds.ToString("N00", Utility.GetCurrentCultureInfo());
            // Placeholder only; UpdateTimer writes the real countdown on its next tick.
            refillLivesTime.text = "0";

            int currentLevel = Singleton<PersistentDatasManager>.Instance.mUserConfig.level;
            // The XP table is indexed by level minus one, so the level must be at least 1. This
            // entry's xp_required is the threshold that ends the current level and becomes the
            // right end of the bar.
            long currentLevelXp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[currentLevel - 1]["xp_required"].AsLong(0);
            long previousLevelXp = 0;
            // The left end of the bar is the previous level's threshold, or 0 at level 1, so the
            // bar shows only progress within the current level.
            if (currentLevel > 1)
            {

                previousLevelXp = Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[currentLevel - 2]["xp_required"].AsLong(0);
            }
            // Worked example: thresholds 100 for level 1 and 250 for level 2, a level 2 player
            // with 180 XP. The text shows 70 left, the bar max is 150 and the bar value is 80.
            XpLeft.text = string.Empty + (currentLevelXp - Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp).ToString("N00", Utility.GetCurrentCultureInfo());
            jaugeXp.maxValue = currentLevelXp - previousLevelXp;
            jaugeXp.value = Singleton<PersistentDatasManager>.Instance.mUserConfig.player_xp - previousLevelXp;

            // The header always has five life slots, so lifes must hold at least five entries.
            // Slots at or above max_life are hidden.
            for (int iLife = 0; iLife < 5; ++iLife)
            {

                // if can show life
                if (iLife < Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
                {

                    lifes[iLife].gameObject.SetActive(true);
                }
                else
                {
                    lifes[iLife].gameObject.SetActive(false);
                }

                // damage management
                if (iLife < Singleton<PersistentDatasManager>.Instance.mUserConfig.life)
                {
                    // Slots below the current life count show child 1 and hide child 0; the rest
                    // do the opposite. Example: life 3 and max_life 5 shows five slots, the first
                    // three full and the last two empty.
                    lifes[iLife].GetChild(0).gameObject.SetActive(false); // Heal
                    lifes[iLife].GetChild(1).gameObject.SetActive(true); // Life
                }
                else
                {
                    lifes[iLife].GetChild(0).gameObject.SetActive(true); // Heal
                    lifes[iLife].GetChild(1).gameObject.SetActive(false); // Life
                }
            }

            // With full lives the countdown and its label are hidden. This method never shows them
            // again; UpdateTimer re-activates them on its first tick with lives missing.
            if ((int)Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] == (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
            {
                refillLivesTime.gameObject.SetActive(false);
                fullIn.gameObject.SetActive(false);
            }
            // Marked as seen right after it is shown, so later UpdateContent calls leave it alone.
            if(Singleton<PersistentDatasManager>.Instance.mUserConfig.level >= 6 && !Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID))
            {
                tutoContextuel.gameObject.SetActive(true);
                Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID);
            }
        }

        /// <summary>
        /// Polling loop started by AnimationOpenEnded. It runs while isReady holds and stops with
        /// the MonoBehaviour's coroutines when the object is disabled.
        /// </summary>
        IEnumerator UpdateTimer()
        {
            float timeStep = 0.9f;
            WaitForSeconds wait = new WaitForSeconds(timeStep);
            while (isReady)
            {
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig != null)
                {
                    if ((int)Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] != (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
                    {
                        // A new WaitForSeconds is built only when the interval changes between
                        // 0.9s and 2s, so the same object is reused between changes.
                        if (timeStep != 0.9f)
                        {
                            wait = new WaitForSeconds(0.9f);
                        }
                        timeStep = 0.9f;
                        if (!refillLivesTime.gameObject.activeSelf)
                        {
                            refillLivesTime.gameObject.SetActive(true);
                            fullIn.SetActive(true);
                        }

                        // Elapsed time is in milliseconds, and mTimeForBattlePoint is multiplied
                        // by 60 to get seconds. The remaining time is missing lives times the
                        // per-life seconds, minus the whole seconds elapsed. Example: 2 missing,
                        // 30 per life and 750000 ms elapsed gives 3600 - 750 = 2850 s, which is
                        // 47.5 minutes and shows as "47:30". Hours are computed but not shown.
                        long difftimeLife = Singleton<GameManager>.Instance.mServerTime - Singleton<CastleBattleManager>.Instance.mLostLifeTimer;
                        int nbLifeMissing = (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"] - (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["life"];
                        int timeBeetweenLife = nbLifeMissing * Singleton<GameManager>.Instance.mTimeForBattlePoint * 60;
                        int intTimeElipse = Mathf.FloorToInt(difftimeLife / 1000f);
                        timeBeetweenLife -= intTimeElipse;
                        float newTime = timeBeetweenLife / 3600f;
                        int cycleHour = Mathf.FloorToInt(newTime);
                        float fMinute = (newTime - cycleHour) * 60;
                        int cycleMinute = (int)Mathf.Floor(fMinute);
                        timeBeetweenLife = (int)((fMinute - cycleMinute) * 60d);

                        refillLivesTime.text = string.Empty + cycleMinute.ToString("D2") + ":" + timeBeetweenLife.ToString("D2");

                        // Once at least one full per-life period has passed since the lost-life
                        // timer, three loads run in order: life check, user config, lost-life
                        // timer. Their completion calls cbk_update_life.
                        if (difftimeLife >= (Singleton<GameManager>.Instance.mTimeForBattlePoint * 60 * 1000) && isUpdatingLife == false)
                        {
                            isUpdatingLife = true;
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CastleBattleManager>.Instance.CheckPlayerLife);
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CastleBattleManager>.Instance.LoadCastleBattleLifeTimer);
                            Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(cbk_update_life);
                        }
                    }
                    else
                    {
                        if (timeStep != 2f)
                        {
                            wait = new WaitForSeconds(2f);
                        }
                        timeStep = 2f;
                    }
                }
                yield return wait;
            }
        }

        /// <summary>
        /// Reached when the queued reloads finish, whatever the ok flag. It re-allows reloads and
        /// redraws from the reloaded config.
        /// </summary>
        private void cbk_update_life(bool ok)
        {
            isUpdatingLife = false;
            UpdateContent();
        }

        public void OpenMenu()
        {
            // During a started Score Attack, opening the general menu first shows the quit
            // warning. The menu opens only inside that warning's callback; in any other case it
            // opens at once.
            if (Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(ScoreAttackMain).Name)
            {
                if ((int)Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig["state"] == (int)ScoreAttackManager.eSCORE_ATTACK_STATE.STARTED)
                {
                    Singleton<ScoreAttackManager>.Instance.WarningQuitScoreAttack(delegate
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(GeneralMenu).Name);
                    });
                }
                else
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(GeneralMenu).Name);
                }
            }
            else
            {
                Singleton<MenuManager>.Instance.ShowPopup(typeof(GeneralMenu).Name);
            }
        }

        public void OpenProfil()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupPlayerProfil).Name);
        }

        public void OpenShop()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name);
        }

        /// <summary>
        /// The countdown coroutine starts only after the opening animation, and isReady is the flag
        /// that keeps its loop running.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            isReady = true;
            StartCoroutine(UpdateTimer());
        }

        /// <summary>
        /// The black mask appears together with the base class disabling the buttons, and is
        /// removed in ActiveButtons.
        /// </summary>
        public override void InactiveButtons(bool forceActive = false)
        {
            base.InactiveButtons(forceActive);
            blackMask.SetActive(true);
        }

        public override void ActiveButtons(bool forceActive = false)
        {
            base.ActiveButtons(forceActive);
            blackMask.SetActive(false);
        }

        public void OpenPopupLife()
        {
            Singleton<NavigationManager>.Instance.ShowPopupLife();
        }
    }
}
