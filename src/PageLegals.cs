/*
 * Legal page whose back action returns to the previous menu, unless that name is empty or the page
 * isn't ready or is locked.
 */
using UnityEngine;

namespace BraneBex
{
	public class PageLegals : Page {

		public override void Awake () {
			base.Awake ();
			nameID = GetType ().Name;
		}

		public override void Enter () {
			base.Enter ();
		}

		public override void BackTrigger () {
			if (!isReady || isLocked ()) {
				return;
			}
			if (lastMenu != string.Empty) {
				Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
			}
		}

		public static string scene = "Page_LEGALS";
	}
}
