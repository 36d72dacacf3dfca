/*
 * Drives one shop purchase panel, from showing an item through buying it and reporting the result.
 * Assigning `item` fills the title, description and icons from a fixed table of item IDs.
 * `UpdateContent` then looks the item up in the game's expense table to show its quantity and
 * price, and hides the footer. `BuyItem` sends the purchase to the server batch `buyItem` and
 * shows a success or failure popup. Both outcomes, like `Cancel`, close out the panel so the
 * footer comes back. `UpdateContent` may rewrite the stored ID for `auto_quest`, and `BuyItem`
 * sends whatever ID is stored when it runs.
 */
using CotcSdk;
using Fabric.Crashlytics;
using I2.Loc;
using LitJson;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{   
    public class BuyItems : MonoBehaviour
    {
        /// <summary>
        /// Backing ID of the item on display. It is normally set through `item`, but
        /// `UpdateContent` can overwrite it directly with a level-specific ID.
        /// </summary>
        private string _item=String.Empty;
        public string item {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
                string descriptionName = string.Empty;
                string title = string.Empty;
                // Maps each item ID to a localization term for the description and a title key.
                // The title key names both the title term and the `iconSpriteMapping` entry.
                // Variants such as `red_tonic_1`, `_2` and `_3` share one entry.
                switch (_item)
                {
                    case "red_tonic_1":
                        descriptionName = "PopUps/Shop_Item_Red_Tonic_Details";
                        title = "red_tonic";
                        break;
                    case "red_tonic_2":
                        descriptionName = "PopUps/Shop_Item_Red_Tonic_Details";
                        title = "red_tonic";
                        break;
                    case "red_tonic_3":
                        descriptionName = "PopUps/Shop_Item_Red_Tonic_Details";
                        title = "red_tonic";
                        break;
                    case "small_potion_1":
                        descriptionName = "PopUps/Shop_Item_Small_Potion_Details";
                        title = "small_potion";
                        break;
                    case "small_potion_2":
                        descriptionName = "PopUps/Shop_Item_Small_Potion_Details";
                        title = "small_potion";
                        break;
                    case "big_potion_1":
                        descriptionName = "PopUps/Shop_Item_Big_Potion_Details";
                        title = "big_potion";
                        break;
                    case "big_potion_2":
                        descriptionName = "PopUps/Shop_Item_Big_Potion_Details";
                        title = "big_potion";
                        break;
                    case "revive_potion_1":
                        descriptionName = "PopUps/Shop_Item_Revive_Details";
                        title = "revive_potion";
                        break;
                    case "revive_potion_2":
                        descriptionName = "PopUps/Shop_Item_Revive_Details";
                        title = "revive_potion";
                        break;
                    case "max_mercenaries":
                        descriptionName = "PopUps/Shop_Item_Merc_Slot_Details";
                        title = "max_mercenaries";
                        break;
                    case "max_weapons":
                        descriptionName = "PopUps/Shop_Item_Weap_Slots_Details";
                        title = "max_weapons";
                        break;
                    case "max_mercenaries_25":
                        descriptionName = "PopUps/Shop_Item_Merc_Slot_Details";
                        title = "max_mercenaries";
                        break;
                    case "max_weapons_25":
                        descriptionName = "PopUps/Shop_Item_Weap_Slots_Details";
                        title = "max_weapons";
                        break;
                    case "auto_quest":
                        descriptionName = "PopUps/Shop_Item_Auto_Quest_Details";
                        title = "auto_quest";
                        break;
                    case "auto_heal":
                        descriptionName = "PopUps/Shop_Item_Auto_Heal_Details";
                        title = "auto_heal";
                        break;

                    case "unlock_gacha_gold_100":
                        descriptionName = "PopUps/Shop_Item_unlock_gacha_gold_100_Details";
                        title = "unlock_gacha_gold_100";
                        break;

                    case "ore_bronze_1":
                        descriptionName = "PopUps/Shop_Item_Bronze_Details";
                        title = "ore_bronze";
                        break;
                    case "ore_silver_1":
                        descriptionName = "PopUps/Shop_Item_Silver_Details";
                        title = "ore_silver";
                        break;
                    case "ore_platinum_1":
                        descriptionName = "PopUps/Shop_Item_Platinium_Details";
                        title = "ore_platinum";
                        break;
                    case "ore_bronze_2":
                        descriptionName = "PopUps/Shop_Item_Bronze_Details";
                        title = "ore_bronze";
                        break;
                    case "ore_silver_2":
                        descriptionName = "PopUps/Shop_Item_Silver_Details";
                        title = "ore_silver";
                        break;
                    case "ore_platinum_2":
                        descriptionName = "PopUps/Shop_Item_Platinium_Details";
                        title = "ore_platinum";
                        break;
                    case "quick_fight":
                        descriptionName = "PopUps/Shop_Item_Quick_Fight_Details";
                        title = "quick_fight";
                        break;
                    case "allies_tg_slots":
                        descriptionName = "PopUps/Shop_Item_allies_tg_slots";
                        title = "allies_tg_slots";
                        break;
                    // Any ID not listed falls back to the red tonic texts and icon, so the panel
                    // still shows something for an unknown item.
                    default:
                        descriptionName = "PopUps/Shop_Item_Red_Tonic_Details";
                        title = "red_tonic";
                        break;
                }
                // The three display fields are filled before the `XX` substitutions below, because
                // those edit the translated description text in place.
                titleText.text = LocalizationManager.GetTermTranslation(title);
                descriptionText.text = LocalizationManager.GetTermTranslation(descriptionName);
                icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[title]);

                // Silver and platinum ore reuse the bronze blur sprite. The blur name is the
                // mapped icon name plus `_BLUR`, so a mapping value `M` gives `M_BLUR`.
                if (title == "ore_silver" || title == "ore_platinum")
                {
                    iconBlur.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["ore_bronze"] + "_BLUR");
                }
                else
                    iconBlur.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[title] + "_BLUR");

                // The description shows the next auto-quest level: with `auto_quest` at 2, `XX`
                // becomes `3`. This matches the `auto_quest_3` ID that `UpdateContent` builds.
                if(title=="auto_quest")
                {
                    descriptionText.text = descriptionText.text.Replace("XX", string.Empty + (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1));
                }
                else if (title == "max_mercenaries" || title == "max_weapons")
                {
                    // Slot items take the number shown from the `Quantity` column of their own row
                    // in `ExpensesPrice`. The row is keyed by the exact ID, such as
                    // `max_weapons_25`, and not by the shared title.
                    JsonData item = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", _item);
                    descriptionText.text = descriptionText.text.Replace("XX", string.Empty + item["Quantity"]);
                }
                else if (title == "allies_tg_slots")
                {
                    JsonData item = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", _item);
                    descriptionText.text = descriptionText.text.Replace("XX", string.Empty + item["Quantity"]);
                }
                // Hides the blur layer when the lookup yielded no sprite, and shows it again
                // otherwise. This keeps the layer correct when the same panel is reused for
                // another item.
                if (iconBlur.sprite == null)
                {
                    iconBlur.enabled = false;
                }                    
                else
                {
                    iconBlur.enabled = true;
                }
            }
        }
        /// <summary>
        /// Units bought per purchase. The setter keeps the label in step, so 5 shows as `x5`.
        /// </summary>
        private int _quantity;
        public int quantity
        {
            get
            {
                return _quantity;
            }
            set
            {
                _quantity = value;
                quantityText.text = "x"+_quantity;
            }
        }
        /// <summary>
        /// Scene-assigned UI references that the `item` setter and `UpdateContent` write into.
        /// </summary>
        public TMPro.TMP_Text titleText;
        public TMPro.TMP_Text descriptionText;
        public TMPro.TMP_Text quantityText;
        public TMPro.TMP_Text priceText;
        public Image iconPrice;
        public Image iconBlur;
        public Image icon;

        private void Awake()
        {
        }
        /// <summary>
        /// Call after `item` is set. It reads `_item`, so it uses the ID chosen there.
        /// </summary>
        public void UpdateContent()
        {
            // Turns the generic `auto_quest` into a level-specific ID: a stored level of 2 gives
            // `auto_quest_3`. The field is written directly, so the setter and its display code do
            // not run again. A second call sees the new ID and does not append another suffix.
            if (item == "auto_quest")
            {
                _item = "auto_quest_" + (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1);                
            }
            // The matching expense row supplies both the quantity and the price columns read
            // below.
            JsonData json = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", _item);
            quantity = (int)json["Quantity"];
            // The price uses the first currency with a positive amount, checked in this order:
            // Diamond, Mini-Diamond, Gold, Emerald. A row with Diamond 0 and Gold 500 shows 500
            // with the gold icon. If every currency is 0, the price text and icon keep their
            // previous values.
            if ((int)json["Diamond"] > 0)
            {
                priceText.text = string.Empty + (int)json["Diamond"];
                iconPrice.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["diamonds"]);
            }
            else if ((int)json["Mini-Diamond"] > 0)
            {
                priceText.text = string.Empty + (int)json["Mini-Diamond"];
                iconPrice.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["mini_diamonds"]);
            }
            else if ((int)json["Gold"] > 0)
            {
                priceText.text = string.Empty + (int)json["Gold"];
                iconPrice.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["gold"]);
            }
            else if ((int)json["Emerald"] > 0)
            {
                priceText.text = string.Empty + (int)json["Emerald"];
                iconPrice.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["emerald"]);
            }

            // The footer stays hidden while the panel is open. `Cancel` and the result popups'
            // buttons show it again.
            Singleton<MenuManager>.Instance.HideFooter();
        }
        /// <summary>
        /// The menu is locked before the request is sent. The request carries the stored ID, the
        /// `fromSpecial` flag set to false, and the anti-cheat token.
        /// </summary>
        public void BuyItem()
        {
            Singleton<MenuManager>.Instance.LockMenu();
            Bundle bundle = Bundle.CreateObject();
            bundle["item"] = (Bundle)_item;
            bundle["fromSpecial"] = (Bundle)false;
            bundle["token"] = (Bundle)Singleton<AntiCheatManager>.Instance.token;
            // On an error, the failure is logged with its error and HTTP codes. Once a connection
            // is available again, the Support popup is shown. The same error is also recorded to
            // Crashlytics under the selected environment's name.
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("buyItem", bundle).Catch((Action<Exception>)(err =>
            {
                CotcException cotcException = (CotcException)err;
                Utility.LogError("Failed : " + (object)cotcException.ErrorCode + " (" + (object)cotcException.HttpStatusCode + ")");
                Singleton<GameManager>.Instance.WaitForConnection(() =>
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
                });
                Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Buy Item", string.Empty + cotcException.ErrorCode + " " + cotcException.Message, cotcException.StackTrace);
            })).Done((Action<Bundle>)(result =>
            {
                // `CheckGameState` runs for every result code before the branches. Its result only
                // decides whether a failure popup is shown for codes other than 200.
                bool flag = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
                // Code 200 means success. The panel closes and the user config is reloaded through
                // the menu's refresh callback, so the displayed inventory matches the server.
                if ((int)result["code"] == 200)
                {
                    this.gameObject.SetActive(false);
                    Singleton<PersistentDatasManager>.Instance.loadUserConfig(Singleton<MenuManager>.Instance.UpdateContentCbk);
                    PopupGeneral popupScript = (PopupGeneral)(object)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Title");
                    popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Success");
                    popupScript.buttonRight.gameObject.SetActive(false);
                    popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                    // The `Set` call replaces the previous handler and the `Add` call appends one,
                    // so OK first hides the popup and then restores the footer. Close is wired the
                    // same way.
                    popupScript.SetCallbackLeft((() =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }));
                    popupScript.AddCallbackLeft((() =>
                    {
                        Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
                    }));
                    popupScript.SetCallbackClose((() =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }));
                    popupScript.AddCallbackClose((() =>
                    {
                        Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
                    }));
                    Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
                    // Logs the purchase to analytics with the exact ID that was sent.
                    Singleton<GameManager>.Instance.googleAnalytics.LogEvent("BUY_ITEM", "BUY", _item, 0);
                }
                else if (flag)
                {
                    PopupGeneral popupScript = (PopupGeneral)(object)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                    Singleton<PersistentDatasManager>.Instance.loadUserConfig(Singleton<MenuManager>.Instance.UpdateContentCbk);
                    // This popup is shown before its texts are filled, and it explicitly
                    // re-enables the left button. The OK and close callbacks are chained as in the
                    // success case.
                    Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
                    popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Title");
                    popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Shop_Item_Failed");
                    popupScript.buttonRight.gameObject.SetActive(false);
                    popupScript.buttonLeft.gameObject.SetActive(true);
                    popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                    popupScript.SetCallbackLeft((() =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }));
                    popupScript.AddCallbackLeft((() =>
                    {
                        Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
                    }));
                    popupScript.SetCallbackClose((() =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }));
                    popupScript.AddCallbackClose((() =>
                    {
                        Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
                    }));
                }
            }));
        }
        /// <summary>
        /// Closes the panel without buying and restores the footer that `UpdateContent` hid.
        /// </summary>
        public void Cancel()
        {
            this.gameObject.SetActive(false);
            Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
        }
    }
}
