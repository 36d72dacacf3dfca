using UnityEngine;
using UnityEngine.EventSystems;

namespace BraneBex
{
	/// <summary>
	/// Channel button of the chat panel: a click shows its Channel in the chat. notif is the unread
	/// badge that ChatNewGui2 switches.
	/// </summary>
	public class ChannelSelector : MonoBehaviour, IPointerClickHandler
	{
		public string Channel;

		public GameObject notif;

		public void OnPointerClick(PointerEventData eventData)
		{
			ChatNewGui2 chat = FindObjectOfType<ChatNewGui2>();
			if (chat != null)
			{
				chat.ShowChannel(Channel);
			}
		}
	}
}
