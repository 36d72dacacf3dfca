/*
 * Shows a compact strip of gold, diamonds, mini diamonds and up to five life slots, without name
 * or XP. It redraws on Start, on OnEnable and about once a second from a coroutine that runs while
 * the component is enabled. Start and OnEnable both start that coroutine; timerStarted lets only
 * one loop run, and the other exits at once. OnDisable stops the coroutines and clears the flag,
 * so the next enable starts a fresh loop. Unlike Header, it never queues a server reload; it only
 * redraws whatever the user config currently holds.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class HeaderCurrency : MonoBehaviour
    {
        public Text gold;
        public Text diamond;
        public Text miniDiamonds;
        public Transform[] lifes;
        public GameObject fullIn;
        public Text refillLivesTime;
        /// <summary>
        /// True while an UpdateTimer loop is running. Set at its start and cleared when it ends or
        /// when the component is disabled.
        /// </summary>
        bool timerStarted = false;
        void Start()
        {
            UpdateCurrencies();
            StartCoroutine(UpdateTimer());
        }

        public void UpdateCurrencies() {
            // The gold and mini diamond fields are optional. Diamond, refillLivesTime, fullIn and
            // lifes must be assigned.
            if (gold != null)
            {
                gold.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.gold.ToString("N00", Utility.GetCurrentCultureInfo());
            }
            diamond.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds.ToString("N00", Utility.GetCurrentCultureInfo());
            if (miniDiamonds != null)
            {
                miniDiamonds.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds.ToString("N00", Utility.GetCurrentCultureInfo());
            }
            refillLivesTime.text = "0";

            // Same five-slot rule as the header: visible below max_life, full below life, empty
            // otherwise.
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
                    lifes[iLife].GetChild(0).gameObject.SetActive(false); // Heal
                    lifes[iLife].GetChild(1).gameObject.SetActive(true); // Life
                }
                else
                {
                    lifes[iLife].GetChild(0).gameObject.SetActive(true); // Heal
                    lifes[iLife].GetChild(1).gameObject.SetActive(false); // Life
                }
            }

            // With full lives the countdown is hidden; the timer loop shows it again once a life
            // is missing.
            if ((int)Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] == (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
            {
                refillLivesTime.gameObject.SetActive(false);
                fullIn.gameObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            UpdateCurrencies();
            StartCoroutine(UpdateTimer());            
        }

        private void OnDisable()
        {
            StopAllCoroutines();
            timerStarted = false;
        }

        IEnumerator UpdateTimer()
        {
            // Exits when a loop is already running, so a second StartCoroutine call adds no extra
            // redraw cycle.
            if(timerStarted)
            {
                yield break;
            }
            timerStarted = true;
            float timeStep = 2f;
            WaitForSeconds wait2Secs = new WaitForSeconds(timeStep);
            WaitForSeconds wait1Secs = new WaitForSeconds(0.9f);
            while (enabled)
            {
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig != null)
                {
                    if ((int)Singleton<PersistentDatasManager>.Instance.mUserConfig["life"] != (int)Singleton<PersistentDatasManager>.Instance.mUserConfig["max_life"])
                    {
                        timeStep = 0.9f;

                        if (!refillLivesTime.gameObject.activeSelf)
                        {
                            refillLivesTime.gameObject.SetActive(true);
                            fullIn.SetActive(true);
                        }

                        // Same countdown as the main header: missing lives times per-life seconds,
                        // minus the elapsed seconds, shown as MM:SS with hours dropped.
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

                        refillLivesTime.text = cycleMinute.ToString("D2") + ":" + timeBeetweenLife.ToString("D2");

                        // Past the refill period this only redraws from the local config. The life
                        // count changes only once other code updates mUserConfig.
                        if (difftimeLife >= (Singleton<GameManager>.Instance.mTimeForBattlePoint * 60 * 1000))
                        {
                            UpdateCurrencies();
                        }
                    }
                    else
                    {
                        if (timeStep != 2f)
                        {
                            timeStep = 2f;
                        }
                    }
                }
                // Each tick waits about 0.9s and then redraws all values if still enabled, so
                // currency changes made elsewhere appear within about a second.
                yield return wait1Secs;
                if (this.enabled)
                {
                    UpdateCurrencies();
                }
            }
            // Reached when the component becomes disabled between ticks, so a later enable can
            // start a new loop.
            timerStarted = false;
        }

        public void OpenPopupLife()
        {
            Singleton<NavigationManager>.Instance.ShowPopupLife();
        }

    }
}
