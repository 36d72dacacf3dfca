/*
 * A Popup that sets nameID to its runtime type name before base Awake runs, and exposes a static
 * scene name.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    public class PopupPackDetailsEdge : Popup
    {
		public static string scene = "Popup_PACK_DETAILS_EDGE";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}
    }
}
