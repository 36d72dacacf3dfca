using UnityEngine;
using UnityEngine.UI;

namespace BraneBex {
/// <summary>
/// Sort and filter panel for the weapon list. The choices live in static fields, so they last
/// across openings for the whole session.
/// </summary>
public class PopupWeaponsFilter : Popup {
	public static string sortActif = "NEW";
	public Toggle[] filterProfession;
	public Toggle filterUsed;
	public Toggle filterNotUsed;
	public Transform filterProp;

	/// <summary>
	/// Four slots, one per profession toggle, as WeaponsListBaseMenu reads them.
	/// </summary>
	public static bool[] savedFilterProfession = new bool[4];
	public static bool   savedFilterUsed = false;
	public static bool   savedFilterNotUsed = false;

	public static string scene = "Popup_WEAPONS_FILTER";

	public override void Awake ()
	{
		nameID = this.GetType().Name;

		base.Awake ();
	}//Awake

	public override void Enter() {
		base.Enter();

		// Sort toggles must be named "TOGGLE_TEXT_" plus the sort id.
		for (int i = 0; i < filterProp.childCount; ++i) {
			filterProp.GetChild(i).GetComponent<Toggle>().isOn = filterProp.GetChild(i).name == "TOGGLE_TEXT_" + sortActif;
		}

		LoadFilters();
		// Set only after loading so toggle callbacks fired by LoadFilters are ignored by
		// ActiveSort.
		isReady = true;
	}//Enter

	public void SaveFilters() {
		savedFilterUsed = filterUsed.isOn;
		savedFilterNotUsed = filterNotUsed.isOn;
		for (int i = 0; i < filterProfession.Length && i < savedFilterProfession.Length; ++i) {
			savedFilterProfession[i] = filterProfession[i].isOn;
		}
	}//SaveFilters

	public void LoadFilters() {
		filterUsed.isOn = savedFilterUsed;
		filterNotUsed.isOn = savedFilterNotUsed;
		for (int i = 0; i < filterProfession.Length && i < savedFilterProfession.Length; ++i) {
			filterProfession[i].isOn = savedFilterProfession[i];
		}
	}//LoadFilters

	/// <summary>
	/// Sets only the toggles and the sort id; nothing is saved until Validate.
	/// </summary>
	public void Reset() {
		sortActif = "NEW";
		filterUsed.isOn = false;
		filterNotUsed.isOn = false;
		for (int i = 0; i < filterProfession.Length; ++i) {
			filterProfession[i].isOn = false;
		}
	}//Reset

	public void ActiveSort(string id) {
		if (! isReady) {
			return;
		}
		sortActif = id;
	}//ActiveSort

	public override void AnimationClosedEnded ()
	{
		base.AnimationClosedEnded ();
		MenuManager.Instance.UpdateContent();
	}//AnimationClosedEnded

	/// <summary>
	/// Closing by back skips this, so only Validate keeps the changes.
	/// </summary>
	public void Validate() {
		SaveFilters();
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
