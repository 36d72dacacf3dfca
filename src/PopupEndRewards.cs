using System.Collections.Generic;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Base of the end-of-event reward popups (castle battle, tower gates, score attack, raid boss).
	/// A subclass sets the keys in its Enter before calling this one:
	/// mEventEndedReward, the ended-rewards bundle of its manager ({event_id, ...}; the ended event
	/// itself under mEventBundleKey, shaped as the live one, its id under mEventGFSIDKey);
	/// mEventTypeKey, the leaderboard event type; mRewardsListCategory, the category of its rows in
	/// the tier reward table; mUserDataEndViewedKey, the userDatas key that records it was seen.
	/// The popup marks the event seen, then shows the final rank, score and the reward of the
	/// player's tier (granted by the server, it arrives in the inbox).
	/// </summary>
	public class PopupEndRewards : Popup
	{
		public Text textRank;
		public Text textScore;
		public Text textRewards;

		protected Bundle mEventEndedReward;
		protected string mEventBundleKey;
		protected string mEventGFSIDKey;
		protected string mEventTypeKey;
		protected string mRewardsListCategory;
		protected string mUserDataEndViewedKey;

		public override void Enter()
		{
			base.Enter();
			textRank.text = "-";
			textScore.text = "-";
			textRewards.text = "-";
			if (mEventEndedReward == null)
			{
				return;
			}

			Bundle endedEvent = mEventEndedReward[mEventBundleKey];
			int eventID = endedEvent.Has(mEventGFSIDKey) ? endedEvent[mEventGFSIDKey].AsInt(-1) : mEventEndedReward["event_id"].AsInt(-1);

			// Seen: CheckEventsReward does not open this popup again for the same event.
			Singleton<PersistentDatasManager>.Instance.userDatas[mUserDataEndViewedKey] = mEventEndedReward["event_id"].AsInt(-1);
			Singleton<PersistentDatasManager>.Instance.SaveUserDatas();

			LeaderboardMenu.GetLeaderboardInfos(eventID, mEventTypeKey, () =>
			{
				if (LeaderboardMenu.currentScore == 0)
				{
					return;
				}
				textRank.text = LeaderboardMenu.currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
				textScore.text = LeaderboardMenu.currentScore.ToString("N00", Utility.GetCurrentCultureInfo());
				textRewards.text = TierRewardText(endedEvent, LeaderboardMenu.currentTier);
			});
		}

		/// <summary>
		/// The amounts of the tier's row ("rank tier #N") of this event's reward table, one per
		/// line, or "-" when the tier has none.
		/// </summary>
		private string TierRewardText(Bundle endedEvent, int tier)
		{
			bool towerGates = mRewardsListCategory == "Tower Gates";
			string idKey = towerGates ? "reward_id" : "cb_reward_id";
			List<Bundle> table = towerGates ? Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards : Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards;
			if (table == null)
			{
				return "-";
			}

			Bundle row = table.Find(Item => Item["category"].AsString(string.Empty) == mRewardsListCategory
				&& Item[idKey].AsInt(0) == endedEvent[idKey].AsInt(0)
				&& Item["requirement"].AsString(string.Empty).Contains("rank tier #" + tier));
			if (row == null)
			{
				return "-";
			}

			string text = string.Empty;
			foreach (KeyValuePair<string, Bundle> reward in row.AsDictionary())
			{
				if (reward.Key != idKey && reward.Key != "category" && reward.Key != "name" && reward.Key != "requirement" && reward.Key != "parameter"
					&& reward.Value.AsDouble(0) > 0)
				{
					text += reward.Key + " x" + reward.Value.AsString() + "\n";
				}
			}
			return text == string.Empty ? "-" : text.TrimEnd('\n');
		}

		/// <summary>
		/// [UI Callback] Closes; the balance is read again since the rewards were granted.
		/// </summary>
		public void Close()
		{
			Singleton<MenuManager>.Instance.HidePopup(this);
			Singleton<PersistentDatasManager>.Instance.loadUserConfig(Singleton<MenuManager>.Instance.UpdateContentCbk);
		}

		public override void BackTrigger()
		{
			if (!isReady || isLocked())
				return;

			Close();
		}
	}
}
