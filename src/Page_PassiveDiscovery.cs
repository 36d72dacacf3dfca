/*
 * Page showing passive-skill pairings for weapon sets. Callers use ShowPairingFromWeapon or
 * ShowPairingFromMercenary, which store one id in a static field and clear the other before
 * showing the page. Enter then reads those ids: a weapon id fills a single row for that weapon,
 * while a merc id fills one row per distinct weapon set among weapons sharing the merc's weapon
 * code. FillPassiveItem reuses or instantiates PairingPassiveItem rows under listContainer, and
 * Leave destroys all of them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;

namespace BraneBex
{
    public class Page_PassiveDiscovery : Page
    {
        new public static string scene = "Page_PAIRING_PASSIVES";
        public GameObject prefabPairingItem;
        public Transform listContainer;
        public GameObject contextualTuto;
        /// <summary>
        /// Static so the selection survives until the page instance exists. -1 means unset, and
        /// Enter checks the weapon id first.
        /// </summary>
        static int mercId = -1;
        static int weaponId = -1;

        public override void Awake()
        {
            nameID = typeof(Page_PassiveDiscovery).Name;
            base.Awake();

            // Any rows already under the container are hidden at Awake and shown only once
            // FillPassiveItem fills them.
            foreach (Transform pipItem in listContainer)
            {
                pipItem.gameObject.SetActive(false);
            }
        }

        public override void Enter()
        {
            base.Enter();

            if (weaponId != -1)
            {
                WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item =>
                {
                    return Item.weapon_id == weaponId;
                });

                // An unknown id logs an error and returns before UpdateContent and the tutorial
                // check.
                if (weapon == null)
                {
                    Utility.LogError("Weapon ID not found");
                    return;
                }

                FillPassiveItem(0, weapon);
            }
            else if (mercId != -1)
            {
                CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(Item =>
                {
                    return Item.merc_id == mercId;
                });

                if (character == null)
                {
                    Utility.LogError("Not merc found");
                    return;
                }

                // Find All weapon with your code
                List<WeaponsManager.Weapon> weapons = Singleton<WeaponsManager>.Instance.weapons.FindAll(Item =>
                {
                    // Keeps weapons with the merc's weapon code that belong to a set and whose
                    // first passive id is nonzero.
                    if (Item.weapon_code == character.weapon_code && Item.weapon_set > 0 && Item.pskill_id.Count > 0 && Item.pskill_id[0] != 0)
                    {
                        return true;
                    }

                    return false;
                });

                // Some weapon could be from a same set
                List<int> weaponSetIds = new List<int>();

                // Collects each set id once. The filter above already guarantees weapon_set > 0.
                foreach (WeaponsManager.Weapon weapon in weapons)
                {
                    if (!weaponSetIds.Contains(weapon.weapon_set) && weapon.weapon_set > 0)
                    {
                        weaponSetIds.Add(weapon.weapon_set);
                    }
                }

                // The first weapon of each set takes the next slot and removes its set id, so
                // later weapons of that set are skipped. Example: weapons in sets 3, 3 and 7 fill
                // slot 0 with set 3 and slot 1 with set 7.
                int iSlot = 0;
                foreach (WeaponsManager.Weapon weapon in weapons)
                {
                    if (weaponSetIds.Contains(weapon.weapon_set))
                    {
                        FillPassiveItem(iSlot++, weapon);
                        weaponSetIds.Remove(weapon.weapon_set);
                    }
                }
            }

            UpdateContent();
            // The pairing tutorial shows once. Its flag is written to userDatas and saved before
            // it is displayed again.
            if (Singleton<PersistentDatasManager>.Instance.userDatas["ContextualTuto_PairingDiscovery"].AsInt(0) == 0)
            {
                Singleton<PersistentDatasManager>.Instance.userDatas["ContextualTuto_PairingDiscovery"] = 1;
                contextualTuto.SetActive(true);
                Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
            }
            else {
                contextualTuto.SetActive(false);
            }
        }

        /// <summary>
        /// Fills row iSlot with the weapon's passives and with every weapon of its set paired with
        /// a merc using that weapon's code.
        /// </summary>
        void FillPassiveItem(int iSlot, WeaponsManager.Weapon weapon)
        {
            // Retrieve object in list if not exist create it
            PairingPassiveItem pairingItem;
            // An existing child at iSlot is reused. Otherwise a new row is instantiated and
            // parented under the container, keeping its local layout.
            if (listContainer.childCount <= iSlot)
            {
                GameObject go = Singleton<ResourceManager>.Instance.InstantiatePrefab(prefabPairingItem);
                pairingItem = go.GetComponent<PairingPassiveItem>();
                pairingItem.transform.SetParent(listContainer, false);
            }
            else
            {
                pairingItem = listContainer.GetChild(iSlot).GetComponent<PairingPassiveItem>();
            }

            pairingItem.gameObject.SetActive(true);
            pairingItem.Init();

            CotcSdk.Bundle pSkill = CotcSdk.Bundle.Empty;

            // Each nonzero passive id is looked up in mPassiveSkills. Its 1-based pskill_family
            // selects the passive slot and its text. Example: id 5 reads the term
            // "Skills/PSKILL_DESC_1005", with "xX" replaced by the weapon's pskill_proc.
            for (int i = 0; i < weapon.pskill_id.Count; ++i)
            {
                if (weapon.pskill_id[i] != 0)
                {
                    pSkill = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find(Item =>
                    {
                        return Item["pskill_id"] == weapon.pskill_id[i];
                    });

                    if (pSkill == null)
                    {
                        Utility.LogError("pSkill is not found");
                        continue;
                    }

                    pairingItem.passives[(int)pSkill["pskill_family"] - 1].gameObject.SetActive(true);
                    pairingItem.passiveSkillsText[(int)pSkill["pskill_family"] - 1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_DESC_" + (1000 + weapon.pskill_id[i])).Replace("xX", weapon.pskill_proc.ToString());
                }
            }

            // Each weapon of the set fills one column, up to five. Any beyond the fifth are logged
            // and skipped.
            List<WeaponsManager.Weapon> weapons = Singleton<WeaponsManager>.Instance.weapons.FindAll(item =>
            {
                return item.weapon_set == weapon.weapon_set;
            });

            int index = 0;
            foreach (WeaponsManager.Weapon globalWeapon in weapons)
            {
                if (index >= 5)
                {
                    Utility.LogError("Too much weapon in a weapon set " + weapon.weapon_set);
                    continue;
                }

                // The merc ids using this weapon code are stored for the column, so that
                // NextCharacter can cycle through them on press.
                pairingItem.characterIDs[index] = new List<int>();

                List<CharacterManager.Character> characters = Singleton<CharacterManager>.Instance.characters.FindAll(Item =>
                {
                    if (Item.weapon_code == globalWeapon.weapon_code)
                    {
                        return true;
                    }

                    return false;
                });

                foreach (CharacterManager.Character character in characters)
                {
                    pairingItem.characterIDs[index].Add(character.merc_id);
                }

                // A weapon no character uses gets a weapon icon but no merc icon in its column.
                if (characters.Count == 0)
                {
                    pairingItem.weaponsIcon[index].gameObject.SetActive(true);
                    pairingItem.weaponsIcon[index].UpdateInfos(globalWeapon);
                    ++index;
                    continue;
                }

                pairingItem.mercsIcon[index].gameObject.SetActive(true);
                pairingItem.weaponsIcon[index].gameObject.SetActive(true);

                // Shows the first character using this weapon code; a weapon with no such
                // character shows only its weapon icon.
                pairingItem.mercsIcon[index].UpdateInfos(characters[0], false, false, true);

                // The merc icon is marked active only when the player owns that mercenary.
                if (Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item =>
                {
                    if (Item.characterID == characters[0].merc_id)
                    {
                        return true;
                    }

                    return false;
                }) != null)
                {
                    pairingItem.mercsIcon[index].makeItActive = true;
                }
                else
                {
                    pairingItem.mercsIcon[index].makeItActive = false;
                }

                pairingItem.weaponsIcon[index].UpdateInfos(globalWeapon);
                ++index;
            }
        }

        public override void UpdateContent()
        {
            base.UpdateContent();
        }

        /// <summary>
        /// Sets the mercenary source and clears the weapon source, so that Enter takes the
        /// mercenary branch.
        /// </summary>
        public static void ShowPairingFromMercenary(int _mercId)
        {
            mercId = _mercId;
            weaponId = -1;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(Page_PassiveDiscovery).Name);
        }

        /// <summary>
        /// Sets the weapon source and clears the mercenary source. Enter checks this id first.
        /// </summary>
        public static void ShowPairingFromWeapon(int _weaponId)
        {
            mercId = -1;
            weaponId = _weaponId;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(Page_PassiveDiscovery).Name);
        }

        /// <summary>
        /// Rows are destroyed and also detached, because Destroy takes effect only later in the
        /// frame. Detaching drops childCount to zero at once, so the next Enter instantiates fresh
        /// rows.
        /// </summary>
        public override void Leave()
        {
            base.Leave();

            foreach (Transform child in listContainer)
            {
                Destroy(child.gameObject);
            }

            listContainer.DetachChildren();
        }
    }
}
