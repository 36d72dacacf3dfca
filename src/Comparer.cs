/*
 * Gives sort orders for mercenary records or character IDs. Each comparer looks up the data it
 * needs through singleton managers during the comparison and returns 1, 0 or -1, so an ascending
 * sort puts the larger key last. The proc order adds a weapon's proc rate only when the weapon's
 * family matches the character's. The one-more order sums a weapon's two bonus values. The edge
 * order puts mercenaries listed in the current raid boss event's edge config above the rest. Cost
 * and faction compare base values, and the name order compares localized names. Every lookup runs
 * again on each comparison.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;

namespace BraneBex
{
    public class MyComparerProc : IComparer<PersistentDatasManager.Mercenary>
    {
        public int Compare(PersistentDatasManager.Mercenary mercA, PersistentDatasManager.Mercenary mercB)
        {
            float procA = 0;
            float procB = 0;
            PersistentDatasManager.Weapon weaponA = null;
            WeaponsManager.Weapon weaponBaseA = null;

            var MerdBaseA = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mercA.characterID);

            // The base proc value is scaled by 100 before any weapon bonus is added, so 0.15
            // becomes 15.
            procA = MerdBaseA.merc_base_proc_value * 100;

            // A weapon ID of -1 means no weapon is equipped, so the total stays at the scaled base
            // value.
            if (mercA.userWeaponID != -1)
            {
                weaponA = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == mercA.userWeaponID);
                weaponBaseA = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponA.weaponID);
                // Only the first weapon family is checked, so a weapon from another family adds
                // nothing.
                if (weaponBaseA.m_weapon_family1 == MerdBaseA.m_weapon_family1)
                {
                    procA += weaponA.procRate;
                }
            }

            var MerdBaseB = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mercB.characterID);

            procB = MerdBaseB.merc_base_proc_value * 100;

            if (mercB.userWeaponID != -1)
            {
                // The weapon variables are reused for B; A's total is already stored in procA, so
                // overwriting them loses nothing.
                weaponA = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == mercB.userWeaponID);
                weaponBaseA = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponA.weaponID);
                if (weaponBaseA.m_weapon_family1 == MerdBaseB.m_weapon_family1)
                {
                    procB += weaponA.procRate;
                }
            }

            // This is an exact float comparison, so totals tie only when they are exactly equal.
            if (procA == procB)
                return 0;

            // A higher proc compares greater, so an ascending sort puts it later.
            if (procA > procB)
                return 1;

            return -1;
        }
    }

    public class MyComparerFaction : IComparer<int>
    {
        public int Compare(int characterIDA, int characterIDB)
        {
            // tri par faction
            int i = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterIDA).faction;
            // Factions compare as integers, so an ascending sort groups IDs by increasing faction
            // value.
            int j = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterIDB).faction;

            if (i == j)
                return 0;

            if (i > j)
                return 1;

            return -1;
        }
    }

    public class MyCharacterComparerName : IComparer<int>
    {
        public int Compare(int characterIDA, int characterIDB)
        {
            // The term key pads the ID to two digits, so ID 7 looks up "Mercenaries/merc_name_07".
            var nameA = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + characterIDA.ToString("D2"), false);

            var nameB = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + characterIDB.ToString("D2"), false);
            
            // The true argument makes the comparison ignore case, so "abc" and "ABC" tie.
            return string.Compare(nameA, nameB, true);
        }
    }

    public class MyComparerOneMore : IComparer<PersistentDatasManager.Mercenary>
    {
        public int Compare(PersistentDatasManager.Mercenary mercA, PersistentDatasManager.Mercenary mercB)
        {
            int procA = 0;
            int procB = 0;
            PersistentDatasManager.Weapon weaponA = null;

            // tri par 1 More
            if (mercA.userWeaponID != -1)
            {
                weaponA = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == mercA.userWeaponID);
                // A mercenary with no weapon scores 0, so it ties with any weapon whose two
                // bonuses sum to 0.
                procA = weaponA.oneMoreATK + weaponA.oneMoreHP;
            }

            if (mercB.userWeaponID != -1)
            {
                weaponA = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == mercB.userWeaponID);
                procB = weaponA.oneMoreHP + weaponA.oneMoreATK;
            }

            if (procA == procB)
                return 0;

            if (procA > procB)
                return 1;

            return -1;
        }
    }

    public class MyComparerEdge : IComparer<PersistentDatasManager.Mercenary>
    {
        public int Compare(PersistentDatasManager.Mercenary mercA, PersistentDatasManager.Mercenary mercB)
        {
            // tri par egde
            bool edgeA = false;
            bool edgeB = false;
            // With no active event both flags stay false and every pair compares equal, which
            // leaves the order to the sort algorithm.
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
            {
                // The edge list is matched against the merc_id of the record that GetBaseEvo
                // returns, not against characterID directly.
                var MercBaseA = Singleton<CharacterManager>.Instance.GetBaseEvo(mercA.characterID);
                int i = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().FindIndex(Item => Item == MercBaseA.merc_id);
                if (i != -1)
                    edgeA = true;

                var MercBaseB = Singleton<CharacterManager>.Instance.GetBaseEvo(mercB.characterID);
                i = Singleton<RaidBossManager>.Instance.mRaidBossEvent["edge_config"]["mercenary_id"].AsArray().FindIndex(Item => Item == MercBaseB.merc_id);
                if (i != -1)
                    edgeB = true;
            }
            if (edgeA == edgeB)
                return 0;

            // Edge mercenaries compare greater, so they come after the others in an ascending
            // sort.
            if (edgeA && !edgeB)
                return 1;

            return -1;
        }
    }

    public class MyComparerCost : IComparer<PersistentDatasManager.Mercenary>
    {
        public int Compare(PersistentDatasManager.Mercenary mercA, PersistentDatasManager.Mercenary mercB)
        {
            int procA = 0;
            int procB = 0;

            var MerdBaseA = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mercA.characterID);
            // Cost comes only from the base character record, so equipped weapons do not affect
            // this order.
            procA = MerdBaseA.merc_cost;
      
            var MerdBaseB = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == mercB.characterID);
            procB = MerdBaseB.merc_cost;

            if (procA == procB)
                return 0;

            if (procA > procB)
                return 1;

            return -1;
        }
    }
}
