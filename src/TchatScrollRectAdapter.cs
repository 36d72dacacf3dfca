using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;

namespace BraneBex
{
    /// <summary>
    /// Scrolling list of chat messages (Photon chat channels and the private chat with an ally).
    /// </summary>
    public class TchatScrollRectAdapter : MonoBehaviour
    {
        // One chat message, as published on a Photon channel (registered as custom type 90).
        public class sTchatDatas
        {
            public string gamerId;
            public string message;
            public string nickname;
            public int level;
            /// <summary>
            /// Character of the sender's leader, shown as the row icon.
            /// </summary>
            public int characterId;
            public bool unreadMessage;
            /// <summary>
            /// Sending time, as given by Utility.ToUnixTime.
            /// </summary>
            public long timestamp;

            public static byte[] SerializeTchatDatas(object customObject)
            {
                sTchatDatas datas = (sTchatDatas)customObject;
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(datas.gamerId ?? string.Empty);
                    writer.Write(datas.message ?? string.Empty);
                    writer.Write(datas.nickname ?? string.Empty);
                    writer.Write(datas.level);
                    writer.Write(datas.characterId);
                    writer.Write(datas.unreadMessage);
                    writer.Write(datas.timestamp);
                    writer.Flush();
                    return stream.ToArray();
                }
            }

            public static object DeserializeTchatDatas(byte[] data)
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                {
                    sTchatDatas datas = new sTchatDatas();
                    datas.gamerId = reader.ReadString();
                    datas.message = reader.ReadString();
                    datas.nickname = reader.ReadString();
                    datas.level = reader.ReadInt32();
                    datas.characterId = reader.ReadInt32();
                    datas.unreadMessage = reader.ReadBoolean();
                    datas.timestamp = reader.ReadInt64();
                    return datas;
                }
            }
        }

        [Serializable]
        public class MyParams : BaseParams
        {
            /// <summary>
            /// Template cloned for every row; its rect height is the height of every row.
            /// </summary>
            public RectTransform prefab;
            public List<sTchatDatas> data = new List<sTchatDatas>();
            /// <summary>
            /// The player's team leader, sent with each message; found by Init.
            /// </summary>
            [NonSerialized]
            public CharacterManager.Character leaderCharacter;
            /// <summary>
            /// Called with the sender's gamer id when a row icon is pressed; read at press time.
            /// </summary>
            public Action<string> onIconClic;
        }

        public class TchatViewHolder : BaseItemViewsHolder
        {
            public ButtonCharacterList icon;
            public Text nickname;
            public Text level;
            public Text message;
            public Text date;
            public GameObject unread;

            public override void CollectViews()
            {
                base.CollectViews();
                icon = root.GetComponentInChildren<ButtonCharacterList>();
                nickname = View<Text>("NICKNAME");
                level = View<Text>("LEVEL");
                message = View<Text>("MESSAGE");
                date = View<Text>("DATE");
                unread = View<Transform>("NOTIF").gameObject;
            }

            // A view the row prefab lacks (missing art) is made blank under the row.
            T View<T>(string path) where T : Component
            {
                Transform t = root.Find(path);
                if (t == null)
                {
                    t = new GameObject(path).transform;
                    t.SetParent(root, false);
                }
                T view = t.GetComponent<T>();
                return view != null ? view : t.gameObject.AddComponent<T>();
            }
        }

        class InternalTchatScrollRectAdapter : ScrollRectItemsAdapter8<MyParams, TchatViewHolder>
        {
            protected override TchatViewHolder CreateViewsHolder(int itemIndex)
            {
                var item = new TchatViewHolder();
                item.root = Instantiate(_Params.prefab.gameObject).transform as RectTransform;
                if (!item.root.gameObject.activeSelf)
                {
                    item.root.gameObject.SetActive(true);
                }
                item.CollectViews();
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

            protected override void UpdateViewsHolder(TchatViewHolder newOrRecycled)
            {
                sTchatDatas datas = _Params.data[newOrRecycled.itemIndex];
                CharacterManager.Character character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == datas.characterId);
                // State 13 runs onPressedCallback, which shows the sender's infos.
                newOrRecycled.icon.UpdateInfos(character, false, false, true, true, false, 13);
                newOrRecycled.icon.canPress = true;
                // Set after UpdateInfos, which clears it for an unknown character; onIconClic is
                // read at press time because the chat sets it after Init.
                newOrRecycled.icon.onPressedCallback = () =>
                {
                    if (_Params.onIconClic != null)
                        _Params.onIconClic(datas.gamerId);
                };
                newOrRecycled.nickname.text = datas.nickname;
                newOrRecycled.level.text = string.Empty + datas.level;
                newOrRecycled.message.text = datas.message;
                newOrRecycled.date.text = Utility.FromUnixTime(datas.timestamp).ToLocalTime().ToString("HH:mm", Utility.GetCurrentCultureInfo());
                newOrRecycled.unread.SetActive(datas.unreadMessage);
            }
        }

        public MyParams adapterParams;

        InternalTchatScrollRectAdapter _Adapter;

        bool alreadyInit = false;

        void Start()
        {
            // Init and OnReceivedNewModels need the adapter, so they come after Start.
            _Adapter = new InternalTchatScrollRectAdapter();
        }

        void OnDestroy()
        {
            if (_Adapter != null)
                _Adapter.Dispose();
        }

        /// <summary>
        /// Loads the adapter once and finds the player's leader character (null without a leader).
        /// </summary>
        public void Init()
        {
            if (!alreadyInit)
            {
                _Adapter.Init(adapterParams);
            }
            alreadyInit = true;

            PersistentDatasManager.Mercenary leader = null;
            if (Singleton<PersistentDatasManager>.Instance.mUserMercenaries != null)
            {
                leader = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.isLeader);
            }
            adapterParams.leaderCharacter = leader == null ? null : Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == leader.characterID);
        }

        /// <summary>
        /// The list is replaced wholesale; an empty list clears every row.
        /// </summary>
        public void OnReceivedNewModels(List<sTchatDatas> tchatMessages)
        {
            adapterParams.data.Clear();
            adapterParams.data.AddRange(tchatMessages);
            _Adapter.ChangeItemCountTo(adapterParams.data.Count);
        }
    }
}
