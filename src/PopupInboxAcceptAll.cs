/*
 * A popup that previews what accepting every inbox message would grant, then accepts them all.
 * Enter works out how many mercenaries and weapons still fit under the user's limits. It then
 * walks the inbox messages that are inside their time window and match the active filter, adding
 * their rewards to two parallel lists: mapping for the category or reward key, and qtyReward for
 * its total. It shows one icon slot per positive total. AcceptAll sends one accept request and
 * closes the popup in the callback, and Leave clears the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class PopupInboxAcceptAll : Popup
    {
        /// <summary>
        /// Parallel arrays indexed by slot: slot i shows the i-th total, and totals beyond the
        /// number of slots are not shown.
        /// </summary>
        public GameObject[] iconsRewardContainer;
        public Image[] iconsReward;
        public Text[] textQtyReward;

        /// <summary>
        /// mapping[i] names a category or reward key and qtyReward[i] holds its total; entries are
        /// appended in the order they are first seen.
        /// </summary>
        private List<String> mapping    = new List<String>();
        private List<int> qtyReward     = new List<int>();
        
        /// <summary>
        /// Free places left: the configured maximum minus the owned items that are activated;
        /// CHARACTERS and WEAPONS counts are capped at these.
        /// </summary>
        private int maxMercAccept, maxWeaponAccept;
        
        public GameObject   noMoreRewards, buttonsContainer;
        
        public static string scene = "Popup_INBOX_ACCEPT_ALL";
        
        public override void Awake ()
        {
            // nameID is set to the class name before base.Awake runs.
            this.nameID = this.GetType().Name;
            base.Awake();
        }

        public override void Leave()
        {
            base.Leave();
            
            // Leave resets both lists because Enter only appends to them, so reopening this same
            // instance starts from empty totals.
            mapping     = new List<String>();
            qtyReward   = new List<int>();


        }

        public override void Enter()
        {
            base.Enter();

            int nbOwned;
            
            // Only activated items count as owned. For example, a maximum of 20 with 18 activated
            // leaves 2, so at most 2 character messages are counted.
            nbOwned = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll(Item => { return Item.isActivated == true;} ).Count;
            maxMercAccept = Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries - nbOwned;
            
            nbOwned = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll(Item => { return Item.isActivated == true;} ).Count;
            maxWeaponAccept = Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons - nbOwned;



            int iMessages       = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;
            long currentDateToUnix  = Utility.ToUnixTime(DateTime.UtcNow);

            for ( int i = 0 ; i < iMessages; i ++ )
            {
                // Messages whose start time is later than now are skipped.
                long isValidTime = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["startDateTime"];

                if ( isValidTime > currentDateToUnix)
                    continue;
                

                isValidTime = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["endDateTime"];

                // Messages whose end has passed are skipped; an end of 0 or less means the message
                // never expires.
                if ( isValidTime < currentDateToUnix && isValidTime > 0)
                    continue;
                
                
                // With the filter ALL every message in its time window is counted; otherwise only
                // those whose type equals the active filter.
                if ( PopupInboxFilter.sortActif != "ALL" )
                {
                    if ( PopupInboxFilter.sortActif == (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["type"])
                        UpdateIconCount(i);
                }
                else
                {
                    UpdateIconCount(i);
                }

            }

            // Becomes true once any slot has a positive total; true shows the buttons and hides
            // noMoreRewards.
            bool isEmpty = false;

            for ( int i = 0 ; i< iconsReward.Length ;i ++)
            {

                if ( i < mapping.Count )
                {
                    if ( qtyReward[i] > 0)
                    {
                        isEmpty = true;
                        
                        iconsRewardContainer[i].gameObject.SetActive(true);
                    
                        // Totals of 1000 or more are shown in thousands with at most one decimal
                        // in the current culture: 1500 gives x1.5k and 2000 gives x2k. Smaller
                        // totals show as they are, for example x250.
                        if ( qtyReward[i] >= 1000 )
                            textQtyReward[i].text = "x"+((float)qtyReward[i]/1000).ToString("0.#",Utility.GetCurrentCultureInfo())+"k";
                        else
                            textQtyReward[i].text = "x"+qtyReward[i];
                    
                        if ( mapping[i] == "CHARACTERS")
                        {
                            iconsReward[i].sprite = Singleton<ResourceManager>.Instance.GetSprite("ICON_basic_CHARBOX");
                        }
                        else if ( mapping[i] == "WEAPONS")
                        {
                            iconsReward[i].sprite = Singleton<ResourceManager>.Instance.GetSprite("ICON_generic_ITEM");
                        }
                        else
                        {
                            // Reward keys with no entry in Utility.iconSpriteMapping get no
                            // sprite.
                            if ( Utility.iconSpriteMapping.ContainsKey(mapping[i]) )
                                iconsReward[i].sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping[mapping[i]]);
                            else
                                iconsReward[i].sprite = null;
                        }
                    }
                    else
                    {
                        iconsRewardContainer[i].gameObject.SetActive(false);
                    }
                }
                else
                {
                    iconsRewardContainer[i].gameObject.SetActive(false);
                }
            }

            noMoreRewards.SetActive(!isEmpty);
            buttonsContainer.SetActive(isEmpty);
        }
        
        
        /// <summary>
        /// Adds one message to the totals. A CHARACTERS or WEAPONS message adds 1 to its category,
        /// up to the free-place cap, without reading its rewards. Any other message adds each entry
        /// of a rewards object to the total for that key. A message whose rewards is not an object
        /// adds nothing.
        /// </summary>
        void UpdateIconCount(int iMsg)
        {
            Bundle msg = Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg];
            
            int index = 0;

            if ( (string)msg["type"] == "CHARACTERS" )
            {
                index = mapping.FindIndex( delegate(String Item)
                {
                    return Item == "CHARACTERS";
                });
                
                // The category entry is created even when the cap is 0 or less; its total then
                // stays 0 and its slot is hidden.
                if ( index == -1 )
                {
                    mapping.Add("CHARACTERS");
                    qtyReward.Add(0);
                    index = mapping.Count-1;
                }

                if ( qtyReward[index] < maxMercAccept )
                    qtyReward[index] ++;
            }
            else if ( (string)msg["type"] == "WEAPONS" )
            {
                index = mapping.FindIndex( delegate(String Item)
                {
                    return Item == "WEAPONS";
                });
                
                if ( index == -1 )
                {
                    mapping.Add("WEAPONS");
                    qtyReward.Add(0);
                    index = mapping.Count-1;
                }
                
                if ( qtyReward[index] < maxWeaponAccept )
                    qtyReward[index] ++;
            }
            else if ( msg["rewards"].Type == Bundle.DataType.Object )
            {
                foreach ( KeyValuePair<string,Bundle> keyValue in msg["rewards"].AsDictionary() )
                {
                    index = mapping.FindIndex( delegate(String Item)
                    {
                        return Item == keyValue.Key;
                    });
                    
                    if ( index == -1 )
                    {
                        mapping.Add(keyValue.Key);
                        qtyReward.Add(0);
                        index = mapping.Count-1;
                    }

                    // Each reward value is read as an int, with 0 when it cannot be read.
                    qtyReward[index] += keyValue.Value.AsInt(0);
                }
            }
        }
        
        
        
        public void AcceptAll()
        {
            // The callback hides the popup and refreshes the menu content whether or not isSuccess
            // is true.
            Singleton<PersistentDatasManager>.Instance.AcceptInboxMessage(-1, delegate(bool isSuccess)
            {
                Singleton<MenuManager>.Instance.HidePopup(this);
                Singleton<MenuManager>.Instance.UpdateContent();
            });
        }

        public override void BackTrigger()
        {
            // Ignored while the popup is not ready or is locked; otherwise it only hides the
            // popup.
            if (!this.isReady || this.isLocked())
            {
                return;
            }

            Singleton<MenuManager>.Instance.HidePopup(this);
        }
    }
}
