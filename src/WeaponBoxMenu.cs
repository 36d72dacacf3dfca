/*
 * Serves as the hub page of the weapons area. On entry it counts the new, activated weapons not
 * yet recorded as seen and shows that count in a badge. It shows the event button only when
 * EventManager reports the weapon XP boost as active. Each navigation method stores its mode in
 * the static menuStateWeapons (1 for the list, 2 for fusion, 3 for sell) before opening the
 * matching menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class WeaponBoxMenu : Page
	{		
		public static string scene = "Page_WEAPBOX_MENU";

		public static int menuStateWeapons = 1;
		
		public GameObject notifNew;
		public Text nbNewWeapons;
		public GameObject buttonEvent;

		public override void Awake ()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();

			int notSeenWeapons = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll((PersistentDatasManager.Weapon Item) => { return Item.isNew > 0 && Item.isActivated == true && !Singleton<PersistentDatasManager>.Instance.mWeaponsNotNew.Contains(Item.ID); }).Count; 

			if(notSeenWeapons > 0)
			{
				notifNew.SetActive(true);
				nbNewWeapons.text = notSeenWeapons.ToString("N00", Utility.GetCurrentCultureInfo());
			}
			else
				notifNew.SetActive(false);

			// The button starts hidden so it stays off until the boost callback turns it on.
			buttonEvent.SetActive(false);

			Singleton<EventManager>.Instance.getWeaponXpBoost(WeaponXpBoost);
		}

		private void WeaponXpBoost(bool actif)
		{
			if (buttonEvent != null)
			{
				buttonEvent.SetActive(actif);
			}
		}

		// Navigate to weapons list
		public void NavToWeaponsList()
		{
			menuStateWeapons = 1;

			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.WEAPONS_LIST_MENU);
		}
		
		// Navigate to weapons forge
		public void NavToWeaponsFusion()
		{
			menuStateWeapons = 2;
			
			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.WEAPONS_LIST_FUSION_MENU);
		}
		
		// Navigate to weapons sell
		public void NavToWeaponsSell()
		{
			menuStateWeapons = 3;

			Singleton<MenuManager>.Instance.ShowMenu(MenuManager.WEAPONS_LIST_SELL);
		}
	}
}
