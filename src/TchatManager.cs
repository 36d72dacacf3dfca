using System;
using System.Collections.Generic;
using CotcSdk;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;
using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Private chat with allies over Photon chat, and the latest messages of public channels for
	/// the home screen. It connects as the logged-in gamer (the chat user id is the GamerId, as in
	/// ChatNewGui2) and keeps, per ally, the messages of this session and how many are unread.
	/// </summary>
	public class TchatManager : Singleton<TchatManager>, IChatClientListener
	{
		/// <summary>
		/// Messages kept and shown per public channel.
		/// </summary>
		public int historyLength = 20;

		private ChatClient chatClient;
		private string connectedGamerId;

		private Dictionary<string, List<TchatScrollRectAdapter.sTchatDatas>> mPrivateMessages = new Dictionary<string, List<TchatScrollRectAdapter.sTchatDatas>>();
		private Dictionary<string, int> mUnread = new Dictionary<string, int>();

		/// <summary>
		/// The ally of the open PopupTchat, null when it is closed.
		/// </summary>
		private string mTchatWithGamerId;
		private string mTchatWithName;

		/// <summary>
		/// Who wants the latest messages of a public channel, kept up to date as messages arrive.
		/// </summary>
		private Dictionary<string, Action<List<TchatScrollRectAdapter.sTchatDatas>>> mLatestListeners = new Dictionary<string, Action<List<TchatScrollRectAdapter.sTchatDatas>>>();

		private bool IsConnected
		{
			get { return chatClient != null && chatClient.State == ChatState.ConnectedToFrontEnd; }
		}

		void Update()
		{
			// Follows the logged-in gamer: connects after a login, again after a change of account.
			Gamer gamer = Singleton<CotCManager>.Instance != null ? Singleton<CotCManager>.Instance.Gamer : null;
			if (gamer != null && gamer.GamerId != connectedGamerId)
			{
				Connect(gamer.GamerId);
			}
			else if (gamer == null && chatClient != null)
			{
				chatClient.Disconnect();
				chatClient = null;
				connectedGamerId = null;
			}

			if (chatClient != null)
			{
				chatClient.Service();
			}
		}

		private void Connect(string gamerId)
		{
			if (chatClient != null)
			{
				chatClient.Disconnect();
			}
			connectedGamerId = gamerId;
			mPrivateMessages.Clear();
			mUnread.Clear();

			chatClient = new ChatClient(this, ConnectionProtocol.Udp);
			AuthenticationValues authValues = new AuthenticationValues(gamerId);
			authValues.AddAuthParameter("username", Singleton<PersistentDatasManager>.Instance.user_name);
			// Same type code as ChatNewGui2; a second registration is refused and changes nothing.
			PhotonPeer.RegisterType(typeof(TchatScrollRectAdapter.sTchatDatas), (byte)90, TchatScrollRectAdapter.sTchatDatas.SerializeTchatDatas, TchatScrollRectAdapter.sTchatDatas.DeserializeTchatDatas);
			chatClient.Connect(ChatSettings.Instance.AppId, Application.version, authValues);
		}

		#region Unread

		public bool HaveUnreadMessage()
		{
			foreach (int count in mUnread.Values)
			{
				if (count > 0)
				{
					return true;
				}
			}
			return false;
		}

		public int HaveUnreadMessage(string gamerId)
		{
			int count;
			if (gamerId != null && mUnread.TryGetValue(gamerId, out count))
			{
				return count;
			}
			return 0;
		}

		#endregion

		#region Private chat

		/// <summary>
		/// Opens PopupTchat with the ally of that player code and marks its messages read.
		/// </summary>
		public void InitTchatWith(string allyCode)
		{
			Bundle details = Bundle.Empty;
			foreach (Bundle item in Singleton<AlliesManager>.Instance.mUserAlliesDetails.AsArray())
			{
				if (item["customId"].AsString(string.Empty) == allyCode)
				{
					details = item;
					break;
				}
			}
			if (details.IsEmpty)
			{
				Utility.LogError("No ally with code " + allyCode);
				return;
			}

			mTchatWithGamerId = details["gamerId"].AsString();
			mTchatWithName = details["displayName"].AsString("Guest");
			mUnread[mTchatWithGamerId] = 0;
			Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTchat).Name, false, ShowTchat);
		}

		public void CloseTchatWith()
		{
			mTchatWithGamerId = null;
			mTchatWithName = null;
		}

		/// <summary>
		/// Fills the open PopupTchat with the conversation.
		/// </summary>
		private void ShowTchat()
		{
			PopupTchat popup = Singleton<MenuManager>.Instance.GetMenu(typeof(PopupTchat).Name) as PopupTchat;
			if (popup == null || mTchatWithGamerId == null)
			{
				return;
			}
			popup.allyName.text = mTchatWithName;
			popup.scrollRectAdapter.Init();
			List<TchatScrollRectAdapter.sTchatDatas> messages;
			if (!mPrivateMessages.TryGetValue(mTchatWithGamerId, out messages))
			{
				messages = new List<TchatScrollRectAdapter.sTchatDatas>();
			}
			popup.scrollRectAdapter.OnReceivedNewModels(new List<TchatScrollRectAdapter.sTchatDatas>(messages));
		}

		/// <summary>
		/// Sends a private message to the ally of the open chat. It shows once the chat server
		/// delivers it back.
		/// </summary>
		public void SendMessageTchat(string message, Callback_OperationDone cbk)
		{
			bool sent = false;
			if (IsConnected && mTchatWithGamerId != null && !string.IsNullOrEmpty(message))
			{
				sent = chatClient.SendPrivateMessage(mTchatWithGamerId, NewMessage(message));
			}
			if (cbk != null)
			{
				cbk(sent);
			}
		}

		private TchatScrollRectAdapter.sTchatDatas NewMessage(string message)
		{
			PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
			TchatScrollRectAdapter.sTchatDatas customDatas = new TchatScrollRectAdapter.sTchatDatas();
			customDatas.gamerId = connectedGamerId;
			customDatas.message = message;
			customDatas.nickname = datas.user_name;
			customDatas.level = datas.mUserConfig != null ? datas.mUserConfig.level : 1;
			// The leader's character, 1 without a leader, as ChatNewGui2 does.
			PersistentDatasManager.Mercenary leader = datas.mUserMercenaries != null ? datas.mUserMercenaries.Find(Item => Item.isLeader) : null;
			customDatas.characterId = leader != null ? leader.characterID : 1;
			customDatas.unreadMessage = true;
			customDatas.timestamp = (long)Utility.ToUnixTime(DateTime.UtcNow);
			return customDatas;
		}

		#endregion

		#region Public channels

		/// <summary>
		/// Gives the latest messages of a public channel to cbk, now if the channel is already
		/// followed, else once its history arrives; cbk is called again on each new message.
		/// </summary>
		public void LoadLatestMessages(string channelName, Action<List<TchatScrollRectAdapter.sTchatDatas>> cbk)
		{
			bool followed = mLatestListeners.ContainsKey(channelName);
			mLatestListeners[channelName] = cbk;

			ChatChannel channel;
			if (chatClient != null && chatClient.TryGetChannel(channelName, false, out channel))
			{
				cbk(Latest(channel));
			}
			else if (!followed && IsConnected)
			{
				chatClient.Subscribe(new string[] { channelName }, historyLength);
			}
		}

		private List<TchatScrollRectAdapter.sTchatDatas> Latest(ChatChannel channel)
		{
			List<TchatScrollRectAdapter.sTchatDatas> datas = new List<TchatScrollRectAdapter.sTchatDatas>();
			for (int i = Math.Max(0, channel.Messages.Count - historyLength); i < channel.Messages.Count; ++i)
			{
				TchatScrollRectAdapter.sTchatDatas chatMessage = channel.Messages[i] as TchatScrollRectAdapter.sTchatDatas;
				if (chatMessage != null)
				{
					datas.Add(chatMessage);
				}
			}
			return datas;
		}

		private void NotifyLatest(string channelName)
		{
			Action<List<TchatScrollRectAdapter.sTchatDatas>> cbk;
			ChatChannel channel;
			if (mLatestListeners.TryGetValue(channelName, out cbk) && chatClient.TryGetChannel(channelName, false, out channel))
			{
				cbk(Latest(channel));
			}
		}

		#endregion

		#region IChatClientListener

		public void DebugReturn(DebugLevel level, string message)
		{
			if (level == DebugLevel.ERROR)
			{
				Debug.LogError(message);
			}
			else
			{
				Debug.Log(message);
			}
		}

		public void OnConnected()
		{
			chatClient.SetOnlineStatus(ChatUserStatus.Online);
			// Channels asked for before the connection.
			if (mLatestListeners.Count > 0)
			{
				chatClient.Subscribe(new List<string>(mLatestListeners.Keys).ToArray(), historyLength);
			}
		}

		public void OnDisconnected()
		{
		}

		public void OnChatStateChange(ChatState state)
		{
		}

		public void OnGetMessages(string channelName, string[] senders, object[] messages)
		{
			NotifyLatest(channelName);
		}

		public void OnPrivateMessage(string sender, object message, string channelName)
		{
			TchatScrollRectAdapter.sTchatDatas chatMessage = message as TchatScrollRectAdapter.sTchatDatas;
			if (chatMessage == null)
			{
				return;
			}
			// A private channel is "<own id>:<other id>"; own messages come back on it too.
			string other = sender == connectedGamerId ? channelName.Substring(channelName.IndexOf(':') + 1) : sender;

			List<TchatScrollRectAdapter.sTchatDatas> messages;
			if (!mPrivateMessages.TryGetValue(other, out messages))
			{
				mPrivateMessages[other] = messages = new List<TchatScrollRectAdapter.sTchatDatas>();
			}
			messages.Add(chatMessage);

			if (other == mTchatWithGamerId)
			{
				ShowTchat();
			}
			else if (sender != connectedGamerId)
			{
				// The badges read it on their next refresh.
				mUnread[other] = HaveUnreadMessage(other) + 1;
			}
		}

		public void OnSubscribed(string[] channels, bool[] results)
		{
			foreach (string channelName in channels)
			{
				NotifyLatest(channelName);
			}
		}

		public void OnUnsubscribed(string[] channels)
		{
		}

		public void OnStatusUpdate(string user, int status, bool gotMessage, object message)
		{
		}

		#endregion
	}
}
