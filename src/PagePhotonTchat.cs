using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Popup hosting the Photon chat (ChatNewGui2), opened from the home screen and the raid list.
	/// The chat connects on the first opening and stays connected; later openings only refresh it.
	/// </summary>
	public class PagePhotonTchat : Popup
	{
		public ChatNewGui2 chat;

		public static string scene = "Popup_PHOTON_TCHAT";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();

			if (chat.chatClient == null)
			{
				// The scene sets the channels joined on connect; the world channel is the least
				// the chat needs.
				if (chat.ChannelsToJoinOnConnect == null || chat.ChannelsToJoinOnConnect.Length == 0)
				{
					chat.ChannelsToJoinOnConnect = new string[] { "Global" };
				}
				if (chat.HistoryLengthToFetch == 0)
				{
					chat.HistoryLengthToFetch = 20;
				}
				StartCoroutine(Connect());
			}
			else
			{
				chat.UpdateContent();
			}
		}

		/// <summary>
		/// The message list is set up first, so that the channels' messages have rows to go to.
		/// </summary>
		private System.Collections.IEnumerator Connect()
		{
			yield return StartCoroutine(chat.CreateListChat());
			chat.Connect();
		}
	}
}
