// Stand-in for PUN's ChatSettings asset (global class ChatSettings): the chat app id. The project's
// asset is not in src; the in-process chat server (ChatClient.cs) accepts any app id.
using UnityEngine;

public class ChatSettings : ScriptableObject
{
	public string AppId = "branebex-local-chat";

	static ChatSettings instance;

	public static ChatSettings Instance
	{
		get
		{
			if (instance == null)
				instance = ScriptableObject.CreateInstance<ChatSettings>();
			return instance;
		}
	}
}
