/*
 * Help page popup whose buttons forward to MenuManager. OpenPopup shows a popup by name with the
 * false flag, and the two OpenPage overloads show a menu by name or by instance. Enter and
 * BackTrigger only defer to the base Popup.
 */
using UnityEngine;

namespace BraneBex
{
    public class HelpMenu : Popup
    {
        /// <summary>
        /// Hides the base class's static scene name, so this popup's own scene name is used.
        /// </summary>
        new public static string scene = "Page_HELP";

        public override void Awake()
        {
            nameID = GetType().Name;
            base.Awake();
        }

        public override void Enter()
        {
            base.Enter();
        }

        public void OpenPopup(string menu)
        {
            Singleton<MenuManager>.Instance.ShowPopup(menu, false);

        }

        public void OpenPage(string menu)
        {
            Singleton<MenuManager>.Instance.ShowMenu(menu);

        }

        public void OpenPage(Menu menu)
        {
            Singleton<MenuManager>.Instance.ShowMenu(menu);
        }

        public override void BackTrigger()
        {
            base.BackTrigger();
        }
    }
}
