/*
 * Runs a chat screen on a Photon Chat client. It connects with the gamer id and a username, then
 * joins the configured channels, plus a raid team channel while a raid is running. It shows the
 * selected channel's messages in a scroll-rect adapter. Messages travel as a registered custom
 * type that carries the sender's details, and only messages that decode as that type are shown. A
 * separate friends panel is filled from the allies data by a coroutine, and the chat and friends
 * panels are switched so one is visible at a time. Update must pump the client every frame, or no
 * chat callback fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CotcSdk;
using ExitGames.Client.Photon.Chat;
using UnityEngine;
using UnityEngine.UI;
using TMProInput = TMPro.TMP_InputField;

namespace BraneBex
{
	/// <summary>
	/// This simple Chat UI implementation shows how to use the Photon Chat API (via Chat Client).
	/// It's based on a prototypeêimplementation and just maps basic features to Unity UI.
	/// Textchat/Friendlist/Channellist Client
	/// </summary>
	public class ChatNewGui2 : MonoBehaviour, IChatClientListener
	{
		public string[]																ChannelsToJoinOnConnect;      // set in inspector. Demo channels to join automatically.
		/// <summary>
		/// Shown instead of ChatPanel for the Friends entry; its activeSelf decides whether
		/// ShowFriends and UpdateContent rebuild the friends list.
		/// </summary>
		public UnityEngine.GameObject												friendsPanel;
		public FriendsScrollRectAdapter												friendsScrollRectAdapter;
		public int                                                                  HistoryLengthToFetch;         // set in inspector. Up to a certain degree, previously sent messages can be fetched for context
		/// <summary>
		/// Target of every published message and the channel redrawn when messages arrive;
		/// ShowChannel sets it to "Friends" while the friends list is shown.
		/// </summary>
		private string                                                              selectedChannelName;          // mainly used for GUI/input
		/// <summary>
		/// Null until Connect runs; Update, OnApplicationQuit and UpdateContent check for null, the
		/// chat callbacks and ShowChannel do not.
		/// </summary>
		public ChatClient															chatClient;
		public GameObject											                missingAppIdErrorPanel; // set in inspector. Will be enabled on error
		public GameObject                                                           ConnectingLabel;              // set in inspector. Will be enabled when connecting
		public UnityEngine.RectTransform											ChatPanel;                    // set in inspector. Will be enabled when connected (and hidden when disconnected)
		public TMProInput															InputFieldChat;               // set in inspector. The input where users can type messages.
		public TchatScrollRectAdapter                                               chatScrollRectAdapter;        // set in inspector. We add Chat messages here to show them.
		public Toggle                                                               channelGlobal;                // set in inspector. may be null! to show which channel selected
		public Toggle																channelRaidGuild;
        public GameObject                                                           noRaidPanel;
        public GameObject                                                           notJoinRaidPanel;
		public ChannelSelector														channelFriends;

		public bool                                                                 ShowState = true;             // set in inspector. Option to leave instance connected
		public Text                                                                 StateText;                    // set in inspector. contains "Connected" or some error info
		public Text                                                                 UserIdText;
		/// <summary>
		/// Maps channel names to their toggles: ShowChannel turns on only the matching toggle, and
		/// OnGetMessages lights the unread marker of channels not on screen.
		/// </summary>
		private readonly Dictionary<string, Toggle>                                 channelToggles = new Dictionary<string, Toggle>();

		/// <summary>
		/// Parsed from PlayerPrefs in Start, with an empty JSON array when the key is missing.
		/// </summary>
		Bundle channelsSub;

		public PlayerInfosSlot														popupInfosPlayer;

		public string UserName { get; set; }

		#region UNITY

		private void Awake()
		{
			// Placeholder rows are copied into an array first, so the loop does not enumerate a
			// transform whose children are being detached; detaching empties the content at once,
			// while Destroy only takes effect at the end of the frame.
			Transform[] children = new Transform[chatScrollRectAdapter.adapterParams.content.transform.childCount];
			int childCount = 0;
			foreach (Transform child in chatScrollRectAdapter.adapterParams.content.transform)
			{
				children[childCount++] = child;
			}
			chatScrollRectAdapter.adapterParams.content.transform.DetachChildren();
			for (int i = 0; i < childCount; i++)
			{
				Destroy(children[i].gameObject);
				children[i] = null;
			}

			// Same clearing for the friends adapter's content.
			children = new Transform[friendsScrollRectAdapter.adapterParams.content.transform.childCount];
			childCount = 0;
			foreach (Transform child in friendsScrollRectAdapter.adapterParams.content.transform)
			{
				children[childCount++] = child;
			}
			friendsScrollRectAdapter.adapterParams.content.transform.DetachChildren();
			for (int i = 0; i < childCount; i++)
			{
				Destroy(children[i].gameObject);
				children[i] = null;
			}
		}

		public void Start()
		{
			// Survives scene loads; Update destroys the object once its StateText reference is
			// lost.
			DontDestroyOnLoad(gameObject);

			channelsSub = Bundle.FromJson(PlayerPrefs.GetString("ChannelsSubscribed", "[]"));

			this.UserIdText.text = string.Empty;
			this.StateText.text = string.Empty;
			this.StateText.gameObject.SetActive(true);
			this.UserIdText.gameObject.SetActive(true);
			this.ChatPanel.gameObject.SetActive(false);
			this.ConnectingLabel.SetActive(false);

			this.UserName = Singleton<PersistentDatasManager>.Instance.user_name;
			// A stored name of "Guest" counts as no name, so a made-up one is used; for example, a
			// TickCount of 12345 gives 12345 % 99 = 69, so the name is "user69".
			if (string.IsNullOrEmpty(this.UserName) || this.UserName == "Guest")
			{
				this.UserName = "user" + Environment.TickCount % 99; //made-up username
			}

			bool appIdPresent = !string.IsNullOrEmpty(ChatSettings.Instance.AppId);

			if (this.missingAppIdErrorPanel != null)
			{
				this.missingAppIdErrorPanel.SetActive(!appIdPresent);
			}
			// Without an app id this returns before the send listener and the Global toggle are
			// registered, so the screen never enters connecting mode.
			if (string.IsNullOrEmpty(ChatSettings.Instance.AppId))
			{
				Debug.LogError("You need to set the chat app ID in the PhotonServerSettings file in order to continue.");
				return;
			}

			// onEndEdit is raised whenever editing ends, and the field's current text is sent
			// then.
			this.InputFieldChat.onEndEdit.AddListener((string a) => { OnSubmitSend(InputFieldChat); });
			this.ConnectingLabel.SetActive(true);

			// Only Global is registered here; the raid toggle is added in OnConnected once its
			// channel name is known.
			this.channelToggles.Add("Global", this.channelGlobal);
		}

		public void Connect()
		{
			// Each call replaces chatClient with a new client bound to this listener.
			this.chatClient = new ChatClient(this, ExitGames.Client.Photon.ConnectionProtocol.Udp);

			// the ChatClient needs valid C# AuthenticationValues to connect to the Chat servers securely. (Server side authentication via POST is optional)
			var authValues = new AuthenticationValues(Singleton<CotCManager>.Instance.Gamer.GamerId); // this sets the UserId user ID for the chat backend, which you can use to ban users etc.
			// The gamer id becomes the chat user id, and the display name goes along as the
			// "username" auth parameter.
			authValues.AddAuthParameter("username", this.UserName);

			// Connect now.
			string appId = ChatSettings.Instance.AppId;
			appId = ChatSettings.Instance.AppId;
			// Registers sTchatDatas under type code 90 with its serializers, so that
			// PublishMessage can send the struct and received messages decode back into it;
			// FormatChannelMessages relies on that decoding.
			ExitGames.Client.Photon.PhotonPeer.RegisterType(typeof(TchatScrollRectAdapter.sTchatDatas), (byte)90, TchatScrollRectAdapter.sTchatDatas.SerializeTchatDatas, TchatScrollRectAdapter.sTchatDatas.DeserializeTchatDatas);
			this.chatClient.Connect(appId, Application.version, authValues);
			Debug.Log("Connecting as: " + this.UserName);

			this.ConnectingLabel.SetActive(true);
			// The Friends marker reflects unread private messages kept by TchatManager.
			channelFriends.notif.SetActive(Singleton<TchatManager>.Instance.HaveUnreadMessage());
		}

		public void OnApplicationQuit()
		{
			if (this.chatClient != null)
			{
				this.chatClient.Disconnect();
			}
		}

		public void OnApplicationPause(bool pause)
		{
			if (pause)
			{
			}
			else if (this.chatClient != null)
			{
				// On resume, RetryToConnected waits one second and reconnects only if the client
				// reports Disconnected.
				StartCoroutine(RetryToConnected());
			}
		}

		public IEnumerator RetryToConnected()
		{
			yield return new WaitForSeconds(1);
			// Reuses the existing client; a connecting or connected client is left alone.
			if (this.chatClient.State == ChatState.Disconnected)
			{
				var authValues = new AuthenticationValues(Singleton<CotCManager>.Instance.Gamer.GamerId); // this sets the UserId user ID for the chat backend, which you can use to ban users etc.
				authValues.AddAuthParameter("username", this.UserName);
				string appId = ChatSettings.Instance.AppId;
				appId = ChatSettings.Instance.AppId;
				this.chatClient.Connect(appId, Application.version, authValues);
			}
		}

		public IEnumerator CreateList()
		{
			// Builds the friend models. Allies are sorted by myComparerAllies, then by name, and
			// each ally's userDetailsID indexes into mUserAlliesDetails.
			ChatPanel.gameObject.SetActive(false);
			friendsPanel.SetActive(true);

			DateTime current = DateTime.UtcNow;

			string ownerCustomId = Singleton<AlliesManager>.Instance.GetPlayerCode();

			int countLimit = Singleton<PersistentDatasManager>.Instance.mUserConfig.max_friends;
			int nbFriendsCpt = Singleton<AlliesManager>.Instance.mUserAllies.AsArray().Count;
			var orderAllies = Singleton<AlliesManager>.Instance.mUserAllies.AsArray()
				.OrderBy(Item => Item, Singleton<AlliesManager>.Instance.myComparerAllies)
				.ThenBy(Item => Item, Singleton<AlliesManager>.Instance.myComparerAlliesName);

			List<Bundle> allies = orderAllies.ToList();

			List<FriendsScrollRectAdapter.sFriendsDatas> datas = new List<FriendsScrollRectAdapter.sFriendsDatas>();
			FriendsScrollRectAdapter.sFriendsDatas data = null;

			int nbDetails = Singleton<AlliesManager>.Instance.mUserAlliesDetails.AsArray().Count;
			for (int i = 0; i < nbFriendsCpt; i++)
			{
				string allyCustomId = allies[i]["customId"].AsString(null);
				long date = 0;

				int detailsCpt = allies[i]["userDetailsID"].AsInt(0);
				// An index past the details list drops the ally; for example, with 3 detail
				// entries an ally with userDetailsID 3 is skipped.
				if(nbDetails <= detailsCpt)
				{
					continue;
				}
				string testid = Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["customId"].AsString(string.Empty);
				// A details entry whose customId differs from the ally's is treated as not
				// belonging to it, and the ally is dropped.
				if (Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["customId"].AsString(string.Empty) == allyCustomId)
				{
					data = new FriendsScrollRectAdapter.sFriendsDatas();
					data.allyCode = allyCustomId;


					data.friendName = Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["displayName"].AsString("Guest");

					int characterID = (int)Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["character_icon_id"];
					data.character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterID);
					data.state = "accept";
					data.leaderLevel = (int)Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["leaderLevel"];
					data.level = (int)Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["level"];
					data.gamerId = (string)Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["gamerId"];

					date = Singleton<AlliesManager>.Instance.mUserAlliesDetails[detailsCpt]["date"].AsLong(0);

					// lastLogin is the time elapsed since the stored Unix date; a date one day
					// before now gives a span of one day.
					DateTime loginUtc = Utility.FromUnixTime(date);
					TimeSpan dayDiff = current - loginUtc;
					data.lastLogin = dayDiff;

					datas.Add(data);
				}
			}

			// The adapter is initialized only after the newly activated panel has existed for
			// three frames.
			yield return null;
			yield return null;
			yield return null;

			friendsScrollRectAdapter.Init();
			if(popupInfosPlayer != null)
				friendsScrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;
			friendsScrollRectAdapter.OnReceivedNewModels(datas);
			friendsScrollRectAdapter.ForceRefresh();
		}

		public void Update()
		{
			if (this.chatClient != null)
			{
				this.chatClient.Service(); // make sure to call this regularly! it limits effort internally, so calling often is ok!
			}

			if (this.StateText == null)
			{
				Destroy(this.gameObject); //this is a very dirty fix for a broken reference when loading new scenes.
				return;
			}

			// Keeps the state label's visibility in step with ShowState every frame.
			this.StateText.gameObject.SetActive(this.ShowState); // this could be handled more elegantly, but for the demo it's ok.
		}


		#endregion

		#region UI CALLBACKS

		public void OnEnterSend()
		//this is a work around since an input field doesn't catch pressing "enters" as done
		//a better solution might be to modify the original input field
		{
			// Sends only if Return or keypad Enter is held at the moment of the call.
			if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter))
			{
				SendChatMessage(this.InputFieldChat.text);
				this.InputFieldChat.text = string.Empty;
			}
		}

		public void OnClickSend()
		{
			if ( this.InputFieldChat != null)
			{
				SendChatMessage(this.InputFieldChat.text);
				this.InputFieldChat.text = string.Empty;
			}
		}

		/// <summary>
		/// The input argument is ignored; OnClickSend reads InputFieldChat itself.
		/// </summary>
		public void OnSubmitSend(TMProInput input)
        {
			OnClickSend();
		}

		private void SendChatMessage(string inputLine)
		{
			if (string.IsNullOrEmpty(inputLine))
			{
				return;
			}

			// A leading backslash marks a command, and only the first space splits it; for
			// example, "\clear all" gives the token "\clear". "\help" does nothing, "\clear"
			// empties the local message list of the selected channel and redraws it, and anything
			// else is only logged.
			if (inputLine[0].Equals('\\'))
			{
				string[] tokens = inputLine.Split(new[] { ' ' }, 2);
				if (tokens[0].Equals("\\help"))
				{
				}
				else if (tokens[0].Equals("\\clear"))
				{
					ChatChannel channel;
					if (this.chatClient.TryGetChannel(this.selectedChannelName, false, out channel))
					{
						channel.ClearMessages();
						this.ShowChannel(this.selectedChannelName);
					}
				}
				else
				{
					Debug.Log("The command '" + tokens[0] + "' is invalid.");
				}
			}
			else
			{
				// we send additional custom data regarding the character
				TchatScrollRectAdapter.sTchatDatas customDatas = new TchatScrollRectAdapter.sTchatDatas();
				// Sender details ride inside the message object; characterId falls back to 1 when
				// no leader character is set.
				customDatas.gamerId = Singleton<CotCManager>.Instance.Gamer.GamerId;
				customDatas.message = inputLine;
				customDatas.level = Singleton<PersistentDatasManager>.Instance.mUserConfig.level;
				if (chatScrollRectAdapter.adapterParams.leaderCharacter != null)
				{
					customDatas.characterId = chatScrollRectAdapter.adapterParams.leaderCharacter.merc_id;
				}
				else
				{
					customDatas.characterId = 1;
				}
				customDatas.nickname = UserName;
				customDatas.unreadMessage = true;
				customDatas.timestamp = (long)Utility.ToUnixTime(DateTime.UtcNow);

				// The local view is redrawn later by OnGetMessages, not here; ScrollToTop only
				// resets the scroll position.
				this.chatClient.PublishMessage(this.selectedChannelName, customDatas, true);
				ScrollToTop();
			}
		}

		#endregion

		#region COMMON CHAT CALLBACKS

		public void DebugReturn(ExitGames.Client.Photon.DebugLevel level, string message)
		{
			// Maps Photon debug levels onto Unity's error, warning and log calls.
			if (level == ExitGames.Client.Photon.DebugLevel.ERROR)
			{
				Debug.LogError(message);
			}
			else if (level == ExitGames.Client.Photon.DebugLevel.WARNING)
			{
				Debug.LogWarning(message);
			}
			else
			{
				Debug.Log(message);
			}
		}

		public void OnConnected()
		{
			// Builds the join list in two passes over the same raid condition: first the array
			// size, then the entries. After the copy loop, index equals the configured count, so
			// the raid channel takes the last slot; one configured channel plus a raid gives two
			// entries, with "raid_guild_" plus the team owner id at slot 1.
			int channelsToJoinCount = 0;
			int index = 0;

			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"] != (object)0
				&& Singleton<RaidBossManager>.Instance.mRaidBossConfig != null
				&& Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"] == (object)1
				&& Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"].AsString(string.Empty) != string.Empty
				)
			{
				channelsToJoinCount += 1;
			}

			if (this.ChannelsToJoinOnConnect != null && this.ChannelsToJoinOnConnect.Length > 0)
			{
				channelsToJoinCount += this.ChannelsToJoinOnConnect.Length;
			}

			string[] channelsToJoin = new string[channelsToJoinCount];

			if (this.ChannelsToJoinOnConnect != null && this.ChannelsToJoinOnConnect.Length > 0)
			{
				for (index = 0; index < this.ChannelsToJoinOnConnect.Length; index++)
				{
					channelsToJoin[index] = this.ChannelsToJoinOnConnect[index];
				}
			}

			if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"] != (object)0)
			{
				if (Singleton<RaidBossManager>.Instance.mRaidBossConfig != null && Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"] == (object)1 && Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"].AsString(string.Empty) != string.Empty)
				{
					channelsToJoin[index] = "raid_guild_" + (string)Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"];
					// The indexer is used rather than Add, so a later reconnect overwrites the
					// raid entry.
					this.channelToggles[channelsToJoin[index]] = this.channelRaidGuild;
					this.channelRaidGuild.gameObject.SetActive(true);
					this.channelRaidGuild.GetComponent<ChannelSelector>().Channel = channelsToJoin[index];
				}

			}

			// Clears both unread markers on every connect.
			this.channelRaidGuild.GetComponent<ChannelSelector>().notif.SetActive(false);
			this.channelGlobal.GetComponent<ChannelSelector>().notif.SetActive(false);

			// Subscribe is skipped when there is nothing to join; otherwise up to
			// HistoryLengthToFetch past messages are requested per channel.
			if (channelsToJoin.Length > 0)
			{
				this.chatClient.Subscribe(channelsToJoin, this.HistoryLengthToFetch);
			}

			this.ConnectingLabel.SetActive(false);
			this.UserIdText.text = "Connected as " + this.UserName;
			this.chatClient.SetOnlineStatus(ChatUserStatus.Online); // You can set your online state (without a mesage).
		}

		public void OnDisconnected()
		{
			// The Unity null check covers a callback that arrives after this object was destroyed.
			if (this != null)
				this.ConnectingLabel.SetActive(false);
		}

		public void OnChatStateChange(ChatState state)
		{
			this.StateText.text = state.ToString();
		}

		public void OnSubscribed(string[] channels, bool[] results)
		{
			Debug.Log("OnSubscribed: " + string.Join(", ", channels));

			// Switch to (first) selected after subcribing successfully
			ShowChannel(channels[0]);
		}

		public void OnUnsubscribed(string[] channels)
		{
		}

		public void OnGetMessages(string channelName, string[] senders, object[] messages)
		{
			// The selected channel is redrawn in full; any other channel with a toggle only gets
			// its unread marker lit.
			if (channelName.Equals(this.selectedChannelName))
			{
				// update text
				this.ShowChannel(this.selectedChannelName);
			}
			else if(this.channelToggles.ContainsKey(channelName))
			{
				this.channelToggles[channelName].gameObject.GetComponent<ChannelSelector>().notif.SetActive(true);
			}
		}

		public void OnPrivateMessage(string sender, object message, string channelName)
		{
			// A byte[] payload is only logged; the view is redrawn when the private channel is the
			// one selected.
			byte[] buffer = message as byte[];
			if (buffer != null)
			{
				Debug.Log("Message with byte[].Length: " + buffer.Length);
			}

			if (selectedChannelName.Equals(channelName))
			{
				// update text
				this.ShowChannel(channelName);
			}
		}

		public void OnStatusUpdate(string user, int status, bool gotMessage, object message)
		{
			Debug.LogWarning("status: " + string.Format("{0} is {1}. Msg:{2}", user, status, message));
		}
		#endregion




		/// <summary>
		/// "Global" is always shown, and "Friends" switches to the friends list. Any other name,
		/// meaning the raid channel, is shown only while the raid condition from OnConnected holds;
		/// otherwise the matching info panel opens and the selection stays unchanged.
		/// </summary>
		public void ShowChannel(string channelName)
		{
			if (string.IsNullOrEmpty(channelName))
			{
				return;
			}

			if(channelName != "Global")
			{
				if(channelName == "Friends")
				{
					selectedChannelName = "Friends";
					ShowFriends();
					return;
				}

				if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"] != (object)0)
				{
					if (Singleton<RaidBossManager>.Instance.mRaidBossConfig != null
						&& Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"] == (object)1
						&& Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"].AsString(string.Empty) != string.Empty
						)
					{

					}
					else
					{
						if (this.notJoinRaidPanel != null)
						{
							notJoinRaidPanel.SetActive(true);
						}
						return;
					}
				}
				else
				{
					if (this.noRaidPanel != null)
					{
						noRaidPanel.SetActive(true);
					}
					return;
				}
			}

			// Each time a chat channel is shown, the Friends marker is refreshed from
			// TchatManager.
			channelFriends.notif.SetActive(Singleton<TchatManager>.Instance.HaveUnreadMessage());

			ChatChannel channel = null;
			bool found = this.chatClient.TryGetChannel(channelName, out channel);
			if (!found)
			{
				Debug.Log("ShowChannel failed to find channel: " + channelName);
				return;
			}

			this.ChatPanel.gameObject.SetActive(true);
			friendsPanel.SetActive(false);
			// The selection changes only once the channel is found, so a failed lookup keeps the
			// previous channel.
			this.selectedChannelName = channelName;
			this.FormatChannelMessages(channel);
			Debug.Log("ShowChannel: " + this.selectedChannelName);

			foreach (KeyValuePair<string, Toggle> pair in this.channelToggles)
			{
				// Exactly the toggle for this channel is turned on and all others off.
				pair.Value.isOn = pair.Key == channelName ? true : false;
			}
			if (this.channelToggles.ContainsKey(channelName))
			{

				this.channelToggles[channelName].gameObject.GetComponent<ChannelSelector>().notif.SetActive(false);
			}
			this.ScrollToTop();
		}

		/// <summary>
		/// Replaces the adapter's whole model list with the channel's messages that decode as
		/// sTchatDatas; other message objects are dropped.
		/// </summary>
		protected void FormatChannelMessages(ChatChannel channel)
		{
			List<TchatScrollRectAdapter.sTchatDatas> datas = new List<TchatScrollRectAdapter.sTchatDatas>();
			for (int i = 0; i < channel.Messages.Count; ++i)
			{
				TchatScrollRectAdapter.sTchatDatas chatMessage = channel.Messages[i] as TchatScrollRectAdapter.sTchatDatas;
				if (chatMessage != null)
				{
					datas.Add(chatMessage);
				}
			}

			chatScrollRectAdapter.OnReceivedNewModels(datas);
		}

		/// <summary>
		/// Activates the chat panel and initializes the chat adapter three frames later;
		/// popupInfosPlayer is used without a null check here.
		/// </summary>
		public IEnumerator CreateListChat()
		{
			ChatPanel.gameObject.SetActive(true);
			friendsPanel.SetActive(false);

			yield return null;
			yield return null;
			yield return null;

			chatScrollRectAdapter.Init();
			chatScrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;
		}



		#region GLOBAL TCHAT
		/// <summary>
		/// The list is rebuilt only when the panel is hidden, since CreateList itself activates it;
		/// the Friends marker is cleared either way.
		/// </summary>
		public void ShowFriends()
		{
			if (!friendsPanel.activeSelf)
			{
				StartCoroutine(CreateList());
			}

			channelFriends.notif.SetActive(false);
		}
		#endregion

		public void SubscribeChannel(string channelName)
		{
			// Joins one channel with the same history length as the channels joined on connect.
			this.chatClient.Subscribe(new string[] { channelName }, this.HistoryLengthToFetch);
		}

		public void UnsubscribeChannel(string channelName)
		{
			this.chatClient.Unsubscribe(new string[] { channelName });
		}

		public void ScrollToTop()
		{
			// Only y is reset to 0; x keeps its current value.
			Vector3 position = new Vector3();
			position.x = this.chatScrollRectAdapter.adapterParams.content.localPosition.x;
			position.y = 0.0f;
			this.chatScrollRectAdapter.adapterParams.content.localPosition = position;
		}

		public void UpdateContent()
		{
			// Does nothing before Connect or while the connecting label is visible, and otherwise
			// rebuilds only the friends list, and only when it is visible.
			if(chatClient == null || ConnectingLabel.activeSelf)
				return;

			if (friendsPanel.activeSelf)
			{

				StartCoroutine(CreateList());
			}
		}
	}
}
