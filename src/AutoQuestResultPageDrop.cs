/*
 * Builds the auto-quest result screen as a list of models handed to a scroll-rect adapter, instead
 * of filling fixed slots. Enter creates the shared questDropModels list, seeds it with a hidden
 * raid boss entry, and runs the base page. A coroutine then waits three frames before initialising
 * the adapter and passing it the list. The overridden Display methods append models; the merc and
 * weapon drop methods split their entries into models of at most five. ComeFromRaidBossDiscovered
 * reveals the raid boss entry, resends the list and sets the end buttons. Two popup methods show
 * the details of one weapon or one character in shared fields.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BraneBex.QuestDrop;

namespace BraneBex
{
	/// <summary>
	/// Keeps the base result flow but turns each display step into a model added to
	/// questDropModels, so the adapter can draw it later.
	/// </summary>
	public class AutoQuestResultPageDrop : QuestResultPageDrop
	{
        // Loot management
        public GameObject lootContainer;
        public GameObject achievementContainer;

        public GameObject prefabMercQuestDrop;
        public GameObject prefabWeaponQuestDrop;

        public Transform questDropContainer;

        public TMP_Text nbQuest;
        public TMP_Text nbQuestWin;
        public TMP_Text nbQuestTotal;

        // popup weapon
        public GameObject popupWeaponDetails;
        public TMP_Text weaponName;
        public Text weaponAtk;
        public Text weaponHP;
        public Text spd;
        public GameObject spdNode;
        public ButtonWeaponList iconWeapon;
        public ButtonCharacterList iconCharacter;

        public QuestResultDropScrollRectAdapter scrollAdapter;
        /// <summary>
        /// Shared list of every entry for the adapter, in display order. It is rebuilt on each
        /// Enter, and index 0 is always the raid boss entry.
        /// </summary>
        private List<BaseModel> questDropModels;
        /// <summary>
        /// Kept so that ComeFromRaidBossDiscovered can resize and show the same instance that
        /// already sits in the list, without inserting a new one.
        /// </summary>
        private RaidBossModel raidBossModel;
        
        public override void Awake()
        {
            // nameID is set before base.Awake so that the base class sees this page's own type
            // name.
            nameID = typeof(AutoQuestResultPageDrop).Name;
            base.Awake();
        }

        public override void Enter()
        {
            // Create new modele for all items
            questDropModels = new List<BaseModel>();

            // The raid boss entry is added first with zero size and hidden. It holds its place at
            // the top, and later it only needs to be made visible.
            raidBossModel = new RaidBossModel();
            raidBossModel.visualSize = 0;
            raidBossModel.isVisible = false;
            raidBossModel.callback = GotoRaid;
            questDropModels.Add(raidBossModel);

            // The list and raid boss model must exist before base.Enter, so that any Display
            // override reached from it has a list to append to.
            base.Enter();
            popupWeaponDetails.SetActive(false);

            Singleton<MenuManager>.Instance.HideLoadingSprite();
            StartCoroutine(CreateList());
        }

        protected override void EnterInit()
        {
            base.EnterInit();
        }

        /// <summary>
        /// Init runs only after three frames have passed. OnReceivedNewModels then gets whatever
        /// the list holds at that point.
        /// </summary>
        public IEnumerator CreateList()
        {
            yield return null;
            yield return null;
            yield return null;
            scrollAdapter.Init();

            scrollAdapter.OnReceivedNewModels(questDropModels);
        }

        // Methods

        protected override void DisplayCrownResult()
        {
            base.DisplayCrownResult();

            // Display Crown
            VictoriesModel model = new VictoriesModel();

            // Every model's visualSize follows this rule: the prefab's width when the scroll rect
            // is horizontal, otherwise its height.
            model.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.victoriesPrefab.rect.width : scrollAdapter.adapterParams.victoriesPrefab.rect.height;

            questDropModels.Add(model);
        }

        protected override void DisplayMercenaries()
        {
            base.DisplayMercenaries();
        }

        /// <summary>
        /// The method does two jobs. Called with a null slot, it only queues a LootCurrenciesModel
        /// whose action points back here. Called again with a real slot through that action, it
        /// hands the slot to the base method.
        /// </summary>
        protected override void DisplayLoots(GameObject _slotLoots, int max)
        {
            if(_slotLoots == null)
            {
                // Create Loots
                LootCurrenciesModel model = new LootCurrenciesModel();

                model.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootCurrenciesPrefab.rect.width : scrollAdapter.adapterParams.lootCurrenciesPrefab.rect.height;
                
                model.action = DisplayLoots;                

                questDropModels.Add(model);
            }
            else
            {
                // The incoming max is ignored; the slot's own child count is used as the limit
                // instead.
                base.DisplayLoots(_slotLoots, _slotLoots.transform.childCount);
            }

        }

        // Display Achievements
        protected override void DisplayAchievements(GameObject _slotAchievements)
        {            
            // The passed slot is not used here. A MissionsModel is queued only when the triggered
            // achievements exist and hold at least one entry; a null or empty set adds nothing.
            if (Singleton<QuestManager>.Instance.mAchievementsTriggered != null)
            {
                int nbAchievements = Singleton<QuestManager>.Instance.mAchievementsTriggered.AsArray().Count;

                if (nbAchievements == 0)
                    return;

                MissionsModel model = new MissionsModel();

                model.action = DisplayAchievementsOverride;
                model.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.missionsPrefab.rect.width : scrollAdapter.adapterParams.missionsPrefab.rect.height;

                questDropModels.Add(model);
            }
        }

        /// <summary>
        /// achievementTitle is set before the base call, so the base display works on the tile that
        /// the adapter supplied with the slot.
        /// </summary>
        protected void DisplayAchievementsOverride(GameObject _slotAchievements, GameObject _achievementTile)
        {
            achievementTitle = _achievementTile;
            base.DisplayAchievements(_slotAchievements);
        }


        // Quests Drops
        protected override void DisplayQuestDrop()
        {
            // Quest drops are listed only when three things hold: a quest drop event exists, the
            // quest was won (or was an auto quest with at least one win), and the loot's
            // questDropID equals the event's "event_id".
            if (Singleton<EventManager>.Instance.mQuestDropEvent != null)
            {
                if (Singleton<QuestManager>.Instance.mActualQuest.haveWin || (Singleton<QuestManager>.Instance.mActualQuest.autoQuest == 1 && Singleton<QuestManager>.Instance.mActualQuest.nbQuestWin > 0))
                {
                    if ((Bundle)Singleton<QuestManager>.Instance.mActualQuestLoots.questDropID == Singleton<EventManager>.Instance.mQuestDropEvent["event_id"])
                    {
                        // Quest Drop MERC
                        if (Singleton<QuestManager>.Instance.mActualQuestLoots.dropMercID != null)
                        {
                            LootMercDropModel LootMercDropModel = new LootMercDropModel();

                            LootMercDropModel.datas = new List<CharacterScrollRectAdapter.sCharacterDatas>();

                            //geting amount of push on the page me need && clamp by max displayed
                            int nbPagePush = (int)System.Math.Ceiling(Singleton<QuestManager>.Instance.mActualQuestLoots.dropMercID.Count / 5f);
                            // Example: 7 merc IDs give ceil(7/5) = 2 pages, so nbEltMax is 10.
                            // Indices 7 to 9 fall past the list and add nothing.
                            int nbEltAvailable = Singleton<QuestManager>.Instance.mActualQuestLoots.dropMercID.Count;
                            int nbEltMax = nbPagePush * (int)(5);

                            LootMercDropModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootMercDropPrefab.rect.width : scrollAdapter.adapterParams.lootMercDropPrefab.rect.height;

                            for (int i = 0; i < nbEltMax; i++)
                            {
                                if (i < nbEltAvailable)
                                {
                                    int mercID = Singleton<QuestManager>.Instance.mActualQuestLoots.dropMercID[i];

                                    // An ID of -1 is skipped but still uses up its index. A model
                                    // can therefore end up with fewer entries than its page of
                                    // IDs.
                                    if (mercID != -1)
                                    {
                                        CharacterScrollRectAdapter.sCharacterDatas data = new CharacterScrollRectAdapter.sCharacterDatas();

                                        data.mercenary = null;
                                        data.globalCharacter = Singleton<CharacterManager>.Instance.characters.Find(delegate (CharacterManager.Character Item)
                                        {
                                            return Item.merc_id == mercID;
                                        });
                                        data.makeItActive = true;
                                        data.isSelected = false;
                                        data.matchSkillsNumber = 0;
                                        data.teamID = -1;
                                        data.userWeapon = null;

                                        LootMercDropModel.datas.Add(data);
                                    }
                                }

                                if (LootMercDropModel.datas.Count > 0)
                                {
                                    // A model is flushed once it holds 5 entries, or at the last
                                    // index. With 7 valid IDs, the first model is flushed at i = 4
                                    // with 5 entries and the second at i = 9 with 2. The fresh
                                    // model made after the last flush is dropped.
                                    if (LootMercDropModel.datas.Count % 5 == 0 || i == nbEltMax - 1)
                                    {
                                        questDropModels.Add(LootMercDropModel);
                                        LootMercDropModel = new LootMercDropModel();

                                        LootMercDropModel.datas = new List<CharacterScrollRectAdapter.sCharacterDatas>();

                                        LootMercDropModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootMercDropPrefab.rect.width : scrollAdapter.adapterParams.lootMercDropPrefab.rect.height;
                                    }
                                }
                            }
                        }

                        // Quest Drop Weapon
                        if (Singleton<QuestManager>.Instance.mActualQuestLoots.dropWeaponID == null)
                            return;

                        // Weapon drops are grouped into models of five in the same way as merc
                        // drops. A null weapon list ends the whole method here, after any merc
                        // models have been added.
                        LootWeaponDropModel LootWeaponDropModel = new LootWeaponDropModel();

                        LootWeaponDropModel.datas = new List<WeaponScrollRectAdapter.sWeaponDatas>();

                        //geting amount of push on the page me need && clamp by max displayed
                        int nbPageSlotsPush = (int)System.Math.Ceiling(Singleton<QuestManager>.Instance.mActualQuestLoots.dropWeaponID.Count / 5f);
                        int nbEltAvailableSlots = Singleton<QuestManager>.Instance.mActualQuestLoots.dropWeaponID.Count;
                        int nbEltMaxSlots = nbPageSlotsPush * (int)(5);

                        LootWeaponDropModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootWeaponDropPrefab.rect.width : scrollAdapter.adapterParams.lootWeaponDropPrefab.rect.height;

                        for (int i = 0; i < nbEltMaxSlots; i++)
                        {
                            if (i < nbEltAvailableSlots)
                            {
                                int weaponID = Singleton<QuestManager>.Instance.mActualQuestLoots.dropWeaponID[i];

                                if (weaponID != -1)
                                {
                                    WeaponScrollRectAdapter.sWeaponDatas data = new WeaponScrollRectAdapter.sWeaponDatas();

                                    data.userWeapon = null;
                                    data.globalWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(delegate (WeaponsManager.Weapon Item)
                                    {
                                        return Item.weapon_id == weaponID;
                                    });
                                    data.makeItActive = true;
                                    data.isSelected = false;
                                    data.matchSkillsNumber = 0;
                                    data.ownerID = -1;
                                    data.buttonState = 9;

                                    LootWeaponDropModel.datas.Add(data);
                                }
                            }

                            if (LootWeaponDropModel.datas.Count > 0)
                            {
                                if (LootWeaponDropModel.datas.Count % 5 == 0 || i == nbEltMaxSlots - 1)
                                {
                                    questDropModels.Add(LootWeaponDropModel);
                                    LootWeaponDropModel = new LootWeaponDropModel();

                                    LootWeaponDropModel.datas = new List<WeaponScrollRectAdapter.sWeaponDatas>();

                                    LootWeaponDropModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootWeaponDropPrefab.rect.width : scrollAdapter.adapterParams.lootWeaponDropPrefab.rect.height;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups the quest's looted weapons into models of up to five entries, using the same
        /// paging and flushing as DisplayQuestDrop. Each entry also carries its bonus total in
        /// oneMore, at the same index as in datas.
        /// </summary>
        protected override void DisplayWeaponsLoot()
        {
            if (Singleton<QuestManager>.Instance.mActualQuestLoots.weaponIDs == null)
                return;

            LootWeaponQuestModel LootWeaponQuestModel = new LootWeaponQuestModel();

            LootWeaponQuestModel.datas = new List<WeaponScrollRectAdapter.sWeaponDatas>();
            LootWeaponQuestModel.oneMore = new List<int>();

            //geting amount of push on the page me need && clamp by max displayed
            int nbPagePush = (int)System.Math.Ceiling(Singleton<QuestManager>.Instance.mActualQuestLoots.weaponIDs.Count / 5f);
            int nbEltAvailable = Singleton<QuestManager>.Instance.mActualQuestLoots.weaponIDs.Count;
            int nbEltMax = nbPagePush * (int)(5);

            LootWeaponQuestModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootWeaponQuestPrefab.rect.width : scrollAdapter.adapterParams.lootWeaponQuestPrefab.rect.height;

            for (int i = 0; i < nbEltMax; i++)
            {
                if (i < nbEltAvailable)
                {
                    int weaponID = Singleton<QuestManager>.Instance.mActualQuestLoots.weaponIDs[i];
                    // oneMoreATKs and oneMoreHPs are read before the -1 check. Both must have at
                    // least as many entries as weaponIDs.
                    int oneMore = Singleton<QuestManager>.Instance.mActualQuestLoots.oneMoreATKs[i] + Singleton<QuestManager>.Instance.mActualQuestLoots.oneMoreHPs[i];

                    if (weaponID != -1)
                    {
                        WeaponScrollRectAdapter.sWeaponDatas data = new WeaponScrollRectAdapter.sWeaponDatas();

                        data.userWeapon = null;
                        data.globalWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(delegate (WeaponsManager.Weapon Item)
                        {
                            return Item.weapon_id == weaponID;
                        });
                        data.makeItActive = true;
                        data.isSelected = false;
                        data.matchSkillsNumber = 0;
                        data.ownerID = -1;
                        data.buttonState = 9;

                        LootWeaponQuestModel.datas.Add(data);
                        // datas and oneMore are only added to together, so their indices always
                        // match within one model.
                        LootWeaponQuestModel.oneMore.Add(oneMore);
                    }
                }

                if (LootWeaponQuestModel.datas.Count > 0)
                {
                    if (LootWeaponQuestModel.datas.Count % 5 == 0 || i == nbEltMax - 1)
                    {
                        questDropModels.Add(LootWeaponQuestModel);
                        LootWeaponQuestModel = new LootWeaponQuestModel();

                        LootWeaponQuestModel.datas = new List<WeaponScrollRectAdapter.sWeaponDatas>();
                        LootWeaponQuestModel.oneMore = new List<int>();

                        LootWeaponQuestModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.lootWeaponQuestPrefab.rect.width : scrollAdapter.adapterParams.lootWeaponQuestPrefab.rect.height;
                    }
                }
            }
        }

        /// <summary>
        /// Reveals one dropped weapon per call. It shows the icon and FX and hides the chest of
        /// slot currentWeaponDropped, and may flag the evaluation popup. It then waits one frame,
        /// shows the "+N" bonus and records the weapon as seen. IsReady is false between these
        /// steps.
        /// </summary>
        public override IEnumerator ShowWeapon()
        {
            weaponsLoot[currentWeaponDropped].icon.gameObject.SetActive(true);
            weaponsLootFX[currentWeaponDropped].SetActive(true);
            chestRewards[currentWeaponDropped].SetActive(false);

            // Rarity Fx
            int rarity = 1;
            // Rarity stays 1 when the slot has no global weapon.
            if (weaponsLoot[currentWeaponDropped].globalWeapon != null)
            {
                rarity = Utility.rarityMapping[weaponsLoot[currentWeaponDropped].globalWeapon.weapon_rarity];
            }

            // The evaluation popup is flagged only for rarity 4, once the tutorial has reached
            // pet_temple_conversion and the player is level 10 or higher.
            if (rarity == (int)Utility.Rarity.e_Rarity_4 &&
                (int)TutorialManager.GetStep() >= (int)TutorialManager.eTUTO_STEP.pet_temple_conversion &&
                Singleton<PersistentDatasManager>.Instance.mUserConfig.level >= 10)
            {
                Singleton<GameManager>.Instance.willShowPopupEval = true;
            }

            IsReady = false;

            yield return null;

            int lootWeaponID = -1;
            int oneMoreATK = 0;
            int oneMoreHP = 0;

            // When the index lies past questDescription, lootWeaponID stays -1, no bonus text is
            // changed and nothing is marked as seen.
            if (currentWeaponDropped < Singleton<QuestManager>.Instance.mActualQuest.questDescription.Count)
            {
                lootWeaponID = Singleton<QuestManager>.Instance.mActualQuest.questDescription[currentWeaponDropped].lootWeaponID;
                oneMoreATK = Singleton<QuestManager>.Instance.mActualQuest.questDescription[currentWeaponDropped].oneMoreATK;
                oneMoreHP = Singleton<QuestManager>.Instance.mActualQuest.questDescription[currentWeaponDropped].oneMoreHP;

                if (weaponsLoot[currentWeaponDropped].oneMoreFeatureText != null)
                {
                    int oneMore = oneMoreATK + oneMoreHP;
                    if (oneMore > 0)
                    {
                        weaponsLoot[currentWeaponDropped].oneMoreFeatureText.gameObject.SetActive(true);
                        // Example: oneMoreATK 2 and oneMoreHP 1 display "+3". A total of 0 or less
                        // hides the text.
                        weaponsLoot[currentWeaponDropped].oneMoreFeatureText.text = "+" + oneMore;
                    }
                    else
                    {
                        weaponsLoot[currentWeaponDropped].oneMoreFeatureText.gameObject.SetActive(false);
                    }                    
                }
            }


            // The counter moves on after reading this slot's data, so the next call handles the
            // next slot.
            currentWeaponDropped++;

            // A weapon ID is added to the seen list at most once, and -1 is never added.
            if (Singleton<QuestManager>.Instance.mWeaponsSeen != null &&
                !Singleton<QuestManager>.Instance.mWeaponsSeen.Contains(lootWeaponID) &&
                lootWeaponID != -1)
            {
                Singleton<QuestManager>.Instance.mWeaponsSeen.Add(lootWeaponID);
            }

            IsReady = true;
        }

        /// <summary>
        /// The weapon and character popups share the same name, attack and HP fields. Here the
        /// speed row and the character icon are hidden.
        /// </summary>
        public void ShowPopupWeapon(WeaponsManager.Weapon weapon)
        {
            popupWeaponDetails.SetActive(true);

            iconWeapon.UpdateInfos(weapon, false, false, (int)Utility.ButtonWeaponStates.NoneClickable);
            iconWeapon.canPress = false;

            // Term keys use a two-digit ID, so weapon_id 7 reads "Weapons/weapon_name_07".
            weaponName.text = I2.Loc.LocalizationManager.GetTermTranslation("Weapons/weapon_name_" + weapon.weapon_id.ToString("D2"));
            weaponAtk.text = string.Empty + weapon.weapon_atk;
            weaponHP.text = string.Empty + weapon.weapon_hp;

            spdNode.SetActive(false);

            iconCharacter.gameObject.SetActive(false);
            iconWeapon.gameObject.SetActive(true);
        }

        public void ShowPopupCharacter(CharacterManager.Character character)
        {
            popupWeaponDetails.SetActive(true);

            iconCharacter.UpdateInfos(character, false, false, true, true, false, (int)Utility.ButtonCharacterStates.ReadOnly);
            iconWeapon.canPress = false;

            // merc_id 12 gives the term "Mercenaries/merc_name_12". Speed is shown only in this
            // character popup.
            weaponName.text = I2.Loc.LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));
            weaponAtk.text = string.Empty + character.merc_base_atk;
            weaponHP.text = string.Empty + character.merc_base_hp;
            spd.text = string.Empty + character.merc_base_spd;

            spdNode.gameObject.SetActive(true);

            iconCharacter.gameObject.SetActive(true);
            iconWeapon.gameObject.SetActive(false);
        }

        /// <summary>
        /// The raid boss entry is shown only when a raid boss event and config exist with state 1,
        /// the quest loot has a raid boss ID above 0, and the quest was won or auto-won at least
        /// once. The whole list is then resent so the adapter picks up the new size.
        /// </summary>
        public override void ComeFromRaidBossDiscovered()
        {
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossConfig != null && Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"].AsInt(0) == 1)
            {
                if (Singleton<QuestManager>.Instance.mActualQuestLoots.lootRaidBossID > 0)
                {
                    if (Singleton<QuestManager>.Instance.mActualQuest.haveWin || (Singleton<QuestManager>.Instance.mActualQuest.autoQuest == 1 && Singleton<QuestManager>.Instance.mActualQuest.nbQuestWin > 0))
                    {
                        raidBossModel.visualSize = scrollAdapter.adapterParams.scrollRect.horizontal ? scrollAdapter.adapterParams.raidBossButtonPrefab.rect.width : scrollAdapter.adapterParams.raidBossButtonPrefab.rect.height;
                        raidBossModel.isVisible = true;    
                                                   
                        scrollAdapter.OnReceivedNewModels(questDropModels);
                    }
                }
            }

            contextualTuto.gameObject.SetActive(false);
            contextualTuto2.gameObject.SetActive(false);
            doneButton.SetActive(true);
            replayButton.SetActive(true);

            // Retry is shown only for a manual quest that was lost. Restart, Done and Replay are
            // always shown.
            if(Singleton<QuestManager>.Instance.mActualQuest.autoQuest == 0)
            {
                if (!Singleton<QuestManager>.Instance.mActualQuest.haveWin)
                {
                    retryButton.SetActive(true);
                    restartButton.SetActive(true);
                }
                else
                {
                    retryButton.SetActive(false);
                    restartButton.SetActive(true);
                }
            }
            else
            {
                retryButton.SetActive(false);
                restartButton.SetActive(true);
            }
        }

        /// <summary>
        /// Scene name for this page.
        /// </summary>
        public static string scene = "Page_AUTO_QUEST_DROP_RESULT";
	}
}
