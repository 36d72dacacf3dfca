/*
 * One pairing row: five columns of merc and weapon icons plus passive-skill slots. Init hides
 * every part, resets each column's cycling index and rebinds each merc icon's press to
 * NextCharacter for that column. Page_PassiveDiscovery then fills characterIDs and activates the
 * parts it uses. Pressing a merc icon shows the next character for that column, wrapping around.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PairingPassiveItem : MonoBehaviour
    {
        public ButtonCharacterList[] mercsIcon;
        public ButtonWeaponList[] weaponsIcon;
        public GameObject[] passives;
        public Text[] passiveSkillsText;
        public Image[] passiveFactionIcons;
        public Image[] passiveTeamIcons;
        /// <summary>
        /// Five columns; mercsIcon and weaponsIcon must have at least as many entries as the
        /// columns filled.
        /// </summary>
        public List<int>[] characterIDs = new List<int>[5];
        int[] characterIndex = new int[5];

        public void Init()
        {
            foreach (GameObject passive in passives)
            {
                passive.SetActive(false);
            }

            int iPos = 0;
            foreach (ButtonCharacterList mercIcon in mercsIcon)
            {
                // Removing old listeners first keeps a reused row from stacking several
                // NextCharacter calls on one press.
                mercIcon.onPress.RemoveAllListeners();
                // A per-iteration copy, so that each listener keeps its own column rather than the
                // final counter value.
                int pos = iPos;
                mercIcon.onPress.AddListener(() =>
                {
                    NextCharacter(pos);
                });
                mercIcon.gameObject.SetActive(false);
                characterIndex[iPos] = 0;
                iPos++;
            }

            foreach (ButtonWeaponList weaponIcon in weaponsIcon)
            {
                weaponIcon.gameObject.SetActive(false);
            }

            foreach (Image factionIcon in passiveFactionIcons)
            {
                factionIcon.enabled = false;
            }

            foreach (Image teamIcon in passiveTeamIcons)
            {
                teamIcon.enabled = false;
            }
        }

        public void UpdateContent()
        {
        }

        public IEnumerator UpdateMercs()
        {
            while (enabled)
            {
                yield return new WaitForSeconds(2f);
            }
        }

        public void NextCharacter(int iPos)
        {
            // Wraps around. Example: with three ids the index goes 2, 0, 1. The merc icon is shown
            // only for columns with at least one character, so the list is non-empty when pressed.
            characterIndex[iPos]++;
            if (characterIndex[iPos] >= characterIDs[iPos].Count)
            {
                characterIndex[iPos] = 0;
            }

            CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(Item =>
            {
                return Item.merc_id == characterIDs[iPos][characterIndex[iPos]];
            });

            mercsIcon[iPos].UpdateInfos(character, false, false, true);

            // The icon is active only when the player owns the newly shown mercenary.
            if (Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item =>
            {
                return Item.characterID == characterIDs[iPos][characterIndex[iPos]];
            }) != null)
            {
                mercsIcon[iPos].makeItActive = true;
            }
            else
            {
                mercsIcon[iPos].makeItActive = false;
            }
        }
    }
}
