using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Terms of use, shown by CheckFileMenu.GotToHome until they are accepted. Accepting is kept on
	/// the device (PlayerPrefs "agree_terms_of_use" = 1) and carries on to the game.
	/// </summary>
	public class PopupLegals : Popup
	{
		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		/// <summary>
		/// [UI Callback] Accepts the terms, then starts the game as the Start button does.
		/// </summary>
		public void Accept()
		{
			PlayerPrefs.SetInt("agree_terms_of_use", 1);
			PlayerPrefs.Save();

			Singleton<MenuManager>.Instance.HidePopup(this, false, () =>
			{
				CheckFileMenu checkFileMenu = (CheckFileMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(CheckFileMenu).Name);
				checkFileMenu.GotToHome();
			});
		}
	}
}
