using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Welcome-back screen shown once an account has been got back (PopupRecover after a new
	/// password, AccountMenu after a login): it names the account and its Start button goes on to
	/// the data loading of CheckFileMenu.
	/// </summary>
	public class StartMenu : Page
	{
		public Text playerName;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();
			// The name is known only once the game data of this account is loaded; until then the
			// e-mail of an e-mail account is shown.
			playerName.text = PersistentDatasManager.Instance.user_name != string.Empty ? PersistentDatasManager.Instance.user_name : PersistentDatasManager.Instance.user_id;
		}

		/// <summary>
		/// [UI Callback] Loads the account's data, then the home screen (CheckFileMenu).
		/// </summary>
		public void OnClickStart()
		{
			MenuManager.Instance.ShowMenu(typeof(CheckFileMenu).Name);
		}

		/// <summary>
		/// Back leads nowhere: the account must be started.
		/// </summary>
		public override void BackTrigger()
		{
		}
	}
}
