/*
 * Edits the character list's sort and filter toggles. Their states are copied to and from static
 * fields, so choices outlive each popup instance. Validate saves them before hiding, while back
 * hides without saving. When the close animation ends, the menu content is updated.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

namespace BraneBex {
public class PopupCharactersFilter : Popup {
	public static string sortActif = "NEW";
	public Toggle[] filterProfession;
	public Toggle filterWeapon;
	public Toggle filterNoWeapon;
	public Transform filterProp;
	
	public static bool[] savedFilterProfession = new bool[4];
	public static bool   savedFilterWeapon = false;
	public static bool   savedFilterNoWeapon = false;
	/// <summary>
	/// Sized on first need to the number of filterProp children.
	/// </summary>
	private static bool[] savedFilterProp = null;
	
	public static string scene = "Popup_CHARACTERS_FILTER";

	public PopupCharactersFilter() {
	}//ctor

	public override void Awake ()
	{
		nameID = this.GetType().Name;

		base.Awake ();

		if (savedFilterProp == null) {
			savedFilterProp = new bool[filterProp.childCount];
		}
	}//Awake

	public override void Enter() {
		base.Enter();

		for (int i = 0; i < filterProp.childCount; ++i) {
			filterProp.GetChild(i).GetComponent<Toggle>().isOn = false;
		}

		// The sort toggle is the child named TOGGLE_TEXT_ followed by sortActif, e.g.
		// TOGGLE_TEXT_NEW. If no child has that name, all stay off.
		var f = filterProp.Find("TOGGLE_TEXT_" + sortActif);
		if (f != null) {
			f.GetComponent<Toggle>().isOn = true;
		}
		
		LoadFilters();
		// isReady is set only after the toggles are restored, so ActiveSort ignores calls made
		// during setup.
		isReady = true;
	}//Enter

	public void SaveFilters() {
		if (savedFilterProp == null) {
			savedFilterProp = new bool[filterProp.childCount];
		}

		for (int i = 0; i < filterProp.childCount; ++i) {
			savedFilterProp[i] = filterProp.GetChild(i).GetComponent<Toggle>().isOn;
		}

		savedFilterNoWeapon = filterNoWeapon.isOn;
		savedFilterWeapon = filterWeapon.isOn;
		for (int i = 0; i < filterProfession.Length; ++i) {
			savedFilterProfession[i] = filterProfession[i].isOn;
		}
	}//SaveFilters
	
	public void LoadFilters() {
		if (savedFilterProp == null) {
			savedFilterProp = new bool[filterProp.childCount];
		}
		for (int i = 0; i < filterProp.childCount; ++i) {
			filterProp.GetChild(i).GetComponent<Toggle>().isOn = savedFilterProp[i];
		}

		filterNoWeapon.isOn = savedFilterNoWeapon;
		filterWeapon.isOn = savedFilterWeapon;
		for (int i = 0; i < filterProfession.Length; ++i) {
			filterProfession[i].isOn = savedFilterProfession[i];
		}
	}//LoadFilters
	
	/// <summary>
	/// Reset only changes the toggles and sortActif. Nothing is stored until Validate calls
	/// SaveFilters.
	/// </summary>
	public void Reset() {
		for (int i = 0; i < filterProp.childCount; ++i) {
			filterProp.GetChild(i).GetComponent<Toggle>().isOn = false;
		}
		var f = filterProp.Find("TOGGLE_TEXT_NEW");
		if (f != null) {
			f.GetComponent<Toggle>().isOn = true;
		}
		sortActif = "NEW";
		filterWeapon.isOn = false;
		filterNoWeapon.isOn = false;
		filterProfession[0].isOn = false;
		filterProfession[1].isOn = false;
		filterProfession[2].isOn = false;
		filterProfession[3].isOn = false;
	}//Reset
	
	public void ActiveSort(string id) {
		if (! isReady) {
			return;
		}
		sortActif = id;
	}//ActiveSort

	public void SetProfessionOn(int class_id) {
		for (int i = 0; i < 4; ++i) {
			filterProfession[i].isOn = false;
		}
		// class_id is 1-based and expected from 1 to 4: class_id 3 turns on filterProfession[2].
		filterProfession[class_id - 1].isOn = true;
	}//SetProfessionOn

	public override void AnimationClosedEnded ()
	{
		base.AnimationClosedEnded ();
		// Update Content
		MenuManager.Instance.UpdateContent();
	}//AnimationClosedEnded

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
