/*
 * Builds the team-editing page, showing one of up to five teams at a time and sending the player's
 * edits to the server. A ClampSlider picks the team: CreateList fills every slot view and then
 * sets isReady, and after that ClampedCallback refreshes only the header, buttons and cost for the
 * team the slider lands on. Edits go out as named CotcSdk batch calls. On success they queue
 * reloads of the user's mercenaries and/or teams, then redraw the page. The static
 * _currentTeamIndex links navigation, display and every request, and SelectOneMercenary must store
 * slotID before SetMercenary reads it. Tutorial steps SHOW_TEAM and SHOW_TEAM_BUTTON lock parts of
 * the page in Enter, and AutoAssignTeam, HideTuto and TutoGotoFight release them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CotcSdk;
using Fabric.Crashlytics;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    public class TeamsMenu : Page
    {
        public GameObject areaObject;
        public Text currentTeamInArea;
        public Text navCurrentIndex;

        /// <summary>
        /// Static, so the last viewed team is kept between visits and Enter returns the slider to
        /// it. It is a position in mUserTeams and teamsSlotItem, but CreateList and SelectAtOnce
        /// compare it with a team's ID instead.
        /// </summary>
        public static int _currentTeamIndex = 0;

        public GameObject countQuestRoot;
        public TMP_Text nbQuest;
        public TMP_Text autoLoopMax;

        public GameObject teamListContainer;
        /// <summary>
        /// Filled in Start from the first five children of teamListContainer. The loops that use it
        /// run to team_slot, so team_slot must stay at five or below.
        /// </summary>
        TeamSlotItem[] teamsSlotItem;
        public GameObject buttonAutoTeam;
        public GameObject buttonClearTeam;

        public ClampSlider clampSlider;

        /// <summary>
        /// Slot inside the current team that SelectOneMercenary chose. SetMercenary reads it later,
        /// so it keeps its value between the two calls.
        /// </summary>
        int slotID;

        public GameObject firstTuto;
        public GameObject firstTutoStroke;
        public ContextualTutorial secondTuto;
        public GameObject secondTutoHand;
        public Color colorSkillMatch;
        public Color colorSkillNotMatch;

        public GameObject maskTutoBack;
        public GameObject maskTutoAll;
        public GameObject maskTutoClear;
        public GameObject maskTutoFav;

        public TMP_Text teamCost;
        public TMP_Text teamCostMax;

        public override void Awake()
        {
            nameID = MenuManager.TEAMS_MENU;

            base.Awake();

            // The slider reports moves through ClampedCallback. It stays disabled until Enter, so
            // it cannot change the team while the page is hidden.
            clampSlider.sliderClamped = ClampedCallback;
            clampSlider.enabled = false;

            firstTuto.SetActive(false);
            firstTutoStroke.SetActive(false);
            secondTuto.gameObject.SetActive(false);
            secondTutoHand.SetActive(false);

            maskTutoBack.SetActive(false);
            maskTutoAll.SetActive(false);
            maskTutoClear.SetActive(false);
            maskTutoFav.SetActive(false);
        }

        public override void Start()
        {
            base.Start();

            // Sized to five, not to team_slot, so every possible slot view is cached even when
            // fewer teams are unlocked.
            teamsSlotItem = new TeamSlotItem[5];

            countQuestRoot.SetActive(false);

            for (int i = 0; i < 5; i++)
                teamsSlotItem[i] = teamListContainer.transform.GetChild(i).GetComponent<TeamSlotItem>();
        }

        public override void Leave()
        {
            base.Leave();
            clampSlider.enabled = false;

            // Only the first team_slot views were filled by CreateList, so only those are reset.
            for (int i = 0, m = PersistentDatasManager.Instance.mUserConfig.team_slot; i < m; i++)
            {
                teamsSlotItem[i].ResetInfos();
            }

            maskTutoBack.SetActive(false);
            maskTutoAll.SetActive(false);
            maskTutoClear.SetActive(false);
            maskTutoFav.SetActive(false);
        }

        public override void Enter()
        {
            base.Enter();
            clampSlider.enabled = true;
            clampSlider.canMove = true;

            int maxTeamSlot = PersistentDatasManager.Instance.mUserConfig.team_slot;
            // The slider's range follows the number of unlocked teams. For example, team_slot 3
            // gives slider max 3.
            clampSlider.max = maxTeamSlot;

            // Runs before the slider is moved below. CreateList sets isReady, which
            // ClampedCallback checks before it acts.
            UpdateContent();

            // In the SHOW_TEAM tutorial step the page is fixed on team 0. The slider is frozen,
            // only the footer's packs button stays usable, the masks cover the team controls, and
            // the step moves on to SHOW_PREMIUM_RECRUIT right away.
            if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM)
            {
                _currentTeamIndex = 0;
                clampSlider.Set(0);

                TutorialManager.InactiveAllButtons();
                clampSlider.enabled = false;
                clampSlider.canMove = false;

                ((Footer)MenuManager.Instance.CurrentFooter).buttonPacks.interactable = true;
                ((Footer)MenuManager.Instance.CurrentFooter).firstTutoPackStroke.SetActive(true);
                maskTutoBack.SetActive(true);
                maskTutoAll.SetActive(true);
                maskTutoClear.SetActive(true);
                maskTutoFav.SetActive(true);

                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_PREMIUM_RECRUIT, true);
            }
            else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM_BUTTON)
            {
                // In the SHOW_TEAM_BUTTON step only the auto-team button is made interactable. The
                // slider stays enabled but cannot move, and AutoAssignTeam frees it after a
                // successful call.
                TutorialManager.InactiveAllButtons();
                secondTuto.gameObject.SetActive(true);
                secondTuto.InstantiatePrefab();
                buttonAutoTeam.GetComponent<Button>().interactable = true;

                _currentTeamIndex = 0;
                clampSlider.Set(0);
                clampSlider.canMove = false;

                maskTutoBack.SetActive(true);
                maskTutoAll.SetActive(true);
                maskTutoClear.SetActive(true);
                maskTutoFav.SetActive(true);
            }
            else
            {
                // Outside the tutorial the slider goes back to the team viewed last time.
                clampSlider.Set(_currentTeamIndex);
            }
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            CreateList();

            // The max_team_cost property falls back to 20 when the user properties give no value.
            // CreateList and ClampedCallback use the same fallback.
            teamCostMax.text = string.Empty + PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20);
        }

        public void CreateList()
        {
            int maxTeamSlot = PersistentDatasManager.Instance.mUserConfig.team_slot;

            // Both the quest area and the quest counter start hidden. They are shown again only
            // when a team matching _currentTeamIndex is in a quest.
            areaObject.SetActive(false);

            countQuestRoot.SetActive(false);

            bool isTeamFree = true;

            // Every unlocked team's slot view is refreshed, and teamCostTotal is read from those
            // views later in this method.
            for (int i = 0; i < maxTeamSlot; i++)
            {
                PersistentDatasManager.Team _team = PersistentDatasManager.Instance.mUserTeams[i];
                teamsSlotItem[i].UpdateInfos(_team);

                //team in auto-quest
                if (_team.isUsedForQuest && _team.ID == _currentTeamIndex)
                {
                    areaObject.SetActive(true);
                    // Chapter and quest ids are zero-based, so they are shown one-based. For
                    // example, chapterId 0 with questId 2 shows "1.3".
                    currentTeamInArea.text = string.Empty + (_team.chapterId + 1) + "." + (_team.questId + 1);
                    isTeamFree = false;

                    // The team's chapter and quest ids index straight into QuestManager's
                    // per-chapter quest arrays.
                    QuestManager.ActualQuest aq = QuestManager.Instance._actualQuest[_team.chapterId].actualQuests[_team.questId];

                    // When the quest is auto-repeating, the counter shows how many quests were
                    // done next to the user's auto-loop maximum.
                    if (aq.autoQuest > 0)
                    {
                        countQuestRoot.SetActive(true);
                        nbQuest.text = string.Empty + aq.nbQuest;
                        autoLoopMax.text = string.Empty + PersistentDatasManager.Instance.GetUserAutoLoopMaxValue();
                    }
                    else
                        countQuestRoot.SetActive(false);
                }
            }

            // This depends on the order of the tutorial step enum. Before LAUNCH_QUEST_1, the
            // clear and auto buttons keep whatever the tutorial code set.
            if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.LAUNCH_QUEST_1)
            {
                // A team on a quest cannot be cleared or auto-filled.
                buttonClearTeam.GetComponent<Button>().interactable = isTeamFree;
                buttonAutoTeam.GetComponent<Button>().interactable = isTeamFree;
            }

            teamCost.text = string.Empty + teamsSlotItem[_currentTeamIndex].teamCostTotal;

            // Shows a one-based position. For example, index 1 with team_slot 4 gives "2 / 4".
            navCurrentIndex.text = _currentTeamIndex + 1 + " / " + maxTeamSlot;

            // From here on, ClampedCallback reacts to slider moves.
            isReady = true;

            // The test is strictly greater, so a total of exactly 20 against the default maximum
            // of 20 stays white and 21 turns red.
            if (teamsSlotItem[_currentTeamIndex].teamCostTotal > PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20))
            {
                teamCost.color = new Color(255.0f / 255.0f, 0.0f, 0.0f);
            }
            else
            {
                teamCost.color = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f);
            }
        }

        /// <summary>
        /// Opens the character picker in AddToTeamAtOnce mode for the current team. If the team is
        /// on a quest, only an OK popup is shown.
        /// </summary>
        public void SelectAtOnce()
        {
            TutorialManager.eTUTO_STEP tutostep = TutorialManager.GetStep();

            if (PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.ID == _currentTeamIndex).isUsedForQuest)
            {
                PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                // The popup's left button only closes it; nothing is changed.
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });

                MenuManager.Instance.ShowPopup(popupScript);
            }
            else
            {
                CharBoxMenu.menuStateCharactersList = CharBoxMenu.menuCharactersListStateId.AddToTeamAtOnce;
                CharactersListSelect menu = (CharactersListSelect)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_SELECT);
                menu.teamID = _currentTeamIndex;
                MenuManager.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_SELECT);
            }
          
        }

        /// <summary>
        /// Stores the chosen slot and opens the character list in AddToTeam mode. If the current
        /// team is on a quest, a popup is shown instead and slotID is left unchanged.
        /// </summary>
        public void SelectOneMercenary(int _slotID)
        {
            TutorialManager.eTUTO_STEP tutostep = TutorialManager.GetStep();

            if (PersistentDatasManager.Instance.mUserTeams.Find(Item => Item.ID == _currentTeamIndex).isUsedForQuest)
            {
                PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Button");
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });

                MenuManager.Instance.ShowPopup(popupScript);
            }
            else
            {
                slotID = _slotID;

                CharBoxMenu.menuStateCharactersList = CharBoxMenu.menuCharactersListStateId.AddToTeam;
                MenuManager.Instance.ShowMenu(MenuManager.CHARACTERS_LIST_MENU);
            }
        }

        /// <summary>
        /// Sends the mercenary for slot slotID of the current team to the server, where -1 means
        /// empty the slot. The request is refused locally in two cases: emptying slot 0, or
        /// choosing a mercenary who is already in slot 0 of another unlocked team.
        /// </summary>
        public void SetMercenary(int mercenaryId)
        {
            TutorialManager.eTUTO_STEP tutostep = TutorialManager.GetStep();

            bool isInOtherTeam = false;

            if (mercenaryId != -1)
            {
                // verification si le mercenaire n'est pas dejà dans une autre team

                for (int i = 0; i < PersistentDatasManager.Instance.mUserConfig.team_slot; i++)
                {
                    if (i != _currentTeamIndex)
                    {
                        if (PersistentDatasManager.Instance.mUserTeams[i].slots[0] == mercenaryId)
                        {
                            isInOtherTeam = true;
                            break;
                        }
                    }
                }
            }

            // Both refusal cases use the same popup and return before the menu is locked or any
            // request is sent.
            if ((slotID == 0 && mercenaryId == -1) || isInOtherTeam == true)
            {

                PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });

                MenuManager.Instance.ShowPopup(popupScript);

                return;
            }

            // Input is locked before the server request goes out.
            MenuManager.Instance.LockMenu();

            CotcSdk.Bundle bundle = CotcSdk.Bundle.CreateObject();
            bundle["teamId"] = _currentTeamIndex;
            bundle["mercenaryId"] = mercenaryId;
            bundle["slotId"] = slotID;
            bundle["token"] = AntiCheatManager.Instance.token;

            // The exception is cast to CotcException. After logging, the Support popup waits until
            // the connection is back, and the failure is reported to Crashlytics with the selected
            // environment's name as a prefix.
            CotCManager.Instance.Gamer.Batches.Run("selectMercenaryForTeam", bundle).Catch(ex =>
            {
                CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
                Utility.LogError(@"Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Select Merc For Team", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
            }).Done(result =>
            {
                // CheckGameState handles the returned code first. Its result decides whether a
                // code other than 200 should wait for the connection.
                bool connectionPopup = GameManager.Instance.CheckGameState((int)result["code"]);

                if ((int)result["code"] == 200)
                {
                    // Mercenaries and teams are reloaded in this order. The teams menu is then
                    // shown again whatever the load callback's success flag says.
                    ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserMercenaries);
                    ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserTeams);

                    ResourceManager.Instance.StartLoadFunctionQueue((bool success) =>
                    {
                        MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
                    });
                }
                else if (connectionPopup)
                {
                    GameManager.Instance.WaitForConnection(null);
                }
            });
        }

        /// <summary>
        /// The slotID parameter hides the field, so the field keeps the slot chosen for
        /// SetMercenary.
        /// </summary>
        public void SelectWeaponForMercenaryInTeam(int slotID, int user_weapon_id)
        {
            TutorialManager.eTUTO_STEP tutostep = TutorialManager.GetStep();

            WeaponsListMenu wl = (WeaponsListMenu)MenuManager.Instance.GetMenu(MenuManager.WEAPONS_LIST_MENU);       

            // Slot indexes outside 0 to 4 return without opening anything.
            if (slotID < 0 || slotID >= 5)
                return;

            // Whatever id the team stores in that slot is passed on to the character details menu,
            // which then opens its weapons list.
            int userMercenary = PersistentDatasManager.Instance.mUserTeams[_currentTeamIndex].slots[slotID];

            CharacterDetailsMenu _CharacterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
            _CharacterDetailsMenu.user_mercenary_id = userMercenary;
            _CharacterDetailsMenu.ShowWeaponsList();
        }

        public void NextTeam()
        {
            // The slider does the moving. ClampedCallback then updates the displayed team.
            clampSlider.Next();
        }

        public void PreviousTeam()
        {
            clampSlider.Previous();
        }

        public void SelectTeam(int id)
        {
            clampSlider.Select(id);
        }

        /// <summary>
        /// Runs after each slider move. It refreshes only the current team's header, quest info,
        /// buttons and cost, and it does not call UpdateInfos on the slot views. Unlike CreateList,
        /// it takes the team by list position and sets the buttons whatever the tutorial step is.
        /// </summary>
        void ClampedCallback()
        {
            // Before CreateList has run, the slot views hold no cost totals, so early slider
            // events are ignored.
            if (!isReady)
                return;

            _currentTeamIndex = clampSlider.currentIndex;

            int maxTeamSlot = PersistentDatasManager.Instance.mUserConfig.team_slot;

            navCurrentIndex.text = _currentTeamIndex + 1 + " / " + maxTeamSlot;

            bool isTeamFree = true;
            areaObject.SetActive(false);

            PersistentDatasManager.Team _team = PersistentDatasManager.Instance.mUserTeams[_currentTeamIndex];
            if (_team.isUsedForQuest)
            {
                areaObject.SetActive(true);
                currentTeamInArea.text = string.Empty + (_team.chapterId + 1) + "." + (_team.questId + 1);
                isTeamFree = false;

                QuestManager.ActualQuest aq = QuestManager.Instance._actualQuest[_team.chapterId].actualQuests[_team.questId];

                if (aq.autoQuest > 0)
                {
                    countQuestRoot.SetActive(true);
                    nbQuest.text = string.Empty + aq.nbQuest;
                    autoLoopMax.text = string.Empty + PersistentDatasManager.Instance.GetUserAutoLoopMaxValue();
                }
                else
                    countQuestRoot.SetActive(false);
            }
            else
                countQuestRoot.SetActive(false);

            buttonClearTeam.GetComponent<Button>().interactable = isTeamFree;
            buttonAutoTeam.GetComponent<Button>().interactable = isTeamFree;

            teamCost.text = string.Empty + teamsSlotItem[_currentTeamIndex].teamCostTotal;

            // Same cost rule as CreateList: only a total strictly above max_team_cost, 20 by
            // default, is shown in red.
            if (teamsSlotItem[_currentTeamIndex].teamCostTotal > PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20))
            {
                teamCost.color = new Color(255.0f / 255.0f, 0.0f, 0.0f);
            }
            else
            {
                teamCost.color = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f);
            }
        }

        /// <summary>
        /// Asks the server to fill the current team automatically. The request sends assignTeam
        /// true and maximizeTeam false.
        /// </summary>
        public void AutoAssignTeam()
        {
            MenuManager.Instance.LockMenu();

            CotcSdk.Bundle bundle = CotcSdk.Bundle.CreateObject();
            bundle["teamId"] = _currentTeamIndex;
            bundle["assignTeam"] = true;
            bundle["maximizeTeam"] = false;
            bundle["token"] = AntiCheatManager.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("autoSelectMercenariesForTeam", bundle).Catch(ex =>
            {
                CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
                Utility.LogError(@"Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Auto Select", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
            }).Done(result =>
            {
                    bool connectionPopup = GameManager.Instance.CheckGameState((int)result["code"]);

                    if ((int)result["code"] == 200)
                    {
                        // In the SHOW_TEAM_BUTTON tutorial step, success moves the step to
                        // SHOW_POPUP_SEEK_CROWN and frees the slider, and the tutorial continues
                        // without reloading mercenaries or teams here.
                        if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM_BUTTON)
                        {
                            TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_POPUP_SEEK_CROWN, true);
                            TutorialManager.InactiveAllButtons();
                            clampSlider.canMove = true;
                            secondTutoHand.SetActive(false);
                            TutorialManager.ContinueTutorial();
                        }
                        else
                        {
                            // Outside that step, mercenaries and then teams are reloaded, and the
                            // current menu is updated through UpdateContentCbk.
                            ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserMercenaries);
                            ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserTeams);

                            ResourceManager.Instance.StartLoadFunctionQueue(MenuManager.Instance.UpdateContentCbk);
                        }
                    }
                    else if (connectionPopup)
                    {
                        GameManager.Instance.WaitForConnection(null);
                    }
            });
        }

        /// <summary>
        /// Asks the server to empty the current team, then reloads the teams.
        /// </summary>
        public void ClearTeam()
        {
            MenuManager.Instance.LockMenu();

            CotcSdk.Bundle bundle = CotcSdk.Bundle.CreateObject();
            bundle["teamId"] = _currentTeamIndex;
            bundle["token"] = AntiCheatManager.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("clearTeam", bundle).Catch(ex =>
            {
                CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
                Utility.LogError(@"Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Clear Team", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
            }).Done(result =>
            {
                ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserTeams);

                ResourceManager.Instance.StartLoadFunctionQueue(MenuManager.Instance.UpdateContentCbk);
            });
        }

        /// <summary>
        /// Marks the current team as the favourite. A team whose slot 0 is empty is refused with
        /// the same popup SetMercenary uses.
        /// </summary>
        public void SelectTeamSlot()
        {
            TutorialManager.eTUTO_STEP tutostep = TutorialManager.GetStep();

            if (PersistentDatasManager.Instance.mUserTeams[_currentTeamIndex].slots[0] == -1)
            {
                PopupGeneral popupScript = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });

                MenuManager.Instance.ShowPopup(popupScript);

                return;
            }

            MenuManager.Instance.LockMenu();

            CotcSdk.Bundle bundle = CotcSdk.Bundle.CreateObject();
            // The key is slotId, but the value sent is the team index.
            bundle["slotId"] = _currentTeamIndex;
            bundle["token"] = AntiCheatManager.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("selectFavouriteTeam", bundle).Catch(ex =>
            {
                CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
                Utility.LogError(@"Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Select Fav Team", string.Empty + e.ErrorCode + " " + e.Message, e.StackTrace);
            }).Done(result =>
            {
                ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserTeams);

                ResourceManager.Instance.StartLoadFunctionQueue(MenuManager.Instance.UpdateContentCbk);
            });
        }

        /// <summary>
        /// Jumps to the quest screen for the team at the slider's position. A team that is not on a
        /// quest does nothing.
        /// </summary>
        public void GotoQuest()
        {
            PersistentDatasManager.Team _team = PersistentDatasManager.Instance.mUserTeams[clampSlider.currentIndex];

            if (_team.isUsedForQuest == false)
                return; 

            QuestManager.Instance.SetChapterQuest(_team.chapterId, _team.questId);
            QuestManager.Instance.NaviguateToQuestFightScreen(false);
        }

        /// <summary>
        /// Closes the first tutorial panel and completes the current tutorial step. SHOW_TEAM
        /// unlocks the footer packs button and moves to SHOW_PREMIUM_RECRUIT. SHOW_TEAM_BUTTON
        /// swaps the contextual tutorial prefab for the pointing hand.
        /// </summary>
        public void HideTuto()
        {
            firstTuto.SetActive(false);

            if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM)
            {
                ((Footer)MenuManager.Instance.CurrentFooter).buttonPacks.interactable = true;
                ((Footer)MenuManager.Instance.CurrentFooter).firstTutoPackStroke.SetActive(true);
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_PREMIUM_RECRUIT, true);
            }
            else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_TEAM_BUTTON)
            {
                secondTutoHand.gameObject.SetActive(true);
                secondTuto.DestroyPrefab();
                secondTuto.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// On success, it locks the menu, starts the quest with team 0, and hands the wait over to
        /// TutoGotoFight. A failure does nothing.
        /// </summary>
        void TutoStartQuest(bool isSuccess)
        {
            if (isSuccess)
            {
                MenuManager.Instance.LockMenu();
                QuestManager.Instance.teamId = 0;

                QuestManager.Instance.StartQuest();

                StartCoroutine(TutoGotoFight());
            }
        }

        /// <summary>
        /// Waits one frame at a time until quest 0 of chapter 0 reports STARTED, then speeds it up.
        /// It then waits until its realEndTime is no longer later than the server time. Only after
        /// that are the menu unlocked, the buttons reactivated and the tutorial continued.
        /// </summary>
        IEnumerator TutoGotoFight()
        {
            while (QuestManager.Instance.GetQuestState(0, 0) != QuestManager.eQuestState.STARTED)
            {
                yield return null;
            }

            MenuManager.Instance.LockMenu();
            QuestManager.Instance.SpeedQuest(true);

            while (QuestManager.Instance.mActualQuest.realEndTime > GameManager.Instance.mServerTime)
            {
                yield return null;
            }

            MenuManager.Instance.UnlockMenu();

            TutorialManager.ActiveAllButtons();
            TutorialManager.ContinueTutorial();
        }
    }
}
