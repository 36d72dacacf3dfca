/*
 * Drives a recycling scroll list of inbox rows. The MonoBehaviour owns an inner
 * ScrollRectItemsAdapter8 subclass, which Start creates and the first Init call configures with
 * the inspector parameters. OnReceivedNewModels then feeds it a list of sInboxDatas and resizes
 * the item count. Each entry holds only a position in the persistent user inbox and a new flag.
 * The adapter builds rows by cloning the prefab, and whenever a row is shown or recycled,
 * UpdateViewsHolder reads the inbox message at that position and writes the title, icon, rarity,
 * button label and colors, sender and date. Start must run before Init, OnReceivedNewModels or
 * ForceRefresh, since they all go through the adapter it creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using frame8.Logic.Misc.Visual.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine.UI;
using System.Linq;
using I2.Loc;

namespace BraneBex
{
    /// <summary>
    /// A simple, bare-bones implementation of a ScrollRectItemsAdapter8-derived class. 
    /// </summary>
    public class InboxScrollRectAdapter : MonoBehaviour
	{
        /// <summary>
        /// One list entry: index points into the persistent user inbox rather than copying message
        /// fields, and isNew drives the row's new-notification marker.
        /// </summary>
        public class sInboxDatas
        {
            public int index;
            public bool isNew;
        }

        [Serializable]
        public class MyInboxParams : BaseParams
        {
            // Exposing fields for the demo. We can initialize these values from the inspector
            public RectTransform prefab;

            /// <summary>
            /// Maps a message category to the sprite name handed to ResourceManager.GetSprite; it
            /// is filled by the constructor and read with the indexer, so only the keys set there
            /// can be looked up.
            /// </summary>
            public Dictionary<string,string> picto_filter_names; 

            // The actual data
            public List<sInboxDatas> data = new List<sInboxDatas>() { };
                
            /// <summary>
            /// Accept, Claim and Read each have three colors; UpdateViewsHolder always copies one
            /// whole set onto the base, gradient and stroke images of the row button.
            /// </summary>
            public Color buttonAcceptColor = new Color();
            public Color buttonAcceptGradientColor = new Color();
            public Color buttonAcceptStrokeColor = new Color();
            
            public Color buttonClaimColor = new Color();
            public Color buttonClaimGradientColor = new Color();
            public Color buttonClaimStrokeColor = new Color();
        
            public Color buttonReadColor = new Color();
            public Color buttonReadGradientColor = new Color();
            public Color buttonReadStrokeColor = new Color();
            
            /// <summary>
            /// Empty until Init fills them from localization terms; they are plain string copies,
            /// so a later language change shows only after Init assigns them again.
            /// </summary>
            public string buttonTextLocClaim = string.Empty;
            public string buttonTextLocAccept = string.Empty;
            public string buttonTextLocRead = string.Empty;

            MyInboxParams()
            {
                picto_filter_names = new Dictionary<string, string>();

                // ALL and MAINTENANCE share the same sprite.
                picto_filter_names["ALL"] = "ICON_basic_SUPPORT";
                picto_filter_names["MAINTENANCE"] = "ICON_basic_SUPPORT";
                picto_filter_names["WEAPONS"] = "ICON_generic_ITEM";
                picto_filter_names["PVP"] = "ICON_basic_BATTLE";
                picto_filter_names["NEWS"] = "ICON_basic_NEWS";
                picto_filter_names["CHARACTERS"] = "ICON_basic_CHARBOX";
                picto_filter_names["ACHIEVEMENTS"] = "ICON_basic_ACHVMTS";
                picto_filter_names["REQUEST"] = "ICON_basic_PENDING";
            }

            /// <summary>
            /// Resolves the three button labels once, at the moment it is called.
            /// </summary>
            public void Init()
            {
                buttonTextLocAccept = LocalizationManager.GetTermTranslation("UI/BTN_ACCEPT_ALL2");
                buttonTextLocClaim= LocalizationManager.GetTermTranslation("UI/BTN_CLAIM_2");
                buttonTextLocRead = LocalizationManager.GetTermTranslation("UI/TEXT_NEWS_READ");
            }
        }

        /// <summary>
        /// Set in the inspector; the first Init hands it to the adapter, and OnReceivedNewModels
        /// refills its data list.
        /// </summary>
        public MyInboxParams adapterParams;

        /// <summary>
        /// A basic items view holder. See comments in its parent class definition
        /// </summary>
        public class InboxViewHolder : BaseItemViewsHolder
        {
            /// <summary>
            /// Row component found on the cloned root; every field UpdateViewsHolder writes goes
            /// through it.
            /// </summary>
            public ButtonInboxPrefab modelView;

            public override void CollectViews()
            {
                base.CollectViews();
                // The ButtonInboxPrefab is taken from the root object itself, not from a child,
                // after the base class has collected its views.
                modelView = root.GetComponent<ButtonInboxPrefab>();
            }
        }

        private InternalInboxScrollRectAdapter _Adapter;
        /// <summary>
        /// Makes Init act only on its first call.
        /// </summary>
        private bool alreadyInit = false;

        /// <summary>
        /// Each row gets the prefab's height, and the width hook returns 0.
        /// </summary>
        private class InternalInboxScrollRectAdapter : ScrollRectItemsAdapter8<MyInboxParams,InboxViewHolder>
        {
            
            /// <summary>
            /// Builds a new row by cloning the prefab from the parameters and forcing the clone
            /// active, so a prefab saved inactive still shows. Then it collects its views.
            /// itemIndex is unused here; content is written later by UpdateViewsHolder.
            /// </summary>
            protected override InboxViewHolder CreateViewsHolder(int itemIndex)
            {
                var instance = new InboxViewHolder();
                instance.root = (UnityEngine.Object.Instantiate(_Params.prefab.gameObject) as GameObject).transform as RectTransform;
        
                if(!instance.root.gameObject.activeSelf)
                    instance.root.gameObject.SetActive(true);

                instance.CollectViews();
                
                return instance;
            }
    
            protected override float GetItemHeight(int index)
            {
                // Every row has the same height, read from the prefab's RectTransform, whatever
                // message it shows.
                return _Params.prefab.rect.height;
            }
    
            protected override float GetItemWidth(int index)
            {
                return 0;
            }
    
            /// <summary>
            /// Runs for each row that is created or recycled. Fields that a branch below leaves
            /// untouched keep what the message last shown in that row wrote. The branch is chosen
            /// by the message type: WEAPONS, CHARACTERS, ACHIEVEMENTS and PVP have their own, and
            /// every other type is drawn as news.
            /// </summary>
            protected override void UpdateViewsHolder(InboxViewHolder newOrRecycled)
            {
                // A row may have been hidden by the out-of-range path below, so it is reactivated
                // first.
                if(!newOrRecycled.root.gameObject.activeSelf)
                    newOrRecycled.root.gameObject.SetActive(true);
                
                // data holds inbox positions, not list positions. For example, row itemIndex 3
                // with data[3].index = 7 shows inbox message 7.
                int iMsg = _Params.data[newOrRecycled.itemIndex].index;
                
                // An index at or past the inbox count, such as 5 with 5 messages, hides the row
                // and returns before any field is read.
                if ( iMsg >= Singleton<PersistentDatasManager>.Instance.mUserInbox.Count)
                {
                    Utility.LogError("iMsg inbox overflow");
                    newOrRecycled.root.gameObject.SetActive(false);
                    return;
                }

                // type selects the branch. from equal to REWARD_ORIGIN_05 picks the Claim style in
                // several branches, and from also builds the sender label key. ID is stored on the
                // row.
                String msgType      = Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["type"];
                String msgFrom      = Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["from"];
                int msgId           = (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["ID"];
                
                newOrRecycled.modelView.messageID = msgId;
            
                if(!newOrRecycled.modelView.gameObject.activeSelf)
                    newOrRecycled.modelView.gameObject.SetActive(true);
                

                // SetActive is called only when the marker differs from the entry's isNew.
                if ( newOrRecycled.modelView.notificationIsNew.activeSelf != _Params.data[newOrRecycled.itemIndex].isNew)
                    newOrRecycled.modelView.notificationIsNew.SetActive(_Params.data[newOrRecycled.itemIndex].isNew);
                

                // The row button is hidden with its animator off while the fields are rewritten,
                // and is turned back on only at the end of this method.
                newOrRecycled.modelView.Button.animator.enabled = false;
                newOrRecycled.modelView.Button.gameObject.SetActive(false);
                
                
                // Filled by the lookups below; they stay null when the message's item is not among
                // the user's owned items.
                WeaponsManager.Weapon           weaponTemplate = null;
                CharacterManager.Character      mercTemplate = null;

                PersistentDatasManager.Weapon   userWeapon  = null;
                PersistentDatasManager.Mercenary    mercenary   = null;
                
                if (msgType == "WEAPONS")
                {

                    // Finds the owned weapon whose ID equals the message's weapon_id; when none
                    // matches, title and rarity are not written in this branch.
                    userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(delegate(PersistentDatasManager.Weapon Item)
                    {
                        return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["weapon_id"];
                    });
                    
                    if ( userWeapon != null)
                    {
                        // The template id is padded to two digits, so weaponID 7 gives the key
                        // Weapons/weapon_name_07.
                        newOrRecycled.modelView.title.text = LocalizationManager.GetTermTranslation( "Weapons/weapon_name_" + userWeapon.weaponID.ToString("D2"));
                        newOrRecycled.modelView.rarity.gameObject.SetActive(true);
            
                        weaponTemplate = Singleton<WeaponsManager>.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
                        {
                            return Item.weapon_id == userWeapon.weaponID;
                        });
                        
                        // The weapon path indexes rarityLetterMapping by the template's raw
                        // rarity.
                        newOrRecycled.modelView.rarity.text     = Utility.rarityLetterMapping[weaponTemplate.weapon_rarity];
                    }
                   
                    
                    // Here the style depends only on the sender: REWARD_ORIGIN_05 gives the Claim
                    // label, Claim colors and the PVP icon, and any other sender gives Accept with
                    // the weapon icon.
                    if ( msgFrom == "REWARD_ORIGIN_05" )
                    {
                        newOrRecycled.modelView.icon.sprite     = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["PVP"]);
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocClaim;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonClaimColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonClaimGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonClaimStrokeColor;
                    }
                    else
                    {
                        newOrRecycled.modelView.icon.sprite     = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["WEAPONS"]);
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocAccept;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonAcceptColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonAcceptGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonAcceptStrokeColor;
                    }
                }
                else if (msgType == "CHARACTERS")
                {
                    // Same pattern as the weapon branch, matching mercenary_id against the owned
                    // mercenaries.
                    mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate(PersistentDatasManager.Mercenary Item)
                    {
                        return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["mercenary_id"];
                    });
                    
                    if ( mercenary != null)
                    {
                        newOrRecycled.modelView.title.text = LocalizationManager.GetTermTranslation( "Mercenaries/merc_name_" + mercenary.characterID.ToString("D2"));
                        newOrRecycled.modelView.rarity.gameObject.SetActive(true);
        
                        mercTemplate = Singleton<CharacterManager>.Instance.characters.Find(delegate(CharacterManager.Character Item)
                        {
                            return Item.merc_id == mercenary.characterID;
                        });
                        
                        // Unlike the weapon path, rarity is shifted by one before indexing
                        // rarityLetter, so merc_rarity 1 reads rarityLetter[0].
                        newOrRecycled.modelView.rarity.text     = Utility.rarityLetter[mercTemplate.merc_rarity-1];
                    }
                    
                    if ( msgFrom == "REWARD_ORIGIN_05" )
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocClaim;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonClaimColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonClaimGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonClaimStrokeColor;
                        
                        newOrRecycled.modelView.icon.sprite     = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["PVP"]);
                    }
                    else
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocAccept;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonAcceptColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonAcceptGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonAcceptStrokeColor;
                        
                        newOrRecycled.modelView.icon.sprite     = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["CHARACTERS"]);
                    }

                }
                else if (msgType == "ACHIEVEMENTS")
                {
                    // Achievements always use the Claim style and the achievement icon, with the
                    // title key Achievements/ followed by the message's title field; rarity is
                    // hidden.
                    newOrRecycled.modelView.title.text      = LocalizationManager.GetTermTranslation("Achievements/"+Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["title"]);
                    newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocClaim;
                    
                    newOrRecycled.modelView.baseButton.color         = _Params.buttonClaimColor;
                    newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonClaimGradientColor;
                    newOrRecycled.modelView.strokeButton.color       = _Params.buttonClaimStrokeColor;
                    
                    newOrRecycled.modelView.icon.sprite     = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["ACHIEVEMENTS"]);
                    
                    newOrRecycled.modelView.rarity.gameObject.SetActive(false);
                }
                else if (msgType == "PVP")
                {
                    // For REWARD_ORIGIN_05, title and rarity come from the weapon when weapon_id
                    // is not -1, else from the mercenary when mercenary_id is not -1, else rarity
                    // is hidden. The weapon wins when both ids are set. Other senders get the
                    // Accept style with no rarity.
                    if ( msgFrom == "REWARD_ORIGIN_05" )
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocClaim;

                        newOrRecycled.modelView.baseButton.color         = _Params.buttonClaimColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonClaimGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonClaimStrokeColor;

                        
                        if ( (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["weapon_id"] != -1 )
                        {
                            userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(delegate(PersistentDatasManager.Weapon Item)
                            {
                                return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["weapon_id"];
                            });
                            
                            if ( userWeapon != null)
                            {
                                newOrRecycled.modelView.title.text = LocalizationManager.GetTermTranslation( "Weapons/weapon_name_" + userWeapon.weaponID.ToString("D2"));
        
                                weaponTemplate = Singleton<WeaponsManager>.Instance.weapons.Find(delegate(WeaponsManager.Weapon Item)
                                {
                                    return Item.weapon_id == userWeapon.weaponID;
                                });
                                
                                newOrRecycled.modelView.rarity.text     = Utility.rarityLetterMapping[weaponTemplate.weapon_rarity];
                            }
                            // Rarity is shown here even when no owned weapon matched.
                            newOrRecycled.modelView.rarity.gameObject.SetActive(true);
                        }
                        else if ( (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["mercenary_id"] != -1 )
                        {
                            mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate(PersistentDatasManager.Mercenary Item)
                            {
                                return Item.ID == (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["mercenary_id"];
                            });
                            
                            if ( mercenary != null)
                            {
                                newOrRecycled.modelView.title.text = LocalizationManager.GetTermTranslation( "Mercenaries/merc_name_" + mercenary.characterID.ToString("D2"));
                                newOrRecycled.modelView.rarity.gameObject.SetActive(true);
                                mercTemplate = Singleton<CharacterManager>.Instance.characters.Find(delegate(CharacterManager.Character Item)
                                {
                                    return Item.merc_id == mercenary.characterID;
                                });
                                
                                newOrRecycled.modelView.rarity.text     = Utility.rarityLetter[mercTemplate.merc_rarity-1];
                            }
                        }
                        else
                        {
                            newOrRecycled.modelView.rarity.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocAccept;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonAcceptColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonAcceptGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonAcceptStrokeColor;
                        
                        newOrRecycled.modelView.rarity.gameObject.SetActive(false);
                    }

                    // Every PVP message gets the PVP icon, whatever the sender.
                    newOrRecycled.modelView.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["PVP"]);

                    // When rewards is an object, only its first entry is used, and it replaces any
                    // weapon or mercenary title set above. The title becomes the localized key
                    // plus " x" and the value, so a value of 50 ends in " x50".
                    if ( Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"].Type == CotcSdk.Bundle.DataType.Object )
                    {
                        foreach ( KeyValuePair<string,CotcSdk.Bundle> keyValue in Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"].AsDictionary() )
                        {
                            newOrRecycled.modelView.title.text  = LocalizationManager.GetTermTranslation(keyValue.Key)+ " x"+ (String)keyValue.Value;
                            break;
                        }
                    }
                    
                }
                else
                {
                    // Every remaining type is drawn as news, with no rarity and the news icon.
                    newOrRecycled.modelView.rarity.gameObject.SetActive(false);

                    // A link containing "http" wins over rewards and gives the Read style.
                    // A missing link reads as an empty link.
                    if ( Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["link"].AsString("").Contains("http") )
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocRead;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonReadColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonReadGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonReadStrokeColor;
                    }
                    else if ( Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["rewards"].Type == CotcSdk.Bundle.DataType.Object )
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocAccept;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonAcceptColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonAcceptGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonAcceptStrokeColor;
                                                
                    }
                    else
                    {
                        newOrRecycled.modelView.buttonText.text = _Params.buttonTextLocRead;
                        
                        newOrRecycled.modelView.baseButton.color         = _Params.buttonReadColor;
                        newOrRecycled.modelView.baseButtonGradient.color = _Params.buttonReadGradientColor;
                        newOrRecycled.modelView.strokeButton.color       = _Params.buttonReadStrokeColor;
                    }
                    
                    
                    newOrRecycled.modelView.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(_Params.picto_filter_names["NEWS"]);
                    
                    // The title key is News/ followed by the message's title field, and it is
                    // written whichever style was chosen above.
                    newOrRecycled.modelView.title.text = LocalizationManager.GetTermTranslation("News/"+Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["title"]);
                }
                

                // The sender label key is UI/ followed by the from field, for example
                // UI/REWARD_ORIGIN_05.
                newOrRecycled.modelView.fromText.text     = LocalizationManager.GetTermTranslation( "UI/"+msgFrom );

                // startDateTime is read as a long Unix time and converted with
                // Utility.FromUnixTime.
                long currentDateToUnix  = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[iMsg]["startDateTime"];
                    
                DateTime dateTime = Utility.FromUnixTime(currentDateToUnix);
                
                
                // French system language gives day/month/year; every other language gives
                // month/day/year. Parts are not zero-padded, so day 5 of month 3 starts with 5/3/
                // in French and 3/5/ elsewhere.
                if ( Application.systemLanguage == SystemLanguage.French )  //!\ Hardcoded
                    newOrRecycled.modelView.DateTime.text  = $"{dateTime.Day}/{dateTime.Month}/{dateTime.Year}";
                else
                    newOrRecycled.modelView.DateTime.text  = $"{dateTime.Month}/{dateTime.Day}/{dateTime.Year}";
                    
                // Re-enables the button and its animator hidden near the top, now that all fields
                // are written.
                newOrRecycled.modelView.Button.gameObject.SetActive(true);
                newOrRecycled.modelView.Button.animator.enabled = true;
            }
        }
        


		// Use this for initialization
		void Start()
        {
            // Only creates the adapter; it stays unconfigured until Init passes the parameters.
            _Adapter = new InternalInboxScrollRectAdapter();
        }

        void OnDestroy()
        {
            // The null check covers the case where Start never ran.
            if (_Adapter != null)
                _Adapter.Dispose();
        }

        /// <summary>
        /// Only the first call acts: it configures the adapter with adapterParams, then resolves
        /// the button labels; later calls just keep the flag set.
        /// </summary>
        public void Init()
        {
            if ( ! alreadyInit)
            {
                _Adapter.Init(adapterParams);
                adapterParams.Init();
            }
            
            alreadyInit = true;
        }

        /// <summary>
        /// Clears and refills the same data list object instead of assigning a new one, then sets
        /// the adapter's item count to the new length so rows match the entries.
        /// </summary>
        public void OnReceivedNewModels(List<sInboxDatas> inboxMessages)
        {

            adapterParams.data.Clear();
            adapterParams.data.AddRange(inboxMessages);
            
            _Adapter.ChangeItemCountTo(adapterParams.data.Count);
        }

        /// <summary>
        /// Asks the adapter to recompute after the scroll view's size changed; the item data is
        /// left as it is.
        /// </summary>
        public void ForceRefresh()
        {
            _Adapter.NotifyScrollViewSizeChanged();
        }
    }
}
