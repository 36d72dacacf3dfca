using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using frame8.Logic.Misc.Visual.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using System;
using CotcSdk;

namespace BraneBex
{
    /// <summary>
    /// This is a MonoBehavior holding a <see cref="ScrollRectItemsAdapter8"/>. It will be asked for the views you want and will then feed it to the adapter.
    ///                                                                        <para/>
    /// <remarks> It's included in the demo as a more "realistic" example for the usage of <see cref="ScrollRectItemsAdapter8"/></remarks>
    /// </summary>
    public class FriendsScrollRectAdapter : MonoBehaviour
    {
        // Helper struct holding data of a model (and it's underlying view)
        public class sFriendsDatas
        {
            // our model
            public string state;                   // friend state, accept/pending/request friend
            /// <summary>
            /// Short code the player can share so others can add them; copied onto the row for its
            /// buttons to use.
            /// </summary>
            public string allyCode;
            /// <summary>
            /// Shown as the level on the leader card icon, while level below is shown as the
            /// friend's rank.
            /// </summary>
            public int leaderLevel;
            public int level;
            public CharacterManager.Character character;
            public string friendName;
            public string gamerId;
            /// <summary>
            /// Time since the friend last logged in; only its Days, Hours and Minutes parts are
            /// shown, the largest nonzero unit winning.
            /// </summary>
            public TimeSpan lastLogin;
        }

        // This is the parameters bag that is meant to be passed to the adapter as a whole. 
        [Serializable]
        public class MyFriendsParams : BaseParams
        {
            /// <summary>
            /// Template cloned for every visible row; its rect height is also used as the height of
            /// every item.
            /// </summary>
            public RectTransform prefab;
            public List<sFriendsDatas> data = new List<sFriendsDatas>();
            /// <summary>
            /// Handed to each row as its onShowInfos callback when the row is created, so changing
            /// it later does not reach rows already built.
            /// </summary>
            public Action<string> onIconClic;

            MyFriendsParams() { }
            public void Init()
            {
            }
        }

        // This is our view holder. It's instantiated as many times as the scroll view implies, in order to populate the viewport. On second thought, it's like the Unity's listView "Cell" class
        public class FriendsViewHolder : BaseItemViewsHolder
        {
            // Native C# encapsulated way of accessing our model, in a more confortable way
            public FriendItemScript modelView;

            public override void CollectViews()
            {
                base.CollectViews();
                // The prefab root must carry a FriendItemScript, or every later field access on
                // modelView fails.
                modelView = root.GetComponent<FriendItemScript>();
            }
        }

        /// <summary>
        /// This is the adapter that wraps a static list of <see cref="sFriendsDatas"/> and is presenting them to the scroll view.
        /// </summary>
        class InternalFriendsScrollRectAdapter : ScrollRectItemsAdapter8<MyFriendsParams, FriendsViewHolder>
        {
            public InternalFriendsScrollRectAdapter() { }

            protected override FriendsViewHolder CreateViewsHolder(int itemIndex)
            {
                var item = new FriendsViewHolder();
                // Instantiated without a parent; the adapter base is left to place the row in the
                // viewport.
                item.root = Instantiate(_Params.prefab.gameObject).transform as RectTransform;
                // The prefab may be kept inactive in the scene, and a clone of an inactive object
                // starts inactive too.
                if (!item.root.gameObject.activeSelf)
                {
                    item.root.gameObject.SetActive(true);
                }
                item.CollectViews();
                item.modelView.onShowInfos = _Params.onIconClic;
                return item;
            }

            /// <summary>
            /// All rows share one height, so rows of different size would overlap or leave gaps.
            /// </summary>
            protected override float GetItemHeight(int index)
            {
                return _Params.prefab.rect.height;
            }

            protected override float GetItemWidth(int index)
            {
                // Width is ignored for this vertical list, so zero is returned.
                return 0;
            }

            /// <summary>
            /// Rows are recycled, so every field set for one state must be set again for every
            /// other state, or a previous friend's buttons stay visible.
            /// </summary>
            protected override void UpdateViewsHolder(FriendsViewHolder newOrRecycled)
            {
                if (!newOrRecycled.root.gameObject.activeSelf)
                {
                    newOrRecycled.root.gameObject.SetActive(true);
                }
                // itemIndex must stay below data.Count; OnReceivedNewModels keeps the item count
                // equal to the list size.
                newOrRecycled.modelView.friendName.text = _Params.data[newOrRecycled.itemIndex].friendName;
                newOrRecycled.modelView.iconCharacter.UpdateInfos(
                                    _Params.data[newOrRecycled.itemIndex].character,
                                    false, false, true, true, false, 13);
                newOrRecycled.modelView.iconCharacter.canPress = true;
                newOrRecycled.modelView.iconCharacter.levelCentered.text = string.Empty + _Params.data[newOrRecycled.itemIndex].leaderLevel;
                newOrRecycled.modelView.allyGamerId = _Params.data[newOrRecycled.itemIndex].gamerId;
                newOrRecycled.modelView.allyCode = _Params.data[newOrRecycled.itemIndex].allyCode;
                newOrRecycled.modelView.friendRank.text = string.Empty + _Params.data[newOrRecycled.itemIndex].level;
                // Pressing the leader card starts a fight through the row's own handler rather
                // than showing infos.
                newOrRecycled.modelView.iconCharacter.onPressedCallback = newOrRecycled.modelView.OnStartFight;
                // Cleared first so the text is never left from a recycled row; it is always
                // overwritten below.
                newOrRecycled.modelView.lastLogin.text = string.Empty;

                // for each state we need to disable/show up some desired graphical parts
                if (_Params.data[newOrRecycled.itemIndex].state == "accept")
                {
                    // Only accepted friends can chat, so the unread badge is refreshed only in
                    // this state.
                    newOrRecycled.modelView.buttonTchat.gameObject.SetActive(true);
                    // Display notification && notifcount texts
                    int unreadMsg = TchatManager.Instance.HaveUnreadMessage(_Params.data[newOrRecycled.itemIndex].gamerId);
                    // The badge shows only for a positive count; a zero count leaves its text at
                    // "0" but hidden.
                    newOrRecycled.modelView.notifTchat.SetActive((unreadMsg > 0) ? true : false);
                    newOrRecycled.modelView.notifTchatCount.text = string.Empty + unreadMsg;
                    newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDelete.gameObject.SetActive(true);
                    newOrRecycled.modelView.EnableForBlacklistState();
                }
                else if (_Params.data[newOrRecycled.itemIndex].state == "pending")
                {
                    newOrRecycled.modelView.buttonTchat.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonAccept.gameObject.SetActive(true);
                    newOrRecycled.modelView.buttonDecline.gameObject.SetActive(true);
                    newOrRecycled.modelView.buttonDelete.gameObject.SetActive(false);
                    newOrRecycled.modelView.EnableForBlacklistState();
                }
                else if (_Params.data[newOrRecycled.itemIndex].state == "request")
                {
                    newOrRecycled.modelView.buttonTchat.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDelete.gameObject.SetActive(true);
                    // Requests sent by the player cannot be blacklisted, so that button is hidden
                    // instead of going through EnableForBlacklistState.
                    newOrRecycled.modelView.buttonBlacklist.gameObject.SetActive(false);
                } else if (_Params.data[newOrRecycled.itemIndex].state == "blacklist")
                {
                    newOrRecycled.modelView.buttonTchat.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonAccept.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDecline.gameObject.SetActive(false);
                    newOrRecycled.modelView.buttonDelete.gameObject.SetActive(true);
                    newOrRecycled.modelView.buttonBlacklist.gameObject.SetActive(false);
                }
                // For example 1 day 5 hours gives "1 day(s)", 3 hours 20 minutes gives "03 hr(s)",
                // and 45 seconds gives "00 min(s)".
                if (_Params.data[newOrRecycled.itemIndex].lastLogin.Days > 0)
                    newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Days + " day(s)";
                else if (_Params.data[newOrRecycled.itemIndex].lastLogin.Hours > 0)
                    newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Hours.ToString("D2") + " hr(s)";
                else
                    newOrRecycled.modelView.lastLogin.text = _Params.data[newOrRecycled.itemIndex].lastLogin.Minutes.ToString("D2") + " min(s)";
            }

        }


        // This holds the said parameters, and is usually set from the editor (since our class is a MonoBehaviour)
        public MyFriendsParams adapterParams;

        // This is the custom adapter explained just above
        InternalFriendsScrollRectAdapter _Adapter;

        /// <summary>
        /// Guards Init so the adapter is loaded with the parameters only once.
        /// </summary>
        bool alreadyInit = false;
        #region MonoBehaviour Methods

        void Start()
        {
            // The adapter exists from Start on, so Init, OnReceivedNewModels and ForceRefresh must
            // not be called before Start has run.
            _Adapter = new InternalFriendsScrollRectAdapter();
        }

        void OnDestroy()
        {
            if (_Adapter != null)
                _Adapter.Dispose();
        }
        #endregion

        /// <summary>
        /// Safe to call many times; only the first call loads the adapter.
        /// </summary>
        public void Init()
        {
            if (!alreadyInit) 
            {
                _Adapter.Init(adapterParams);                   // Load adapter with your data
                adapterParams.Init();
            }
            alreadyInit = true;
        }

        /// <summary>
        /// The list is replaced wholesale, never merged; an empty list clears every row.
        /// </summary>
        public void OnReceivedNewModels(List<sFriendsDatas> tchatMessages )
        {
            adapterParams.data.Clear();
            adapterParams.data.AddRange(tchatMessages);         // Add new models
            // Called after the data has changed so that the count the adapter reads matches the
            // list.
            _Adapter.ChangeItemCountTo(adapterParams.data.Count);
        }

        public void ForceRefresh()
        {
            // Lets the adapter re-measure the viewport after its size changed.
            _Adapter.NotifyScrollViewSizeChanged();             // HEIGHT ADAPTATON (add item)
        }
        

    }
}
