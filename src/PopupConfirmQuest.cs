/*
 * Lets the player set up a quest before starting it: auto-quest mode, how many red tonics and
 * potions to take, and auto-heal. Enter zeroes the QuestManager's embedded counts and auto-heal
 * flag on each opening. It then sets the toggles, buy prompts and labels from the user config and
 * from how many other running or invalid quests already use auto mode. The add, remove and set
 * handlers change QuestManager counters, cap them to the stock in
 * PersistentDatasManager.mUserConfig, and refresh the embedded and stock-left labels. Typed input
 * is a two-step exchange through currentInputField: a Start...Selection call opens the field, then
 * SetPotionCount or SetRedTonicCount reads it and clears it. StartQuest copies the On toggle into
 * autoQuestMode and hands control to QuestManager.StartQuest.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    public class PopupConfirmQuest : Popup
    {
        public static string scene = "POPUP_ConfirmQuest";

        // UI
        public GameObject noPotionIcon;
		/// <summary>
		/// Labels indexed 0 for small potions, 1 for big potions and 2 for revive potions, matching
		/// embeededPotions and the small_potion, big_potion and revive_potion stock fields.
		/// </summary>
		public TMP_Text[] potionsStockLeft;
        /// <summary>
        /// Embedded-count labels using the same 0/1/2 indexing as potionsStockLeft.
        /// </summary>
        public TMP_Text[] potionsEmbedded;
		public TMP_Text redTonicStockLeft;
        public TMP_Text redTonicEmbedded;
        /// <summary>
        /// The code keeps the On and Off toggles as a complementary pair, setting one on and the
        /// other off. StartQuest reads only the On toggle.
        /// </summary>
        public Toggle autoQuestModeToggleOn;
        public Toggle autoQuestModeToggleOff;
        /// <summary>
        /// Shown in Enter only when auto-heal is not owned and the quest allows potions.
        /// </summary>
        public GameObject buyAutoHealNode;
        /// <summary>
        /// Shown in Enter when every owned auto-quest slot is taken by other quests.
        /// </summary>
        public GameObject buyAutoQuestNode;
        public GameObject autoHealNode;
        public TMP_Text autoLoopMax;
        /// <summary>
        /// Visible during the first five openings, counted in PlayerPrefs under
        /// AUTO_QUEST_POPUP_TUTO, and again whenever a red tonic count above 1 is refused.
        /// </summary>
        public GameObject tutoContextual;

        // DATA
        private InputField currentInputField;

		override public void Awake()
        {
            // GetType() gives the runtime type, so a subclass would get its own name here.
            nameID = GetType().Name;
            base.Awake();
        }

        override public void Enter()
        {
            base.Enter();

            // Clears the previous opening's selection so each visit starts with nothing embedded
            // and auto-heal off.
            Singleton<QuestManager>.Instance.embeededRedTonic = 0;
            Singleton<QuestManager>.Instance.embeededPotions[0] = 0;
            Singleton<QuestManager>.Instance.embeededPotions[1] = 0;
            Singleton<QuestManager>.Instance.embeededPotions[2] = 0;
            Singleton<QuestManager>.Instance.autoHealMode = false;

            // Before the AUTO_PLAY tutorial step, auto mode is forced off and the no-potion icon
            // is shown. That icon blocks every potion edit through
            // HasErrorFromNbPotionIconActiveSelf. The label and buy-node setup in the else branch
            // is skipped.
            if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.AUTO_PLAY)
            {
                Singleton<QuestManager>.Instance.autoQuestMode = false;
                autoQuestModeToggleOn.isOn = false;
                autoQuestModeToggleOff.isOn = true;

                noPotionIcon.SetActive(true);
            }
            else
            {

                // Counts the auto-flagged quests, other than the current one, that are running or
                // invalid, across 10 chapters of 5 quests each. Example: with auto_quest = 2 and
                // two other running quests flagged autoQuest == 1, the count is 2, so the slots
                // are full.
                int nbAutoAlreadyEnabled = 0;
                for (int i = 0; i < 10; ++i)
                {
                    for (int j = 0; j < 5; ++j)
                    {
                        if (i == Singleton<QuestManager>.Instance.chapterId && j == Singleton<QuestManager>.Instance.questId)
                        {
                            continue;
                        }

                        if (Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].isRunning ||
                            Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].isInvalid)
                        {
                            if (Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].autoQuest == 1)
                            {
                                nbAutoAlreadyEnabled++;
                            }
                        }
                    }
                }

                // Full slots force the toggle off. Otherwise the On toggle is turned on only if
                // autoQuestMode is already set; if it isn't, the toggles stay as they were.
                if (nbAutoAlreadyEnabled >= Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest)
                {
                    autoQuestModeToggleOff.isOn = true;
                    autoQuestModeToggleOn.isOn = false;
                }
                else
                {
                    if (Singleton<QuestManager>.Instance.autoQuestMode)
                    {
                        autoQuestModeToggleOff.isOn = false;
                        autoQuestModeToggleOn.isOn = true;
                    }
                }

                bool isCurrentQuestNoPotions = false;
                noPotionIcon.SetActive(false);
                // Builds the one-based quest key "chapter_quest" and looks it up in the event's
                // quest_id list. Example: chapterId 0 and questId 2 give "1_3".
                if (Singleton<EventManager>.Instance.mNoPotionsQuests != null && !Singleton<EventManager>.Instance.mNoPotionsQuests.IsEmpty)
                {
                    var quests = Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray();
                    string currentQuestId = (Singleton<QuestManager>.Instance.chapterId + 1) + "_" + (Singleton<QuestManager>.Instance.questId + 1);
                    for (int i = 0; i < quests.Count; i++)
                    {
                        if (quests[i] == currentQuestId)
                        {
                            isCurrentQuestNoPotions = true;
                            break;
                        }
                    }

                    // A first list entry of "all" marks every quest as a no-potion quest. The icon
                    // then blocks potion edits and auto-heal is turned off.
                    if (Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray()[0] == "all" || isCurrentQuestNoPotions)
                    {
                        noPotionIcon.SetActive(true);
                        Singleton<QuestManager>.Instance.autoHealMode = false;
                    }
                    else
                    {
                        noPotionIcon.SetActive(false);
                    }
                }

                // Quest index 4, the fifth quest of a chapter, never starts with auto-heal, and
                // neither does any quest when auto-heal isn't owned.
                if(Singleton<QuestManager>.Instance.questId == 4 || Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0)
                {
                    Singleton<QuestManager>.Instance.autoHealMode = false;
                }

                // The buy-auto-heal prompt only appears when potions are actually usable on this
                // quest.
                if(Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0 && !noPotionIcon.activeSelf)
                {
                    buyAutoHealNode.SetActive(true);
                }
                else
                {
                    buyAutoHealNode.SetActive(false);
                }

                // This uses the same slot test as above, but it also clears autoQuestMode and
                // shows the buy prompt.
                if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest <= nbAutoAlreadyEnabled)
                {
                    Singleton<QuestManager>.Instance.autoQuestMode = false;
                    buyAutoQuestNode.SetActive(true);
                }
                else
                {
                    buyAutoQuestNode.SetActive(false);
                }

                // Translated prefix followed by the user's maximum loop count. That same value
                // caps the red tonic count in AddRedTonic and SetRedTonicCount.
                autoLoopMax.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_MAX_LOOPS") + Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue();

                // The counts were just reset to zero, so each stock-left label shows the full
                // stock here.
                redTonicEmbedded.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
                redTonicStockLeft.text = "" + Singleton<PersistentDatasManager>.Instance.mUserConfig.red_tonic;

                potionsEmbedded[0].text = "" + Singleton<QuestManager>.Instance.embeededPotions[0];
                potionsStockLeft[0].text = "" + (Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion - Singleton<QuestManager>.Instance.embeededPotions[0]);
                potionsEmbedded[1].text = "" + Singleton<QuestManager>.Instance.embeededPotions[1];
                potionsStockLeft[1].text = "" + (Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion - Singleton<QuestManager>.Instance.embeededPotions[1]);
                potionsEmbedded[2].text = "" + Singleton<QuestManager>.Instance.embeededPotions[2];
                potionsStockLeft[2].text = "" + (Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion - Singleton<QuestManager>.Instance.embeededPotions[2]);
            }
            
            // The contextual tutorial shows on the first five openings; each opening adds one to
            // the counter and saves it.
            int openNumber = PlayerPrefs.GetInt("AUTO_QUEST_POPUP_TUTO", 0);
            if (openNumber < 5)
            {
                tutoContextual.SetActive(true);
                PlayerPrefs.SetInt("AUTO_QUEST_POPUP_TUTO", openNumber + 1);
                PlayerPrefs.Save();
            }
            else
            {
                tutoContextual.SetActive(false);
            }
        }

        /// <summary>
        /// The On toggle decides auto mode at start, whatever SwitchAutoMode set earlier.
        /// </summary>
        public void StartQuest()
        {
            // Bool isOn is taken from toogle on
            Singleton<QuestManager>.Instance.autoQuestMode = autoQuestModeToggleOn.isOn;
            if(Singleton<QuestManager>.Instance.autoQuestMode)
            {
                // Starting in auto mode marks the tutorial as finished by jumping the counter
                // straight to 5. This also lifts the one-tonic limit in AddRedTonic and
                // SetRedTonicCount.
                int openNumber = PlayerPrefs.GetInt("AUTO_QUEST_POPUP_TUTO", 0);
                if (openNumber < 5)
                {
                    PlayerPrefs.SetInt("AUTO_QUEST_POPUP_TUTO", 5);
                    PlayerPrefs.Save();

                    tutoContextual.SetActive(false);
                }
            }

            Singleton<QuestManager>.Instance.StartQuest();
        }

        /// <summary>
        /// Turning red tonic off also zeroes the embedded count. The stock label then shows the
        /// full stock, since nothing is embedded.
        /// </summary>
        private void SwitchRedTonic(bool onOff)
		{
			Singleton<QuestManager>.Instance.redTonicActive = onOff;
			if (!onOff)
			{
				Singleton<QuestManager>.Instance.embeededRedTonic = 0;
			}

			redTonicEmbedded.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
			redTonicStockLeft.text = "" + Singleton<PersistentDatasManager>.Instance.mUserConfig.red_tonic;
		}

		/// <summary>
		/// Adds one tonic when stock allows, then applies two caps in order: the auto-loop maximum,
		/// then a limit of 1 while the tutorial is unfinished and auto mode is off. Example: stock
		/// 5, loop max 3, embedded 3; the count rises to 4, is capped back to 3, and stock left
		/// shows 2.
		/// </summary>
		public void AddRedTonic()
		{
			int nbRedTonics = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_tonic;
			if (Singleton<QuestManager>.Instance.embeededRedTonic + 1 <= nbRedTonics)
			{
				Singleton<QuestManager>.Instance.redTonicActive = true;
				Singleton<QuestManager>.Instance.embeededRedTonic++;
			}

			if (Singleton<QuestManager>.Instance.embeededRedTonic > Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue())
			{
				Singleton<QuestManager>.Instance.embeededRedTonic = Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue();
			}

            // While fewer than five tutorial openings are counted and auto mode is off, more than
            // one tonic is refused and the contextual tutorial is shown instead.
            if (Singleton<QuestManager>.Instance.embeededRedTonic > 1 && !Singleton<QuestManager>.Instance.autoQuestMode
                && PlayerPrefs.GetInt("AUTO_QUEST_POPUP_TUTO", 0) < 5)
            {
                Singleton<QuestManager>.Instance.embeededRedTonic = 1;
                tutoContextual.SetActive(true);
            }

            redTonicEmbedded.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
			redTonicStockLeft.text = "" + (nbRedTonics - Singleton<QuestManager>.Instance.embeededRedTonic);
		}

		/// <summary>
		/// Applies a typed tonic count. A number below 0 or above stock keeps the previous count,
		/// but the loop-max and tutorial caps still run on it. Text that isn't a number skips every
		/// update.
		/// </summary>
		public void SetRedTonicCount()
		{
            int newValue;
            if (int.TryParse(currentInputField.text, out newValue))
            {
                int nbRedTonics = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_tonic;
                if (newValue >= 0 && newValue <= nbRedTonics)
                {
                    Singleton<QuestManager>.Instance.redTonicActive = true;
                    Singleton<QuestManager>.Instance.embeededRedTonic = newValue;
                }

                if (Singleton<QuestManager>.Instance.embeededRedTonic > Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue())
                {
                    Singleton<QuestManager>.Instance.embeededRedTonic = Singleton<PersistentDatasManager>.Instance.GetUserAutoLoopMaxValue();
                }

                if (Singleton<QuestManager>.Instance.embeededRedTonic > 1 && !Singleton<QuestManager>.Instance.autoQuestMode
                    && PlayerPrefs.GetInt("AUTO_QUEST_POPUP_TUTO", 0) < 5)
                {
                    Singleton<QuestManager>.Instance.embeededRedTonic = 1;
                    tutoContextual.SetActive(true);
                }

                // StartRedTonicSelection hid this label while the field was open; it is shown
                // again only when the text parsed.
                redTonicEmbedded.gameObject.SetActive(true);
                redTonicEmbedded.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
                redTonicStockLeft.text = "" + (nbRedTonics - Singleton<QuestManager>.Instance.embeededRedTonic);
            }

            // The field is closed and forgotten on every path, so the next edit must open it
            // again.
            currentInputField.gameObject.SetActive(false);
            currentInputField = null;
        }

		/// <summary>
		/// Never goes below zero. Reaching zero also turns redTonicActive off.
		/// </summary>
		public void RemoveRedTonic()
		{
			int nbRedTonics = Singleton<PersistentDatasManager>.Instance.mUserConfig.red_tonic;
			if (Singleton<QuestManager>.Instance.embeededRedTonic > 0)
			{
				Singleton<QuestManager>.Instance.embeededRedTonic--;
				if (Singleton<QuestManager>.Instance.embeededRedTonic == 0)
				{
					Singleton<QuestManager>.Instance.redTonicActive = false;
				}
			}

			redTonicEmbedded.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
			redTonicStockLeft.text = "" + (nbRedTonics - Singleton<QuestManager>.Instance.embeededRedTonic);
		}

		// Should only be used in ActiveAutoQuest and InactiveAutoQuest
		/// <summary>
		/// Switchs the automatic mode.
		/// If false is returned if player Doesn't has enough auto quest to set to auto.
		/// </summary>
		/// <returns><c>true</c>, if automatic mode was switched, <c>false</c> otherwise.</returns>
		/// <param name="value">If set to <c>true</c> value.</param>
		private bool SwitchAutoMode(bool value)
		{
			// Turning auto mode off always succeeds. Turning it on needs at least one owned
			// auto-quest slot that no other running or invalid auto quest is using. Otherwise a
			// Yes/No prompt offers the buy menu and the method returns false with the mode
			// unchanged.
			if (value)
			{
				// we have to get one !
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest == 0)
				{
					// Yes opens the buy menu and No hides this prompt. Both buttons and callbacks
					// are set on every call.
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Title");
					popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Body");

					popupScript.buttonRight.gameObject.SetActive(true);
					popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");

					popupScript.SetCallbackRight(
						delegate ()
						{
							Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU, null);
						}
					);

					popupScript.buttonLeft.gameObject.SetActive(true);
					popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
					popupScript.SetCallbackLeft(
						delegate ()
						{
							Singleton<MenuManager>.Instance.HidePopup(popupScript);
						}
					);

					Singleton<MenuManager>.Instance.ShowPopup(popupScript);
					return false;
				}
				else if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest > 0)
				{
                    // This uses the same count as in Enter: other running or invalid quests
                    // flagged autoQuest == 1, skipping the current quest.
                    int nbAutoAlreadyEnabled = 0;
                    for (int i = 0; i < 10; ++i)
                    {
                        for (int j = 0; j < 5; ++j)
                        {
                            if (i == Singleton<QuestManager>.Instance.chapterId && j == Singleton<QuestManager>.Instance.questId)
                            {
                                continue;
                            }

                            if (Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].isRunning ||
                                Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].isInvalid)
                            {
                                if (Singleton<QuestManager>.Instance._actualQuest[i].actualQuests[j].autoQuest == 1)
                                {
                                    nbAutoAlreadyEnabled++;
                                }
                            }
                        }
                    }

                    if (nbAutoAlreadyEnabled >= Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_quest)
                    {
                        PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                        popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Title");
                        popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Body");

                        popupScript.buttonRight.gameObject.SetActive(true);
                        popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");

                        popupScript.SetCallbackRight(
                            delegate ()
                            {
                                Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU, null);
                            }
                        );

                        popupScript.buttonLeft.gameObject.SetActive(true);
                        popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
                        popupScript.SetCallbackLeft(
                            delegate ()
                            {
                                Singleton<MenuManager>.Instance.HidePopup(popupScript);
                            }
                        );

                        Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                        return false;
                    }
                }
			}

			// Reached when turning the mode off, or when turning it on with a free slot.
			Singleton<QuestManager>.Instance.autoQuestMode = value;
			return true;
		}

		/// <summary>
		/// Acts only when the On toggle becomes on. If SwitchAutoMode refuses, turning the Off
		/// toggle back on puts the UI back to off.
		/// </summary>
		public void ActiveAutoQuest(bool isOn)
		{
			if (isOn)
			{
				if (!SwitchAutoMode(true))
				{
					autoQuestModeToggleOff.isOn = true;
				}
			}
		}

		public void InactiveAutoQuest(bool isOn)
		{
			// Turning the Off toggle on always clears auto mode, since SwitchAutoMode(false)
			// cannot fail.
			if (isOn)
            {
				SwitchAutoMode(false);
			}
		}

		/// <summary>
		/// Checks run in order: auto-heal must be owned, the quest must allow potions, and quest
		/// index 4 forces the value off. When enabling on a quest that hasn't been started,
		/// suggested potion counts are written to the labels. The flag is set last.
		/// </summary>
		private void SwitchAutoHealMode(bool value)
		{
			// you have to buy auto heal before use it
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0 && value)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Title");
				popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Body");

				popupScript.buttonRight.gameObject.SetActive(true);
				popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");

				popupScript.SetCallbackRight(
					delegate ()
					{
						Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU, null);
					}
				);

				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
				popupScript.SetCallbackLeft(
					delegate ()
					{
						Singleton<MenuManager>.Instance.HidePopup(popupScript);
					}
				);

				Singleton<MenuManager>.Instance.ShowPopup(popupScript);
				return;
			}

            // This uses the same "chapter_quest" one-based key match as Enter.
            bool isCurrentQuestNoPotions = false;
            if ( Singleton<EventManager>.Instance.mNoPotionsQuests != null )
            {
                var quests  = Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray();
                string currentQuestId = (Singleton<QuestManager>.Instance.chapterId + 1) + "_" + (Singleton<QuestManager>.Instance.questId + 1);
                for (int i = 0; i < quests.Count; i++)
                {
                    if(quests[i] == currentQuestId)
                    {
                        isCurrentQuestNoPotions = true;
                        break;
                    }
                }
            }

			// you can't turn on no potions quest
			if (value && Singleton<EventManager>.Instance.mNoPotionsQuests != null && !Singleton<EventManager>.Instance.mNoPotionsQuests.IsEmpty )
			{
                if ( Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray()[0] == "all" || isCurrentQuestNoPotions)
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Title");
					popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Body");

					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.buttonLeft.gameObject.SetActive(true);
					popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_OK");
					popupScript.SetCallbackLeft(
						delegate ()
						{
							Singleton<MenuManager>.Instance.HidePopup(popupScript);
						}
					);

					Singleton<MenuManager>.Instance.ShowPopup(popupScript);
					return;
				}
			}

			if (Singleton<QuestManager>.Instance.questId == 4)
			{
				value = false;
			}

            if(value)
            {
                if(Singleton<QuestManager>.Instance.questId == 4)
                {
                    potionsEmbedded[0].text = "0";
                    potionsEmbedded[1].text = "0";
                    potionsEmbedded[2].text = "0";
                }
                else if(Singleton<QuestManager>.Instance.GetQuestState(Singleton<QuestManager>.Instance.chapterId, Singleton<QuestManager>.Instance.questId) != QuestManager.eQuestState.STARTED)
                {
                    // Suggests up to 4 revive potions, capped by the revive stock.
                    int revives = System.Math.Min(Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion, 4);
                    int potions = 0;
                    int elixirs = 0;

                    // Team lookup order: first the team already assigned to this quest. If none,
                    // the team at teamId. If that one is busy, the first unused team whose ID is
                    // below team_slot. If nothing is found, potions and elixirs stay 0.
                    PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(
                        (PersistentDatasManager.Team Item) =>
                        {
                        return (Item.isUsedForQuest && Item.chapterId == Singleton<QuestManager>.Instance.chapterId && Item.questId == Singleton<QuestManager>.Instance.questId);
                    }
                    );

                    if (team == null)
                    {
                        team = Singleton<PersistentDatasManager>.Instance.mUserTeams[Singleton<QuestManager>.Instance.teamId];
                        if (team.isUsedForQuest)
                        {
                            team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(
                                (PersistentDatasManager.Team Item) =>
                                {
                                return (!Item.isUsedForQuest && Item.ID < Singleton<PersistentDatasManager>.Instance.mUserConfig.team_slot);
                            }
                            );
                        }
                    }

		            if (team != null)
                    {
                        // Walks the five team slots. A slot whose mercenary isn't found adds
                        // nothing.
                        for (int i = 0; i < 5; i++)
                        {
                            int temp = 0;
                            PersistentDatasManager.Mercenary merc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(
                                (PersistentDatasManager.Mercenary Item) =>
                                {
                                return (Item.ID == team.slots[i]);
                            }
                            );
                            if (merc != null)
                            {
                                // The mercenary's HP plus the equipped weapon's HP, when a weapon
                                // ID is set and the weapon is found.
                                double HP = merc.HP;
                                if (merc.userWeaponID != -1)
                                {
                                    PersistentDatasManager.Weapon weapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(
                                        (PersistentDatasManager.Weapon Item) =>
                                        {
                                        return (Item.ID == merc.userWeaponID);
                                    }
                                    );
                                    if (weapon != null)
                                        HP += weapon.HP;
                                }
                                // One small potion per started 1000 HP and one big potion per full
                                // 3000 HP. Example: 2500 HP plus a 600 HP weapon gives 3100, so
                                // ceil(3.1) = 4 small and floor(1.03) = 1 big.
                                temp = (int)System.Math.Ceiling(HP / 1000);
                                potions += temp;
                                temp = (int)System.Math.Floor(HP / 3000);
                                elixirs += temp;
                            }
                        }
                        // Totals are capped by the stock held.
                        potions = System.Math.Min(potions, Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion);
                        elixirs = System.Math.Min(elixirs, Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion);

                    }

                    // Only the labels change here; embeededPotions and the stock-left labels are
                    // not touched.
                    potionsEmbedded[2].text = revives.ToString();
                    potionsEmbedded[0].text = potions.ToString();
                    potionsEmbedded[1].text = elixirs.ToString();
                }              
            }
            else
            {
                // When the value ends up false, including for quest index 4, all three embedded
                // labels show 0.
                potionsEmbedded[0].text = "0";
                potionsEmbedded[1].text = "0";
                potionsEmbedded[2].text = "0";
            }

            Singleton<QuestManager>.Instance.autoHealMode = value;
        }

		/// <summary>
		/// First step of a potion edit: it only records the field. StartPotionSelection(int) must
		/// follow to open it.
		/// </summary>
		public void StartPotionSelection(InputField field)
        {
            currentInputField = field;
		}

        /// <summary>
        /// Opens the recorded field pre-filled with the current count for this type, and hides the
        /// matching label until SetPotionCount shows it again.
        /// </summary>
        public void StartPotionSelection(int type)
        {
            currentInputField.gameObject.SetActive(true);
            currentInputField.text = string.Empty + Singleton<QuestManager>.Instance.embeededPotions[type];
            currentInputField.ActivateInputField();

            potionsEmbedded[type].gameObject.SetActive(false);
        }

        /// <summary>
        /// Single-step version for red tonics: it records, opens and pre-fills the field, and hides
        /// the tonic label.
        /// </summary>
        public void StartRedTonicSelection(InputField field)
        {
            currentInputField = field;
            currentInputField.gameObject.SetActive(true);
            currentInputField.text = string.Empty + Singleton<QuestManager>.Instance.embeededRedTonic;
            currentInputField.ActivateInputField();

            redTonicEmbedded.gameObject.SetActive(false);
        }

        /// <summary>
        /// An early return on the no-potion error or missing auto-heal leaves the field open and
        /// currentInputField still set. A type outside 0–2 logs an error and also returns before
        /// the field is closed.
        /// </summary>
        public void SetPotionCount(int type)
        {
            if(HasErrorFromNbPotionIconActiveSelf())
            {
                return;
            }
            
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0)
            {
                return;
            }
            
            int newValue;
            if (int.TryParse(currentInputField.text, out newValue))
            {
                int maxPotions = 0;

                if(type == 0)
                {
                    maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
                }
                else if(type == 1)
                {
                    maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
                }
                else if(type == 2 )
                {
                    maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
                }
                else
                {
                    Debug.LogError("PopupConfirmQuest: invalid type in SetPotionCount:" + type);
                    return;
                }

                // A number below 0 or above stock keeps the previous count. Any accepted value,
                // including 0, turns auto-heal on.
                if (newValue >= 0 && newValue <= maxPotions)
                {
                    Singleton<QuestManager>.Instance.embeededPotions[type] = newValue;
                    Singleton<QuestManager>.Instance.autoHealMode = true;
                }

                potionsEmbedded[type].gameObject.SetActive(true);
                potionsEmbedded[type].text = string.Empty + Singleton<QuestManager>.Instance.embeededPotions[type];
                potionsStockLeft[type].text = "" + (maxPotions - Singleton<QuestManager>.Instance.embeededPotions[type]);
            }

            currentInputField.gameObject.SetActive(false);
            currentInputField = null;
        }

        /// <summary>
        /// Unlike SetPotionCount and RemovePotion, missing auto-heal here brings up the purchase
        /// prompt instead of returning silently.
        /// </summary>
        public void AddPotion(int type)
        {
            if (HasErrorFromNbPotionIconActiveSelf())
            {
                return;
            }
            
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0)
            {
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Title");
                popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/AutoQuest_NotBought_Body");

                popupScript.buttonRight.gameObject.SetActive(true);
                popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");

                popupScript.SetCallbackRight(
                    delegate ()
                    {
                        Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU, null);
                    }
                );

                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
                popupScript.SetCallbackLeft(
                    delegate ()
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }
                );

                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return;
            }

            // A type outside 0–2 leaves the limit at 0.
            int maxPotions = 0;

            if (type == 0)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
            }
            else if (type == 1)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
            }
            else if (type == 2)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
            }

            // Adds one while the new count stays within stock. Example: small stock 3, embedded 3,
            // so 4 > 3 and nothing changes.
            if (Singleton<QuestManager>.Instance.embeededPotions[type] + 1 <= maxPotions)
            {
                Singleton<QuestManager>.Instance.embeededPotions[type]++;
                Singleton<QuestManager>.Instance.autoHealMode = true;
            }
			
			potionsEmbedded[type].text = string.Empty + Singleton<QuestManager>.Instance.embeededPotions[type];
            potionsStockLeft[type].text = "" + (maxPotions - Singleton<QuestManager>.Instance.embeededPotions[type]);
		}

        /// <summary>
        /// The no-potion icon's active state serves as the no-potion flag set in Enter. When it is
        /// on, an OK-only error is shown and true is returned so the caller stops.
        /// </summary>
        private bool HasErrorFromNbPotionIconActiveSelf()
        {
            if(noPotionIcon.activeSelf)
            {
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Title");
                popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Body");

                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackLeft(
                    delegate ()
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    }
                );

                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return true;
            }

            return false;
        }

        public void RemovePotion(int type)
        {
            if (HasErrorFromNbPotionIconActiveSelf())
            {
                return;
            }
            
            if(Singleton<PersistentDatasManager>.Instance.mUserConfig.auto_heal == 0)
            {
                return;
            }

            int maxPotions = 0;

            if (type == 0)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion;
            }
            else if (type == 1)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion;
            }
            else if (type == 2)
            {
                maxPotions = Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion;
            }

            // Never goes below zero. Auto-heal is turned off only once all three potion counts are
            // zero.
            if (Singleton<QuestManager>.Instance.embeededPotions[type] > 0)
            {
                Singleton<QuestManager>.Instance.embeededPotions[type]--;

                if (Singleton<QuestManager>.Instance.embeededPotions[0] == 0
                    && Singleton<QuestManager>.Instance.embeededPotions[1] == 0
                    && Singleton<QuestManager>.Instance.embeededPotions[2] == 0)
                {
                    Singleton<QuestManager>.Instance.autoHealMode = false;
                }
            }

			potionsEmbedded[type].text = string.Empty + Singleton<QuestManager>.Instance.embeededPotions[type];
            potionsStockLeft[type].text = "" + (maxPotions - Singleton<QuestManager>.Instance.embeededPotions[type]);
        }

        /// <summary>
        /// The upgrades section is set before the buy menu is shown, and this popup is then hidden.
        /// </summary>
        public void WantBuyItem(string item)
        {
            BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.UPGRADES;
            Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU, null);
            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
