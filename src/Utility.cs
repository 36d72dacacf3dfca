using System;
using System.Collections.Generic;
using System.Globalization;
using LitJson;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Shared lookups and helpers: rarity/evolution/faction/profession numbering of the catalogue
    /// strings, reward icons, Unix time in milliseconds (the server's unit), logging.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// State values passed to ButtonCharacterList.UpdateInfos; ReadOnly matches no tap action.
        /// </summary>
        public enum ButtonCharacterStates
        {
            ReadOnly = 14
        }

        /// <summary>
        /// State values passed to ButtonWeaponList.UpdateInfos; NoneClickable matches no tap action.
        /// </summary>
        public enum ButtonWeaponStates
        {
            NoneClickable = 0
        }

        /// <summary>
        /// The values of rarityMapping.
        /// </summary>
        public enum Rarity
        {
            e_Rarity_1 = 1,
            e_Rarity_2 = 2,
            e_Rarity_3 = 3,
            e_Rarity_4 = 4
        }

        public static readonly DateTime unixStartDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Inbox size limit; the game_kvs MAX_INBOX value replaces it at load.
        /// </summary>
        public static int maxInbox { get; set; } = 1000;

        /// <summary>
        /// Weapons held by a hero of a team on a quest may not be fused.
        /// </summary>
        public static bool authorizedFusionInQuest = false;

        /// <summary>
        /// Catalogue weapon_rarity -> 1..4.
        /// </summary>
        public static Dictionary<string, int> rarityMapping = new Dictionary<string, int>
        {
            { "rarity_01", 1 }, { "rarity_02", 2 }, { "rarity_03", 3 }, { "rarity_04", 4 }
        };

        /// <summary>
        /// Indexed by rarity - 1; lowercased it names the rarity columns of the XP configs.
        /// </summary>
        public static string[] rarityName = { "Common", "Rare", "Epic", "Legendary" };

        public static string[] rarityLetter = { "C", "R", "E", "L" };

        public static Dictionary<string, string> rarityLetterMapping = new Dictionary<string, string>
        {
            { "rarity_01", "C" }, { "rarity_02", "R" }, { "rarity_03", "E" }, { "rarity_04", "L" }
        };

        /// <summary>
        /// Catalogue merc_evo -> evolution stage 1..4 (EvoPrice is indexed by stage - 1).
        /// </summary>
        public static Dictionary<string, int> evoMapping = new Dictionary<string, int>
        {
            { "base", 1 }, { "evo1", 2 }, { "evo2", 3 }, { "evo3", 4 }
        };

        /// <summary>
        /// Event faction name -> faction number (1 Ordo, 2 Enemy of Ordo, 3 Kaoss, as in the skill
        /// targets).
        /// </summary>
        public static Dictionary<string, int> factionMapping = new Dictionary<string, int>
        {
            { "Ordo", 1 }, { "EnemyOrdo", 2 }, { "Kaoss", 3 }
        };

        /// <summary>
        /// Event profession -> class_id 1..4 (named by its localisation term, "class_" + id).
        /// </summary>
        public static Dictionary<string, int> professionMapping = new Dictionary<string, int>
        {
            { "class_1", 1 }, { "class_2", 2 }, { "class_3", 3 }, { "class_4", 4 }
        };

        /// <summary>
        /// Reward, currency, shop item and achievement category key -> sprite name ("PICTO_" + key
        /// in capitals).
        /// </summary>
        public static Dictionary<string, string> iconSpriteMapping = IconMapping(
            "gold", "diamonds", "mini_diamonds", "emerald", "player_xp", "life", "max_life",
            "small_potion", "big_potion", "revive_potion", "red_tonic", "red_star", "green_star",
            "ore_copper", "ore_bronze", "ore_silver", "ore_platinum", "magic_find", "quest_speedup",
            "achvt_quest_speedup", "arkydia_crown", "team_slot", "max_mercenaries", "max_weapons",
            "auto_quest", "auto_heal", "quick_fight", "unlock_gacha_gold_100", "allies_tg_slots",
            "cb_points", "Quest", "Chest");

        private static Dictionary<string, string> IconMapping(params string[] keys)
        {
            var mapping = new Dictionary<string, string>();

            foreach (string key in keys)
            {
                mapping[key] = "PICTO_" + key.ToUpperInvariant();
            }

            return mapping;
        }

        /// <summary>
        /// Unix time in milliseconds -> UTC date.
        /// </summary>
        public static DateTime FromUnixTime(long unixTimeMs)
        {
            return unixStartDateTime.AddMilliseconds(unixTimeMs);
        }

        /// <summary>
        /// Date -> Unix time in milliseconds.
        /// </summary>
        public static long ToUnixTime(DateTime date)
        {
            return (long)(date.ToUniversalTime() - unixStartDateTime).TotalMilliseconds;
        }

        /// <summary>
        /// The first element of a JSON array whose field key holds value, or null.
        /// </summary>
        public static JsonData Find(JsonData array, string key, string value)
        {
            if (array == null || !array.IsArray)
            {
                return null;
            }

            for (int i = 0; i < array.Count; i++)
            {
                JsonData item = array[i];

                if (item != null && item.IsObject && item.ContainsKey(key) && item[key] != null && item[key].ToString() == value)
                {
                    return item;
                }
            }

            return null;
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
        }

        public static CultureInfo GetCurrentCultureInfo()
        {
            return CultureInfo.InvariantCulture;
        }

        public static string FloatToString(float value, int decimals)
        {
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        public static void SetLayerOnAll(GameObject obj, int layer)
        {
            obj.layer = layer;

            foreach (Transform child in obj.transform)
            {
                SetLayerOnAll(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle in place.
        /// </summary>
        public static void Shuffle<T>(IList<T> list, System.Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        private const string supportEmail = "support@branebex.game";

        /// <summary>
        /// Opens the mail client on a message to support, with the gamer id in the subject.
        /// </summary>
        public static void EmailUs(string body)
        {
            string subject = "Support";

            if (Singleton<CotCManager>.Instance.Gamer != null)
            {
                subject += " " + Singleton<CotCManager>.Instance.Gamer.GamerId;
            }

            Application.OpenURL("mailto:" + supportEmail + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
        }
    }
}
