using UnityEngine;

using I2.Loc;

namespace BraneBex
{
	// Popup Rules description for Tower Gates
	public class PopupTowerGatesRules : Popup
	{
		public static string scene = "Popup_TOWER_GATES_RULES";

		public override void Awake()
		{
			// Set before base.Awake() so the base sees this class's name.
			nameID = GetType().Name;
			base.Awake();
		}
	}
}
