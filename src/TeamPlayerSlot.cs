/*
 * Fills a fixed row of mercenary slots for one team and shows the team's summed attack and health.
 * One UpdateInfos overload reads a saved team by index, looking up each slot's mercenary and
 * equipped weapon in the PersistentDatasManager user lists. The other builds the same data from a
 * CotcSdk Bundle array through LitJson. On the first call, both find each slot's icon and potion
 * components under fixed child paths. Then, for each slot, they add base stats plus weapon stats,
 * where capped bonus levels are multiplied by WeaponsManager coefficients, and they fill the life
 * slider and bonus label.
 */
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using CotcSdk;

namespace BraneBex {
    public class TeamPlayerSlot : MonoBehaviour {
        /// <summary>
        /// Sizes the slot arrays and bounds every loop, so the hierarchy needs children SLOT_1 up
        /// to SLOT_n for n equal to this value.
        /// </summary>
        public int mercenariesSlots = 5;
        public Text teamATK;
        public Text teamHP;
        public GameObject favTeam;
        /// <summary>
        /// Set only by the team-index overload of UpdateInfos.
        /// </summary>
        private int teamId;
        [HideInInspector]
        public int ATKTeam;
        [HideInInspector]
        public int HPTeam;

        public GameObject noPotionsIcon;

        /// <summary>
        /// Stays null until the first UpdateInfos call, which uses that null as the signal to look
        /// the slot components up once.
        /// </summary>
        public ButtonCharacterList[] mercenaries { get; set; }
        public PotionButton[] buttonPotion { get; set; }
        
        public void Awake() {
            if(noPotionsIcon != null) {
                noPotionsIcon.SetActive(false);
            }
        }

        /// <summary>
        /// Indexes mercenaries directly, so it expects an earlier UpdateInfos call to have filled
        /// the array.
        /// </summary>
        public void ResetIcon() {
            if(noPotionsIcon != null) {
                noPotionsIcon.SetActive(false);
            }

            for(int i = 0; i < mercenariesSlots; i++) {
                if(mercenaries[i] != null) {
                    mercenaries[i].icon.sprite = null;
                }
            }
        }

        /// <summary>
        /// Shows the saved team at index _teamId in mUserTeams, whose slots list holds one
        /// mercenary ID per slot position.
        /// </summary>
        public void UpdateInfos(int _teamId, bool infoLine = false) {
            if(mercenaries == null) {
                mercenaries = new ButtonCharacterList[mercenariesSlots];
                buttonPotion = new PotionButton[mercenariesSlots];
                Transform t = null;
                for (int i = 0; i < mercenariesSlots; i++) {
                    // Child names are 1-based, so i = 0 looks under SLOT_1.
                    t = transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i+1) + "/ICON_CHARACTER_2");
                    if(t != null) {
                        mercenaries[i] = t.GetComponent<ButtonCharacterList>();
                    } else {
                        // The entry stays null and only an error is logged.
                        Utility.LogError("Icon char " + (i + 1) + " Not found");
                    }

                    t = transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i + 1) + "/POTION");
                    if (t != null) {
                        buttonPotion[i] = t.GetComponent<PotionButton>();
                    } else {
                        Utility.LogError("Button Potion " + (i + 1) + " Not found");
                    }
                }
            }

            teamId = _teamId;
            ATKTeam = 0;
            HPTeam = 0;
            favTeam.SetActive(PersistentDatasManager.Instance.mUserTeams[_teamId].isFavourite);

            PersistentDatasManager.Mercenary merco = null;
            PersistentDatasManager.Weapon weapon = null;
            for (int i = 0; i < mercenariesSlots; i++) {
                // Each refresh hides every potion button and tags it with its slot index.
                if(buttonPotion != null) {
                    buttonPotion[i].slotID = i;
                    buttonPotion[i].gameObject.SetActive(false);
                }

                // An ID that matches no owned mercenary, such as an empty slot, gives null and
                // hides the slot below.
                merco = PersistentDatasManager.Instance.mUserMercenaries.Find(item => item.ID == PersistentDatasManager.Instance.mUserTeams[_teamId].slots[i]);
                // The characters state is fixed at 9 here, while the Bundle overload passes its
                // parameter through.
                mercenaries[i].UpdateInfos(merco, false, infoLine, true, true, false, 9);

                if (merco != null) {
                    mercenaries[i].canPress = true;
                    mercenaries[i].gameObject.SetActive(true);
                    ATKTeam += merco.ATK;
                    HPTeam += (int)merco.HP;

                    int oneMoreATK = 0;
                    int oneMoreHP = 0;
                    mercenaries[i].info1LineLifeSlider.maxValue = merco.HP;
                    // A weapon ID of -1 means nothing is equipped, so only base stats count.
                    if (merco.userWeaponID != -1) {
                        weapon = PersistentDatasManager.Instance.mUserWeapons.Find(item => item.ID == merco.userWeaponID);
                        if (weapon != null) {
                            // Bonus levels are capped before scaling. With hypothetical values of
                            // 7 levels, a cap of 5 and a coefficient of 10, the team gains
                            // weapon.ATK + 50.
                            oneMoreATK = Mathf.Min(weapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
                            oneMoreHP = Mathf.Min(weapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

                            ATKTeam += weapon.ATK + (oneMoreATK * WeaponsManager.oneMoreATKCoeff);
                            HPTeam += weapon.HP + (oneMoreHP * WeaponsManager.oneMoreHPCoeff);
                            // The slider maximum takes the weapon's flat HP but not the scaled
                            // bonus HP, so it can be lower than this mercenary's share of HPTeam.
                            mercenaries[i].info1LineLifeSlider.maxValue += weapon.HP;
                        } else {
                            Utility.LogError("Missing weapon");
                        }
                    }
                    // Slots always start with a full life bar.
                    mercenaries[i].info1LineLifeSlider.value = mercenaries[i].info1LineLifeSlider.maxValue;

                    // The label sums both capped levels, so 2 attack levels and 3 health levels
                    // show "+5".
                    if (oneMoreATK > 0 || oneMoreHP > 0) {
                        mercenaries[i].oneMoreFeatureText.gameObject.SetActive(true);
                        mercenaries[i].oneMoreFeatureText.text = "+" + (oneMoreATK + oneMoreHP);
                    }
                    else {
                        mercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
                    }
                }
                else {
                    // Empty slots are hidden and can't be pressed.
                    mercenaries[i].canPress = false;
                    mercenaries[i].gameObject.SetActive(false);
                }
            }

            teamATK.text = ATKTeam.ToString();
            teamHP.text = HPTeam.ToString();
        }

        /// <summary>
        /// Shows a team from server bundles. Any slot at or beyond teamConfig.Length, or with a
        /// null bundle, is treated as empty.
        /// </summary>
        public void UpdateInfos(CotcSdk.Bundle[] teamConfig, int charactersState = 9, bool infoLine = false) {
            if (mercenaries == null) {
                mercenaries = new ButtonCharacterList[mercenariesSlots];
                buttonPotion = new PotionButton[mercenariesSlots];
                Transform t = null;
                for (int i = 0; i < mercenariesSlots; i++) {
                    t = transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i + 1) + "/ICON_CHARACTER_2");
                    if (t != null) {
                        mercenaries[i] = t.GetComponent<ButtonCharacterList>();
                    }
                    else {
                        Utility.LogError("Icon char " + (i + 1) + " Not found");
                    }

                    t = transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i + 1) + "/POTION");
                    if (t != null) {
                        buttonPotion[i] = t.GetComponent<PotionButton>();
                    }
                    else {
                        Utility.LogError("Button Potion " + (i + 1) + " Not found");
                    }
                }
            }

            ATKTeam = 0;
            HPTeam = 0;
            
            PersistentDatasManager.Mercenary merco;
            PersistentDatasManager.Weapon weapon;
            for (int i = 0; i < mercenariesSlots; i++) {
                if (buttonPotion != null) {
                    buttonPotion[i].slotID = i;
                    buttonPotion[i].gameObject.SetActive(false);
                }

                if(i < teamConfig.Length && teamConfig[i] != null) {
                    // Each bundle is turned into JSON and mapped onto Mercenary. The weapon comes
                    // from the nested "weaponData" entry instead of an ID lookup in the user's
                    // weapons.
                    merco = JsonMapper.ToObject<PersistentDatasManager.Mercenary>(teamConfig[i].ToJson());
                    weapon = teamConfig[i].Has("weaponData") ? JsonMapper.ToObject<PersistentDatasManager.Weapon>(teamConfig[i]["weaponData"].ToJson()) : null;
                } else {
                    merco = null;
                    weapon = null;
                }
                
                mercenaries[i].UpdateInfos(merco, false, infoLine, true, true, false, charactersState);

                if (merco != null) {
                    mercenaries[i].gameObject.SetActive(true);
                    ATKTeam += merco.ATK;
                    HPTeam += (int)merco.HP;

                    int oneMoreATK = 0;
                    int oneMoreHP = 0;
                    mercenaries[i].info1LineLifeSlider.maxValue = merco.HP;
                    // Only the presence of weaponData matters here, and userWeaponID isn't
                    // checked.
                    if (weapon != null) {
                        oneMoreATK = Mathf.Min(weapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
                        oneMoreHP = Mathf.Min(weapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

                        ATKTeam += weapon.ATK + (oneMoreATK * WeaponsManager.oneMoreATKCoeff);
                        HPTeam += weapon.HP + (oneMoreHP * WeaponsManager.oneMoreHPCoeff);
                        mercenaries[i].info1LineLifeSlider.maxValue += weapon.HP;
                    }
                    mercenaries[i].info1LineLifeSlider.value = mercenaries[i].info1LineLifeSlider.maxValue;

                    if (oneMoreATK > 0 || oneMoreHP > 0) {
                        mercenaries[i].oneMoreFeatureText.gameObject.SetActive(true);
                        mercenaries[i].oneMoreFeatureText.text = "+" + (oneMoreATK + oneMoreHP);
                    }
                    else {
                        mercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
                    }
                } else {
                    mercenaries[i].gameObject.SetActive(false);
                }

                // Every slot, filled or not, is left non-pressable in this overload, unlike in the
                // team-index overload.
                mercenaries[i].canPress = false;
            }

            // The labels show the totals that include capped, scaled weapon bonuses.
            teamATK.text = ATKTeam.ToString();
            teamHP.text = HPTeam.ToString();
        }

        /// <summary>
        /// Unity calls this when a renderer on this object leaves every camera. It moves the first
        /// child and everything below it to the Default layer, which needs at least one child to
        /// exist.
        /// </summary>
        public void OnBecameInvisible() {
            Utility.SetLayerOnAll(transform.GetChild(0).gameObject, LayerMask.NameToLayer("Default"));
        }

        public void OnBecameVisible() {
            // Puts the first child's hierarchy back on the UI layer once a renderer on this object
            // is visible again.
            Utility.SetLayerOnAll(transform.GetChild(0).gameObject, LayerMask.NameToLayer("UI"));
        }
    }
}
