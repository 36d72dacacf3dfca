/*
 * Builds the Tower Gates pre-fight pages and two tutorial helpers. TowerGatesSelectTeam keeps a
 * five-slot team in static fields. On entry it seeds that team from TowerGatesManager's "team"
 * config and greys list entries that break the cost cap or the uniqueness rule. ConfirmTeam sends
 * the team through the "towerGates_selectMercenaries" batch and, on code 200, stores the returned
 * config and opens TowerGatesSelectFriend. That page loads a random ally list, turns each ally
 * bundle into scroll-adapter rows in a coroutine, and its back action returns to team selection.
 * FightSkillTuto shows one skill-family icon at a time, and MultiContextualTutorial loads a
 * tutorial prefab from Resources and later destroys it, notifying a listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Fabric.Crashlytics;
using I2.Loc;

namespace BraneBex {
    /// <summary>
    /// Page listing random allies for Tower Gates, filled from
    /// TowerGatesManager.mTowerGatesRandomAllies once LoadAlliesRandomList reports success.
    /// </summary>
    public class TowerGatesSelectFriend : Page {
        public static string scene = "Page_TOWER_GATES_SELECT_FRIEND";
        
        /// <summary>
        /// ScrollToTop resets this container's local y to 0.
        /// </summary>
        public Transform scrollListContainer;
        public TowerGatesFriendsScrollRectAdapter scrollRectAdapter;
        public GameObject line_Friend_prefab;
        /// <summary>
        /// CreateList wires this slot's OpenPlayerInfos as the adapter's icon-click handler.
        /// </summary>
        public PlayerInfosSlot popupInfosPlayer;

        /// <summary>
        /// Shows how many allies were loaded; nbMaxAllies shows the ally slot cap.
        /// </summary>
        public Text nbAllies;
        public Text nbMaxAllies;

        public override void Awake() {
            nameID = GetType().Name;
            
            base.Awake();
            
            // Children are copied into an array first so the foreach over the content transform
            // never runs while the hierarchy is being changed.
            Transform[] t = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
            int i = 0;
            foreach (Transform child in scrollRectAdapter.adapterParams.content.transform) {
                t[i++] = child;
            }
            // DetachChildren empties the content at once, while Destroy only takes effect at the
            // end of the frame, so the adapter starts with no leftover rows.
            scrollRectAdapter.adapterParams.content.transform.DetachChildren();
            for (int j = 0; j < i; ++j) {
                Destroy(t[j].gameObject);
                t[j] = null;
            }
        }
        public override void Leave() {
            base.Leave();
        }
        public override void Enter() {
            base.Enter();

            // A slot count of 0 is treated as unset and shown as 15; any other value, e.g. 20, is
            // shown unchanged.
            int nbMax = Singleton<PersistentDatasManager>.Instance.mUserConfig.allies_tg_slots;
            if (nbMax == 0) {
                nbMax = 15;
            }
            nbMaxAllies.text = "" + nbMax;

            // Rows are built only when loading succeeds; on failure the list is left as it was.
            Singleton<TowerGatesManager>.Instance.LoadAlliesRandomList((bool success) => {
                if (success) {
                    StartCoroutine(CreateList());
                }
            });
        }
        public override void UpdateContent() {
            base.UpdateContent();
        }

        /// <summary>
        /// Turns each ally bundle into one sFriendsDatas row, applying a default for each missing
        /// field, then hands the whole list to the adapter in one call.
        /// </summary>
        public IEnumerator CreateList () {

            DateTime timeStart = DateTime.UtcNow;
            
            int nbFriendsCpt = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies.Count;
            nbAllies.text = "" + nbFriendsCpt;
            List<TowerGatesFriendsScrollRectAdapter.sFriendsDatas> datas = new List<TowerGatesFriendsScrollRectAdapter.sFriendsDatas>();
            TowerGatesFriendsScrollRectAdapter.sFriendsDatas data = null;
            for (int i = 0; i < nbFriendsCpt; ++i) {
                // A missing customId becomes "" and a missing leader characterID becomes 1.
                string customId = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["customId"].AsString("");
                int characterID = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["leader"]["characterID"].AsInt(1);
                
                data = new TowerGatesFriendsScrollRectAdapter.sFriendsDatas();
                data.allyCode = customId;
                // The character is looked up by merc_id and may be null when no character matches.
                data.character = Singleton<CharacterManager>.Instance.characters.Find(delegate (CharacterManager.Character Item) {
                    return (Item.merc_id == characterID);
                });
                // Unlike the neighbouring fields, leader level is cast directly, with no default
                // value.
                data.leaderLevel = (int)Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["leader"]["level"];
                data.friendName = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["displayName"].AsString("Guest");
                data.friendRank = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["level"].AsString("1");
                data.gamerId = Singleton<TowerGatesManager>.Instance.mTowerGatesRandomAllies[i]["gamerId"].AsString("123456");
                // Stays zero unless the config's friendsPicks array holds an entry with this
                // ally's customId.
                data.nextPick = TimeSpan.Zero;

                if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("friendsPicks")) {
                    Bundle bundle = Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["friendsPicks"].AsArray().Find(delegate (Bundle item) {
                        return (item["customId"].AsString(null) == customId);
                    });
                    if (bundle != null) {
                        // Wait time is the entry's nextPick minus the current server time, both
                        // converted from unix time. A nextPick later than server time gives a
                        // positive TimeSpan, and an earlier one gives a negative TimeSpan.
                        data.nextPick = Utility.FromUnixTime(bundle["nextPick"].AsLong(0)) - Utility.FromUnixTime(Singleton<GameManager>.Instance.mServerTime);
                    }
                }
                datas.Add(data);
            }

            // All rows are built before these three frame waits, so the adapter is set up only
            // after they pass.
            yield return null;
            yield return null;
            yield return null;

            // Init comes first, then the click handler, then the models; the handler is in place
            // before any row receives data.
            scrollRectAdapter.Init();
            scrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;
            

            scrollRectAdapter.OnReceivedNewModels(datas);
        }

        /// <summary>
        /// Keeps x, sets y to 0; z also becomes 0 because the vector starts at zero.
        /// </summary>
        public void ScrollToTop () {
            Vector3 posInit = new Vector3();
            posInit.x = scrollListContainer.localPosition.x;
            posInit.y = 0;

            scrollListContainer.localPosition = posInit;
        }

        public void GotoBuySlots() {
            // The static section is set before ShowMenu so the buy menu can open on upgrades.
            BuyPackMenu.sectionToDisplay = BuyPackMenu.eSECTION.UPGRADES;

            Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
        }

        public override void BackTrigger() {
            // Ignored while the page is not ready or is locked; otherwise returns to team
            // selection.
            if (!isReady || isLocked()) return;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesSelectTeam).Name);
        }
    }
    /// <summary>
    /// Team selection page: up to five owned mercenaries, checked against a total cost cap and a
    /// rule that bars two evolutions of one character.
    /// </summary>
    public class TowerGatesSelectTeam : CharactersListBaseMenu {
        public const string scene = "Page_TOWER_GATES_SELECT_TEAM";

        /// <summary>
        /// Static so the team survives leaving the page, e.g. a trip to character details and back.
        /// -1 marks an empty slot. Slot 0 must be filled before ConfirmTeam sends the team.
        /// </summary>
        private static int[] mercenaryIDs = new int[] { -1, -1, -1, -1, -1 };
        /// <summary>
        /// Count of filled slots. Add, remove, clear and Enter update it, and the full-team checks
        /// compare it with 5.
        /// </summary>
        private static int index = 0;

        /// <summary>
        /// One widget per slot, at the same index as mercenaryIDs; RefreshTeamCost reads each
        /// widget's globalCharacter cost.
        /// </summary>
        public ButtonCharacterList[] teamMercenaries;

        public TMP_Text teamCost;
        public TMP_Text teamCostMax;
        public GameObject animMaxTeamCost;

        public Button buttonDone;

        public override void Awake() {
            nameID = GetType().Name;
            
            base.Awake();
            // Enter copies this state to CharBoxMenu.menuStateCharactersList.
            menuState = 20;
        }

        public override void Enter() {
            base.Enter();
            
            CharBoxMenu.menuStateCharactersList = menuState;

            // The team is rebuilt from server config except when returning from character details,
            // where the static slots are kept as they were.
            if (Singleton<MenuManager>.Instance.LastMenu != MenuManager.CHARACTER_DETAILS_MENU && Singleton<TowerGatesManager>.Instance.mTowerGatesConfig != null) {
                index = 0;
                int cpt = 0;
                int mercID = 0;
                // Only team entries the user still owns are kept, packed from slot 0. E.g. team
                // [7, 99, 12] with 99 not owned gives [7, 12, -1, -1, -1] and index 2.
                if (Singleton<TowerGatesManager>.Instance.mTowerGatesConfig.Has("team")) {
                    foreach (Bundle item in Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["team"].AsArray()) {
                        mercID = item["ID"].AsInt(0);
                        PersistentDatasManager.Mercenary mercunit = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate (PersistentDatasManager.Mercenary Item) {
                            return (Item.ID == mercID);
                        });
                        if (mercunit != null) {
                            index++;
                            mercenaryIDs[cpt++] = mercID;
                        }
                    }
                }
                while (cpt < mercenaryIDs.Length) {
                    mercenaryIDs[cpt++] = -1;
                }
            }

            // The cap falls back to 20 when max_team_cost has no value.
            teamCostMax.text = "" + Singleton<PersistentDatasManager>.Instance.mUserProperties["max_team_cost"].AsInt(20);
            animMaxTeamCost.SetActive(false);
            // false: slot widgets and list flags are updated without forcing a scroll-list refresh
            // here.
            UpdateMercenariesInfos(false);
        }
        public override void Leave() {
            base.Leave();

            // Clears every slot widget; the static IDs are kept.
            for (int i = 0; i < teamMercenaries.Length; ++i) {
                teamMercenaries[i].ResetInfos();
            }
        }
        /// <summary>
        /// After the base list is built, a full team greys every other entry. Otherwise entries are
        /// marked from the team and then filtered by cost and by evolution uniqueness.
        /// </summary>
        public override IEnumerator CreateList() {
                yield return StartCoroutine(base.CreateList());
            
            int nbMercInTeam = 0;
            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                if (mercenaryIDs[i] != -1) {
                    nbMercInTeam++;
                }
            }
            // Two frame waits happen before greying, only in the full-team case.
            if (nbMercInTeam == 5) {
                yield return null;
                yield return null;
                InactiveAllUnSelected();
                RefreshTeamCost();
            }
            else {
                RefreshTeamCost();
        
                for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i) {
                    for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j) {
                        CharacterScrollRectAdapter.sCharacterDatas item = scrollAdapter.adapterParams.data[i][j];

                        // isSelected is reset for every entry; makeItActive is only ever raised
                        // here, never lowered.
                        item.isSelected = false;

                        for (int k = 0; k < mercenaryIDs.Length; ++k) {
                            if (mercenaryIDs[k] == item.mercenary.ID && item.mercenary.ID != -1) {
                                item.makeItActive = true;
                                item.isSelected = true;
                                break;
                            }
                        }
                    }
                }

                // No forced refresh here; RefreshTeamCost above has already refreshed the adapter.
                InactiveAllUnSelectedUniqueMercAndEvo(false);
            }
        }
        /// <summary>
        /// Used when the team is full: every entry is made inactive and unselected except entries
        /// whose mercenary ID is in a slot, then the list redraws.
        /// </summary>
        public void InactiveAllUnSelected() {
            for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i) {
                for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j) {
                    CharacterScrollRectAdapter.sCharacterDatas item = scrollAdapter.adapterParams.data[i][j];
                    item.makeItActive = false;
                    item.isSelected = false;
                    for (int k = 0; k < mercenaryIDs.Length; ++k) {
                        // The ID check keeps empty slots (-1) from matching list entries whose
                        // mercenary ID is also -1.
                        if (mercenaryIDs[k] == item.mercenary.ID && item.mercenary.ID != -1) {
                            item.makeItActive = true;
                            item.isSelected = true;
                        }
                    }
                }
            }
            scrollAdapter.ForceRefresh();
        }

        /// <summary>
        /// Runs only while the team has a free slot. It gathers every evolution character ID of the
        /// team's mercenaries. An entry stays active if it is itself in the team or its character
        /// is not among those IDs. E.g. merc 7 with characterID 3 and GetAllEvoIds(3) = [3, 4]:
        /// another merc with characterID 4 is greyed, while merc 7 stays active and selected.
        /// </summary>
        void InactiveAllUnSelectedUniqueMercAndEvo(bool refreshScrollAdapter) {
            if (index < mercenaryIDs.Length) {
                // The copy keeps -1 entries; entries with ID -1 are skipped below, so those never
                // match.
                List<int> tempMercIds = new List<int>(mercenaryIDs);
                List<int> tempMercCharIds = new List<int>();
                for (int mercIndex = 0; mercIndex < mercenaryIDs.Length; mercIndex++) {
                    PersistentDatasManager.Mercenary mercenary = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate (PersistentDatasManager.Mercenary item) {
                        return item.ID == mercenaryIDs[mercIndex];
                    });
                    if(mercenary != null) {
                        tempMercCharIds.AddRange(Singleton<CharacterManager>.Instance.GetAllEvoIds(mercenary.characterID));
                    }
                }

                for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i) {
                    for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j) {
                        CharacterScrollRectAdapter.sCharacterDatas item = scrollAdapter.adapterParams.data[i][j];
                        if (item.mercenary.ID != -1) {
                            item.makeItActive = tempMercIds.Contains(item.mercenary.ID) || !tempMercCharIds.Contains(item.mercenary.characterID);
                            item.isSelected = tempMercIds.Contains(item.mercenary.ID);
                        }
                    }
                }
                if (refreshScrollAdapter) {
                    scrollAdapter.ForceRefresh();
                }
            }
        }

        /// <summary>
        /// Toggles a mercenary. Returns false when it was already in the team, in which case it is
        /// removed. Otherwise it goes into the first empty slot: [7, -1, 12, -1, -1] plus 5 gives
        /// [7, 5, 12, -1, -1], and index goes from 2 to 3.
        /// </summary>
        public bool AddRemoveMercenaryToTeam(int mercenaryID) {

            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                if (mercenaryIDs[i] == mercenaryID) {
                    RemoveMercenaryToTeam(mercenaryID);
                    return false;
                }
            }
            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                if (mercenaryIDs[i] == -1) {
                    index++;
                    mercenaryIDs[i] = mercenaryID;
                    break;
                }
            }

            // Filling the fifth slot greys every other entry in the list.
            if (index == mercenaryIDs.Length) {
                InactiveAllUnSelected();
            }
            if(index > mercenaryIDs.Length) {
                return false;
            }

            // true: slot widgets update and the list is redrawn.
            UpdateMercenariesInfos(true);

            RefreshTeamCost();
            return true;
        }
        /// <summary>
        /// Clears the first matching slot without moving later slots, so a gap can stay. Removing 7
        /// from [7, 5, 12, -1, -1] leaves slot 0 empty, and ConfirmTeam then asks for a leader.
        /// </summary>
        public void RemoveMercenaryToTeam(int mercenaryID) {
            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                if (mercenaryIDs[i] == mercenaryID) {
                    mercenaryIDs[i] = -1;
                    index--;
                    break;
                }
            }

            // Going from 5 to 4 members must undo the full-team greying. The list's y offset is
            // saved in CharacterManager before the content update.
            if (index == mercenaryIDs.Length - 1) {
                Singleton<CharacterManager>.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
                UpdateContent();
            }

            UpdateMercenariesInfos(true);
        }

        /// <summary>
        /// Syncs each slot widget with its mercenary. An ID no longer found among the user's
        /// mercenaries is cleared to -1. The evolution filter then runs on the list.
        /// </summary>
        void UpdateMercenariesInfos(bool refreshScrollAdapter) {
            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                if (mercenaryIDs[i] == -1) {
                    teamMercenaries[i].gameObject.SetActive(false);
                } else {
                    PersistentDatasManager.Mercenary mercunit = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate (PersistentDatasManager.Mercenary Item) {
                        return (Item.ID == mercenaryIDs[i]);
                    });
                    if (mercunit != null) {
                        teamMercenaries[i].gameObject.SetActive(true);
                        teamMercenaries[i].UpdateInfos(mercunit, false, false, true, true, false, 20);

                        // -1 means no weapon is equipped, so the bonus label is hidden.
                        if (mercunit.userWeaponID != -1) {
                            PersistentDatasManager.Weapon weapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(delegate (PersistentDatasManager.Weapon Item) {
                                return (Item.ID == mercunit.userWeaponID);
                            });
                            if (weapon != null) {
                                // Each bonus is capped by WeaponsManager's maximum before the two
                                // are summed. E.g. ATK 3 and HP 2, both under their caps, show
                                // "+5".
                                int recupAtk = Mathf.Min(weapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
                                int recupHp = Mathf.Min(weapon.oneMoreHP, WeaponsManager.oneMoreHPMax);
                                if (recupAtk > 0 || recupHp > 0) {
                                    teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(true);
                                    teamMercenaries[i].oneMoreFeatureText.text = "+" + (recupAtk + recupHp);
                                } else {
                                    teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
                                }
                            }
                        } else {
                            teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
                        }
                    } else {
                        // The slot is emptied when its mercenary is no longer owned.
                        mercenaryIDs[i] = -1;
                        teamMercenaries[i].gameObject.SetActive(false);
                    }
                }
            }

            InactiveAllUnSelectedUniqueMercAndEvo(refreshScrollAdapter);
        }

        /// <summary>
        /// Locks the menu first. An empty slot 0 ends with a popup and no request. Otherwise all
        /// five slots and the anti-cheat token go to the server batch.
        /// </summary>
        public void ConfirmTeam() {
            Singleton<MenuManager>.Instance.LockMenu();

            if (mercenaryIDs[0] == -1) {
                PopupGeneral popupScript = (Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral);
                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title", false);
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body", false);
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button", false);
                popupScript.SetCallbackLeft(delegate () {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript, true, null);
                return;
            }

            Bundle jsonData = Bundle.CreateObject();
            jsonData["mercenariesIDs"] = Bundle.CreateArray();
            // All five slots are sent in slot order, empty ones as -1, e.g. [7, 5, -1, -1, -1].
            foreach (int mercenaryId in mercenaryIDs) {
                jsonData["mercenariesIDs"].Add(mercenaryId);
            }
            jsonData["token"] = Singleton<AntiCheatManager>.Instance.token;
            
            // An exception, cast to CotcException, is logged. It opens the Support popup once a
            // connection is back and is reported to Crashlytics under the selected environment's
            // name.
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("towerGates_selectMercenaries", jsonData).Catch((Exception ex) => {
                CotcSdk.CotcException exception = (CotcSdk.CotcException)ex;
                Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                
                Singleton<GameManager>.Instance.WaitForConnection(delegate () {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false, null);
                });
                
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " select Mercs For Tower Gates Team",
                "" + exception.ErrorCode + " " + exception.Message,
                exception.StackTrace);
            }).Done(delegate (Bundle result) {
                // CheckGameState sees every code. On 200 the returned config replaces
                // mTowerGatesConfig before the friend page opens; any other code is acted on only
                // when CheckGameState allows continuing.
                bool canContinue = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

                if ((int)result["code"] == 200) {
                    Singleton<TowerGatesManager>.Instance.mTowerGatesConfig = result["config"];
                    Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesSelectFriend).Name);
                } else if (canContinue) {
                    if(result["code"].AsInt(0) == 800) { // not unique or related mercs selected
                        ShowNotUniqueMercsErrorPopup();
                    } else {
                        Singleton<GameManager>.Instance.WaitForConnection();
                    }
                }
            }, delegate (Exception rejected) {
                CotcSdk.CotcException exception = (CotcSdk.CotcException)rejected;
                Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                Singleton<GameManager>.Instance.WaitForConnection();
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " rejected select Mercs For Tower Gates Team",
                "" + exception.ErrorCode + " " + exception.Message,
                "");
            });
        }

        void ShowNotUniqueMercsErrorPopup() {
            // Unlocks the menu locked by ConfirmTeam and hides the loading sprite so the player
            // can edit the team again.
            Singleton<MenuManager>.Instance.UnlockMenu();
            Singleton<MenuManager>.Instance.HideLoadingSprite();
            
            PopupGeneral popupScript = (Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral);
            popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/TowerGates_Error_NotUniqueMercs_Title", false),
                                LocalizationManager.GetTermTranslation("PopUps/TowerGates_Error_NotUniqueMercs_Body", false),
                                "YES", "NO");
            // SetInfos receives YES/NO, but the right button is hidden and the left button is
            // relabelled OK. Both it and the close action only hide the popup.
            popupScript.buttonRight.gameObject.SetActive(false);
            popupScript.buttonLeft.gameObject.SetActive(true);
            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK", false);
            popupScript.SetCallbackLeft(delegate () {
                Singleton<MenuManager>.Instance.HidePopup(popupScript);
            });
            popupScript.SetCallbackClose(delegate () {
                Singleton<MenuManager>.Instance.HidePopup(popupScript);
            });
            Singleton<MenuManager>.Instance.ShowPopup(popupScript, false, null);
        }

        /// <summary>
        /// Empties all five slots, resets the count to 0, and saves the list's y offset before
        /// updating content.
        /// </summary>
        public void ClearTeam() {
            for (int i = 0; i < mercenaryIDs.Length; ++i) {
                mercenaryIDs[i] = -1;
            }
            index = 0;

            UpdateMercenariesInfos(true);

            Singleton<CharacterManager>.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
            UpdateContent();
        }
        /// <summary>
        /// Sums merc_cost over filled slot widgets, then greys every entry whose cost would push
        /// the total over the cap. E.g. cap 20 and team cost 15: a cost-6 entry (21) is greyed, a
        /// cost-5 entry (20) is not.
        /// </summary>
        public void RefreshTeamCost() {
            int cost = 0;
            for (int i = 0; i < 5; ++i) {
                if (mercenaryIDs[i] != -1 && teamMercenaries[i].globalCharacter != null) {
                    cost += teamMercenaries[i].globalCharacter.merc_cost;
                }
            }

            for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i) {
                for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j) {
                    CharacterScrollRectAdapter.sCharacterDatas item = scrollAdapter.adapterParams.data[i][j];
                    // Only lowers flags; entries that fit the cap keep whatever state earlier
                    // steps gave them.
                    if (item.globalCharacter.merc_cost + cost > Singleton<PersistentDatasManager>.Instance.mUserProperties["max_team_cost"].AsInt(20)) {
                        item.makeItActive = false;
                        item.isSelected = false;
                    }

                    // Team members are always marked active and selected again, even if their own
                    // cost pushes the sum over the cap.
                    for (int k = 0; k < 5; ++k) {
                        if (mercenaryIDs[k] == item.mercenary.ID && item.mercenary.ID != -1) {
                            item.makeItActive = true;
                            item.isSelected = true;
                        }
                    }
                }
            }
            scrollAdapter.ForceRefresh();

            teamCost.text = "" + cost;
            // A total over the cap turns the cost red, shows the warning animation and disables
            // the Done button; otherwise all three are reset.
            if (cost > Singleton<PersistentDatasManager>.Instance.mUserProperties["max_team_cost"].AsInt(20)) {
                teamCost.color = new Color(1.0f, 0f, 0f);
                animMaxTeamCost.SetActive(true);
                
                buttonDone.interactable = false;
            } else {
                teamCost.color = new Color(1.0f, 1.0f, 1.0f);
                animMaxTeamCost.SetActive(false);
                
                buttonDone.interactable = true;
            }
        }

        public override void BackTrigger() {
            // Ignored while not ready or locked; otherwise goes to EventsMenu.
            if (!isReady || isLocked()) return;
            Singleton<MenuManager>.Instance.ShowMenu(typeof(EventsMenu).Name);
        }
    }
    /// <summary>
    /// Shows the picto for one skill or passive-skill family at a time. The family ID is used
    /// directly as the array index, so arrays may hold null at unused indices.
    /// </summary>
    public class FightSkillTuto : MonoBehaviour {
        public TMP_Text fightSkillTutoTitle;
        public TMP_Text fightSkillTutoText;

        public GameObject iconProc;
        public GameObject iconSpeed;

        [Tooltip("Ici les familles de skill à expliquer précisément. Il faut pour le body le texte dans Tutorials/Contextual_Fight_Skill_Family_<ID>")]
        public List<int> skillToExplain;
        [Tooltip("Ici icones correspondant à une famille de skill. Par exemple Les destructive Rage sont de famille ID 1. Il faut mettre l'icône représentant cette famille dans l'index 1 du tableau (pas 0, mais bien 1)")]
        public GameObject[] pictoSkills;

        [Tooltip("Ici les familles de passive skill à expliquer précisément. Il faut pour le body le texte dans Tutorials/Contextual_Fight_PSkill_Family_<ID>")]
        public List<int> passiveSkillToExplain;
        [Tooltip("Ici icones correspondant à une famille de passive skill. Par exemple les Dispel Immunity sont de famille ID 10. Il faut mettre l'icône représentant cette famille dans l'index 10 du tableau (pas le 9 qui correspond au dixième, mais bien 10)")]
        public GameObject[] pictoPSkills;

        [Tooltip("Ici les familles de skill Buff")]
        public List<int> skillBuff;
        [Tooltip("Ici les familles de skill Debuff")]
        public List<int> skillDebuff;
        [Tooltip("Ici les familles de skill Counter")]
        public List<int> skillCounter;

        /// <summary>
        /// Hides the proc and speed icons and every picto, skipping null array entries.
        /// </summary>
        public void Init() {
            iconProc.SetActive(false);
            iconSpeed.SetActive(false);
            foreach (GameObject item in pictoPSkills) {
                if (item != null) {
                    item.SetActive(false);
                }
            }
            foreach (GameObject item in pictoSkills) {
                if(item != null) {
                    item.SetActive(false);
                }
            }
        }
        public void ActiveSkill(int skillFamily) {
            iconProc.SetActive(false);
            iconSpeed.SetActive(false);
            foreach (GameObject item in pictoPSkills) {
                if (item != null) {
                    item.SetActive(false);
                }
            }
            foreach (GameObject item in pictoSkills) {
                if (item != null) {
                    item.SetActive(false);
                }
            }
            // Family 1 with four pictos shows element 1; family 7 shows nothing, leaving all icons
            // hidden.
            if(pictoSkills.Length > skillFamily && pictoSkills[skillFamily] != null) {
                pictoSkills[skillFamily].SetActive(true);
            }
        }
        public void ActivePSkill(int pSkillFamily) {
            iconProc.SetActive(false);
            iconSpeed.SetActive(false);
            foreach (GameObject item in pictoPSkills) {
                if (item != null) {
                    item.SetActive(false);
                }
            }
            foreach (GameObject item in pictoSkills) {
                if (item != null) {
                    item.SetActive(false);
                }
            }
            // Same lookup as ActiveSkill, on the passive-skill array.
            if (pictoPSkills.Length > pSkillFamily && pictoPSkills[pSkillFamily] != null) {
                pictoPSkills[pSkillFamily].SetActive(true);
            }
        }
    }
    /// <summary>
    /// Loads one tutorial prefab by name from Resources/Prefabs under prefabParent; DestroyPrefab
    /// removes it, hides this object and calls notifyClosed.
    /// </summary>
    public class MultiContextualTutorial : MonoBehaviour {
        public String[] prefabObj;
        public Transform prefabParent;

        public Action notifyClosed;

        public void InstantiatePrefab(int iPrefab) {
            // Indexes at or past the array length are logged and ignored.
            if (iPrefab >= prefabObj.Length) {
                Utility.LogError("Cannot instantiante because out of bound");
                return;
            }

            // A name that loads no GameObject is logged and nothing is created.
            GameObject prefab = (Resources.Load("Prefabs/" + prefabObj[iPrefab]) as GameObject);
            if (prefab != null) {
                GameObject go = Instantiate(prefab, prefabParent);
            } else {
                Utility.LogError("Cannot instantiate " + prefabObj[iPrefab]);
            }
        }
        public void DestroyPrefab() {
            if(prefabParent.childCount > 0) {
                GameObject go = prefabParent.GetChild(0).gameObject;
                // Unparenting before Destroy drops the child count at once, since Destroy only
                // takes effect at the end of the frame.
                go.transform.SetParent(null);
                Destroy(go);
                // Runs after the instance is destroyed so assets it alone used can be freed.
                Resources.UnloadUnusedAssets();

                // With no child present, nothing runs, not even notifyClosed.
                gameObject.SetActive(false);
                if (notifyClosed != null) {
                    notifyClosed();
                }
            } else {
            }
        }
    }
}
