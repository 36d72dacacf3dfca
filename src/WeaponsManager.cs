/*
 * Holds weapon definitions and passive skills loaded from the game's cloud storage, and sends
 * weapon actions to backend batches. LoadAttributes and loadPassiveSkills fetch a key, parse it
 * through SetWeapons or SetPassiveSkills, and report the outcome to a callback. LockUnlockWeapon
 * and Forge send the player's token with each request. LockUnlockWeapon updates the local weapon
 * copy, while Forge passes the server result to its caller. ComputeForgeLocally estimates a forge
 * result from the loaded definitions and the XP configuration held by PersistentDatasManager,
 * without contacting the server.
 */
using System;
using UnityEngine;
using I2.Loc;
using System.Linq;
using System.Collections.Generic;
using LitJson;
using UnityEngine.UI;
using Fabric;


using CotcSdk;
using Fabric.Crashlytics;

namespace BraneBex
{
    public class WeaponsManager : Singleton<WeaponsManager>
    {
        public float yScrollListPosition = 0;
        public List<Weapon> weapons;
        public List<Bundle> mPassiveSkills;

        /// <summary>
        /// The selection state for a pending forge: the ids of the user weapons to consume, and the
        /// user weapon to upgrade. A value of -1 means none, and Forge returns at once when given
        /// -1.
        /// </summary>
        public List<int> userWeaponsIDsToConsume = new List<int>();
        public int userWeaponIDToForge = -1;
        /// <summary>
        /// Counts for the four ore types, in the same order that ComputeForgeLocally maps to
        /// Copper, Bronze, Silver and Platinum.
        /// </summary>
        public int[] nbOreType = new int[4];

        public static int oneMoreATKCoeff = 10;
        public static int oneMoreHPCoeff = 20;
        /// <summary>
        /// The upper bounds that ComputeForgeLocally applies to a weapon's oneMoreATK and oneMoreHP
        /// totals.
        /// </summary>
        public static int oneMoreATKMax = 99;
        public static int oneMoreHPMax = 99;

        /// <summary>
        /// A weapon definition row. LitJson fills it from the stored JSON by matching property
        /// names, so the names must stay equal to the JSON keys.
        /// </summary>
        public class Weapon
        {
            public int weapon_id { get; set; }
            public string weapon_code { get; set; }
            public int class_id { get; set; }

            public string weapon_rarity { get; set; }

            public int weapon_atk { get; set; }

            public float w_max_atk { get; set; }
            public int weapon_hp { get; set; }

            public float w_max_hp { get; set; }
            public int m_weapon_family1 { get; set; }

            public int m_weapon_family2 { get; set; }
            public List<int> chapter_featured { get; set; }

            public string asset_bundle { get; set; }
            public int weapon_base_proc { get; set; }

            public int weapon_set { get; set; }
            public int pskill_proc { get; set; }

            public List<int> pskill_id { get; set; }
        }

        // Use this for initialization
        public override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// The callback gets false on a request error, otherwise the success flag of SetWeapons. A
        /// null callback is allowed.
        /// </summary>
        public void LoadAttributes(Callback_OperationDone cbk)
        {
            Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCUserKeysStorage.WEAPONS)
                .Catch((ex) =>
                {
                    var cex = (CotcException)ex;

                    Utility.LogError("Failed to login: " + cex.ErrorCode + " (" + cex.HttpStatusCode + ")");

                    if (cbk != null)
                        cbk(false);

                    return;
                })
                .Done((result) =>
                {
                    bool success = SetWeapons(result["result"][CotCUserKeysStorage.WEAPONS]);
                    if (cbk != null)
                        cbk(success);
                });
        }

        public bool SetWeapons(Bundle _datas)
        {
            try
            {
                // The bundle must hold a JSON string. Any parse or cast failure lands in the catch
                // and leaves weapons unchanged.
                weapons = JsonMapper.ToObject<List<Weapon>>((String)_datas);
                return true;
            }
            catch (Exception ex)
            {
                // A parse failure is treated like a connection problem. It is logged with the raw
                // data and sent to Crashlytics tagged with the selected environment name.
                Singleton<GameManager>.Instance.WaitForConnection(null);

                Utility.LogError("Error :" + _datas.AsString());
                Utility.LogError("Error :" + ex.Message);

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Load Weapons", "Parse Error " + ex.Message, ex.StackTrace);

                return false;
            }
        }

        public void loadPassiveSkills(Callback_OperationDone cbk)
        {
            Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.SKILLS_PASSIVE)
                .Catch((ex) =>
                {
                    var cex = (CotcException)ex;

                    Utility.LogError("Failed : " + cex.ErrorCode + " (" + cex.HttpStatusCode + ")");

                    if (cbk != null)
                        cbk(false);
                    return;
                })
                .Done((result) =>
                {
                    bool success = SetPassiveSkills(result["result"][CotCGameKeysStorage.SKILLS_PASSIVE]);
                    if (cbk != null)
                        cbk(success);
                });
        }

        public bool SetPassiveSkills(Bundle _datas)
        {
            try
            {
                // The stored value is itself a JSON string, so it is parsed again into a bundle
                // before being turned into the list.
                mPassiveSkills = Bundle.FromJson((String)_datas).AsArray();
                return true;
            }
            catch (Exception ex)
            {
                Singleton<GameManager>.Instance.WaitForConnection(null);
                Utility.LogError("Error :" + ex.Message);
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Load Passive Skills", "Parse Error " + ex.Message, ex.StackTrace);
                return false;
            }


        }


        /// <summary>
        /// The menu is locked during the request and unlocked only in the success handler. On a
        /// request error, the connection wait opens the Support popup instead.
        /// </summary>
        public void LockUnlockWeapon(int userWeaponId)
        {
            Singleton<MenuManager>.Instance.LockMenu();
            Bundle bundle = Bundle.CreateObject();
            bundle["weaponID"] = userWeaponId;
            bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("lockUnlockWeapon", bundle)
                .Catch((ex) =>
                    {
                        var cex = (CotcException)ex;

                        Utility.LogError("Failed : " + cex.ErrorCode + " (" + cex.HttpStatusCode + ")");

                        Singleton<GameManager>.Instance.WaitForConnection(() =>
                            {
                                Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                            });

                        Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Lock Unloack Weapon", string.Empty + cex.ErrorCode + " " + cex.Message, cex.StackTrace);
                        return;
                    })
                .Done((result) =>
                    {
                        Singleton<MenuManager>.Instance.UnlockMenu();
                        // Only a 200 code writes the server's isLocked value onto the matching
                        // local weapon and refreshes the menu. Any other code goes to the
                        // connection wait.
                        if (result["code"] == 200)
                        {
                            Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) =>
                                {
                                    return Item.ID == userWeaponId;
                                }).isLocked = result["isLocked"];

                            Singleton<MenuManager>.Instance.UpdateContent();
                        }
                        else
                        {
                            Singleton<GameManager>.Instance.WaitForConnection(null);
                        }
                    });
        }

        /// <summary>
        /// Ores are sent in array order, and consumed ids are sent as given. The forgeIt flag is
        /// passed to the backend unchanged.
        /// </summary>
        public void Forge(int userWeaponID, List<int> userWeaponsIDs, int[] ores, bool forgeIt = false, Callback_Bundle cbk = null)
        {
            if (userWeaponID == -1)
                return;

            Bundle bundle = Bundle.CreateObject();

            bundle["forgeIt"] = forgeIt;

            bundle["userWeaponId"] = userWeaponID;
            bundle["user_weapon_ids_to_consume"] = Bundle.CreateArray();
            foreach (int uwid in userWeaponsIDs)
            {
                bundle["user_weapon_ids_to_consume"].Add(uwid);
            }
            bundle["ore"] = Bundle.CreateArray();
            foreach (int ore in ores)
            {
                bundle["ore"].Add(ore);
            }
            bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("forgeWeapon", bundle)
                .Catch((ex) =>
                    {
                        var cex = (CotcException)ex;

                        Utility.LogError("Failed : " + cex.ErrorCode + " (" + cex.HttpStatusCode + ")");

                        Singleton<GameManager>.Instance.WaitForConnection(() =>
                            {
                                Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                            });

                        Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Forge Weapon", string.Empty + cex.ErrorCode + " " + cex.Message, cex.StackTrace);
                        return;
                    })
                .Done((result) =>
                    {
                        // The two checks together call the callback exactly once for any result
                        // code, as long as a callback was given. Callers must check "code"
                        // themselves.
                        if (cbk != null && (int)result["code"] != 200)
                            cbk(result);

                        if ((int)result["code"] == 200 && cbk != null)
                        {
                            cbk(result);
                        }
                    });
        }

        /// <summary>
        /// Fills the same fields a forge result carries: gains in XP, skill XP, HP, ATK and proc
        /// rate, levels gained, the oneMore bonuses, and a price. It reads the weapon definitions
        /// and mWeaponXpLevelUpConfig, and ores needs at least four entries. It changes no stored
        /// data.
        /// </summary>
        public Bundle ComputeForgeLocally(int userWeaponID, List<int> userWeaponsIDs, int[] ores, bool forgeIt = false)
        {
            // Every field starts at 0, so a field the computation below does not reach is reported
            // as no gain.
            Bundle forgeResult = Bundle.CreateObject();
            forgeResult["XP"] = 0;
            forgeResult["HP"] = 0;
            forgeResult["ATK"] = 0;
            forgeResult["price"] = 0;
            forgeResult["skillXP"] = 0;
            forgeResult["levelUp"] = 0;
            forgeResult["skillLevelUp"] = 0;
            forgeResult["procRate"] = 0;
            forgeResult["oneMoreATK"] = 0;
            forgeResult["oneMoreHP"] = 0;

            PersistentDatasManager.Weapon userWeaponToFusion =
                Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return Item.ID == userWeaponID; });

            WeaponsManager.Weapon weaponToFusion =
                weapons.Find((WeaponsManager.Weapon Item) => { return Item.weapon_id == userWeaponToFusion.weaponID; });

            int cptProc = 0;
            int priceXP = 0;
            int extraWeaponXPToLevel = 0;
            int extraWeaponSkillXPToLevel = 0;
            // Maps rarity codes to the column names used in the XP configuration tables. A rarity
            // not listed here makes the lookups below throw.
            Dictionary<string, string> rarity = new Dictionary<string, string>();

            rarity["rarity_01"] = "common";
            rarity["rarity_02"] = "rare";
            rarity["rarity_03"] = "epic";
            rarity["rarity_04"] = "legendary";

            // Only ids that exist among the user's weapons are counted. An id listed twice is
            // still counted once.
            List<PersistentDatasManager.Weapon> userWeapons =
            Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll((PersistentDatasManager.Weapon Item) => { return userWeaponsIDs.Contains(Item.ID) == true; });
            int moreATK = 0;
            int moreHP = 0;
            foreach (PersistentDatasManager.Weapon userWeapon in userWeapons)
            {
                //normally user can't fusion more than 10 more attack with 10 identical sword, but we can accept superior to 10
                moreATK += userWeapon.oneMoreATK;
                moreHP += userWeapon.oneMoreHP;

                WeaponsManager.Weapon weaponFusionned =
                    weapons.Find((WeaponsManager.Weapon Item) => { return Item.weapon_id == userWeapon.weaponID; });


                int tmpWeaponLevel;
                for (tmpWeaponLevel = 0; tmpWeaponLevel < Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponFusionEmitXP"].AsArray().Count; tmpWeaponLevel++)
                {
                    // The first row whose weapon_level equals the consumed weapon's level gives
                    // its XP by rarity. If no row matches, that weapon adds no XP.
                    Bundle temp = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponFusionEmitXP"][tmpWeaponLevel];

                    if (temp["weapon_level"] == userWeapon.level)
                    {
                        extraWeaponXPToLevel += temp[rarity[weaponFusionned.weapon_rarity]];
                        break;
                    }
                }

                int baseWeaponXP = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponBaseXPLevelUp"][0][rarity[weaponFusionned.weapon_rarity]];
                priceXP += baseWeaponXP * userWeapon.level * userWeapon.level;//try to reproduce quirk "const LEVELS : Array = [ 0, 100, 400, 900, 1600, 2500, 3600, 4900, 6400, 8100]" from backend

                for (tmpWeaponLevel = 0; tmpWeaponLevel < Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponSkillEmitXP"].AsArray().Count; tmpWeaponLevel++)
                {
                    Bundle temp = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponSkillEmitXP"][tmpWeaponLevel];

                    if (temp["weapon_skill_level"] == userWeapon.skillLevel)
                    {
                        extraWeaponSkillXPToLevel += temp[rarity[weaponFusionned.weapon_rarity]];
                        break;
                    }
                }

                //normally user can't fusion same sword, but we can accept once more during our tests
                //also, normally user tho don't increase weaponLevel, we can accept green sword lvl 1  + green sword lvl 1 + yellow swird lvl 1 -> yellow 2 for  our tests
                if (userWeaponToFusion.weaponID == userWeapon.weaponID)
                    cptProc++;
            }
            // The ore index fixes the type, so ores[0] is Copper and ores[3] is Platinum. Each ore
            // adds its value times its count to both the skill XP and the price.
            string[] oreType = { "Copper", "Bronze", "Silver", "Platinum" };
            for (int id = 0; id < 4; ++id)
            {
                if (ores[id] > 0)
                {
                    int tmpOreId;
                    for (tmpOreId = 0; tmpOreId < Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["OreEmitXP"].AsArray().Count; tmpOreId++)
                    {
                        Bundle temp = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["OreEmitXP"][tmpOreId];

                        if (temp["Ore_type"] == oreType[id])
                        {
                            extraWeaponSkillXPToLevel += temp["Ore_xp_proc_value"] * ores[id];
                            priceXP += temp["Ore_xp_proc_value"] * ores[id];
                            break;
                        }
                    }
                }
            }
            float priceCoeff =
                Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["FusionPriceCoef"][0]["weapon_fusion_price_coef"];
            // Rounds after scaling. For example, a consumed weapon with base XP 100 at level 3
            // adds 900, and a coefficient of 1.5 gives a price of 1350.
            priceXP = (int)Math.Round(priceXP * priceCoeff);
            forgeResult["price"] = priceXP;



            //cap the moreATK and moreHP values
            //there is no check on the combination of moreATK and moreHP on the weapon and fusinoned weapons
            //because we assume the weapon could be toggled from ATK to HP and vice versa
            if (userWeaponToFusion.oneMoreATK >= oneMoreATKMax)
            {
                moreATK = 0;
            }
            else if (userWeaponToFusion.oneMoreATK + moreATK > oneMoreATKMax)
            {
                // Clamps the bonus so the weapon's total stays at or below the cap. For example, a
                // weapon at 95 that would gain 10 gains only 4.
                moreATK = oneMoreATKMax - userWeaponToFusion.oneMoreATK;
            }
            if (userWeaponToFusion.oneMoreHP >= oneMoreHPMax)
            {
                moreHP = 0;
            }
            else if (userWeaponToFusion.oneMoreHP + moreHP > oneMoreHPMax)
            {
                moreHP = oneMoreHPMax - userWeaponToFusion.oneMoreHP;
            }
            forgeResult["oneMoreATK"] = moreATK;
            forgeResult["oneMoreHP"] = moreHP;



            //compute next weapon level by adding extraWeapon xp

            float weaponXPAfterFusion = userWeaponToFusion.XP + extraWeaponXPToLevel;
            float weaponSkillXPAfterFusion = userWeaponToFusion.skillXP + extraWeaponSkillXPToLevel;
            int weaponXPNeeded = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponBaseXPLevelUp"][0][rarity[weaponToFusion.weapon_rarity]];
            int tmpWeaponLevelAfterfusion = userWeaponToFusion.level;
            int xpNeededForTmpWeaponLevelAfterfusion = (tmpWeaponLevelAfterfusion * tmpWeaponLevelAfterfusion) * weaponXPNeeded;

            // The level rises while the XP needed for the current level, level² times the base, is
            // below the new XP total. For example, with base 100, level 2 and 1000 XP, it passes
            // 400 and 900, stops at 1600, and gives level 4. The maximum level is 10.
            while (tmpWeaponLevelAfterfusion < 10 && xpNeededForTmpWeaponLevelAfterfusion < weaponXPAfterFusion)
            {
                tmpWeaponLevelAfterfusion++;
                xpNeededForTmpWeaponLevelAfterfusion = (tmpWeaponLevelAfterfusion * tmpWeaponLevelAfterfusion) * weaponXPNeeded;
            }
            if (tmpWeaponLevelAfterfusion >= 10)
                tmpWeaponLevelAfterfusion = 10;

            //compute next weapon stats (HP/ATK) by applying active skill bonus to base weapon
            double weaponHPAfterFusion = weaponToFusion.weapon_hp;
            double weaponATKAfterFusion = weaponToFusion.weapon_atk;


            forgeResult["levelUp"] = tmpWeaponLevelAfterfusion - userWeaponToFusion.level;
            for (int idLvlSkill = 0; idLvlSkill < Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"].AsArray().Count; idLvlSkill++)
            {
                Bundle temp = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"][idLvlSkill];

                if (temp["gain_type"] == "base_level")
                {
                    // Each base_level row below the new level multiplies both stats and floors
                    // them. For example, HP 100 with two +10% rows gives 110, then 121.
                    if (temp["weapon_level"] >= 1 && temp["weapon_level"] < tmpWeaponLevelAfterfusion)
                    {
                        double weaponSkillPercent = 1 + (temp["gain_(%)"] / 100.0);
                        weaponHPAfterFusion = Math.Floor(weaponHPAfterFusion * weaponSkillPercent);
                        weaponATKAfterFusion = Math.Floor(weaponATKAfterFusion * weaponSkillPercent);
                    }
                }
            }

            forgeResult["HP"] = weaponHPAfterFusion - userWeaponToFusion.HP;
            forgeResult["ATK"] = weaponATKAfterFusion - userWeaponToFusion.ATK;

            forgeResult["XP"] = extraWeaponXPToLevel;
            forgeResult["skillXP"] = extraWeaponSkillXPToLevel;


            //compute next weapon skill level by adding extraWeapon skill xp

            weaponXPNeeded =
                Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponsSkillBaseXPLevelUp"][0][rarity[weaponToFusion.weapon_rarity] + "_proc"];

            int tmpWeaponSkillLevelAfterfusion = userWeaponToFusion.skillLevel;
            xpNeededForTmpWeaponLevelAfterfusion = (tmpWeaponSkillLevelAfterfusion * tmpWeaponSkillLevelAfterfusion) * weaponXPNeeded;

            while (tmpWeaponSkillLevelAfterfusion < 10 && xpNeededForTmpWeaponLevelAfterfusion < weaponSkillXPAfterFusion)
            {
                tmpWeaponSkillLevelAfterfusion++;
                xpNeededForTmpWeaponLevelAfterfusion = (tmpWeaponSkillLevelAfterfusion * tmpWeaponSkillLevelAfterfusion) * weaponXPNeeded;
            }


            if (tmpWeaponSkillLevelAfterfusion >= 10)
                tmpWeaponSkillLevelAfterfusion = 10;

            //compute next weapon skillproc by applying active skill bonus to base weapon
            float weaponProcBeforeFusion = userWeaponToFusion.procRate;
            float weaponProcAfterFusion = weaponProcBeforeFusion;

            if (tmpWeaponSkillLevelAfterfusion != userWeaponToFusion.skillLevel)
            {
                forgeResult["skillLevelUp"] = tmpWeaponSkillLevelAfterfusion - userWeaponToFusion.skillLevel;

                for (int idLvlSkill = 0; idLvlSkill < Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"].AsArray().Count; idLvlSkill++)
                {
                    Bundle temp = Singleton<PersistentDatasManager>.Instance.mWeaponXpLevelUpConfig["WeaponsSkillLevelUpStats"][idLvlSkill];

                    if (temp["gain_type"] == "skill_level")
                    {
                        // This assignment replaces the value rather than adding to it, so only the
                        // last matching row's gain applies. The base proc and the earlier
                        // identical-fusion count are then added on top.
                        if (temp["weapon_level"] >= userWeaponToFusion.skillLevel && temp["weapon_level"] < tmpWeaponSkillLevelAfterfusion)
                            weaponProcAfterFusion = temp[rarity[weaponToFusion.weapon_rarity] + "_proc_gain"];
                    }
                }
                weaponProcAfterFusion += weaponToFusion.weapon_base_proc;
                weaponProcAfterFusion += userWeaponToFusion.cptIdenticalWeaponFusion;
            }

            // Identical-weapon fusions add one proc point each. The total with earlier identical
            // fusions is capped at 10. For example, 8 earlier fusions and 3 now add only 2.
            if (userWeaponToFusion.cptIdenticalWeaponFusion + cptProc >= 10)
                cptProc = 10 - userWeaponToFusion.cptIdenticalWeaponFusion;
            weaponProcAfterFusion += cptProc;

            // Reported as the change from the current proc rate. If the skill level stays the
            // same, only the identical-fusion points count.
            forgeResult["procRate"] = weaponProcAfterFusion - weaponProcBeforeFusion;


            // Sets the same success code that the Forge callback path checks on server results.
            forgeResult["code"] = 200;

            return forgeResult;
        }
    }
}
