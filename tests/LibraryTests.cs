// The outside libraries' stand-ins the game relies on: I2 term lookup and Photon chat delivery.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;
using I2.Loc;
using Xunit;

namespace Tests
{
	public class LibraryTests : IDisposable
	{
		readonly LanguageSource source = new LanguageSource();

		public LibraryTests()
		{
			Assert.Equal("", source.Import_CSV("Default", "Key,English,French\nTEST_GREETING,Hello,Bonjour\n"));
			LocalizationManager.Sources.Add(source);
		}

		public void Dispose()
		{
			LocalizationManager.Sources.Remove(source);
			LocalizationManager.CurrentLanguage = null;   // back to the sources' first language
		}

		[Fact]
		public void ATermReadsInTheCurrentLanguage()
		{
			LocalizationManager.CurrentLanguage = "French";
			Assert.Equal("Bonjour", LocalizationManager.GetTermTranslation("TEST_GREETING"));

			LocalizationManager.CurrentLanguage = "English";
			Assert.Equal("Hello", LocalizationManager.GetTermTranslation("TEST_GREETING"));
		}

		[Fact]
		public void AnUnknownTermIsNull()
		{
			Assert.Null(LocalizationManager.GetTermTranslation("TEST_NO_SUCH_TERM"));
		}

		class Listener : IChatClientListener
		{
			public bool connected;
			public readonly List<string> subscribed = new List<string>();
			public readonly List<string> got = new List<string>();       // "channel sender: message"
			public readonly List<string> privates = new List<string>();  // "sender: message"

			public void DebugReturn(DebugLevel level, string message) { }
			public void OnDisconnected() { }
			public void OnConnected() { connected = true; }
			public void OnChatStateChange(ChatState state) { }
			public void OnGetMessages(string channelName, string[] senders, object[] messages)
			{
				for (int i = 0; i < senders.Length; i++) got.Add(channelName + " " + senders[i] + ": " + messages[i]);
			}
			public void OnPrivateMessage(string sender, object message, string channelName) { privates.Add(sender + ": " + message); }
			public void OnSubscribed(string[] channels, bool[] results) { subscribed.AddRange(channels); }
			public void OnUnsubscribed(string[] channels) { }
			public void OnStatusUpdate(string user, int status, bool gotMessage, object message) { }
		}

		// Two chat users, both connected and subscribed to one channel of their own.
		readonly string channel = "test-" + Guid.NewGuid().ToString("N");
		readonly string aliceId = "alice-" + Guid.NewGuid().ToString("N"), bobId = "bob-" + Guid.NewGuid().ToString("N");
		Listener aliceHears, bobHears;
		ChatClient alice, bob;

		void ConnectBoth()
		{
			alice = new ChatClient(aliceHears = new Listener());
			bob = new ChatClient(bobHears = new Listener());
			alice.Connect("app", "1.0", new AuthenticationValues(aliceId));
			bob.Connect("app", "1.0", new AuthenticationValues(bobId));
			Service();
			Assert.True(aliceHears.connected && bobHears.connected);
			Assert.True(alice.Subscribe(new[] { channel }));
			Assert.True(bob.Subscribe(new[] { channel }));
			Service();
			Assert.Equal(new[] { channel }, aliceHears.subscribed);
			Assert.Equal(new[] { channel }, bobHears.subscribed);
		}

		void Service()
		{
			alice.Service();
			bob.Service();
		}

		[Fact]
		public void AChannelMessageReachesEverySubscriber()
		{
			ConnectBoth();
			alice.PublishMessage(channel, "hello all");
			Service();

			string expected = channel + " " + aliceId + ": hello all";
			Assert.Equal(new[] { expected }, aliceHears.got);
			Assert.Equal(new[] { expected }, bobHears.got);
			alice.Disconnect();
			bob.Disconnect();
		}

		[Fact]
		public void APrivateMessageReachesItsTarget()
		{
			ConnectBoth();
			alice.SendPrivateMessage(bobId, "psst");
			Service();

			Assert.Equal(new[] { aliceId + ": psst" }, bobHears.privates);
			Assert.Empty(bobHears.got);
			alice.Disconnect();
			bob.Disconnect();
		}
	}
}
