/*
 * Shows one inbox message's reward in a claim popup and sends the claim. UpdateInfos runs as a
 * coroutine: it stores the message ID and the inbox button that opened it, waits three frames, and
 * finds the message in PersistentDatasManager.mUserInbox by its "ID". It then hides every reward
 * icon and fills the icon, title, claim button and increase button for the message type. Accept
 * looks the same message up again through messageID, checks the player's weapon or mercenary
 * capacity, and asks PersistentDatasManager to accept it with OnAccept as the callback. Leave
 * resets opener and messageID to -1, so Accept after Leave finds no message and does nothing.
 */
using System;
using System.Collections;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupClaim : Popup
    {
        public ButtonCharacterList iconChar;
        public ButtonWeaponList iconWeap;
        public GameObject iconRewardContainer;
        public Image iconReward;
        public Text qtyReward;
        public Button btnIncrease;
        public Button btnClaim;
        public Text claimTitleDesc;

        /// <summary>
        /// -1 marks that no message is loaded; UpdateInfos sets it and Leave restores it.
        /// </summary>
        public int messageID = -1;
        /// <summary>
        /// Decoration that is shown from Enter until the closing animation starts.
        /// </summary>
        public GameObject stars;

        public ButtonInboxPrefab opener { get; set; }

        public override void Awake()
        {
            this.nameID = MenuManager.POPUP_CLAIM;
            base.Awake();

            opener = null;
        }

        public override void Leave()
        {
            base.Leave();

            this.opener = null;
            this.messageID = -1;
        }

        public override void AnimationClosedStarted()
        {
            base.AnimationClosedStarted();
            stars.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            stars.SetActive(true);
        }

        /// <summary>
        /// Sets opener and messageID before the first yield, so Accept already uses the new ID
        /// while the display is still waiting. When no inbox entry has this ID, the icons stay
        /// hidden, and the title and claim button keep whatever state an earlier message left them
        /// in.
        /// </summary>
        public IEnumerator UpdateInfos(int _messageID, ButtonInboxPrefab _opener)
        {
            this.opener = _opener;
            this.messageID = _messageID;

            // Three empty yields delay the lookup and the display by three frames.
            yield return null;
            yield return null;
            yield return null;

            // Index of the first inbox entry whose "ID" equals messageID, or -1 when there is
            // none.
            int iMsg = -1;
            for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserInbox.Count; i++)
            {
                if ((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"] == messageID)
                {
                    iMsg = i;
                    break;
                }
            }

            // All three icon holders are hidden first; each branch below turns on only the one it
            // uses.
            iconChar.gameObject.SetActive(false);
            iconWeap.gameObject.SetActive(false);
            iconRewardContainer.gameObject.SetActive(false);

            if (iMsg == -1)
                yield break;

            string type = (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["type"];
            // A message takes this branch whenever its weapon_id is not -1, whatever its type, so
            // this test must stay ahead of the mercenary one.
            if (type == "WEAPONS" || (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["weapon_id"] != -1)
            {
                PersistentDatasManager.Weapon weapon;
                // The icon is built from the owned weapon whose ID equals the message's weapon_id.
                weapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find((Item) =>
                {
                    return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["weapon_id"];
                });

                iconWeap.gameObject.SetActive(true);
                iconWeap.UpdateInfos(weapon, false, false, 1);
                iconWeap.canPress = false;
                iconWeap.pictoNew.gameObject.SetActive(false);

                // Counts activated weapons. The claim button is disabled once the count reaches
                // mUserConfig.max_weapons: with a maximum of 30, a count of 30 disables it and 29
                // enables it.
                int weaponInbox = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll((Item) =>
                {
                    bool activeWeapon = true;
                    return Item.isActivated == activeWeapon;
                }).Count;

                if (weaponInbox >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons)
                {
                    btnClaim.interactable = false;
                    btnClaim.animator.SetTrigger("Disabled");
                }
                else
                {
                    btnClaim.interactable = true;
                    btnClaim.animator.SetTrigger("Normal");
                }

                btnIncrease.gameObject.SetActive(true);
                // Clearing the listeners first keeps a reopened popup from stacking one more
                // handler on each call.
                btnIncrease.onClick.RemoveAllListeners();
                btnIncrease.onClick.AddListener(() =>
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullChest();
                });

                // Only REWARD_ORIGIN_05 messages retitle the popup. The weapon ID is padded to two
                // digits, so weaponID 7 looks up "Weapons/weapon_name_07".
                if (Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"] == "REWARD_ORIGIN_05")
                {
                    claimTitleDesc.text = I2.Loc.LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weapon.weaponID.ToString("D2"));
                }
            }
            else if (type == "CHARACTERS" || (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["mercenary_id"] != -1)
            {
                // Reached only when weapon_id is -1 and the type is not WEAPONS; the owned
                // mercenary is matched on mercenary_id.
                PersistentDatasManager.Mercenary merc;
                merc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find((Item) =>
                {
                    return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["mercenary_id"];
                });

                iconChar.gameObject.SetActive(true);
                iconChar.UpdateInfos(merc, false, false, true, true, false, 0);
                iconChar.canPress = false;
                iconChar.zonePictoTeam.SetActive(false);
                iconChar.zonePictoNew.gameObject.SetActive(false);
                iconChar.zonePictoLocked.SetActive(false);
                iconChar.icon.gameObject.SetActive(true);

                // Same capacity rule as for weapons, checked against mUserConfig.max_mercenaries;
                // here the increase button opens the full-barrack popup instead of the full-chest
                // one.
                int merceInbox = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll((Item) =>
                {
                    bool activeMerc = true;
                    return Item.isActivated == activeMerc;
                }).Count;

                if (merceInbox >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries)
                {
                    btnClaim.interactable = false;
                    btnClaim.animator.SetTrigger("Disabled");
                }
                else
                {
                    btnClaim.interactable = true;
                    btnClaim.animator.SetTrigger("Normal");
                }

                btnIncrease.gameObject.SetActive(true);
                btnIncrease.onClick.RemoveAllListeners();
                btnIncrease.onClick.AddListener(() =>
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullBarrack();
                });

                if (Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"] == "REWARD_ORIGIN_05")
                {
                    // Same two-digit padding: characterID 3 looks up "Mercenaries/merc_name_03".
                    claimTitleDesc.text = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + merc.characterID.ToString("D2"));
                }
            }
            else if (type == "ACHIEVEMENTS" || type == "PVP")
            {
                // Achievement and PVP rewards show neither a character nor a weapon; claiming is
                // always allowed and the increase button is hidden.
                btnClaim.interactable = true;
                // REWARD_ORIGIN_03 messages take their title from the message's "title" under
                // "Achievements/"; any other origin translates the "from" value itself under
                // "UI/".
                if (Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"] == "REWARD_ORIGIN_03")
                {
                    claimTitleDesc.text = I2.Loc.LocalizationManager.GetTermTranslation("Achievements/" + (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["title"]);
                }
                else
                {
                    claimTitleDesc.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/" + (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"]);
                }
                btnIncrease.gameObject.SetActive(false);

                iconRewardContainer.SetActive(true);
                // Rewards are read only when "rewards" is an object; otherwise the container is
                // shown with whatever sprite and quantity it held before.
                if ((CotcSdk.Bundle.DataType)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"].Type == CotcSdk.Bundle.DataType.Object)
                {
                    Bundle rewards = Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"];
                    // Only the first reward entry is displayed; the loop breaks after it.
                    foreach (var reward in rewards.AsDictionary())
                    {
                        // Amounts of 1000 or more are shown in whole thousands using integer
                        // division, so 2500 becomes "x2k" while 999 stays "x999".
                        if ((int)reward.Value >= 1000)
                        {
                            qtyReward.text = "x" + ((int)reward.Value / 1000).ToString("N00", Utility.GetCurrentCultureInfo()) + "k";
                        }
                        else
                        {
                            qtyReward.text = "x" + reward.Value.AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
                        }
                        // The reward key selects the sprite name through
                        // Utility.iconSpriteMapping.
                        iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[reward.Key]);
                        break;
                    }
                }
            }
            else if (type == "MAINTENANCE" || type == "NEWS")
            {
                btnClaim.interactable = true;
                // The title joins two translations with a space: the "News/" term named by "desc"
                // and the "UI/" term named by "from".
                claimTitleDesc.text = I2.Loc.LocalizationManager.GetTermTranslation("News/" + (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["desc"]) + " " +
                                      I2.Loc.LocalizationManager.GetTermTranslation("UI/" + (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"]);
                btnIncrease.gameObject.SetActive(false);

                iconRewardContainer.SetActive(true);

                // Uses the same single-reward display as the achievement branch, including the
                // thousands rule.
                if ((CotcSdk.Bundle.DataType)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"].Type == CotcSdk.Bundle.DataType.Object)
                {
                    Bundle rewards = Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"];
                    foreach (var reward in rewards.AsDictionary())
                    {
                        if ((int)reward.Value >= 1000)
                        {
                            qtyReward.text = "x" + ((int)reward.Value / 1000).ToString("N00", Utility.GetCurrentCultureInfo()) + "k";
                        }
                        else
                        {
                            qtyReward.text = "x" + reward.Value.AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
                        }
                        iconReward.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[reward.Key]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Works from messageID alone, so UpdateInfos must have set it first; when no message
        /// matches, it returns without making any call.
        /// </summary>
        public void Accept()
        {
            Bundle msg = null;
            for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserInbox.Count; i++)
            {
                if ((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"] == messageID)
                {
                    msg = Singleton<PersistentDatasManager>.Instance.mUserInbox[i];
                    break;
                }
            }

            if (msg == null)
                return;

            // Capacity is checked here only for the exact "CHARACTERS" and "WEAPONS" types,
            // whereas UpdateInfos also routes messages by mercenary_id and weapon_id.
            if (msg["type"] == "CHARACTERS")
            {
                int merceInbox = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll((Item) =>
                {
                    bool activeMerc2 = true;
                    return Item.isActivated == activeMerc2;
                }).Count;

                // A full barrack opens the full-barrack popup and returns, so no claim is sent.
                if (merceInbox >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries)
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullBarrack();
                    return;
                }

                // Next, the activated-mercenary count is compared with Utility.maxInbox; reaching
                // it opens the full-inbox popup instead and also stops the claim.
                if (merceInbox >= Utility.maxInbox)
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupCompleteFullInbox();
                    return;
                }
            }
            else if (msg["type"] == "WEAPONS")
            {
                int weaponInbox = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll((Item) =>
                {
                    bool activeWeapon2 = true;
                    return Item.isActivated == activeWeapon2;
                }).Count;

                // Weapons go through the same two checks, with the full-chest popup for the weapon
                // limit.
                if (weaponInbox >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons)
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupFullChest();
                    return;
                }

                if (weaponInbox >= Utility.maxInbox)
                {
                    ((InboxMenuList)Singleton<MenuManager>.Instance.GetMenu(typeof(InboxMenuList).Name)).OpenPopupCompleteFullInbox();
                    return;
                }
            }
            else if (msg["type"] == "NEWS")
            {
                // A NEWS message without a link reads as an empty link.
                if (msg["link"].AsString("").Contains("http"))
                {
                    // A link containing "http" is opened in the browser and the method returns
                    // without accepting; any other NEWS message falls through to a normal accept.
                    Application.OpenURL((string)msg["link"]);
                    return;
                }
            }

            // Every path that reaches this point sends the accept; OnAccept is called back with
            // the outcome.
            Singleton<PersistentDatasManager>.Instance.AcceptInboxMessage(messageID, OnAccept);
        }

        /// <summary>
        /// On success, closes this popup and refreshes the menu content. On failure, the popup
        /// stays open and GameManager waits for the connection.
        /// </summary>
        public void OnAccept(bool success)
        {
            if (success)
            {
                Singleton<MenuManager>.Instance.HidePopup(this);
                Singleton<MenuManager>.Instance.UpdateContent();
            }
            else
            {
                Singleton<GameManager>.Instance.WaitForConnection();
            }
        }

        /// <summary>
        /// Ignored until the popup is ready and while it is locked.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
            {
                return;
            }
            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
