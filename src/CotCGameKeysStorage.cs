namespace BraneBex
{
    /// <summary>
    /// Keys of the game's key/value store on the server (value = the name in lower case).
    /// </summary>
    public static class CotCGameKeysStorage
    {
        /// <summary>
        /// These values are the keys read from the game's store on the server, so changing one
        /// makes the game look up a different key; the constant's name can change freely.
        /// </summary>
        public const string ACHIEVEMENTS = "achievements";
        public const string CASTLE_BATTLE_MATCH_MAKING_PARAMS = "castle_battle_match_making_params";
        public const string CASTLE_BATTLE_REWARDS = "castle_battle_rewards";
        public const string EXPENSES = "expenses";
        public const string FIRST_BIG_FIGHT = "first_big_fight";
        public const string LOCALES = "locales";
        public const string LOCALES_VERSION = "locales_version";
        public const string LOOT_QUEST_CONFIG = "loot_quest_config";
        public const string MAX_INBOX = "max_inbox";
        public const string MERCENARY_XP_LEVEL_UP = "mercenary_xp_level_up";
        public const string PLAYER_XP_LEVEL_UP = "player_xp_level_up";
        public const string POINT_BOOST_EVENT = "point_boost_event";
        public const string RED_TONIC_CONFIG = "red_tonic_config";
        public const string SKILLS = "skills";
        public const string SKILLS_PASSIVE = "skills_passive";
        public const string SPEED_QUEST = "speed_quest";
        public const string TIME_BATTLE_POINT = "time_battle_point";
        public const string TOWER_GATES_REWARDS = "tower_gates_rewards";
        public const string WEAPON_XP_LEVEL_UP = "weapon_xp_level_up";
    }
}
