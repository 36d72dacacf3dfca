/*
 * Shows one team in a slot: its members, its total attack and HP, its total cost and the passive
 * skills of its weapon sets. Start collects the TeamSlotMember children, so ResetInfos and
 * UpdateInfos depend on Start having run. UpdateInfos refreshes each member first and then reads
 * their resolved mercenaries and weapons to sum the stats and test the skills. The visibility
 * callbacks switch animators and UI layers on and off for this slot and its members.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
    public class TeamSlotItem : MonoBehaviour
    {
        public Transform teamMembers;

        public Button[] passiveSkills;
        public Text[] passiveSkillsText;

        public GameObject currentTeamIsFavorite;
        public Text currentTeamATK;
        public Text currentTeamHP;

        private PersistentDatasManager.Team team;
        /// <summary>
        /// Parallel to passiveSkills; filled in Awake and left disabled until UpdateInfos or
        /// OnBecameVisible turns them on.
        /// </summary>
        private Animator[] passiveSkillsAnimator;
        private TeamSlotMember[] teamSlotMembers;

        /// <summary>
        /// Sum of merc_cost over the occupied slots, recomputed by UpdateInfos and zeroed by
        /// ResetInfos.
        /// </summary>
        public int teamCostTotal;

        // Use this for initialization

        public void Awake()
        {
            var passiveSkillsCount = passiveSkills.Length;

            passiveSkillsAnimator = new Animator[passiveSkillsCount];

            for (var i = 0; i < passiveSkillsCount; i++)
            {
                passiveSkillsAnimator[i] = passiveSkills[i].GetComponent<Animator>();
                passiveSkillsAnimator[i].enabled = false;
            }
        }

        void Start()
        {
            teamSlotMembers = teamMembers.GetComponentsInChildren<TeamSlotMember>();
        }

        public void ResetInfos()
        {
            // Assumes at least five TeamSlotMember children.
            for (var i = 0; i < 5; i++)
            {
                teamSlotMembers[i].ResetIcon();
            }

            teamCostTotal = 0;
        }

        public void UpdateInfos(PersistentDatasManager.Team _team)
        {
            int iMercPosition = -1;

            team = _team;
            teamCostTotal = 0;

            currentTeamIsFavorite.SetActive(team.isFavourite);

            Bundle pSkill;

            int attack = 0;
            int life = 0;

            // Every skill button starts hidden and non-interactable, so the later loop only needs
            // to turn buttons on.
            for (var i = 0; i < passiveSkillsAnimator.Length; i++)
            {
                passiveSkills[i].interactable = false;
                passiveSkills[i].gameObject.SetActive(false);
                passiveSkillsAnimator[i].enabled = true;
            }

            int nbTeamSlot = PersistentDatasManager.Instance.mUserConfig.team_slot;

            PersistentDatasManager.Mercenary userMercenaryZ = null;
            PersistentDatasManager.Weapon userWeaponZ = null;

            foreach (var itemTeam in team.slots)
            {
                ++iMercPosition;

                // The member resolves its mercenary and weapon here; the sums and the skill checks
                // below read those results.
                teamSlotMembers[iMercPosition].UpdateInfos(team, iMercPosition);

                if (teamSlotMembers[iMercPosition].mercenaries.mercenary != null)
                {
                    attack += teamSlotMembers[iMercPosition].mercenaries.mercenary.ATK;
                    life += (int)teamSlotMembers[iMercPosition].mercenaries.mercenary.HP;

                    if (teamSlotMembers[iMercPosition].weapons.user_weapon_id > 0)
                    {
                        // Weapon bonus counts are capped before scaling; for example, oneMoreATK
                        // 12 with a cap of 10 and a coefficient of 5 adds 50.
                        int oneMoreATK = Mathf.Min(teamSlotMembers[iMercPosition].weapons.userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax) * WeaponsManager.oneMoreATKCoeff;
                        int oneMoreHP = Mathf.Min(teamSlotMembers[iMercPosition].weapons.userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax) * WeaponsManager.oneMoreHPCoeff;

                        attack += teamSlotMembers[iMercPosition].weapons.userWeapon.ATK + oneMoreATK;
                        life += teamSlotMembers[iMercPosition].weapons.userWeapon.HP + oneMoreHP;
                    }

                    teamCostTotal += teamSlotMembers[iMercPosition].mercenaries.globalCharacter.merc_cost;

                    teamSlotMembers[iMercPosition].mercenaries.animZoneCentered.enabled = true;
                }
            }

            // "N00" is the N format with zero decimals, so 12345 becomes "12,345" under an English
            // culture.
            currentTeamATK.text = attack.ToString("N00", Utility.GetCurrentCultureInfo());
            currentTeamHP.text = life.ToString("N00", Utility.GetCurrentCultureInfo());

            pSkill = Bundle.Empty;

            // Check the passive skills.
            for (int mercPos = 0; mercPos < 5; ++mercPos)
            {
                if (teamSlotMembers[mercPos].weapons.user_weapon_id > 0)
                {
                    for (int i = 0; i < teamSlotMembers[mercPos].weapons.globalWeapon.pskill_id.Count; ++i)
                    {
                        // Zero marks an unused passive skill entry.
                        if (teamSlotMembers[mercPos].weapons.globalWeapon.pskill_id[i] != 0)
                        {
                            // Check if the weapon skill exist.
                            pSkill = WeaponsManager.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == teamSlotMembers[mercPos].weapons.globalWeapon.pskill_id[i]);
                            // A skill ID that is missing from the configuration is logged and
                            // reported to Crashlytics with the environment name, and that entry is
                            // skipped.
                            if (pSkill == null)
                            {
                                Utility.LogError("pSkill is not found");
                                // Record crash.
                                string logCrash = CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " passive skill miss configured";
                                string detailsCrash = "Passive missing " + teamSlotMembers[mercPos].weapons.globalWeapon.pskill_id[i] + " for weapon " + teamSlotMembers[mercPos].weapons.globalWeapon.weapon_id;
                                Fabric.Crashlytics.Crashlytics.RecordCustomException(logCrash, detailsCrash, UnityEngine.StackTraceUtility.ExtractStackTrace());
                            }
                            else
                            // Check if each member of the team have the weapon skill.
                            {
                                // The skill is active only when the team holds every distinct
                                // weapon of this weapon's set. Each member's weapon is mapped to
                                // its index in the set, and an index is counted once, so two
                                // members carrying the same weapon count as one.
                                var listWeaponFind = WeaponsManager.Instance.weapons.FindAll(Item => Item.weapon_set == teamSlotMembers[mercPos].weapons.globalWeapon.weapon_set);

                                var isActive = false;

                                List<int> listWeaponFindTeam = new List<int>();

                                for (int mercPosCheck = 0; mercPosCheck < 5; ++mercPosCheck)
                                {
                                    if (team.slots[mercPosCheck] != -1)
                                    {
                                        userMercenaryZ = teamSlotMembers[mercPosCheck].mercenaries.mercenary;
                                        if (userMercenaryZ != null && userMercenaryZ.userWeaponID != -1 && (userWeaponZ = teamSlotMembers[mercPosCheck].weapons.userWeapon) != null)
                                        {
                                            int weaponIdTemp = userWeaponZ.weaponID;

                                            var index = listWeaponFind.FindIndex(Item => Item.weapon_id == weaponIdTemp);

                                            if (index != -1 && !listWeaponFindTeam.Contains(index))
                                            {
                                                listWeaponFindTeam.Add(index);
                                            }
                                        }
                                    }



                                    // Checked after each slot, so the loop stops as soon as the
                                    // set is complete; for a set of three weapons, the third
                                    // distinct one found activates the skill.
                                    if (listWeaponFind.Count <= listWeaponFindTeam.Count)
                                    {
                                        isActive = true;
                                        break;
                                    }
                                }

                                listWeaponFindTeam.Clear();

                                // If the team have weapon skill, active it.
                                passiveSkills[(int)pSkill["pskill_family"] - 1].gameObject.SetActive(true);

                                // Only a false value is overwritten, so once one weapon has made
                                // the family interactable, a later incomplete set does not turn it
                                // off again within this call.
                                if (passiveSkills[(int)pSkill["pskill_family"] - 1].interactable == false)
                                    passiveSkills[(int)pSkill["pskill_family"] - 1].interactable = isActive;

                                passiveSkillsText[(int)pSkill["pskill_family"] - 1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_FAMILY_" + (string)pSkill["pskill_family"], false);
                            }
                        }
                    }
                }
            }
        }

        public void OnBecameInvisible()
        {
            // Skips the animators and the five members while the animator array is null; the layer
            // change below runs either way.
            if (passiveSkillsAnimator != null)
            {
                for (var i = 0; i < passiveSkillsAnimator.Length; i++)
                {
                    passiveSkillsAnimator[i].enabled = false;
                }
                for (var i = 0; i < 5; i++)
                {
                    teamSlotMembers[i].OnBecameInvisible();
                }
            }

            // Puts the first child and its hierarchy on the Default layer while hidden;
            // OnBecameVisible moves them back to UI.
            Utility.SetLayerOnAll(transform.GetChild(0).gameObject, LayerMask.NameToLayer("Default"));
        }

        public void OnBecameVisible()
        {
            if (passiveSkillsAnimator != null)
            {
                for (var i = 0; i < passiveSkillsAnimator.Length; i++)
                {
                    passiveSkillsAnimator[i].enabled = true;
                }
                for (var i = 0; i < 5; i++)
                {
                    teamSlotMembers[i].OnBecameVisible();
                }
            }

            Utility.SetLayerOnAll(transform.GetChild(0).gameObject, LayerMask.NameToLayer("UI"));
        }
    }
}
