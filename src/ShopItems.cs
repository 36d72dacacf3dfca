/*
 * Fills the shop's price and quantity labels from the ExpensesPrice table held by GameManager, and
 * locks the one-time upgrades the player already owns by reading the user config in
 * PersistentDatasManager. The single coroutine UpdateContent waits one frame and then fills three
 * independent groups: slot and special upgrades, consumables and ores, and the team slot. Each
 * group is skipped when its first field is unassigned, so a panel can wire only the groups it
 * shows. Every label is rebuilt from the shared singletons on each run, so running it again after
 * the config reloads refreshes the whole view.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using CotcSdk;
using LitJson;
using I2.Loc;

namespace BraneBex {

    public class ShopItems :	MonoBehaviour {

		/// <summary>
		/// Diamond price from the max_mercenaries row; this field's presence also enables the whole
		/// upgrades group.
		/// </summary>
		public Text				mercSlotsCost;
		public Text				weaponSlotsCost;
		/// <summary>
		/// Quantity from the same max_mercenaries row, shown next to its price.
		/// </summary>
		public Text				mercSlotsQty;
		public Text				weaponSlotsQty;
		/// <summary>
		/// Price from the max_mercenaries_25 row rather than max_mercenaries.
		/// </summary>
		public Text				mercSlots25Cost;
		public Text				weaponSlots25Cost;
		public Text				mercSlots25Qty;
		public Text				weaponSlots25Qty;
		/// <summary>
		/// Title that also carries the auto quest level, either the current one or the next one to
		/// buy.
		/// </summary>
		public TMP_Text			autoQuestTitle;
		public Text				autoQuestCost;
		/// <summary>
		/// Locked once auto_quest reaches 5, or while the tutorial is before the shop-specials
		/// step.
		/// </summary>
		public Button			autoQuestItem;
		public Text				quickFightCost;
		/// <summary>
		/// Locked when quick_fight is 1, or while the tutorial is before the shop-specials step.
		/// </summary>
		public Button			quickFightItem;
		public Text				autoHealCost;
		/// <summary>
		/// Locked when auto_heal is 1, or while the tutorial is before the shop-specials step.
		/// </summary>
		public Button			autoHealItem;
		public Text				goldGachaX100Cost;
		/// <summary>
		/// Locked once unlock_gacha_gold_100 is 1 or more.
		/// </summary>
		public Button			goldGachaX100Item;
		public Text				alliesTGCost;
		public Button			alliesTGItem;
		/// <summary>
		/// Presence of this field enables the consumables group; red tonics are priced in Diamond,
		/// unlike the potions and ores below, which read Gold.
		/// </summary>
		public Text				redTonicX1Cost;
		public Text				redTonicX8Cost;
		public Text				redTonicX25Cost;
		public Text				smallPotionX1Cost;
		public Text				smallPotionX10Cost;
		public Text				bigPotionX1Cost;
		public Text				bigPotionX10Cost;
		public Text				revivePotionX1Cost;
		public Text				revivePotionX10Cost;
		public Text				bronzeOreX1Cost;
		public Text				bronzeOreX10Cost;
		public Text				silverOreX1Cost;
		public Text				silverOreX10Cost;
		public Text				platinumOreX1Cost;
		public Text				platinumOreX10Cost;
		/// <summary>
		/// Quantity labels read the Quantity column of the same rows as the matching cost labels.
		/// </summary>
		public Text				redTonicX1Qty;
		public Text				redTonicX8Qty;
		public Text				redTonicX25Qty;
		public Text				smallPotionX1Qty;
		public Text				smallPotionX10Qty;
		public Text				bigPotionX1Qty;
		public Text				bigPotionX10Qty;
		public Text				revivePotionX1Qty;
		public Text				revivePotionX10Qty;
		public Text				bronzeOreX1Qty;
		public Text				bronzeOreX10Qty;
		public Text				silverOreX1Qty;
		public Text				silverOreX10Qty;
		public Text				platinumOreX1Qty;
		public Text				platinumOreX10Qty;
		/// <summary>
		/// Diamond price from the team_slot row, written only while the item is shown.
		/// </summary>
		public Text				teamSlotCost;
		/// <summary>
		/// Shown or hidden as a whole depending on team_slot, and also the field whose presence
		/// enables that group.
		/// </summary>
		public GameObject		teamSlotItem;

		//------------------------------------------------------------------------------
		public IEnumerator UpdateContent () {
			// Yields once, so the body runs on the next frame rather than at the StartCoroutine
			// call.
			yield return null;

			// Only mercSlotsCost is tested; the other fields of this group must then be assigned
			// too, or the first missing one throws and stops the coroutine.
			if (mercSlotsCost != null) {
				// Concatenating with string.Empty turns whatever the lookup returns into text;
				// each label makes its own Find call on the ExpensesPrice rows by their Item
				// value.
				mercSlotsCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_mercenaries")["Diamond"];
				weaponSlotsCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_weapons")["Diamond"];

				mercSlotsQty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_mercenaries")["Quantity"];
				weaponSlotsQty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_weapons")["Quantity"];
			
				mercSlots25Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_mercenaries_25")["Diamond"];
				weaponSlots25Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_weapons_25")["Diamond"];

				mercSlots25Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_mercenaries_25")["Quantity"];
				weaponSlots25Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "max_weapons_25")["Quantity"];

				// auto_quest is a level: at 5 or more the item is locked and the title shows the
				// current level instead of the next one.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest >= 5) {
					autoQuestItem.interactable = false;
					autoQuestCost.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/TEXT_PURCHASED");
					autoQuestTitle.text = LocalizationManager.GetTermTranslation ("auto_quest") + " Lv. " + Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest;
				}
				else {
					// Below the shop-specials tutorial step the upgrade stays locked even though
					// its price is still shown.
					if (TutorialManager.GetStep () < TutorialManager.eTUTO_STEP.TutorialShopSpecials) autoQuestItem.interactable = false;
					else autoQuestItem.interactable = true;
				
					// The price comes from the next level's row: with auto_quest 2 the key is
					// auto_quest_3 and the title reads Lv. 3.
					autoQuestCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "auto_quest_" + (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1))["Diamond"];
					autoQuestTitle.text = LocalizationManager.GetTermTranslation ("auto_quest") + " Lv. " + (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest + 1);
				}
			
				// auto_heal is read as a flag: exactly 1 means owned, and any other value shows
				// the price.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 1) {
					autoHealItem.interactable = false;
					autoHealCost.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/TEXT_PURCHASED");
				}
				else {
					if (TutorialManager.GetStep () < TutorialManager.eTUTO_STEP.TutorialShopSpecials) autoHealItem.interactable = false;
					else autoHealItem.interactable = true;
				
					autoHealCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "auto_heal")["Diamond"];
				}
			
				// Any value of 1 or more counts as owned; the else branch only sets the price and
				// checks no tutorial step.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.unlock_gacha_gold_100 >= 1) {
					goldGachaX100Cost.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/TEXT_PURCHASED");
					goldGachaX100Item.interactable = false;
				}
				else {
					var item = Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "unlock_gacha_gold_100");
					goldGachaX100Cost.text = string.Empty + item["Diamond"];
				}
			
				// quick_fight is read as a flag like auto_heal: exactly 1 means owned.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.quick_fight == 1) {
					quickFightItem.interactable = false;
					quickFightCost.text = I2.Loc.LocalizationManager.GetTermTranslation ("UI/TEXT_PURCHASED");
				}
				else {
					if (TutorialManager.GetStep () < TutorialManager.eTUTO_STEP.TutorialShopSpecials) quickFightItem.interactable = false;
					else quickFightItem.interactable = true;
				
					quickFightCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "quick_fight")["Diamond"];
				}
			}

			// Consumables group, enabled by redTonicX1Cost; the red_tonic rows with suffixes _1,
			// _2 and _3 feed the X1, X8 and X25 labels.
			if (redTonicX1Cost != null) {
				redTonicX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_1")["Diamond"];
				redTonicX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_1")["Quantity"];
			
				redTonicX8Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_2")["Diamond"];
				redTonicX8Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_2")["Quantity"];
			
				redTonicX25Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_3")["Diamond"];
				redTonicX25Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "red_tonic_3")["Quantity"];
			
				// Potions read the Gold column instead of Diamond; each _1 row feeds the X1 labels
				// and each _2 row the X10 labels.
				smallPotionX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "small_potion_1")["Gold"];
				smallPotionX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "small_potion_1")["Quantity"];

				smallPotionX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "small_potion_2")["Gold"];
				smallPotionX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "small_potion_2")["Quantity"];
			
				bigPotionX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "big_potion_1")["Gold"];
				bigPotionX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "big_potion_1")["Quantity"];
			
				bigPotionX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "big_potion_2")["Gold"];
				bigPotionX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "big_potion_2")["Quantity"];
			
				revivePotionX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "revive_potion_1")["Gold"];
				revivePotionX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "revive_potion_1")["Quantity"];
			
				revivePotionX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "revive_potion_2")["Gold"];
				revivePotionX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "revive_potion_2")["Quantity"];
			
				// Ores follow the same pattern as the potions: Gold price and Quantity from the _1
				// and _2 rows.
				bronzeOreX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_bronze_1")["Gold"];
				bronzeOreX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_bronze_1")["Quantity"];

				bronzeOreX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_bronze_2")["Gold"];
				bronzeOreX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_bronze_2")["Quantity"];
			
				silverOreX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_silver_1")["Gold"];
				silverOreX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_silver_1")["Quantity"];
			
				silverOreX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_silver_2")["Gold"];
				silverOreX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_silver_2")["Quantity"];
			
				platinumOreX1Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_platinum_1")["Gold"];
				platinumOreX1Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_platinum_1")["Quantity"];
			
				platinumOreX10Cost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_platinum_2")["Gold"];
				platinumOreX10Qty.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "ore_platinum_2")["Quantity"];
			}

			// The team slot is shown only while team_slot is below 5: at 4 its Diamond price
			// appears, and at 5 the whole item is hidden.
			if (teamSlotItem != null) {
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot < 5) {
					teamSlotItem.SetActive (true);
					teamSlotCost.text = string.Empty + Utility.Find (Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "team_slot")["Diamond"];
				}
				else teamSlotItem.SetActive (false);
			}

		}
    }
}
