/*
 * Provides four comparers for sorting weapons. Three compare weapon IDs by looking each one up in
 * the WeaponsManager weapon list, then order them by class_id (highest first), by rank from
 * Utility.rarityMapping (lowest first), or by translated name, ignoring case. The fourth orders
 * owned weapon records by their combined oneMoreATK and oneMoreHP. The lookup comparers log a
 * warning for an unknown ID and put the missing weapon first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;

namespace BraneBex
{
    public class MyWeaponComparer : IComparer<int>
    {
        public int iProf;

        public int Compare(int weaponIDA, int weaponIDB)
        {
            WeaponsManager.Weapon a = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponIDA);
            WeaponsManager.Weapon b = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponIDB);

            // A is checked before B, so if both IDs are missing only A's warning is logged and -1
            // is returned.
            if (a == null)
            {
                Utility.LogError("WARNING: Weapon not found id " + weaponIDA);
                return -1;
            }

            if (b == null)
            {
                Utility.LogError("WARNING: Weapon not found id " + weaponIDB);
                return 1;
            }

            int idA = a.class_id;
            int idB = b.class_id;

            if (idA == idB)
            {
                return 0;
            }
            // The signs are reversed so higher class_id sorts first: for class 3 against class 1
            // this returns -1.
            if (idA > idB)
            {
                return -1;
            }
            return 1;
        }
    }

    public class MyWeaponComparerRarity : IComparer<int>
    {
        public int Compare(int weaponIDA, int weaponIDB)
        {
            WeaponsManager.Weapon a = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponIDA);
            WeaponsManager.Weapon b = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == weaponIDB);

            if (a == null)
            {
                Utility.LogError("WARNING: Weapon not found id " + weaponIDA);
                return -1;
            }

            if (b == null)
            {
                Utility.LogError("WARNING: Weapon not found id " + weaponIDB);
                return 1;
            }

            // The rarity is mapped to a rank before comparing, and a higher rank returns 1, so it
            // sorts later.
            int idA = Utility.rarityMapping[a.weapon_rarity];
            int idB = Utility.rarityMapping[b.weapon_rarity];

            if (idA == idB)
            {
                return 0;
            }
            if (idA > idB)
            {
                return 1;
            }
            return -1;
        }
    }

    public class MyWeaponComparerName : IComparer<int>
    {
        public int Compare(int weaponIDA, int weaponIDB)
        {
            // "D2" pads the ID to at least two digits, so 7 looks up "Weapons/weapon_name_07".
            string stringA = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponIDA.ToString("D2"), false);
            string stringB = LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weaponIDB.ToString("D2"), false);

            int nResult = string.Compare(stringA, stringB, true);

            return nResult;
        }
    }

    public class MyComparerWeaponOneMore : IComparer<PersistentDatasManager.Weapon>
    {
        public int Compare(PersistentDatasManager.Weapon weaponA, PersistentDatasManager.Weapon weaponB)
        {
            int stateValueA = 0;
            int stateValueB = 0;

            // Only the sum is compared: 2 ATK + 3 HP (5) sorts after 4 ATK + 0 HP (4), and equal
            // sums return 0.
            stateValueA = weaponA.oneMoreATK + weaponA.oneMoreHP;

            stateValueB = weaponB.oneMoreHP + weaponB.oneMoreATK;

            if (stateValueA == stateValueB)
            {
                return 0;
            }
            if (stateValueA > stateValueB)
            {
                return 1;
            }
            return -1;
        }
    }
}
