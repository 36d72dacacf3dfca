using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// The player's own profile, opened from the header: the header's name and level with the XP
	/// still needed, the ally code to give to friends, and the size of the collection.
	/// </summary>
	public class PopupPlayerProfil : Popup
	{
		public Text playerName;
		public Text playerLevel;
		public Text playerXpLeft;
		public Text playerCode;
		public Text nbMercenaries;
		public Text nbWeapons;
		public Text nbAllies;

		public static string scene = "Popup_PLAYER_PROFIL";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();
			UpdateContent();
		}

		public override void UpdateContent()
		{
			base.UpdateContent();
			PersistentDatasManager datas = Singleton<PersistentDatasManager>.Instance;
			playerName.text = datas.user_name;
			playerLevel.text = datas.mUserConfig.level.ToString();
			// Same XP table as the header: indexed by level minus one.
			long levelXp = datas.mPlayerXpLevelUpConfig[datas.mUserConfig.level - 1]["xp_required"].AsLong(0);
			playerXpLeft.text = (levelXp - datas.mUserConfig.player_xp).ToString("N00", Utility.GetCurrentCultureInfo());
			playerCode.text = Singleton<AlliesManager>.Instance.GetPlayerCode();
			nbMercenaries.text = datas.mUserMercenaries.Count + "/" + datas.mUserConfig.max_mercenaries;
			nbWeapons.text = datas.mUserWeapons.Count + "/" + datas.mUserConfig.max_weapons;
			nbAllies.text = Singleton<AlliesManager>.Instance.mUserAllies.AsArray().Count + "/" + datas.mUserConfig.max_friends;
		}

		/// <summary>
		/// [UI Callback] The name is changed in the account popup.
		/// </summary>
		public void OpenAccount()
		{
			Singleton<MenuManager>.Instance.ShowPopup(typeof(AccountMenu).Name);
		}
	}
}
