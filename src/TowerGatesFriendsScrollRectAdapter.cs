using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using System;

namespace BraneBex
{
    /// <summary>
    /// Scrolling list of the allies offered for a Tower Gates run, one FriendItemScript row each. The
    /// row's accept button picks the ally once its pick delay is over.
    /// </summary>
    public class TowerGatesFriendsScrollRectAdapter : MonoBehaviour
    {
        public class sFriendsDatas
        {
            public string allyCode;
            public string friendName;
            /// <summary>
            /// The ally's player level, shown as rank.
            /// </summary>
            public string friendRank;
            public string gamerId;
            public CharacterManager.Character character;
            public int leaderLevel;
            /// <summary>
            /// Time left before this ally can be picked again; zero or less means now.
            /// </summary>
            public TimeSpan nextPick;
        }

        [Serializable]
        public class MyParams : BaseParams
        {
            /// <summary>
            /// Template cloned for every row; its rect height is the height of every row.
            /// </summary>
            public RectTransform prefab;
            public List<sFriendsDatas> data = new List<sFriendsDatas>();
            /// <summary>
            /// Called with the ally's gamer id when a leader icon is pressed; read at press time.
            /// </summary>
            public Action<string> onIconClic;
        }

        public class FriendsViewHolder : BaseItemViewsHolder
        {
            public FriendItemScript modelView;

            public override void CollectViews()
            {
                base.CollectViews();
                modelView = root.GetComponent<FriendItemScript>();
            }
        }

        class InternalFriendsScrollRectAdapter : ScrollRectItemsAdapter8<MyParams, FriendsViewHolder>
        {
            protected override FriendsViewHolder CreateViewsHolder(int itemIndex)
            {
                var item = new FriendsViewHolder();
                item.root = Instantiate(_Params.prefab.gameObject).transform as RectTransform;
                if (!item.root.gameObject.activeSelf)
                {
                    item.root.gameObject.SetActive(true);
                }
                item.CollectViews();
                item.modelView.onShowInfos = (gamerId) =>
                {
                    if (_Params.onIconClic != null)
                        _Params.onIconClic(gamerId);
                };
                // Listeners are added once per row and read the row's current ally when pressed.
                item.modelView.buttonAccept.onClick.AddListener(() =>
                {
                    sFriendsDatas datas = _Params.data[item.itemIndex];
                    if (datas.nextPick <= TimeSpan.Zero)
                        Singleton<TowerGatesManager>.Instance.SelectFriend(datas.allyCode, datas.gamerId);
                });
                return item;
            }

            protected override float GetItemHeight(int index)
            {
                return _Params.prefab.rect.height;
            }

            protected override float GetItemWidth(int index)
            {
                return 0;
            }

            protected override void UpdateViewsHolder(FriendsViewHolder newOrRecycled)
            {
                sFriendsDatas datas = _Params.data[newOrRecycled.itemIndex];
                FriendItemScript view = newOrRecycled.modelView;

                view.friendName.text = datas.friendName;
                view.friendRank.text = datas.friendRank;
                view.iconCharacter.UpdateInfos(datas.character, false, false, true, true, false, 13);
                view.iconCharacter.canPress = true;
                view.iconCharacter.levelCentered.text = string.Empty + datas.leaderLevel;
                view.iconCharacter.onPressedCallback = view.OnStartFight;
                view.allyGamerId = datas.gamerId;
                view.allyCode = datas.allyCode;

                // Only the pick button is used on this list.
                view.buttonTchat.gameObject.SetActive(false);
                view.notifTchat.SetActive(false);
                view.buttonDecline.gameObject.SetActive(false);
                view.buttonDelete.gameObject.SetActive(false);
                view.buttonBlacklist.gameObject.SetActive(false);
                view.buttonAccept.gameObject.SetActive(true);

                // For example 1 day 5 hours shows "1 day(s)", 3 hours 20 minutes "03 hr(s)"; an ally
                // that can be picked now shows nothing.
                bool canPick = datas.nextPick <= TimeSpan.Zero;
                view.buttonAccept.interactable = canPick;
                if (canPick)
                    view.lastLogin.text = string.Empty;
                else if (datas.nextPick.Days > 0)
                    view.lastLogin.text = datas.nextPick.Days + " day(s)";
                else if (datas.nextPick.Hours > 0)
                    view.lastLogin.text = datas.nextPick.Hours.ToString("D2") + " hr(s)";
                else
                    view.lastLogin.text = datas.nextPick.Minutes.ToString("D2") + " min(s)";
            }
        }

        public MyParams adapterParams;

        InternalFriendsScrollRectAdapter _Adapter;

        bool alreadyInit = false;

        void Start()
        {
            // Init and OnReceivedNewModels need the adapter, so they come after Start.
            _Adapter = new InternalFriendsScrollRectAdapter();
        }

        void OnDestroy()
        {
            if (_Adapter != null)
                _Adapter.Dispose();
        }

        public void Init()
        {
            if (!alreadyInit)
            {
                _Adapter.Init(adapterParams);
            }
            alreadyInit = true;
        }

        /// <summary>
        /// The list is replaced wholesale; an empty list clears every row.
        /// </summary>
        public void OnReceivedNewModels(List<sFriendsDatas> friends)
        {
            adapterParams.data.Clear();
            adapterParams.data.AddRange(friends);
            _Adapter.ChangeItemCountTo(adapterParams.data.Count);
        }
    }
}
