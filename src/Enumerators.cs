namespace BraneBex
{
    public static class Enumerators
    {
        /// <summary>
        /// Leaderboard tiers, 1 the best; BRONZE is the last one, given when there is no score.
        /// </summary>
        public enum CastleBattleTier
        {
            BRONZE = 8
        }

        /// <summary>
        /// Ids of the local notifications (quest notifications use 100 + team id).
        /// </summary>
        public enum LocalNotify
        {
            HEARTH_FULL = 1,
            REWARDS_OUT = 2
        }

        /// <summary>
        /// Notification defaults flags: sound 1, vibrate 2, lights 4.
        /// </summary>
        public enum NotifyVibLigSou
        {
            ALL = 7
        }

        /// <summary>
        /// The "code" field of the castle battle batch answers.
        /// </summary>
        public enum ServerErrorCode
        {
            NO_ERROR = 200,
            USER_NOT_ENOUGH_LIFE3 = 504,
            USER_NOT_ENOUGH_DIAMONDS = 507,
            LIFE_FULL = 510,
            TEAM_NOT_EXIST = 511,
            CREATION_CB_NOT_ENOUGH_OPPONENTS = 512,
            ERROR_DURING_SEARCH_OPPONENT = 513,
            CB_REWARD_TIMEOUT = 516
        }
    }
}
