namespace BraneBex
{
	using System;
	using UnityEngine;
	using UnityEngine.UI;

	/// <summary>
	/// Simple Chat UI. IN DEVELOPMENT/BETA.
	/// </summary>
	[RequireComponent(typeof(ChatNewGui2))]
	public class NamePickNewGui : MonoBehaviour
	{
		private const string UserNamePlayerPref = "NamePickUserName";
		public ChatNewGui2 chatNewComponent;
		public InputField idInput;

		public void Start()
		{
			// Found in the scene at start, replacing whatever the inspector assigned.
			chatNewComponent = FindObjectOfType<ChatNewGui2>();

			string prefsName = Singleton<PersistentDatasManager>.Instance.user_name;
			if (!string.IsNullOrEmpty(prefsName))
			{
				this.idInput.text = prefsName;
			}
		}

		public void EndEditOnEnter()
		//this is a work around since an input field doesn't catch pressing "enters" as done
		//a better solution might be to modify the original input field
		{
			// Submits only if Enter is held in the frame this callback runs.
			if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter))
			{
				StartChat();
			}
		}

		public void StartChat()
		{
			ChatNewGui2 chatNewComponent = FindObjectOfType<ChatNewGui2>();
			// Trimmed first, so surrounding spaces never reach the chat name.
			chatNewComponent.UserName = this.idInput.text.Trim();
			chatNewComponent.Connect();
			
			this.enabled = false; // componet disables itself (GameObject is still active)
			PlayerPrefs.SetString(UserNamePlayerPref, chatNewComponent.UserName);
		}
	}
}
