using UnityEngine;
using UnityEngine.UI;

namespace BraneBex {
/// <summary>
/// Type filter for the inbox. The choice lives in a static field, so it lasts across openings for
/// the whole session. Ids are the message types InboxMenuList knows ("ALL", "NEWS", "WEAPONS", ...).
/// </summary>
public class PopupInboxFilter : Popup {
	public static string sortActif = "ALL";
	public Transform filterProp;

	public static string scene = "Popup_INBOX_FILTER";

	public override void Awake ()
	{
		nameID = this.GetType().Name;

		base.Awake ();
	}//Awake

	public override void Enter() {
		base.Enter();

		// Toggles must be named "TOGGLE_TEXT_" plus the type id.
		for (int i = 0; i < filterProp.childCount; ++i) {
			filterProp.GetChild(i).GetComponent<Toggle>().isOn = filterProp.GetChild(i).name == "TOGGLE_TEXT_" + sortActif;
		}
		// Set only after the toggles so their callbacks are ignored by ActiveSort.
		isReady = true;
	}//Enter

	public void ActiveSort(string id) {
		if (! isReady) {
			return;
		}
		sortActif = id;
	}//ActiveSort

	public void Reset() {
		sortActif = "ALL";
	}//Reset

	public override void AnimationClosedEnded ()
	{
		base.AnimationClosedEnded ();
		MenuManager.Instance.UpdateContent();
	}//AnimationClosedEnded

	public void Validate() {
		MenuManager.Instance.HidePopup(this, false, null);
	}//Validate

	public override void BackTrigger () {
		if (! isReady || isLocked()) {
			return;
		}

		MenuManager.Instance.HidePopup(this, false, null);
	}//BackTrigger
}
}
