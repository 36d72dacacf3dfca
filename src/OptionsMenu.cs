using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Options popup opened from GeneralMenu: sound effects and music on/off (PlayerPrefs "SFX" and
	/// "BGM", read by SoundManager at start, 1 = on) and local notifications (userDatas
	/// "NOTIFICATION", read by the quest and castle battle managers).
	/// </summary>
	public class OptionsMenu : Popup
	{
		public Toggle toggleSFX;
		public Toggle toggleBGM;
		public Toggle toggleNotification;

		public static string scene = "Popup_OPTIONS";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			// Not ready while the toggles are set, so their callbacks change nothing.
			isReady = false;
			base.Enter();
			toggleSFX.isOn = Singleton<SoundManager>.Instance.canPlaySFX;
			toggleBGM.isOn = Singleton<SoundManager>.Instance.canPlayMusic;
			toggleNotification.isOn = Singleton<PersistentDatasManager>.Instance.userDatas["NOTIFICATION"].AsInt(0) == 1;
			isReady = true;
		}

		/// <summary>
		/// [UI Callback] Sound effects toggle.
		/// </summary>
		public void SetSFX(bool isOn)
		{
			if (!isReady)
				return;
			Singleton<SoundManager>.Instance.canPlaySFX = isOn;
			PlayerPrefs.SetInt("SFX", isOn ? 1 : 0);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// [UI Callback] Music toggle; the ambiance stops or starts again at once.
		/// </summary>
		public void SetBGM(bool isOn)
		{
			if (!isReady)
				return;
			Singleton<SoundManager>.Instance.canPlayMusic = isOn;
			PlayerPrefs.SetInt("BGM", isOn ? 1 : 0);
			PlayerPrefs.Save();
			if (isOn)
				Singleton<SoundManager>.Instance.PlayMusic();
			else
				Singleton<SoundManager>.Instance.StopMusic();
		}

		/// <summary>
		/// [UI Callback] Local notifications toggle, kept with the player's data on the server.
		/// </summary>
		public void SetNotification(bool isOn)
		{
			if (!isReady)
				return;
			Singleton<PersistentDatasManager>.Instance.userDatas["NOTIFICATION"] = isOn ? 1 : 0;
			Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
		}
	}
}
