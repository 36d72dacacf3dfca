/*
 * Drives one raid boss entry in a list. When the player accepts or collects, its boss and owner
 * IDs go to RaidBossManager; when the player engages or views the battle log, they are copied into
 * static fields of RaidBossDetails or RaidBossBattleLog before MenuManager opens that menu. Server
 * replies come back through OnAccept and OnCollect, which only change which buttons are visible.
 * Each frame, Update uses those buttons to choose what to show: while engage is visible it counts
 * down to fleeTimeEnd against GameManager's server time, and at zero it hides the buttons, shows
 * the fled title and fires the flee callback.
 */
namespace BraneBex
{
    using CotcSdk;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class ButtonRaidBossPrefab : MonoBehaviour
    {
        /// <summary>
        /// Sent with every manager call and copied into every menu hand-off; -1 is the value until
        /// something assigns it.
        /// </summary>
        public int bossID = -1;
        public string ownerID = string.Empty;

        public TMP_Text bossName;
        public TMP_Text timer;

        public TMP_Text level;
        public TMP_Text points;

        public TMP_Text HP;
        public Image gaugeHP;
        public Image icon;

        public GameObject timerObject;
        public GameObject titleObject;
        public TMP_Text titleText;

        public GameObject engageButton;
        public GameObject collectButton;
        public GameObject logButton;
        public GameObject acceptButton;

        public GameObject sharingStatusPrivate;
        public GameObject sharingStatusAllies;
        public GameObject sharingStatusWorld;

        public GameObject playerIsMVP;
        public GameObject risingBreakStatusActive;

        /// <summary>
        /// On the same clock as GameManager.mServerTime; Update divides the difference by 1000 to
        /// get seconds, so it treats both as milliseconds.
        /// </summary>
        public long fleeTimeEnd;

        public Image header;
        public Image stroke;

        /// <summary>
        /// Stores the action Update runs when the countdown reaches zero; a later call replaces an
        /// earlier one.
        /// </summary>
        public void OnFlee(System.Action _onFlee)
        {
            this.onFlee = _onFlee;
        }


        public void Accept()
        {
            Singleton<RaidBossManager>.Instance.AcceptBoss(this.bossID, this.ownerID, new Callback_OperationDone(this.OnAccept));
        }

        /// <summary>
        /// On success only engage stays visible, which makes Update start the countdown; on failure
        /// all four buttons are hidden, so neither Update branch runs.
        /// </summary>
        private void OnAccept(bool success)
        {
            if (success)
            {
                this.engageButton.SetActive(true);
                this.acceptButton.SetActive(false);
                this.logButton.SetActive(false);
                this.collectButton.SetActive(false);
                return;
            }

            this.engageButton.SetActive(false);
            this.acceptButton.SetActive(false);
            this.logButton.SetActive(false);
            this.collectButton.SetActive(false);
        }

        public void ViewBattleLog()
        {
            RaidBossBattleLog.bossID = this.bossID;
            RaidBossBattleLog.ownerID = this.ownerID;
            Singleton<MenuManager>.Instance.ShowMenu(nameof(RaidBossBattleLog), null);
        }

        /// <summary>
        /// Besides opening the details menu, this marks the first tutorial step as done in
        /// PlayerPrefs and saves it at once.
        /// </summary>
        public void Engage()
        {
            RaidBossDetails.bossID = this.bossID;
            RaidBossDetails.ownerID = this.ownerID;
            Singleton<MenuManager>.Instance.ShowMenu(nameof(RaidBossDetails), null);
            PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_1", 1);
            PlayerPrefs.Save();
        }

        public void Collect()
        {
            Singleton<RaidBossManager>.Instance.CollectBonus(this.bossID, this.ownerID, new Callback_OperationDone(this.OnCollect));
        }

        /// <summary>
        /// Hides engage, accept and collect whatever the result; the log button keeps its current
        /// state.
        /// </summary>
        private void OnCollect(bool isSuccess)
        {
            this.engageButton.SetActive(false);
            this.acceptButton.SetActive(false);
            this.collectButton.SetActive(false);
        }

        private void Update()
        {
            if (this.engageButton.activeSelf)
            {
                long seconds_timer = this.fleeTimeEnd - Singleton<GameManager>.Instance.mServerTime;
                if (this.titleObject.activeSelf)
                    this.titleObject.SetActive(false);

                if (seconds_timer > 0)
                {
                    if (!this.timerObject.activeSelf)
                        this.timerObject.SetActive(true);

                    // Example: 150000 left gives 150 s, 150 / 60 = 2.5, so minutes 2 and seconds
                    // (2.5 - 2) * 60 = 30, shown as "02:30" in red because it is under five
                    // minutes.
                    seconds_timer = Mathf.FloorToInt(seconds_timer / 1000f);
					
                    float seconds_timerf = seconds_timer / 60f;

                    int mins_timer = (int)Mathf.Floor(seconds_timerf);

                    seconds_timer = (int)((seconds_timerf - mins_timer) * 60);

					this.timer.text = string.Format("{0:00}:{1:00}", mins_timer, seconds_timer);

                    // The green channel tells which color is set (0 for red, 1 for white), so the
                    // color is assigned only when it has to change.
                    if (mins_timer < 5)
                    {
                        if (this.timer.color.g != 0)
                            this.timer.color = new Color(1f, 0, 0);
                    }
                    else if (mins_timer >= 5)
                    {
                        if (this.timer.color.g == 0)
                            this.timer.color = new Color(1, 1, 1);
                    }
                }
                else
                {
                    if (this.timerObject.activeSelf)
                        this.timerObject.SetActive(false);

                    // With engage and collect hidden, the next frame takes neither branch, so
                    // onFlee runs once per expiry.
                    this.engageButton.SetActive(false);
                    this.collectButton.SetActive(false);
                    this.logButton.SetActive(false);

                    this.titleObject.SetActive(true);
                    this.titleText.text = "BOSS FLED";

                    if (this.onFlee != null)
                        this.onFlee();
                }
            }
            else if (this.collectButton.activeSelf)
            {
                // A collectable boss shows its title in place of the countdown.
                if (!this.titleObject.activeSelf)
                    this.titleObject.SetActive(true);

                if (this.timerObject.activeSelf)
                    this.timerObject.SetActive(false);
            }
        }

        private System.Action onFlee;
    }
}
