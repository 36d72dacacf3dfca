/*
 * Shows castle battle end rewards through PopupEndRewards. Enter hands the base class the
 * CastleBattleManager rewards and the castle battle keys before calling base.Enter.
 * GotoLeaderboard hides the popup and opens that event's board.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

namespace BraneBex {
public class PopupCastleBattleEndRewards : PopupEndRewards {
	public PopupCastleBattleEndRewards() {
		
	}
	
	public static string scene = "Popup_BATTLE_END_REWARDS";

	public override void Awake ()
	{
		nameID = this.GetType().Name;

		base.Awake ();


	}
	
	public override void Enter () {
		mEventEndedReward = CastleBattleManager.Instance.mCastleBattleEndedRewards;					
		mUserDataEndViewedKey = "castle_battle_EndViewed_ID";
		mEventTypeKey = "castle_battle";
		mEventBundleKey = "castle_battle";
		mEventGFSIDKey = "cb_id";
		mRewardsListCategory = "Castle battle";

		base.Enter ();
	}

	public void GotoLeaderboard() {
		MenuManager.Instance.HidePopup(this, false, null);
		LeaderboardMenu.eventID = (int) CastleBattleManager.Instance.mCastleBattleEndedRewards["event_id"];
		LeaderboardMenu.eventType = "castle_battle";
		// The board name joins the event id, e.g. castleBattle_12. With id -1 the popup still
		// hides but no leaderboard opens.
		LeaderboardMenu.boardName = "castleBattle_" + LeaderboardMenu.eventID;
		if (LeaderboardMenu.eventID != -1) {
			MenuManager.Instance.ShowMenu(typeof(LeaderboardMenu).Name, null);
		}
	}
}
}
