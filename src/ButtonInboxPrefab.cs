/*
 * Drives a single inbox entry button. Accept looks up this button's message in the persisted inbox
 * by messageID. Depending on the message's type and origin, it then opens a link, shows the claim
 * popup, warns that the barrack or chest is full, or asks the data manager to accept the message
 * directly. A direct accept reports back through OnAccept, which clears the button's ID and has
 * the inbox page refresh the menus. messageID must hold a real message ID before Accept is called;
 * with the default -1, Accept finds nothing and returns, unless some message carries that ID.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using TMPro;

namespace BraneBex
{
    public class ButtonInboxPrefab : MonoBehaviour
    {
        /// <summary>
        /// ID of the inbox message this button stands for, matched against each message's "ID"
        /// field. -1 is the unset value, and it is restored after a successful direct accept.
        /// </summary>
        public int messageID = -1;

        public Text title;
        public Text DateTime;
        public Image icon;
        public Text buttonText;
        public Button Button;
        public Text fromText;
        public Image baseButton;
        public Image baseButtonGradient;
        public Image strokeButton;
        public GameObject notificationIsNew;
        public TMP_Text rarity;
        public void Awake()
        {
        }

        /// <summary>
        /// Handles a press on the button. The checks run in a fixed order: NEWS first, then storage
        /// capacity for CHARACTERS and WEAPONS, then achievements, then the "REWARD_ORIGIN_05"
        /// origin. Only a message that gets past all of these without returning is accepted
        /// directly. Every popup path returns, so one press triggers at most one action.
        /// </summary>
        public void Accept()
        {
            Bundle _inboxElem = null;
            // Linear search of the inbox; the first message whose ID matches wins, so duplicate
            // IDs resolve to the earliest entry.
            for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserInbox.Count; i++)
            {
                if ((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"] == messageID)
                {
                    _inboxElem = Singleton<PersistentDatasManager>.Instance.mUserInbox[i];
                    break;
                }
            }
            // The message may have left the inbox since this button was built, so an ID that is no
            // longer found does nothing.
            if (_inboxElem == null)
            {
                return;
            }
            if (_inboxElem["type"] == "NEWS")
            {
                // A link counts as external only if it contains "http". Such news opens the
                // browser and is not claimed here.
                if (_inboxElem["link"].AsString("").Contains("http"))//EN Open URL
                {
                    Application.OpenURL(_inboxElem["link"]);
                    return;
                }
                // Every news entry without an http link ends in the claim popup, whether it
                // carries a rewards object, a mercenary, a weapon or none of these, because all
                // four branches do the same thing. The popup's UpdateInfos coroutine is started
                // before the popup is shown.
                if (_inboxElem["rewards"].Type == Bundle.DataType.Object)
                {
                    StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                    Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                    return;
                }
                else if (_inboxElem["mercenary_id"] != -1)
                {
                    StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                    Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                    return;
                }
                else if (_inboxElem["weapon_id"] != -1)
                {
                    StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                    Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                    return;
                }
                StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                return;

            }
            else if (_inboxElem["type"] == "CHARACTERS")
            {
                // Only activated mercenaries count against max_mercenaries. For example, with a
                // cap of 20 and 20 activated, the full-barrack popup opens and nothing is
                // accepted.
                var count = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll(Item => Item.isActivated == true).Count;
                if (count >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries)
                {

                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullBarrack();
                    return;
                }
                // Character rewards from this origin go through the claim popup; other origins
                // fall through to the direct accept at the end.
                if (_inboxElem["from"] == "REWARD_ORIGIN_05")
                {
                    StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                    Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                    return;
                }
            }
            else if (_inboxElem["type"] == "WEAPONS")
            {
                // Same capacity rule as for characters: activated weapons are counted against
                // max_weapons, and the full-chest popup opens instead.
                var count = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll(Item => Item.isActivated == true).Count;
                if (count >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons)
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullChest();
                    return;
                }
                if (_inboxElem["from"] == "REWARD_ORIGIN_05")
                {
                    StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                    Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                    return;
                }
            }
            else if (_inboxElem["type"] == "ACHIEVEMENTS")
            {
                // Achievement rewards always go through the claim popup, with no capacity check.
                StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                return;
            }
            // Covers types not handled above (and repeats the check for those that were), so a
            // message of this origin never reaches direct acceptance.
            if (_inboxElem["from"] == "REWARD_ORIGIN_05")
            {
                StartCoroutine(((PopupClaim)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_CLAIM)).UpdateInfos(messageID, this));
                Singleton<MenuManager>.Instance.ShowPopup(MenuManager.POPUP_CLAIM);
                return;
            }

            // The result does not come back here; it arrives later through OnAccept.
            Singleton<PersistentDatasManager>.Instance.AcceptInboxMessage(messageID, OnAccept);
        }

        /// <summary>
        /// Callback for AcceptInboxMessage. On failure nothing changes, so the button keeps its ID
        /// and can be pressed again. On success the ID is reset to -1 so this button no longer
        /// matches a message, and the inbox page's OnAcceptOne asks MenuManager to update content.
        /// </summary>
        public void OnAccept(bool success)
        {
            if (success)
            {
                messageID = -1;
                ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OnAcceptOne();
            }
        }
    }
}
