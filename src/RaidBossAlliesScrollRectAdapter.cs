/*
 * Drives a recycling scroll list of raid boss allies. The owner component receives rows of ally
 * data, stores them in the serialized params, and asks the internal adapter to change its item
 * count. The adapter instantiates rows from the params' prefab and binds each one through a view
 * holder to its item component. It then fills each row from the data at its index and toggles
 * buttons by the row's state. The list must be created in Start and set up once through Init
 * before rows are pushed, and every row update reads the params' data list.
 */
using UnityEngine;
using frame8.Logic.Misc.Visual.UI;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Linq.Expressions;
using CotcSdk;



namespace BraneBex
{
	public class RaidBossAlliesScrollRectAdapter : MonoBehaviour
	{
		/// <summary>
		/// One ally row as displayed: state picks which buttons show, leaderLevel goes on the
		/// character icon, level goes on the rank text, lastLogin becomes the elapsed-time label,
		/// and the point totals only show for accepted allies.
		/// </summary>
		public class sFriendsDatas
		{
			public RaidBossAllies.eRaidBossAlliesMenuState state;
			public string allyCode;
			public int leaderLevel;
			public int level;
			public CharacterManager.Character character;
			public string friendName;
			public string gamerId;
			public TimeSpan lastLogin;
			public long totalPoints;
			public long claimedPoints;
		}
		// Here we define some parameters specific to our Adapter; we'll set them in the Editor, and then pass them to the Adapter
		[Serializable]
		public class MyFriendsParams : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.BaseParams
		{
			public RectTransform prefab;
			/// <summary>
			/// Filled and replaced by OnReceivedNewModels; each row update indexes into it with the
			/// view's item index, so its count has to match the adapter's item count.
			/// </summary>
			public List<sFriendsDatas> data = new List<sFriendsDatas>();

			/// <summary>
			/// Handed to each newly created row as its info callback.
			/// </summary>
			public Action<string> onIconClic;

			private MyFriendsParams() { }

			public void Init()
			{
				
			}
		}

		// This class will also contain your inflated view's references, much like the ViewHolder inside the recyclerView adapter
		// See http://developer.android.com/training/material/lists-cards.html
		public class FriendsViewHolder : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.BaseItemViewsHolder
		{
			public RaidBossAlliesItemPrefab modelView;

			// Retrieving the views from the UI
			public override void CollectViews()
			{
				base.CollectViews();
				// The row prefab root must carry a RaidBossAlliesItemPrefab, otherwise modelView
				// stays null and every row update that touches it fails.
				modelView = root.GetComponent<RaidBossAlliesItemPrefab>();
			}
		}



		/// <summary>
		/// Created in Start, so it is null until then; Init, OnReceivedNewModels, ForceRefresh and
		/// OnDestroy all go through it.
		/// </summary>
		InternalFriendsScrollRectAdapter _Adapter;

		public MyFriendsParams adapterParams;
		private bool		alreadyInit;

		// Use this for initialization
		void Start()
		{
			// Init Adapter
			_Adapter = new InternalFriendsScrollRectAdapter();

		}

		void OnDestroy()
        {
			if (_Adapter != null)
            {
				_Adapter.Dispose();
            }
        }

		/// <summary>
		/// Relies on the adapter created in Start, so it has to run after Start; the flag makes
		/// later calls do nothing, so the params are bound to the adapter only once.
		/// </summary>
		public void Init()
		{
			if (!alreadyInit)
			{
				// Get params in anyway. Pass them to the Adapter 
				_Adapter.Init(adapterParams);
				adapterParams.Init();
			}
			alreadyInit = true;
		}

		public void OnReceivedNewModels(List<sFriendsDatas> tchatMessages)
		{
			// The list is cleared and refilled in place rather than replaced, keeping the same
			// list object the adapter reads through its params; the count change then makes the
			// adapter lay out and bind rows for the new data.
			adapterParams.data.Clear();
			adapterParams.data.AddRange(tchatMessages);
			_Adapter.ChangeItemCountTo(adapterParams.data.Count);
		}

		public void ForceRefresh()
        {
			// Makes the adapter recompute its layout after the viewport size changed, without
			// touching the data.
			_Adapter.NotifyScrollViewSizeChanged();
        }





// ---------------------------------------------------------------------------- INTERNAL CLASS




		// It takes care of generating / managing your views ( ViewsHolders ); you don't need to manually instantiate any GameObjects
		class InternalFriendsScrollRectAdapter : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.ScrollRectItemsAdapter8<MyFriendsParams, FriendsViewHolder>
		{


			#region implemented abstract members


			protected override FriendsViewHolder CreateViewsHolder(int itemIndex)
			{
				var instance = new FriendsViewHolder();
				// Each row is a fresh clone of the prefab; clones are activated because the prefab
				// itself may be kept inactive in the scene.
				instance.root = UnityEngine.Object.Instantiate(_Params.prefab.gameObject).transform as RectTransform;
				if (!instance.root.gameObject.activeSelf)
				{
					instance.root.gameObject.SetActive(true);
				}
				// Views are collected before the callback is wired, since modelView is only set by
				// CollectViews.
				instance.CollectViews();

				instance.modelView.onShowInfos = _Params.onIconClic;
				return instance;
			}

			/// <summary>
			/// Every row takes the prefab's height, so rows are uniform whatever their content.
			/// </summary>
			protected override float GetItemHeight(int index) { return _Params.prefab.rect.height; }
			protected override float GetItemWidth(int index) { return 0; }

			/// <summary>
			/// Runs for new and recycled views alike, so each field is written again here; a
			/// recycled view otherwise keeps whatever the previous row left in it.
			/// </summary>
			protected override void UpdateViewsHolder(FriendsViewHolder newOrRecycled)
			{
				if (!newOrRecycled.root.gameObject.activeSelf)
				{
					newOrRecycled.root.gameObject.SetActive(true);
				}
				newOrRecycled.modelView.friendName.text = _Params.data[newOrRecycled.itemIndex].friendName;
				newOrRecycled.modelView.iconCharacter.UpdateInfos(_Params.data[newOrRecycled.itemIndex].character, false, false, true, true, false, 13);
				newOrRecycled.modelView.iconCharacter.canPress = true;
				newOrRecycled.modelView.iconCharacter.levelCentered.text = "" + _Params.data[newOrRecycled.itemIndex].leaderLevel;
				
				newOrRecycled.modelView.allyCode = _Params.data[newOrRecycled.itemIndex].allyCode;
				newOrRecycled.modelView.allyGamerId = _Params.data[newOrRecycled.itemIndex].gamerId;
				newOrRecycled.modelView.friendRank.text = "" + _Params.data[newOrRecycled.itemIndex].level;
				newOrRecycled.modelView.lastLogin.text = "";

				// Pressing the character icon calls the row's own fight handler for this ally.
				newOrRecycled.modelView.iconCharacter.onPressedCallback = newOrRecycled.modelView.OnStartFight;

				// Accepted allies get chat with an unread badge, their point totals, the team
				// leader marker when their gamer id equals the config's teamOwnerId, and the
				// blacklist state handled by the row.
				if (_Params.data[newOrRecycled.itemIndex].state == RaidBossAllies.eRaidBossAlliesMenuState.ACCEPT)
				{
					newOrRecycled.modelView.buttonTchat.gameObject.SetActive(true);
					int unread = Singleton<TchatManager>.Instance.HaveUnreadMessage(_Params.data[newOrRecycled.itemIndex].gamerId);
					newOrRecycled.modelView.notifTchat.SetActive(unread > 0 ? true : false);
					newOrRecycled.modelView.notifTchatCount.text = "" + unread;
					newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDelete.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonInvitation.gameObject.SetActive(false);
					// "N00" groups thousands with no decimals in the current culture, so 12345
					// becomes 12,345 under an English culture.
					newOrRecycled.modelView.allyPointsToClaimed.text = _Params.data[newOrRecycled.itemIndex].claimedPoints.ToString("N00", Utility.GetCurrentCultureInfo());
					newOrRecycled.modelView.totalAllyPoints.text = _Params.data[newOrRecycled.itemIndex].totalPoints.ToString("N00", Utility.GetCurrentCultureInfo());
					newOrRecycled.modelView.sharingInfos.SetActive(true);
					if (_Params.data[newOrRecycled.itemIndex].gamerId == Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"].AsString(null))
                    {
						newOrRecycled.modelView.teamLeaderIcon.SetActive(true);
					}
					else
                    {
						newOrRecycled.modelView.teamLeaderIcon.SetActive(false);
					}
					newOrRecycled.modelView.EnableForBlacklistState();
				}
				else if (_Params.data[newOrRecycled.itemIndex].state == RaidBossAllies.eRaidBossAlliesMenuState.PENDING)
				{
					// Pending rows only offer accept and decline; chat, delete, invitation, points
					// and the leader marker are hidden.
					newOrRecycled.modelView.buttonInvitation.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonTchat.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonAccept.gameObject.SetActive(true);
					newOrRecycled.modelView.buttonDecline.gameObject.SetActive(true);
					newOrRecycled.modelView.buttonDelete.gameObject.SetActive(false);
					newOrRecycled.modelView.sharingInfos.SetActive(false);
					newOrRecycled.modelView.teamLeaderIcon.SetActive(false);
					newOrRecycled.modelView.EnableForBlacklistState();
				}
				else if (_Params.data[newOrRecycled.itemIndex].state == RaidBossAllies.eRaidBossAlliesMenuState.REQUEST)
				{
					// Request rows show chat with its unread badge and a delete button, and hide
					// accept, decline, invitation and blacklist.
					newOrRecycled.modelView.buttonInvitation.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonTchat.gameObject.SetActive(true);
					int unread = Singleton<TchatManager>.Instance.HaveUnreadMessage(_Params.data[newOrRecycled.itemIndex].gamerId);
					newOrRecycled.modelView.notifTchat.SetActive(unread > 0 ? true : false);
					newOrRecycled.modelView.notifTchatCount.text = "" + unread;
					newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDelete.gameObject.SetActive(true);
					newOrRecycled.modelView.teamLeaderIcon.SetActive(false);
					newOrRecycled.modelView.sharingInfos.SetActive(false);
					newOrRecycled.modelView.buttonBlacklist.gameObject.SetActive(false);
				}
				else if (_Params.data[newOrRecycled.itemIndex].state == RaidBossAllies.eRaidBossAlliesMenuState.INVITATION)
				{
					// Index of the first raid boss ally entry that links this gamer, either as
					// withGamerId or as ownerGamerId; -1 means no such entry, and only then is the
					// invitation button shown.
					int pos = Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().FindIndex(Item => Item["withGamerId"] == _Params.data[newOrRecycled.itemIndex].gamerId || Item["ownerGamerId"] == _Params.data[newOrRecycled.itemIndex].gamerId);

					// Cache the Invitation only if not yet already invited in the raid boss
					newOrRecycled.modelView.buttonInvitation.gameObject.SetActive(pos != -1 ? false : true);
					newOrRecycled.modelView.buttonTchat.gameObject.SetActive(true);
					int unread = Singleton<TchatManager>.Instance.HaveUnreadMessage(_Params.data[newOrRecycled.itemIndex].gamerId);
					newOrRecycled.modelView.notifTchat.SetActive(unread > 0 ? true : false);
					newOrRecycled.modelView.notifTchatCount.text = "" + unread;
					newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
					newOrRecycled.modelView.buttonDelete.gameObject.SetActive(false);
					newOrRecycled.modelView.teamLeaderIcon.SetActive(false);
					newOrRecycled.modelView.sharingInfos.SetActive(false);
					newOrRecycled.modelView.buttonBlacklist.gameObject.SetActive(false);
				}

				// The label uses the largest non-zero unit: 2 days 5 hours gives "2 day(s)", 0
				// days 5 hours gives "05 hr(s)", and anything under an hour gives minutes such as
				// "07 min(s)", padded to two digits by D2.
				if (_Params.data[newOrRecycled.itemIndex].lastLogin.Days > 0)
				{
					newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Days + " day(s)";
				}
				else if (_Params.data[newOrRecycled.itemIndex].lastLogin.Hours > 0)
				{
					newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Hours.ToString("D2") + " hr(s)";
				}
				else
				{
					newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Minutes.ToString("D2") + " min(s)";
				}
			}
			#endregion
		}
	}
}
