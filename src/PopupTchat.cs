/*
 * Popup for a one-to-one chat. Awake clears placeholder rows from the adapter, a counter shows the
 * typed length against 140, and sending goes through TchatManager. The view scrolls to the bottom
 * after opening and after each successful send. Leaving the popup tells TchatManager to close the
 * conversation.
 */
using UnityEngine;
using TMProInput = TMPro.TMP_InputField;

namespace BraneBex
{
	public class PopupTchat : Popup
	{
		public static string scene = "Popup_TCHAT";

		public TMProInput inputField;
		public TchatScrollRectAdapter scrollRectAdapter;
		public TMPro.TMP_Text allyName;
		public TMPro.TMP_Text nbChar;

		public override void Awake()
		{
			nameID = this.GetType().Name;
			base.Awake();

			Transform[] children = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
			int childCount = 0;
			foreach (Transform child in scrollRectAdapter.adapterParams.content.transform)
			{
				children[childCount++] = child;
			}
			scrollRectAdapter.adapterParams.content.transform.DetachChildren();
			for (int i = 0; i < childCount; i++)
			{
				Destroy(children[i].gameObject);
				children[i] = null;
			}
		}

		public override void Enter()
		{
			base.Enter();

			nbChar.text = "0/140";
		}

		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();

			ScrollToBottom();
		}

		public override void Leave()
		{
			base.Leave();
			Singleton<TchatManager>.Instance.CloseTchatWith();
		}

		public void SendMessage()
		{
			if (inputField.text.Length > 0)
			{
				// The input is cleared and the counter reset only on success, so text that failed
				// to send stays in the field.
				Singleton<TchatManager>.Instance.SendMessageTchat(inputField.text, (isSuccess) => {
					if (isSuccess)
					{
						inputField.text = string.Empty;
						nbChar.text = "0/140";
						ScrollToBottom();
					}
				});
			}
		}

		public override void BackTrigger()
		{
			if (!isReady || isLocked())
				return;

			Singleton<MenuManager>.Instance.HidePopup(this);
		}

		public void OnSelectInput()
		{

		}

		public void OnDeselectInput()
		{

		}

		public void OnInputChanged(string chars)
		{
			int characters = chars.Length;

			// Only shows the length; for example, 37 characters shows "37/140".
			this.nbChar.text = characters + "/140";
		}

		public void ScrollToBottom()
		{
			Vector2 position = (Vector2)scrollRectAdapter.adapterParams.content.localPosition;
			// Setting y to the content height moves the content so its end is in view.
			position.y = scrollRectAdapter.adapterParams.content.sizeDelta.y;
			scrollRectAdapter.adapterParams.content.localPosition = position;
		}
	}
}
