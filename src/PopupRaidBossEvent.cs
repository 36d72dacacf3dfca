/*
 * Shows the current raid boss event in a popup: time left, the player's rank and points, and a
 * featured mercenary and weapon with their stats, skills, stars and passive skills. Enter reads
 * the mRaidBossEvent bundle from RaidBossManager. When the event's raid_id differs from the last
 * one viewed, it resets the stored participation reward. It then asks the leaderboard for rank and
 * score through a callback and fills everything else at once. After the open animation,
 * UpdateTimer advances the end date and clock captured in Enter, so Enter must run first. The
 * button handlers hide the popup and open the leaderboard, reward list or raid boss list menus;
 * the first two pass the raid id through static fields.
 */
using System;
using UnityEngine;
using System.Collections;
using CotcSdk;
using UnityEngine.Events;
using UnityEngine.UI;
using I2.Loc;
using System.Collections.Generic;

namespace BraneBex
{
    public class PopupRaidBossEvent : Popup
    {
        public static string scene = "Popup_RAID_BOSS_EVENT";
        public Text textRemainingTime;
        public Text textTotalPoints;
        public Text textRank;
        public Image faction1;
        public Image job;
        public Image fullCharacterTop;
        public Image fullWeaponTop;
        public Text textCharacterName;
        public Text textWeaponName;
        public Text textCharacterATK;
        public Text textCharacterHP;
        public Text textCharacterSPD;
        public Text textWeaponATK;
        public Text textWeaponHP;
        public Transform stars;
        public Text textSkill1Title;
        public Text textSkill1Desc;
        public Text textSkill2Title;
        public Text textSkill2Desc;
        public Animator levitationAnimator;
        /// <summary>
        /// Enter indexes four slots by passive skill family group, so this array and
        /// passiveSkillsText each need at least four entries in the same order.
        /// </summary>
        public GameObject[] passiveSkills;
        public Text[] passiveSkillsText;

        /// <summary>
        /// The end date, local clock and remaining span are set in Enter and then advanced by
        /// UpdateTimer. The clock is stepped forward by the timer instead of being read again.
        /// </summary>
        private DateTime cb_end_date;
        private DateTime current;
        private TimeSpan tDelta;

        public GameObject mercWeaponContainer;

        /// <summary>
        /// Clears the large images, stops the levitation animation and shows "-" for rank and
        /// points until the leaderboard callback in Enter fills them. Awake runs once, so on later
        /// openings the previous values stay until that callback runs.
        /// </summary>
        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();

            fullCharacterTop.sprite = null;
            fullWeaponTop.sprite = null;

            levitationAnimator.enabled = false;

            textRank.text = "-";
            textTotalPoints.text = "-";
        }

        /// <summary>
        /// Clears both large sprites again when leaving, so the images are left empty until the
        /// next Enter sets them.
        /// </summary>
        public override void Leave()
        {
            base.Leave();

            fullCharacterTop.sprite = null;
            fullWeaponTop.sprite = null;
        }

        public override void Enter()
        {
            base.Enter();

            // Both ids default to 0 when the key is missing. When the ids differ, the current raid
            // id is recorded, the participation reward flag is reset to 0, and the data is saved,
            // so this reset happens once per new event.
            if (Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"].AsInt(0) != Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"].AsInt(0))
            {
                Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"] = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"];
                Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_ParticipationReward"] = 0;
                Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
            }


            // The callback runs when leaderboard data arrives; until then rank and points keep
            // their earlier text.
            LeaderboardMenu.GetLeaderboardInfos(Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"], "raid_boss", () =>
            {
                // "N00" formats with group separators and no decimals in the current culture;
                // 12345 shows as "12,345" in an English culture.
                textRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
                textTotalPoints.text = (LeaderboardMenu.currentScore).ToString("N00", Utility.GetCurrentCultureInfo());

                // A score of 0 shows the rank as "-" while points still show "0".
                if (LeaderboardMenu.currentScore == 0)
                {
                    textRank.text = "-";
                }

            });

            // rb_end_date is Unix time; both it and the snapshot of the clock are in UTC.
            cb_end_date = Utility.FromUnixTime(Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_end_date"]);
            current = DateTime.UtcNow;

            // Each field of the span is shown separately. For example, 1 day 2 h 3 min 4 s left
            // gives "1d, 2h, 3m, 4s". Once the end date has passed, the fields turn negative, such
            // as "0d, 0h, 0m, -5s".
            tDelta = cb_end_date - current;
            textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);

            // Walks the tier keys 1 to 7 and keeps the first value other than -1 for each id. For
            // example, if merc_id_tier1 is -1 and merc_id_tier2 is 12, mercID becomes 12 and later
            // tiers are ignored.
            int mercID = -1;
            int weaponID = -1;
            for (int i = 1; i < 8; i++)
            {
                if(mercID == -1)
                    mercID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["merc_id_tier" + i];

                if(weaponID == -1)
                    weaponID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["weapon_id_tier" + i];
            }

            // The container is hidden only when neither id was found. If only one was found, the
            // other side is hidden by its own null check below.
            if (mercID == -1 && weaponID == -1)
                mercWeaponContainer.SetActive(false);
            else
                mercWeaponContainer.SetActive(true);


            // When no character comes back, only the portrait is hidden. The name, stats, skills
            // and stars keep whatever they held before.
            CharacterManager.Character character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(mercID);

            if (character != null)
            {
                // Sprite names pad the id to five digits and localization keys pad it to two; id 7
                // gives "character_00007" and "merc_name_07".
                fullCharacterTop.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + character.merc_id.ToString("D5"));
                fullCharacterTop.gameObject.SetActive(true);

                textCharacterName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));
                Bundle bundle = Singleton<CharacterManager>.Instance.GetMaxStats(character.merc_id);
                textCharacterATK.text = bundle["ATK"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());
                textCharacterHP.text = bundle["HP"].AsInt(0).ToString("N00", Utility.GetCurrentCultureInfo());

                // Speed is the base value, while ATK and HP come from the max stats bundle.
                textCharacterSPD.text = character.merc_base_spd.ToString();
                faction1.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + character.faction);
                job.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + character.class_id);

                // The name key uses the raw id and the description key pads it to three digits;
                // skill 5 gives "skill_name_5" and "skill_desc_raw_005". The "xX" token in the
                // description is then replaced by the translated skill size term.
                if (character.merc_skill_id1 > 0)
                {
                    textSkill1Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id1);
                    textSkill1Desc.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id1.ToString("D3"));
                    textSkill1Desc.text = textSkill1Desc.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
                }
                else
                {
                    textSkill1Desc.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
                    textSkill1Title.text = "-";
                }

                if (character.merc_skill_id2 > 0)
                {
                    textSkill2Title.text = LocalizationManager.GetTermTranslation("Skills/skill_name_" + character.merc_skill_id2);
                    textSkill2Desc.text = LocalizationManager.GetTermTranslation("Skills/skill_desc_raw_" + character.merc_skill_id2.ToString("D3"));
                    textSkill2Desc.text = textSkill2Desc.text.Replace("xX", LocalizationManager.GetTermTranslation("Skills/skill_size_" + character.skill_size.ToString("D2")));
                }
                else
                {
                    textSkill2Desc.text = LocalizationManager.GetTermTranslation("UI/TEXT_NONE");
                    textSkill2Title.text = "-";
                }

                // Shows the first merc_power star children and hides the rest; with 5 children and
                // power 3, children 0 to 2 are shown and 3 to 4 are hidden.
                int nStar = stars.childCount;

                for (int i = 0; i < nStar; i++)
                {
                    if (i < character.merc_power)
                    {
                        stars.GetChild(i).gameObject.SetActive(true);
                    }
                    else
                    {
                        stars.GetChild(i).gameObject.SetActive(false);
                    }
                }

                // Levitation flag 1 turns the animator on; any other value leaves it off.
                if (character.merc_levitation == 1)
                {
                    levitationAnimator.enabled = true;
                }
                else
                {
                    levitationAnimator.enabled = false;
                }
            }
            else
            {
                fullCharacterTop.gameObject.SetActive(false);
            }

            // Find returns null when no weapon has this id, which hides the weapon image below.
            WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponID);

            // All four passive slots are hidden first, so only the families found on this weapon
            // become visible.
            for (int i = 0; i < 4; i++)
            {
                passiveSkills[i].SetActive(false);
                passiveSkillsText[i].gameObject.SetActive(false);
            }

            if (weapon != null)
            {
                // As with the character, the sprite pads the id to five digits and the name key
                // pads it to two.
                fullWeaponTop.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_" + (weaponID).ToString("D5"));
                fullWeaponTop.gameObject.SetActive(true);

                textWeaponName.text = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponID.ToString("D2"));
                // Max ATK and HP are floored before formatting, so 1234.9 shows as "1,234".
                textWeaponATK.text = Mathf.FloorToInt(weapon.w_max_atk).ToString("N00", Utility.GetCurrentCultureInfo());
                textWeaponHP.text = Mathf.FloorToInt(weapon.w_max_hp).ToString("N00", Utility.GetCurrentCultureInfo());

                Bundle bundle = Bundle.Empty;
                // Each nonzero passive skill id is looked up, and its family picks a slot: 1 goes
                // to slot 0, 2 or 3 to slot 1, 4 to slot 2, and 5 to 9 to slot 3. Other families
                // show nothing. When two skills fall in the same slot, the later one's text
                // replaces the earlier.
                for (int i = 0; i < weapon.pskill_id.Count; i++)
                {
                    if (weapon.pskill_id[i] != 0)
                    {
                        bundle = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == weapon.pskill_id[i]);

                        if (bundle["pskill_family"] == 1)
                        {
                            passiveSkills[0].SetActive(true);
                            passiveSkillsText[0].gameObject.SetActive(true);
                            passiveSkillsText[0].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
                        }
                        else if(bundle["pskill_family"] == 2 || bundle["pskill_family"] == 3)
                        {
                            passiveSkills[1].gameObject.SetActive(true);
                            passiveSkillsText[1].gameObject.SetActive(true);
                            passiveSkillsText[1].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
                        }
                        else if (bundle["pskill_family"] == 4)
                        {
                            passiveSkills[2].gameObject.SetActive(true);
                            passiveSkillsText[2].gameObject.SetActive(true);
                            passiveSkillsText[2].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
                        }
                        else if(bundle["pskill_family"] == 5 || bundle["pskill_family"] == 6 || bundle["pskill_family"] == 7 || bundle["pskill_family"] == 8 || bundle["pskill_family"] == 9)
                        {
                            passiveSkills[3].gameObject.SetActive(true);
                            passiveSkillsText[3].gameObject.SetActive(true);
                            passiveSkillsText[3].text = LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + weapon.pskill_id[i]);
                        }
                    }
                }
            }
            else
            {
                fullWeaponTop.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The timer is started before the base call once the popup has finished opening.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            StartCoroutine(UpdateTimer());

            base.AnimationOpenEnded();
        }

        /// <summary>
        /// If isReady is already true, the coroutine exits at once, so repeated starts don't run
        /// two loops. The loop then runs while isReady stays true; nothing in this class sets it
        /// back to false.
        /// </summary>
        public IEnumerator UpdateTimer()
        {
            if (isReady)
                yield break;

            isReady = true;

            // Every 0.4 s the clock moves forward and the text is rewritten only when the seconds
            // field changes. For example, from 10.0 s left, 9.6 shows 9, 9.2 changes nothing, and
            // 8.8 shows 8.
            float timeStep = 0.4f;
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

            while (isReady)
            {
                yield return waitForSecs;
                current = current.AddSeconds(timeStep);
                var oldSecond = tDelta.Seconds;
                tDelta = cb_end_date - current;
                if (tDelta.Seconds != oldSecond)
                    textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
            }
        }

        /// <summary>
        /// The static fields are set before ShowMenu so the leaderboard opens on this event; raid
        /// id 42 gives board "raid_boss_42".
        /// </summary>
        public void GotoLeaderboard()
        {
            Singleton<MenuManager>.Instance.HidePopup(null, false, null);

            LeaderboardMenu.eventID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"];
            LeaderboardMenu.eventType = "raid_boss";
            LeaderboardMenu.boardName = "raid_boss_" + LeaderboardMenu.eventID;

            Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name, null);
        }

        /// <summary>
        /// Passes only the event id and type; unlike GotoLeaderboard, no board name is set.
        /// </summary>
        public void GotoRewardList()
        {
            Singleton<MenuManager>.Instance.HidePopup(null, false, null);

            CastleBattleRewardsList.eventID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"];
            CastleBattleRewardsList.eventType = "raid_boss";

            Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name, null);
        }

        public void WantToStart()
        {
            Singleton<MenuManager>.Instance.HidePopup(null, false, null);
            Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name, null);
        }
    }
}
