/*
 * Shows a player card for a given gamer id and offers ally actions on it. OpenPlayerInfos first
 * picks the visible buttons from local ally state: ally, blacklisted, or neither. It then fetches
 * the player's favorite team through a server batch and fills the name, level, custom id and five
 * mercenary slots from the result. InviteAlly, DeleteAlly and BlacklistAlly act on the custom id
 * the batch wrote into playerCustomID. DeleteAlly and BlacklistAlly ask for confirmation through
 * the shared general popup before changing the friendship.
 */
using System;
using CotcSdk;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PlayerInfosSlot : MonoBehaviour
    {
        /// <summary>
        /// Set by OpenPlayerInfos and later reused by OnStartFriendFight to find the ally again.
        /// </summary>
        public string gamerId;
        public string customId;
        public TeamPlayerSlot playerSlotInfos;
        public ButtonCharacterList iconPlayerLeader;
        public TMP_Text playerName;
        public TMP_Text playerCustomID;
        public TMP_Text playerLevel;
        public Button buttonFriendFight;
        public Button buttonRequestAlly;
        public Button buttonDeleteAlly;
        public Button buttonBlacklistAlly;
        public TMP_Text requestSent;

        /// <summary>
        /// On a failed batch the card is hidden rather than left showing stale or partial data.
        /// </summary>
        private void OnBatchError(Exception exception)
        {
            Utility.LogError("Failed get team");
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Uses the custom id shown on the card, which is only filled once the team batch has
        /// returned.
        /// </summary>
        public void InviteAlly()
        {
            Singleton<AlliesManager>.Instance.SearchAlly(playerCustomID.text, true);
            requestSent.text = LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
            // The request button stays disabled until a later OpenPlayerInfos for a non-ally makes
            // it interactable again.
            buttonRequestAlly.interactable = false;
        }

        public void DeleteAlly()
        {
            // The general popup is shared, so every button label, callback and text is rewritten
            // here before showing it.
            PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
            popup.buttonRight.gameObject.SetActive(true);
            popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_NO");
            // The right button (No) only closes the popup.
            popup.SetCallbackRight(() => {
                Singleton<MenuManager>.Instance.HidePopup(popup);
            });
            popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_YES");
            popup.buttonLeft.gameObject.SetActive(true);
            // SetCallbackLeft clears the left button's old listeners and installs the close
            // action. AddCallbackLeft then appends the removal, so pressing Yes closes the popup,
            // removes the ally and hides this card, in that order.
            popup.SetCallbackLeft(() => {
                Singleton<MenuManager>.Instance.HidePopup(popup);
            });
            popup.AddCallbackLeft(() =>
            {
                // The ally is identified by the custom id displayed on the card.
                Singleton<AlliesManager>.Instance.ChangeAllyFriendship("remove", playerCustomID.text);
                gameObject.SetActive(false);
            });
            popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Delete_Title");
            popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Delete_Body");
            Singleton<MenuManager>.Instance.ShowPopup(popup);
        }

        public void BlacklistAlly()
        {
            // Same confirmation flow as DeleteAlly, but the friendship change sent is "blacklist".
            PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
            popup.buttonRight.gameObject.SetActive(true);
            popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_NO");
            popup.SetCallbackRight(() => {
                Singleton<MenuManager>.Instance.HidePopup(popup);
            });
            popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_YES");
            popup.buttonLeft.gameObject.SetActive(true);
            popup.SetCallbackLeft(() => {
                Singleton<MenuManager>.Instance.HidePopup(popup);
            });
            popup.AddCallbackLeft(() => {
                // The card is hidden right after the request is sent, without waiting for its
                // outcome.
                Singleton<AlliesManager>.Instance.ChangeAllyFriendship("blacklist", playerCustomID.text);
                gameObject.SetActive(false);
            });
            popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Blacklist_Body");
            popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Confirm_Blacklist_Title");
            Singleton<MenuManager>.Instance.ShowPopup(popup);
        }

        public void OpenPlayerInfos(string gamerId)
        {
            // The status text is cleared first; the branches below may set it again.
            requestSent.text = string.Empty;
            Bundle ally = Singleton<AlliesManager>.Instance.GetAllyDetailsByGamerId(gamerId);
            this.gamerId = gamerId;
            // An empty bundle means the gamer is not in the ally list, so friend fights are
            // unavailable.
            if (ally.IsEmpty)
            {
                buttonFriendFight.gameObject.SetActive(false);
                buttonRequestAlly.interactable = true;
                //Check if you delete your friend and that you put it in blacklist
                Bundle allyBlacklist = Singleton<AlliesManager>.Instance.GetAllyBlacklistDetailsByGamerId(gamerId);
                // A player found in neither list can be invited. A blacklisted one gets no action
                // buttons, only the literal "Blacklist" label.
                if (allyBlacklist.IsEmpty)
                {
                    buttonRequestAlly.gameObject.SetActive(true);
                    buttonBlacklistAlly.gameObject.SetActive(false);
                    buttonDeleteAlly.gameObject.SetActive(false);
                    requestSent.text = string.Empty;
                }
                else
                {
                    buttonRequestAlly.gameObject.SetActive(false);
                    buttonBlacklistAlly.gameObject.SetActive(false);
                    buttonDeleteAlly.gameObject.SetActive(false);
                    requestSent.text = "Blacklist";
                }
            }
            else
            {
                // For an existing ally the invite is hidden, and delete, blacklist and friend
                // fight are offered.
                buttonRequestAlly.gameObject.SetActive(false);
                buttonBlacklistAlly.gameObject.SetActive(true);
                buttonDeleteAlly.gameObject.SetActive(true);
                requestSent.text = LocalizationManager.GetTermTranslation("UI/BTN_FRIENDS");
                buttonFriendFight.gameObject.SetActive(true);
            }

			// The card is only activated when the batch succeeds; on error it is hidden and
			// a log is written.
			Bundle bundle = Bundle.CreateObject();
			// The batch receives the gamer id under the key "gamerId" and runs in the "private"
			// domain.
			bundle["gamerId"] = gamerId;
			// Batch API to get team
			Singleton<CotCManager>.Instance.Cloud.Game.Batches.Domain("private").Run("getFavoriteTeam", bundle)
				.Catch(OnBatchError)
				.Done(onResult => {
                                    // Activating here, not earlier, means a failed call never
                                    // shows the card.
                                    this.gameObject.SetActive(true);
                                    playerName.text = (string)onResult["displayName"];
                                    // The level arrives as a string and is prefixed with "Lv.".
                                    playerLevel.text = "Lv." + (string)onResult["level"];
                                    playerCustomID.text = (string)onResult["customId"];
                                    CharacterManager.Character leader = null;

                                    // The five mercenary buttons are looked up by hierarchy path
                                    // only once, on the first result, and cached in
                                    // playerSlotInfos.mercenaries.
                                    if (playerSlotInfos.mercenaries == null)
                                    {
                                        playerSlotInfos.mercenaries = new ButtonCharacterList[5];
                                        Transform merc = null;

                                        for (int i = 0; i < 5; i++)
                                        {
                                            // Slots are named SLOT_1 to SLOT_5, so index i maps to
                                            // SLOT_(i + 1).
                                            merc = playerSlotInfos.transform.Find("ZONE_PLAYER/SLOT_GROUP/SLOT_" + (i + 1) + "/ICON_CHARACTER_2");
                                            if (merc != null)
                                            {
                                                playerSlotInfos.mercenaries[i] = merc.GetComponent<ButtonCharacterList>();
                                            }
                                            else
                                                Utility.LogError("Icon char " + (i + 1) + " Not found");
                                        }
                                    }

                                    // With 3 team members, slots 0 to 2 are shown and slots 3 and
                                    // 4 hidden; members past the fifth are not displayed.
                                    int teamcount = onResult["team"]["mercenaries"].AsArray().Count;
                                    for (int i = 0; i < 5; i++)
                                    {
                                        if (teamcount > i)
                                        {
                                            playerSlotInfos.mercenaries[i].gameObject.SetActive(true);
                                            // The character is matched by comparing each local
                                            // character's merc_id with the team entry's
                                            // characterID as bundles.
                                            leader = Singleton<CharacterManager>.Instance.characters.Find(Item => (Bundle)Item.merc_id == onResult["team"]["mercenaries"][i]["characterID"]);
                                            playerSlotInfos.mercenaries[i].UpdateInfos(leader, false, false, true, true, false, 10);
                                            // Slot icons here are display only and cannot be
                                            // pressed.
                                            playerSlotInfos.mercenaries[i].canPress = false;
                                            // The level text uses the member's level as a string,
                                            // with "1" passed as the default.
                                            playerSlotInfos.mercenaries[i].levelCentered.text = onResult["team"]["mercenaries"][i]["level"].AsString("1");
                                            // The member flagged isLeader is also drawn in the
                                            // large leader icon; leader holds the character of the
                                            // current slot.
                                            if (onResult["team"]["mercenaries"][i]["isLeader"] == true)
                                            {
                                                iconPlayerLeader.UpdateInfos(leader, false, false, true, true, false, 10);
                                                iconPlayerLeader.canPress = false;
                                                iconPlayerLeader.levelCentered.text = onResult["team"]["mercenaries"][i]["level"].AsString("1");
                                            }
                                        }
                                        else
                                        {
                                            playerSlotInfos.mercenaries[i].gameObject.SetActive(false);
                                        }
                                    }
                                });
            return;
        }

        public void OnStartFriendFight()
        {
            // The custom id is read from the ally record for the stored gamerId, not from the text
            // on the card.
            Bundle ally = Singleton<AlliesManager>.Instance.GetAllyDetailsByGamerId(gamerId);
            Singleton<AlliesManager>.Instance.StartFriendFight((string)ally["customId"]);
        }
    }
}
