/*
 * Announces a special raid boss type once per device. UpdateContent checks super, extreme and
 * revenge in that order. It shows the first type whose event value is at least 1 and whose
 * PlayerPrefs flag is unset, then sets that flag. When no type qualifies, the popup hides itself.
 * Pressing back runs the same check again, so each unseen type is shown in turn until none remain.
 */
using UnityEngine;
using CotcSdk;
using UnityEngine.UI;

namespace BraneBex
{
    class PopupRaidBossTypeAppear : Popup
    {
        public static string scene = "Popup_RAID_BOSS_TYPE_APPEAR";

        public GameObject superBoss;
        public Image superBossImg;
        public GameObject extremeBoss;
        public Image extremeBossImg;
        public GameObject revengeBoss;
        public Image revengeBossImg;

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();

            UpdateContent();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            // The event value serves both as the flag (at least 1) and as the character id for the
            // sprite; 3 gives "character_00003". This class never clears the viewed flags.
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["super"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_SUPER_VIEWED", 0) == 0)
            {
                superBoss.SetActive(true);
                revengeBoss.SetActive(false);
                extremeBoss.SetActive(false);

                superBossImg.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["super"].AsInt(0).ToString("D5"));
                PlayerPrefs.SetInt("RAID_BOSS_SUPER_VIEWED", 1);
            }
            else if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["extreme"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_EXTREME_VIEWED", 0) == 0)
            {
                superBoss.SetActive(false);
                revengeBoss.SetActive(false);
                extremeBoss.SetActive(true);

                extremeBossImg.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["extreme"].AsInt(0).ToString("D5"));
                PlayerPrefs.SetInt("RAID_BOSS_EXTREME_VIEWED", 1);
            }
            else if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["revenge"].AsInt(0) >= 1 && PlayerPrefs.GetInt("RAID_BOSS_REVENGE_VIEWED", 0) == 0)
            {
                superBoss.SetActive(false);
                revengeBoss.SetActive(true);
                extremeBoss.SetActive(false);

                revengeBossImg.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + Singleton<RaidBossManager>.Instance.mRaidBossEvent["revenge"].AsInt(0).ToString("D5"));
                PlayerPrefs.SetInt("RAID_BOSS_REVENGE_VIEWED", 1);
            }
            else
            {
                // A missing event or no unseen type closes this popup.
                Singleton<MenuManager>.Instance.HidePopup(this, false, null);
            }

            // Writes the viewed flags to storage on every call, including when nothing was shown.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Back is ignored until the popup is ready and unlocked. Instead of closing right away, it
        /// moves on to the next unseen type.
        /// </summary>
        public override void BackTrigger()
        {
            if (isReady == false || isLocked())
                return;

            UpdateContent();
        }
    }
}
