/*
 * Displays one entry of the special event shop (a mercenary, a weapon or a red tonic) and runs its
 * purchase. UpdateInfos reads the entry from EventManager's specials table, or from the expenses
 * table for the red tonic, fills the widgets and stores the entry's key in item. Buy opens a
 * confirmation popup whose OK button calls OnBuyConfirm. OnBuyConfirm sends that key to a server
 * batch script and, on the reply, reloads the player's data and shows a success or failure popup.
 * UpdateInfos must therefore run before Buy, or the purchase uses the default key.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using CotcSdk;

namespace BraneBex {
    public class SpecialShopItem :	MonoBehaviour {

		public ButtonCharacterList	specialMerc;
		public Text					specialName;
		public Text					specialAvailability;
		public Text					specialCost;
		public ButtonWeaponList		specialWeapon;
		public GameObject			specialIconRedTonic;
			
		/// <summary>
		/// Key of the displayed entry, such as merc_id_2 or red_tonic_1; UpdateInfos writes it, and
		/// OnBuyConfirm reads it for the request and the cost_ lookup.
		/// </summary>
		string						item = "merc_id_1";

		//------------------------------------------------------------------------------
		public void UpdateInfos (DateTime end, string type, int id) {

			// type picks the branch and, together with id, forms the specials key; end supplies
			// only the month and day shown as availability.
			if (type == "merc") {

				// type merc with id 2 gives merc_id_2; the table value is the mercenary id, and -1
				// marks an empty slot, which hides this item and skips the availability text.
				item = type + "_id_" + id;
				int merc_id = (int) Singleton<EventManager>.Instance.mSpecialsShop[item];
				if (merc_id == -1) {
					gameObject.SetActive (false);
					return;
				}
				int merc_cost = (int) Singleton<EventManager>.Instance.mSpecialsShop["cost_" + item];

				specialMerc.gameObject.SetActive (true);
				specialWeapon.gameObject.SetActive (false);
				specialIconRedTonic.SetActive (false);
				CharacterManager.Character character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo (merc_id);
				specialMerc.UpdateInfos (character, false, false, true, true, false, 16);
				specialMerc.zoneLevelCentered.SetActive (false);
				specialMerc.canPress = true;

				// D2 pads the id, so id 7 looks up Mercenaries/merc_name_07.
				specialName.text = LocalizationManager.GetTermTranslation ("Mercenaries/merc_name_" + merc_id.ToString ("D2"));
				// N00 is the number format with zero decimals, so 1500 becomes 1,500 under an
				// English culture.
				specialCost.text = merc_cost.ToString ("N00", Utility.GetCurrentCultureInfo ());

			}
			else if (type == "red_tonic") {

				// The red tonic ignores id and the specials table; its key is fixed, and
				// OnBuyConfirm checks for this exact string to switch scripts.
				item = "red_tonic_1";
				specialMerc.gameObject.SetActive (false);
				specialWeapon.gameObject.SetActive (false);
				specialIconRedTonic.SetActive (true);

				specialName.text = LocalizationManager.GetTermTranslation ("red_tonic");
				var red_tonic = Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_1");
				// Priced from the Emerald column of the red_tonic_1 expenses row.
				specialCost.text = ((int)red_tonic["Emerald"]).ToString ("N00", Utility.GetCurrentCultureInfo ());
				
			}
			else { 

				// Any other type is shown as a weapon; the table value is a weapon_id, and -1
				// again hides the item.
				item = type + "_id_" + id;
				int special_id = (int) Singleton<EventManager>.Instance.mSpecialsShop[item];
				if (special_id == -1) {
					gameObject.SetActive (false);
					return;
				}
				int cost = (int) Singleton<EventManager>.Instance.mSpecialsShop["cost_" + item];
				
				specialMerc.gameObject.SetActive (false);
				specialWeapon.gameObject.SetActive (true);
				specialIconRedTonic.SetActive (false);

				WeaponsManager.Weapon weapon = Singleton<WeaponsManager>.Instance.weapons.Find (delegate (WeaponsManager.Weapon Item) {
					return Item.weapon_id == special_id;
				});
				// If no weapon matches, the weapon button is still shown but keeps whatever it
				// displayed before.
				if (weapon != null) {
					specialWeapon.UpdateInfos (weapon, false, false, 13);
					specialWeapon.canPress = true;	
				}

				specialName.text = LocalizationManager.GetTermTranslation ("Weapons/weapon_name_" + special_id.ToString ("D2"));
				specialCost.text = cost.ToString ("N00", Utility.GetCurrentCultureInfo ());

			}

			// Month and day without padding, for example 3/7 for the 7th of March.
			specialAvailability.text = end.Month + "/" + end.Day;

		}

		//------------------------------------------------------------------------------
		public void Buy () {
			// Only asks for confirmation: the right button is hidden, so OK is the single action,
			// and it triggers OnBuyConfirm.
			PopupGeneral popupScript = (PopupGeneral) Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
			Singleton<MenuManager>.Instance.ShowPopup (popupScript, true);
			popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Specials_Confirm_Title");
			// XX in the translated body is replaced by the displayed name.
			popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Specials_Confirm_Body").Replace ("XX", specialName.text);
			popupScript.buttonRight.gameObject.SetActive (false);
			popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/BTN_OK");
			popupScript.buttonLeft.gameObject.SetActive (true);
			popupScript.SetCallbackLeft (OnBuyConfirm);
		}

       	/// <summary>
       	/// Every request carries the item key, the event id from the specials table and the
       	/// anti-cheat token.
       	/// </summary>
       	public void OnBuyConfirm () {

			string scriptConfig = "buySpecial";
			Bundle bundle = Bundle.CreateObject ();
			bundle["item"] = item;
			bundle["special_event_id"] = Singleton<EventManager>.Instance.mSpecialsShop["specials_id"];
			
			// The red tonic goes through the generic buyItem script for one unit with fromSpecial
			// set; other entries use buySpecial and also send the id under a key named after item,
			// for example merc_id_2 mapped to that mercenary's id.
			if (item == "red_tonic_1") {
				scriptConfig = "buyItem";
				bundle["quantity"] = 1;
				bundle["fromSpecial"] = true;
			}
			else {
				int special_id = (int) Singleton<EventManager>.Instance.mSpecialsShop[item];
				bundle[item] = special_id;
			}
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run (scriptConfig, bundle)
            
                .Catch (ex => {
                    // On a request failure the error code and HTTP status are logged, the Support
                    // popup opens once a connection is back, and a custom exception tagged with
                    // the environment name and script is recorded.
                    var exception = (CotcException) ex;
                    Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection (() => {
						Singleton<MenuManager>.Instance.ShowPopup (nameof (Support), false);
					});
					Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " " + scriptConfig, string.Empty + exception.ErrorCode + " " + ex.Message, ex.StackTrace);
				})
    
                .Done (result => {
	                // CheckGameState runs on every reply code, but its result matters only when
	                // the code is not 200.
	                bool stateFailed = Singleton<GameManager>.Instance.CheckGameState ((int)result["code"]);
					// 200 means success: mercenaries, weapons, inbox and config are reloaded, and
					// the config reload calls back the menu refresh.
					if ((int)result["code"] == 200) { 
						Singleton<PersistentDatasManager>.Instance.loadUserMercenaries (null);
						Singleton<PersistentDatasManager>.Instance.loadUserWeapons (null);
						Singleton<PersistentDatasManager>.Instance.loadUserInbox (null);
						Singleton<PersistentDatasManager>.Instance.loadUserConfig (Singleton<MenuManager>.Instance.UpdateContentCbk);
						PopupGeneral popupScript = (PopupGeneral) Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
						Singleton<MenuManager>.Instance.ShowPopup (popupScript, true);
						popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Shop_Item_Title");
						popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Shop_Item_Success");
						popupScript.buttonRight.gameObject.SetActive (false);
						popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/BTN_OK");
						popupScript.SetCallbackLeft (() => {
							Singleton<MenuManager>.Instance.HidePopup (popupScript);
						});

						// analytics
						int analEvent = 0;
						// The analytics value is the price of the entry: the Emerald cost for the
						// red tonic, otherwise the cost_ entry for item.
						if (item == "red_tonic_1") { 
							var red_tonic = Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_1");
							analEvent = (int)red_tonic["Emerald"];
						}
						else {
							analEvent = (int) Singleton<EventManager>.Instance.mSpecialsShop["cost_" + item];
						}
						Singleton<GameManager>.Instance.googleAnalytics.LogEvent ("BUY_SPECIAL_ITEM", "BUY", item, analEvent);

					}
					else if (stateFailed) {
						// When CheckGameState returns true for a non-200 code, only the config is
						// reloaded and a failure popup is shown; any other reply shows nothing.
						Singleton<PersistentDatasManager>.Instance.loadUserConfig (Singleton<MenuManager>.Instance.UpdateContentCbk);
						PopupGeneral popupScript = (PopupGeneral) Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
						Singleton<MenuManager>.Instance.ShowPopup (popupScript, true);
						popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Shop_Item_Title");
						popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation ("PopUps/Shop_Item_Failed");
						popupScript.buttonRight.gameObject.SetActive (false);
						popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/BTN_OK");
						popupScript.SetCallbackLeft (() => {
							Singleton<MenuManager>.Instance.HidePopup (popupScript);
						});
					}
                });		
		}
	}
}
