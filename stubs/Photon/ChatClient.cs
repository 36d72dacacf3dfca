// Stand-in for Photon Chat (namespace ExitGames.Client.Photon.Chat). One in-process chat server is
// shared by every ChatClient of the process: it keeps each channel's history and who is subscribed.
// As over a network, answers and messages reach a client's listener on its next Service() call; a client whose
// Service() has not run for DisconnectTimeout seconds (a page that is gone) is dropped as a peer that stopped answering.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

namespace ExitGames.Client.Photon.Chat
{
	public enum ChatState { Uninitialized, ConnectingToFrontEnd, ConnectedToFrontEnd, Disconnecting, Disconnected }

	public static class ChatUserStatus
	{
		public const int Offline = 0, Invisible = 1, Online = 2, Away = 3, DND = 4, LFG = 5, Playing = 6;
	}

	public interface IChatClientListener
	{
		void DebugReturn(DebugLevel level, string message);
		void OnDisconnected();
		void OnConnected();
		void OnChatStateChange(ChatState state);
		void OnGetMessages(string channelName, string[] senders, object[] messages);
		void OnPrivateMessage(string sender, object message, string channelName);
		void OnSubscribed(string[] channels, bool[] results);
		void OnUnsubscribed(string[] channels);
		void OnStatusUpdate(string user, int status, bool gotMessage, object message);
	}

	public class AuthenticationValues
	{
		public string UserId { get; set; }
		public string AuthGetParameters { get; set; }

		public AuthenticationValues(string userId)
		{
			UserId = userId;
		}

		public void AddAuthParameter(string key, string value)
		{
			string prefix = string.IsNullOrEmpty(AuthGetParameters) ? "" : AuthGetParameters + "&";
			AuthGetParameters = prefix + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value);
		}
	}

	// A client's local copy of a channel: the messages it has received.
	public class ChatChannel
	{
		public readonly string Name;
		public readonly List<string> Senders = new List<string>();
		public readonly List<object> Messages = new List<object>();
		public bool IsPrivate { get; internal set; }

		public ChatChannel(string name)
		{
			Name = name;
		}

		public void Add(string[] senders, object[] messages)
		{
			Senders.AddRange(senders);
			Messages.AddRange(messages);
		}

		public void ClearMessages()
		{
			Senders.Clear();
			Messages.Clear();
		}
	}

	public class ChatClient
	{
		// The chat server: channel histories (sender, message as sent) and the connected clients.
		static class Server
		{
			public static readonly List<ChatClient> Clients = new List<ChatClient>();
			public static readonly Dictionary<string, List<KeyValuePair<string, object>>> Channels = new Dictionary<string, List<KeyValuePair<string, object>>>();
			public static readonly Dictionary<string, int> Status = new Dictionary<string, int>();
			// Private lines whose addressee was not connected: addressee, sender, message as sent.
			public static readonly List<Tuple<string, string, object>> Kept = new List<Tuple<string, string, object>>();

			public const float DisconnectTimeout = 10f;

			// The clients still answering: the others are dropped.
			public static List<ChatClient> Live()
			{
				Clients.RemoveAll(c => Time.realtimeSinceStartup - c.lastService > DisconnectTimeout);
				return Clients;
			}

			public static List<KeyValuePair<string, object>> Channel(string name)
			{
				List<KeyValuePair<string, object>> history;
				if (!Channels.TryGetValue(name, out history))
					Channels[name] = history = new List<KeyValuePair<string, object>>();
				return history;
			}
		}

		readonly IChatClientListener listener;
		readonly Queue<Action> incoming = new Queue<Action>();
		readonly HashSet<string> subscriptions = new HashSet<string>();
		ChatState state = ChatState.Uninitialized;
		float lastService;

		public readonly Dictionary<string, ChatChannel> PublicChannels = new Dictionary<string, ChatChannel>();
		public readonly Dictionary<string, ChatChannel> PrivateChannels = new Dictionary<string, ChatChannel>();
		public string UserId { get; private set; }

		public ChatState State
		{
			get { return state; }
			private set { state = value; listener.OnChatStateChange(value); }
		}

		public bool CanChat { get { return state == ChatState.ConnectedToFrontEnd; } }

		public ChatClient(IChatClientListener listener, ConnectionProtocol protocol = ConnectionProtocol.Udp)
		{
			this.listener = listener;
		}

		public bool Connect(string appId, string appVersion, AuthenticationValues authValues)
		{
			UserId = authValues != null && !string.IsNullOrEmpty(authValues.UserId) ? authValues.UserId : Guid.NewGuid().ToString();
			State = ChatState.ConnectingToFrontEnd;
			incoming.Enqueue(() =>
			{
				if (!Server.Clients.Contains(this))
					Server.Clients.Add(this);
				State = ChatState.ConnectedToFrontEnd;
				listener.OnConnected();
				// The private lines kept for this user while away.
				foreach (Tuple<string, string, object> line in Server.Kept.FindAll(l => l.Item1 == UserId))
					ReceivePrivate(line.Item2, line.Item2, line.Item3);
				Server.Kept.RemoveAll(l => l.Item1 == UserId);
			});
			return true;
		}

		public void Service()
		{
			lastService = Time.realtimeSinceStartup;
			// Only what had arrived before this call; answers to calls made meanwhile wait for the next one.
			for (int n = incoming.Count; n > 0 && incoming.Count > 0; n--)
				incoming.Dequeue()();
		}

		public void Disconnect()
		{
			Server.Clients.Remove(this);
			subscriptions.Clear();
			incoming.Clear();
			State = ChatState.Disconnecting;
			incoming.Enqueue(() =>
			{
				State = ChatState.Disconnected;
				listener.OnDisconnected();
			});
		}

		public bool Subscribe(string[] channels, int messagesFromHistory = 0)
		{
			if (!CanChat || channels == null || channels.Length == 0)
				return false;
			bool[] results = new bool[channels.Length];
			for (int i = 0; i < channels.Length; i++)
			{
				subscriptions.Add(channels[i]);
				results[i] = true;
			}
			incoming.Enqueue(() =>
			{
				foreach (string name in channels)
					if (!PublicChannels.ContainsKey(name))
						PublicChannels[name] = new ChatChannel(name);
				listener.OnSubscribed(channels, results);
			});
			// The last messagesFromHistory messages of each channel (-1: all of them).
			foreach (string name in channels)
			{
				List<KeyValuePair<string, object>> history = Server.Channel(name);
				int count = messagesFromHistory < 0 ? history.Count : Math.Min(messagesFromHistory, history.Count);
				if (count > 0)
					Receive(name, history.GetRange(history.Count - count, count));
			}
			return true;
		}

		public bool Unsubscribe(string[] channels)
		{
			if (!CanChat || channels == null)
				return false;
			foreach (string name in channels)
				subscriptions.Remove(name);
			incoming.Enqueue(() =>
			{
				foreach (string name in channels)
					PublicChannels.Remove(name);
				listener.OnUnsubscribed(channels);
			});
			return true;
		}

		public bool PublishMessage(string channelName, object message, bool forwardAsWebhook = false)
		{
			if (!CanChat)
				return false;
			if (!subscriptions.Contains(channelName))
			{
				listener.DebugReturn(DebugLevel.ERROR, "PublishMessage: not subscribed to channel " + channelName);
				return false;
			}
			KeyValuePair<string, object> sent = new KeyValuePair<string, object>(UserId, PhotonPeer.ToWire(message));
			Server.Channel(channelName).Add(sent);
			foreach (ChatClient client in Server.Live())
				if (client.subscriptions.Contains(channelName))
					client.Receive(channelName, new List<KeyValuePair<string, object>> { sent });
			return true;
		}

		public bool SendPrivateMessage(string target, object message, bool forwardAsWebhook = false)
		{
			if (!CanChat || string.IsNullOrEmpty(target))
				return false;
			object wire = PhotonPeer.ToWire(message);
			foreach (ChatClient client in Server.Live())
				if (client == this || client.UserId == target)
					client.ReceivePrivate(UserId, client == this ? target : UserId, wire);
			// An addressee who is not connected gets it when his client connects.
			if (!Server.Clients.Exists(c => c.UserId == target))
				Server.Kept.Add(Tuple.Create(target, UserId, wire));
			return true;
		}

		public bool SetOnlineStatus(int status, object message = null, bool skipMessage = false)
		{
			if (!CanChat)
				return false;
			Server.Status[UserId] = status;
			return true;
		}

		public bool TryGetChannel(string channelName, bool isPrivate, out ChatChannel channel)
		{
			return (isPrivate ? PrivateChannels : PublicChannels).TryGetValue(channelName, out channel);
		}

		public bool TryGetChannel(string channelName, out ChatChannel channel)
		{
			return PublicChannels.TryGetValue(channelName, out channel) || PrivateChannels.TryGetValue(channelName, out channel);
		}

		// Messages reach the listener as their own copies, deserialized on arrival.
		void Receive(string channelName, List<KeyValuePair<string, object>> sent)
		{
			incoming.Enqueue(() =>
			{
				string[] senders = new string[sent.Count];
				object[] messages = new object[sent.Count];
				for (int i = 0; i < sent.Count; i++)
				{
					senders[i] = sent[i].Key;
					messages[i] = PhotonPeer.FromWire(sent[i].Value);
				}
				ChatChannel channel;
				if (PublicChannels.TryGetValue(channelName, out channel))
					channel.Add(senders, messages);
				listener.OnGetMessages(channelName, senders, messages);
			});
		}

		// A private conversation is the channel "<own id>:<other user>" on each side.
		void ReceivePrivate(string sender, string otherUser, object wire)
		{
			incoming.Enqueue(() =>
			{
				object message = PhotonPeer.FromWire(wire);
				string channelName = UserId + ":" + otherUser;
				ChatChannel channel;
				if (!PrivateChannels.TryGetValue(channelName, out channel))
					PrivateChannels[channelName] = channel = new ChatChannel(channelName) { IsPrivate = true };
				channel.Add(new[] { sender }, new[] { message });
				listener.OnPrivateMessage(sender, message, channelName);
			});
		}
	}
}
