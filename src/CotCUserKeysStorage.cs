namespace BraneBex
{
    /// <summary>
    /// Keys of the gamer's key/value store on the server (value = the name in lower case).
    /// </summary>
    public static class CotCUserKeysStorage
    {
        /// <summary>
        /// Each value must equal the key under which gamers' data is already saved; changing it
        /// makes the game read a different key, while renaming the constant does not.
        /// </summary>
        public const string ACHVTS_UNLOCKED = "achvts_unlocked";
        public const string CHARACTERS = "characters";
        public const string CONTEXTUAL_TUTOS_SEEN = "contextual_tutos_seen";
        public const string FRIENDS_DAILY_FIGHT = "friends_daily_fight";
        public const string MERCENARIES = "mercenaries";
        public const string QUEST_EMERALD_CAP = "quest_emerald_cap";
        public const string TEAMS = "teams";
        public const string USER_ACTUAL_QUEST = "user_actual_quest";
        public const string USER_ACTUAL_QUEST_LOOTS = "user_actual_quest_loots";
        public const string USER_CASTLE_BATTLE_CONFIG = "user_castle_battle_config";
        public const string USER_CASTLE_BATTLE_FIGHT = "user_castle_battle_fight";
        public const string USER_DAILY_LOGIN_SUCCESS = "user_daily_login_success";
        public const string USER_DATAS = "user_datas";
        public const string USER_LOST_LIFE_DATE = "user_lost_life_date";
        public const string USER_QUEST = "user_quest";
        public const string WEAPONS = "weapons";
    }
}
