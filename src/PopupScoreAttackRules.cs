/*
 * Registers the rules popup under its runtime type name, then runs base setup.
 */
using UnityEngine.UI;

namespace BraneBex
{
	public class PopupScoreAttackRules : Popup
	{
		public static string scene = "Popup_SCORE_ATTACK_RULES";
		public override void Awake()
		{
			nameID = this.GetType().Name;
			base.Awake();
		}
	}
}
