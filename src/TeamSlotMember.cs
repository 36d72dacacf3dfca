/*
 * Shows one team position: the mercenary, its weapon, the weapon proc rate and the cumulative proc
 * rate for each of the mercenary's two skills. UpdateInfos stores the team ID and slot ID, and the
 * two selection methods later use them to open the mercenary or weapon pickers. A slot value of -1
 * shows the empty layout. Only the two empty-placeholder animators are switched by the visibility
 * methods.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class TeamSlotMember : MonoBehaviour
    {
        public ButtonCharacterList mercenaries;
        public ButtonWeaponList weapons;

        public Transform mercenariesContainer;
        public GameObject[] procCumulContainer;
        public Text[] procCumulValue;
        public GameObject[] procCumulContainerOn;
        public GameObject[] procCumulContainerOff;

        public Transform weaponsContainer;
        public GameObject procWeaponContainer;
        public Text procWeaponValue;

        public GameObject charEmpty;
        public GameObject weaponEmpty;

        public GameObject[] separator;

        /// <summary>
        /// Stored by UpdateInfos and used by SelectWeaponForMercenaryInTeam as a direct index into
        /// mUserTeams.
        /// </summary>
        private int teamID;
        public int slotID;
        private Animator[] _animators;

        public void Awake()
        {
            // Get animators only for empty cell.
            _animators = new Animator[2];
            // Assumes each placeholder has an Animator somewhere under it; the visibility methods
            // index both entries without null checks.
            _animators[0] = charEmpty.GetComponentInChildren<Animator>();
            _animators[1] = weaponEmpty.GetComponentInChildren<Animator>();

            for (int i = 0; i < 2; ++i)
            {
                _animators[i].enabled = false;
            }
        }

        public void ResetIcon()
        {
            if (mercenaries != null)
            {
                mercenaries.icon.sprite = null;
            }
            if (weapons != null)
            {
                weapons.icon.sprite = null;
            }
        }


        public void UpdateInfos(PersistentDatasManager.Team _team, int _slotID)
        {
            slotID = _slotID;
            teamID = _team.ID;
            // -1 marks an empty slot; any other value is passed to mercenaries.UpdateInfos and
            // read later as the user mercenary ID.
            int characterID = _team.slots[slotID];

            mercenaries.slotID = slotID;
            mercenaries.gameObject.SetActive(true);

            TeamsMenu teamsMenu = (TeamsMenu)MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU);

            // The empty case hides the weapon, the proc rates and the separators and returns
            // early; only the empty-character placeholder stays visible.
            if (characterID == -1)
            {
                charEmpty.SetActive(true);
                weaponEmpty.SetActive(false);
                procWeaponContainer.SetActive(false);
                procCumulContainer[0].SetActive(false);
                procCumulContainer[1].SetActive(false);

                mercenaries.UpdateInfos(characterID, false, false);

                mercenaries.selectOverlay.SetActive(false);
                mercenariesContainer.gameObject.SetActive(false);

                weaponsContainer.gameObject.SetActive(false);
                weapons.user_weapon_id = -1;
                weapons.gameObject.SetActive(false);
                procWeaponContainer.SetActive(false);

                separator[0].SetActive(false);
                separator[1].SetActive(false);

                return;
            }

            // Mercenary part.
            {
                mercenariesContainer.gameObject.SetActive(true);

                separator[0].SetActive(true);
                separator[1].SetActive(true);

                charEmpty.SetActive(false);

                procCumulContainer[0].SetActive(true);
                procCumulContainer[1].SetActive(true);

                mercenaries.UpdateInfos(characterID, false, false);
                mercenaries.selectOverlay.SetActive(false);

                // The base rate is stored as a fraction, so 0.15 becomes 15 for each skill before
                // any weapon bonus is added.
                float procRateC1 = mercenaries.globalCharacter.merc_base_proc_value * 100f;
                float procRateC2 = procRateC1;
                float procRateC3 = procRateC1;
                // Weapon part.
                {
                    if (mercenaries.mercenary.userWeaponID != -1)
                    {
                        weaponsContainer.gameObject.SetActive(true);
                        weaponEmpty.SetActive(false);
                        weapons.gameObject.SetActive(true);

                        weapons.UpdateInfos(mercenaries.mercenary.userWeaponID, false, false);

                        // A weapon ID that does not resolve to a user weapon is shown the same way
                        // as having no weapon.
                        if (weapons.userWeapon != null)
                        {
                            weapons.pictoUsed.SetActive(false);
                            weapons.selectOverlay.SetActive(false);
                            weapons.slotID = slotID;

                            procWeaponContainer.SetActive(true);
                            // Each skill gains the weapon's procRate only when the matching weapon
                            // family agrees; for example, a base of 15 and a procRate of 5 give
                            // 20% for a match and 15% otherwise.
                            if(mercenaries.globalCharacter.m_weapon_family1 == weapons.globalWeapon.m_weapon_family1)
                            {
                                procRateC1 += weapons.userWeapon.procRate;
                                procCumulValue[0].color = teamsMenu.colorSkillMatch;
                            }
                            else
                                procCumulValue[0].color = teamsMenu.colorSkillNotMatch;

                            if (mercenaries.globalCharacter.m_weapon_family2 == weapons.globalWeapon.m_weapon_family2)
                            {
                                procRateC2 += weapons.userWeapon.procRate;
                                procCumulValue[1].color = teamsMenu.colorSkillMatch;
                            }
                            else
                                procCumulValue[1].color = teamsMenu.colorSkillNotMatch;
                                
                            procWeaponValue.text = weapons.userWeapon.procRate + "%";
                        }
                        else
                        {
                            weaponsContainer.gameObject.SetActive(false);
                            weaponEmpty.SetActive(true);
                            procWeaponContainer.SetActive(false);
                            procCumulValue[0].color = teamsMenu.colorSkillNotMatch;
                            procCumulValue[1].color = teamsMenu.colorSkillNotMatch;
                        }
                    }
                    else
                    {
                        weapons.user_weapon_id = -1;
                        weaponsContainer.gameObject.SetActive(false);
                        weaponEmpty.SetActive(true);
                        procWeaponContainer.SetActive(false);
                        procCumulValue[0].color = teamsMenu.colorSkillNotMatch;
                        procCumulValue[1].color = teamsMenu.colorSkillNotMatch;
                    }

                }

                // A skill ID of 0 means the mercenary has no such skill, so the Off panel is shown
                // and its value text is left unchanged.
                if(mercenaries.globalCharacter.merc_skill_id1 != 0)
                {
                    procCumulContainerOn[0].SetActive(true);
                    procCumulContainerOff[0].SetActive(false);
                    procCumulValue[0].text = procRateC1 + "%";
                }
                else
                {
                    procCumulContainerOn[0].SetActive(false);
                    procCumulContainerOff[0].SetActive(true);
                }

                if (mercenaries.globalCharacter.merc_skill_id2 != 0)
                {
                    procCumulContainerOn[1].SetActive(true);
                    procCumulContainerOff[1].SetActive(false);
                    procCumulValue[1].text = procRateC2 + "%";
                }
                else
                {
                    procCumulContainerOn[1].SetActive(false);
                    procCumulContainerOff[1].SetActive(true);
                }
            }
        }

        public void SelectMercenaryForTeam()
        {
            TutorialManager.eTUTO_STEP tutoStep = TutorialManager.GetStep();

            // Remove ID pr use the found ID.
            CharactersListMenu charactersListMenu = (CharactersListMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_MENU);
            // Cleared before TeamsMenu opens the selection for this slot.
            charactersListMenu.userMercenaryId = -1;

            TeamsMenu teamsMenu = (TeamsMenu)MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU);
            teamsMenu.SelectOneMercenary(slotID);
        }

        public void SelectWeaponForMercenaryInTeam()
        {
            TutorialManager.eTUTO_STEP tutoStep = TutorialManager.GetStep();

            WeaponsListMenu weaponsListMenu = (WeaponsListMenu)MenuManager.Instance.GetMenu(MenuManager.WEAPONS_LIST_MENU);
            // Reads the mercenary from the persisted team rather than from the displayed button,
            // so UpdateInfos must have set teamID and slotID first.
            int userMercenaryID = PersistentDatasManager.Instance.mUserTeams[teamID].slots[slotID];

            CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
            characterDetailsMenu.user_mercenary_id = userMercenaryID;
            characterDetailsMenu.ShowWeaponsList();
        }

        public void OnBecameInvisible()
        {
            for (int i = 0; i < 2; ++i)
            {
                _animators[i].enabled = false;
            }
        }

        public void OnBecameVisible()
        {
            for (int i = 0; i < 2; ++i)
            {
                _animators[i].enabled = true;
            }
        }
    }
}
