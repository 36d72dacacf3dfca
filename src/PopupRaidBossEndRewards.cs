/*
 * Fills the shared end-of-event rewards popup with raid boss keys and data, and can send the
 * player on to that event's hidden leaderboard.
 */
namespace BraneBex
{
    using CotcSdk;
    using UnityEngine;

    public class PopupRaidBossEndRewards : PopupEndRewards
    {
        public static string scene = "Popup_RAID_BOSS_ENDED";

        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();
        }

        public override void Update()
        {
            base.Update();
            // The R key runs Enter again and refills the popup.
            if (Input.GetKeyDown(KeyCode.R))
            {
                this.Enter();
            }
        }

        public override void Enter()
        {
            // These fields are set before base.Enter runs, so that call works with the raid boss
            // values.
            mEventEndedReward = Singleton<RaidBossManager>.Instance.mRaidBossEndedRewards;
            mUserDataEndViewedKey = "raid_boss_EndViewed_ID";
            mEventTypeKey = "raid_boss_hidden";
            mEventBundleKey = "raid_boss_event";
            mEventGFSIDKey = "raid_id";

            mRewardsListCategory = "Raid Boss";
            base.Enter();
        }

        public void GotoLeaderboard()
        {
            Singleton<MenuManager>.Instance.HidePopup(this, false, null);

            // A missing event_id reads as 0, and 42 gives the board "raid_boss_42_hidden". The
            // popup is hidden in every case, but the leaderboard opens only when the ID is not -1.
            LeaderboardMenu.eventID = Singleton<RaidBossManager>.Instance.mRaidBossEndedRewards["event_id"].AsInt(0);
            LeaderboardMenu.eventType = "raid_boss_hidden";
            LeaderboardMenu.boardName = "raid_boss_" + LeaderboardMenu.eventID + "_hidden";

            if(LeaderboardMenu.eventID != -1)
                Singleton<MenuManager>.Instance.ShowMenu(nameof(LeaderboardMenu), null);
             
        }
    }
}
