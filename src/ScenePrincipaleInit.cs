/*
 * Registers the menus of the scene: walks the children of each container in order, gives canvases
 * without a camera the MenuManager's main camera, and sets each menu's active state.
 */
using UnityEngine;

namespace BraneBex
{
	//init sene in respecting order depth to show all menus in a good order
	public class ScenePrincipaleInit : MonoBehaviour
	{
		public Transform[] menusContainer;
		
		// Use this for initialization
		void Start ()
		{
			RegisterMenus();
		}

		public void RegisterMenus()
		{
			Singleton<MenuManager>.Instance.ShowLoadingSprite();

			Canvas canvas = null;
			Camera mainCamera = Singleton<MenuManager>.Instance.transform.Find("Main Camera").GetComponent<Camera>();

			Menu menu = null;
			for(int i=0; i < menusContainer.Length; i++)
			{
				foreach (Transform child in menusContainer[i])
				{
					canvas = child.GetComponent<Canvas>();
					if(canvas != null && canvas.worldCamera == null)
					{
						canvas.worldCamera = mainCamera;
					}

					menu = child.GetComponent<Menu>();
					if(menu != null)
					{
						// A menu already known to MenuManager, other than CheckFileMenu, keeps
						// only its AlwaysActive state; every other menu is switched on.
						if(Singleton<MenuManager>.Instance.GetMenu(menu.nameID) != null 
						   && menu.nameID != typeof(CheckFileMenu).Name)
						{
							child.gameObject.SetActive(menu.AlwaysActive);
						}
						else
						{
							child.gameObject.SetActive(true);
						}
					}
				}
			}
		}
	}
}
