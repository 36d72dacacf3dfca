/*
 * A popup with one text field. Its back input, once isReady is set and the popup is not locked,
 * only hides it.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

namespace BraneBex {

public class PopupCastleBattleRewards : Popup {
	public Text text;

	public static string scene = "Popup_CASTLE_BATTLE_REWARDS";

	public PopupCastleBattleRewards() {
	}//ctor

	public override void Awake ()
	{
		nameID = typeof(PopupCastleBattleRewards).Name;
		base.Awake ();
	}

	public override void BackTrigger () {
		if (! isReady || isLocked()) {
			return;
		}
		
		MenuManager.Instance.HidePopup(this, false, null);	
	}//BackTrigger
}
}
