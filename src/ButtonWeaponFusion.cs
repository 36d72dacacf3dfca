/*
 * Handles taps on a weapon slot in the fusion flow: a short press opens the fusion weapon list
 * menu, and a long press hands this button's user_weapon_id to the weapon details menu and then
 * shows it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class ButtonWeaponFusion : MonoBehaviour
    {
        public Text level;
        public Image icon;
        public int user_weapon_id = 0;

        public void OnPressed() {
            WeaponsListFusionMenu menu = (WeaponsListFusionMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_LIST_FUSION_MENU);
            Singleton<MenuManager>.Instance.ShowMenu(menu);
        }

        public void OnLongPressed() {
            WeaponDetailsMenu menu = (WeaponDetailsMenu)Singleton<MenuManager>.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU);
            menu.user_weapon_id = user_weapon_id;
            Singleton<MenuManager>.Instance.ShowMenu(menu);
        }
    }

}
