// J42-J44: allies (search by code, accept / decline, remove, blacklist), the daily friend fight and its
// gold, and chat (world channel, private chat with an ally, unread badges), through the screens' handlers. The
// other players are made on the server stand-in ("other devices"); in chat a second client stands for one.
using System.Collections.Generic;
using System.Linq;
using BraneBex;
using CotcSdk;
using CotcSdk.Server;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;
using UnityEngine;
using Xunit;
using Game = GameHost.Game;
using Gamer = CotcSdk.Server.Player;
using static Tests.Player;

namespace Tests
{
	public class AlliesTests
	{
		// Another player (another device), made on the server: a name and a favourite team led by a mercenary of
		// that character (5: 450 HP, 100 ATK, which the tutorial's team beats; 20: 30000 HP, 400 ATK, which beats it), or
		// no team.
		static Gamer Other(string name, int characterId = 5)
		{
			GameServer server = GameServer.Instance;
			Gamer other = server.NewPlayer();
			PlayerStore.Ensure(server, other);
			other.Profile["displayName"] = name;
			if (characterId > 0)
			{
				Bundle merc = PlayerStore.NewMerc(server, other, characterId, "test");
				Bundle mercs = PlayerStore.Mercs(other);
				mercs.Add(merc);
				PlayerStore.SetMercs(other, mercs);
				Bundle teams = PlayerStore.Teams(other);
				teams[0]["slots"][0] = merc["ID"].AsInt();
				PlayerStore.SetTeams(other, teams);
			}
			server.Save();
			return other;
		}

		static string Code(Gamer p) { return EventRun.PlayerCode(p); }

		// What the other device does through the same batches the game runs.
		static int Run(Gamer p, string batch, string customId, string state = null)
		{
			Bundle input = Bundle.CreateObject("customId", customId);
			if (state != null) input["state"] = state;
			return GameServer.Instance.RunBatch(p.GamerId, batch, input)["code"].AsInt();
		}

		static void MakeAllies(Gamer me, Gamer other)
		{
			Assert.Equal(200, Run(me, "searchAlly", Code(other)));
			Assert.Equal(200, Run(other, "changeAllyFriendship", Code(me), "accept"));
		}

		// Those players made my allies, and their list open.
		static void ToFriendsList(Gamer me, params Gamer[] allies)
		{
			foreach (Gamer ally in allies) MakeAllies(me, ally);
			Tap("HomeMenu.GotoAlliesMenu");
			Tap("AlliesMenu.OpenFriendsList");
		}

		static List<string> Listed(Gamer p, string list)
		{
			return p.Data["allies"][list].AsArray().Select(b => b.AsString()).ToList();
		}

		// A finger on a button of the shown row of that player.
		// The shown row of that ally in the allies list.
		static FriendItemScript Row(Gamer p)
		{
			return Object.FindObjectsOfType<FriendItemScript>().First(r => r.gameObject.activeInHierarchy && r.allyCode == Code(p));
		}

		static void TapRow(Gamer p, string handler)
		{
			typeof(FriendItemScript).GetMethod(handler).Invoke(Row(p), null);
			Game.Wait();
		}

		static PopupGeneral General { get { return (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL); } }

		static void Ok()
		{
			Tap("PopupGeneral.buttonLeft");
		}

		[Fact]
		public void J42_AskAlliesByCodeThenAcceptOneRequestAndDeclineAnother()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo"), charlie = Other("Charlie"), delta = Other("Delta"), echo = Other("Echo");

			Tap("HomeMenu.GotoAlliesMenu");
			Tap("AlliesMenu.OpenSearch");
			Assert.Contains("playerCode = " + Code(me), Game.Show());
			foreach (Gamer asked in new[] { bravo, charlie })
			{
				Game.Type("AlliesSearch.allyCode", Code(asked));
				Tap("AlliesSearch.SearchAlly");
				Assert.Equal("Request sent", General.content.text);
				Ok();
			}
			Assert.Equal(new[] { bravo.GamerId, charlie.GamerId }, Listed(me, "requests"));

			// Two other players ask me: back at the hub from home, its badge lights, and the pending list shows them.
			Assert.Equal(200, Run(delta, "searchAlly", Code(me)));
			Assert.Equal(200, Run(echo, "searchAlly", Code(me)));
			Tap("AlliesSearch.BackTrigger");
			Tap("AlliesMenu.BackTrigger");
			Tap("HomeMenu.GotoAlliesMenu");
			Assert.True(Object.FindObjectOfType<AlliesMenu>().notifPending.activeSelf);
			Tap("AlliesMenu.openPendingList");
			string pending = Game.Show();
			Assert.Contains("title = Requests received", pending);
			Assert.Contains("friendName = Delta", pending);
			Assert.Contains("friendName = Echo", pending);
			Tap("AlliesPendingRequestList.SwitchPendingToRequest");
			string sent = Game.Show();
			Assert.Contains("title = Requests sent", sent);
			Assert.Contains("friendName = Bravo", sent);
			Assert.Contains("friendName = Charlie", sent);
			Tap("AlliesPendingRequestList.SwitchPendingToRequest");

			TapRow(delta, "OnAccept");
			TapRow(echo, "OnDecline");
			string after = Game.Show();
			Assert.DoesNotContain("friendName = Delta", after);
			Assert.DoesNotContain("friendName = Echo", after);
			Assert.Equal(new[] { delta.GamerId }, Listed(me, "allies"));
			Assert.Equal(new[] { me.GamerId }, Listed(delta, "allies"));
			Assert.Empty(Listed(echo, "requests"));
			Assert.Empty(Listed(echo, "allies"));

			// The pending list was seen: the badge is off.
			Tap("AlliesPendingRequestList.BackTrigger");
			Assert.False(Object.FindObjectOfType<AlliesMenu>().notifPending.activeSelf);
			Tap("AlliesMenu.OpenFriendsList");
			string friends = Game.Show();
			Assert.Contains("nbFriends = 1", friends);
			Assert.Contains("friendName = Delta", friends);
		}

		[Fact]
		public void J42_ASearchForAnUnknownOwnOrAlreadyAskedCodeIsRefused()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo");
			Tap("HomeMenu.GotoAlliesMenu");
			Tap("AlliesMenu.OpenSearch");
			foreach (var (code, body) in new[] {
				("NOSUCHCODE", "No player has this code."),
				(Code(me), "This is your own code."),
				(Code(bravo), "Request sent"),
				(Code(bravo), "This player is already your ally or asked.") })
			{
				Game.Type("AlliesSearch.allyCode", code);
				Tap("AlliesSearch.SearchAlly");
				Assert.Contains("popup: PopupGeneral", Game.Show());
				Assert.Equal(body, General.content.text);
				Ok();
			}
			// Still on the search page (a refused search is no reason to reload the game).
			Assert.Contains("menu: AlliesSearch", Game.Show());
			Assert.Equal(new[] { bravo.GamerId }, Listed(me, "requests"));
		}

		[Fact]
		public void J42_RemoveOneAllyAndBlacklistAnother()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo"), charlie = Other("Charlie");
			ToFriendsList(me, bravo, charlie);
			Assert.Contains("nbFriends = 2", Game.Show());

			// Each asks first; yes confirms.
			TapRow(bravo, "OnDelete");
			Assert.Equal("Remove this player from your list?", General.content.text);
			Ok();
			TapRow(charlie, "OnBlacklist");
			Assert.Equal("Blacklist this player?", General.content.text);
			Ok();
			string friends = Game.Show();
			Assert.Contains("nbFriends = 0", friends);
			Assert.DoesNotContain("friendName = Bravo", friends);
			Assert.Empty(Listed(me, "allies"));
			Assert.Empty(Listed(bravo, "allies"));
			Assert.Empty(Listed(charlie, "allies"));
			Assert.Equal(new[] { charlie.GamerId }, Listed(me, "blacklist"));

			Tap("FriendsMenu.SwitchWithBlacklist");
			string blacklist = Game.Show();
			Assert.Contains("title = Blacklist", blacklist);
			Assert.Contains("friendName = Charlie", blacklist);
			Assert.Contains("nbTotalFriends = 40", blacklist);
			// A blacklisted player cannot ask again.
			Assert.Equal(408, Run(charlie, "searchAlly", Code(me)));

			// Out of the blacklist again.
			TapRow(charlie, "OnDelete");
			Ok();
			Assert.DoesNotContain("friendName = Charlie", Game.Show());
			Assert.Empty(Listed(me, "blacklist"));
		}

		static void FriendFight(Gamer ally)
		{
			TapRow(ally, "OnStartFight");
			Tap("PlayerInfosSlot.OnStartFriendFight");
		}

		[Fact]
		public void J43_AWonFriendFightGivesGoldOnceADay()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo"), charlie = Other("Charlie");
			ToFriendsList(me, bravo, charlie);
			int gold = me.Balance["gold"].AsInt();

			FriendFight(bravo);
			Assert.Contains("menu: FightMenu2", Game.Show());
			Tap("FightMenu2.SkipFight");
			// Back on the list, the gold is taken.
			string after = Game.Show();
			Assert.Contains("menu: FriendsMenu", after);
			Assert.Equal("You win 100 gold.", General.content.text);
			Assert.Equal(gold + 100, me.Balance["gold"].AsInt());
			Ok();
			Assert.Contains("gold = " + (gold + 100).ToString("N0"), Game.Show());

			// Another ally the same day: fine; the first one again: refused.
			FriendFight(charlie);
			Tap("FightMenu2.SkipFight");
			Ok();
			Assert.Equal(gold + 200, me.Balance["gold"].AsInt());
			Assert.Equal(new[] { Code(bravo), Code(charlie) }, me.Vfs["friends_daily_fight"]["fought"].AsArray().Select(b => b.AsString()));
			FriendFight(bravo);
			Assert.Contains("menu: FriendsMenu", Game.Show());
			Assert.Equal("You already fought this ally today.", General.content.text);
			Assert.Equal(gold + 200, me.Balance["gold"].AsInt());
		}

		[Fact]
		public void J43_ALostFriendFightGivesNoGoldAndATeamlessAllyCannotBeFought()
		{
			Gamer me = Home();
			Gamer warlord = Other("Warlord", 20), nobody = Other("Nobody", 0);
			ToFriendsList(me, warlord, nobody);
			int gold = me.Balance["gold"].AsInt();

			FriendFight(warlord);
			Tap("FightMenu2.SkipFight");
			Assert.Contains("menu: FriendsMenu", Game.Show());
			Assert.DoesNotContain("popup: PopupGeneral", Game.Show());
			Assert.Equal(gold, me.Balance["gold"].AsInt());

			FriendFight(nobody);
			Assert.Equal("A team is empty.", General.content.text);
			Assert.DoesNotContain(Code(nobody), me.Vfs["friends_daily_fight"]["fought"].AsArray().Select(b => b.AsString()));
		}

		// The other device's chat: a client of the same chat server, as the game's own.
		class OtherChat : IChatClientListener
		{
			public readonly ChatClient Client;
			public readonly List<TchatScrollRectAdapter.sTchatDatas> Received = new List<TchatScrollRectAdapter.sTchatDatas>();

			public OtherChat(Gamer p)
			{
				Client = new ChatClient(this);
				Client.Connect(ChatSettings.Instance.AppId, "1", new AuthenticationValues(p.GamerId));
				Service();
			}

			public void Service()
			{
				for (int i = 0; i < 3; i++) Client.Service();
			}

			public static TchatScrollRectAdapter.sTchatDatas Message(Gamer from, string text)
			{
				return new TchatScrollRectAdapter.sTchatDatas { gamerId = from.GamerId, message = text, nickname = from.Profile["displayName"], level = 1, characterId = 5 };
			}

			public void DebugReturn(DebugLevel level, string message) { }
			public void OnDisconnected() { }
			public void OnConnected() { }
			public void OnChatStateChange(ChatState state) { }
			public void OnGetMessages(string channelName, string[] senders, object[] messages) { Received.AddRange(messages.OfType<TchatScrollRectAdapter.sTchatDatas>()); }
			public void OnPrivateMessage(string sender, object message, string channelName) { if (message is TchatScrollRectAdapter.sTchatDatas m) Received.Add(m); }
			public void OnSubscribed(string[] channels, bool[] results) { }
			public void OnUnsubscribed(string[] channels) { }
			public void OnStatusUpdate(string user, int status, bool gotMessage, object message) { }
		}

		[Fact]
		public void J44_TheWorldChannelCarriesMessagesBothWays()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo");
			OtherChat other = new OtherChat(bravo);
			other.Client.Subscribe(new[] { "Global" });
			other.Service();

			Tap("HomeMenu.OpenPhotonTchat");
			Assert.Contains("popup: PagePhotonTchat", Game.Show());
			Game.Type("ChatNewGui2.InputFieldChat", "hello from me " + me.GamerId);
			Game.Wait();
			other.Service();
			Assert.Contains(other.Received, m => m.message == "hello from me " + me.GamerId && m.gamerId == me.GamerId);
			Assert.Contains("MESSAGE = hello from me " + me.GamerId, Game.Show());

			other.Client.PublishMessage("Global", OtherChat.Message(bravo, "hello from Bravo " + bravo.GamerId));
			Game.Wait();
			string shown = Game.Show();
			Assert.Contains("MESSAGE = hello from Bravo " + bravo.GamerId, shown);
			Assert.Contains("NICKNAME = Bravo", shown);

			// An empty line sends nothing; \clear empties this device's view only.
			other.Service();
			int count = other.Received.Count;
			Game.Type("ChatNewGui2.InputFieldChat", "");
			Tap("ChatNewGui2.OnClickSend");
			other.Service();
			Assert.Equal(count, other.Received.Count);
			Game.Type("ChatNewGui2.InputFieldChat", "\\clear");
			Game.Wait();
			other.Service();
			Assert.DoesNotContain("MESSAGE = ", Game.Show());
			Assert.Equal(count, other.Received.Count);
		}

		[Fact]
		public void J44_PrivateChatWithAnAllyAndItsUnreadBadges()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo");
			MakeAllies(me, bravo);
			OtherChat other = new OtherChat(bravo);

			Tap("HomeMenu.GotoAlliesMenu");
			Tap("AlliesMenu.OpenFriendsList");
			TapRow(bravo, "OnTchat");
			Assert.Contains("popup: PopupTchat", Game.Show());
			Assert.Contains("allyName = Bravo", Game.Show());
			Assert.Contains("nbChar = 0/140", Game.Show());

			// An empty message is not sent.
			Tap("PopupTchat.SendMessage");
			other.Service();
			Assert.Empty(other.Received);

			Game.Type("PopupTchat.inputField", "hi Bravo");
			Tap("PopupTchat.OnInputChanged", "hi Bravo");
			Assert.Contains("nbChar = 8/140", Game.Show());
			Tap("PopupTchat.SendMessage");
			other.Service();
			Assert.Equal("hi Bravo", Assert.Single(other.Received).message);
			string popup = Game.Show();
			Assert.Contains("MESSAGE = hi Bravo", popup);
			Assert.Contains("nbChar = 0/140", popup);
			Assert.Equal("", Object.FindObjectOfType<PopupTchat>().inputField.text);

			// An answer while the chat is open shows at once, unread nowhere.
			other.Client.SendPrivateMessage(me.GamerId, OtherChat.Message(bravo, "hi you"));
			Game.Wait();
			Assert.Contains("MESSAGE = hi you", Game.Show());
			Assert.Equal(0, Singleton<TchatManager>.Instance.HaveUnreadMessage(bravo.GamerId));

			// With the chat closed, two more messages are unread: the row's badge counts them, the hub's lights.
			Tap("PopupTchat.BackTrigger");
			other.Client.SendPrivateMessage(me.GamerId, OtherChat.Message(bravo, "are you there?"));
			other.Client.SendPrivateMessage(me.GamerId, OtherChat.Message(bravo, "hello?"));
			Game.Wait();
			Tap("FriendsMenu.BackTrigger");
			Assert.True(Object.FindObjectOfType<AlliesMenu>().notifFriendsMessage.activeSelf);
			Tap("AlliesMenu.OpenFriendsList");
			FriendItemScript row = Row(bravo);
			Assert.True(row.notifTchat.activeSelf);
			Assert.Equal("2", row.notifTchatCount.text);

			// Opening the chat reads them.
			TapRow(bravo, "OnTchat");
			Assert.False(row.notifTchat.activeSelf);
			Assert.Contains("MESSAGE = hello?", Game.Show());
			Assert.False(Singleton<TchatManager>.Instance.HaveUnreadMessage());
		}

		[Fact]
		public void J44_APrivateLineWaitsForAnAllyWhoIsAway()
		{
			Gamer me = Home();
			Gamer bravo = Other("Bravo");
			MakeAllies(me, bravo);
			me.Email = "me@example.com";
			me.Password = "secret";
			// The world chat's client is left behind with its page.
			Tap("HomeMenu.OpenPhotonTchat");
			Tap("PagePhotonTchat.BackTrigger");
			Tap("Header.OpenMenu");
			Tap("GeneralMenu.Logout");

			// Sent while I am logged out, 11 s later: it reaches me when I log in again, unread.
			Game.Frames(11 * 30);
			new OtherChat(bravo).Client.SendPrivateMessage(me.GamerId, OtherChat.Message(bravo, "Fight at noon?"));
			LogInAtHome("me@example.com", "secret");
			Tap("HomeMenu.GotoAlliesMenu");
			Assert.True(Object.FindObjectOfType<AlliesMenu>().notifFriendsMessage.activeSelf);
			Tap("AlliesMenu.OpenFriendsList");
			FriendItemScript row = Row(bravo);
			Assert.Equal("1", row.notifTchatCount.text);
			TapRow(bravo, "OnTchat");
			Assert.Contains("MESSAGE = Fight at noon?", Game.Show());
		}
	}
}
