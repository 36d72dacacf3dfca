/*
 * Sets up the shared end-of-event reward popup for Tower Gates: Enter fills the base class's
 * reward data and keys from TowerGatesManager before base.Enter, so they are in place when it
 * runs.
 */
using UnityEngine;
using UnityEngine.UI;

using I2.Loc;

namespace BraneBex
{
	// PopupEnded Tower Gate event
	public class PopupTowerGatesEventEnded : PopupEndRewards
	{
		public static string scene = "Popup_TOWER_GATES_EVENT_ENDED";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			mEventEndedReward = Singleton<TowerGatesManager>.Instance.mTowerGatesEndedRewards;
			mUserDataEndViewedKey = "tower_gates_EndViewed_ID";
			mEventTypeKey = "tower_gates";
			mEventBundleKey = "tower_gates_event";
			mEventGFSIDKey = "event_id";
			mRewardsListCategory = "Tower Gates";

			base.Enter();
		}
	}
}
