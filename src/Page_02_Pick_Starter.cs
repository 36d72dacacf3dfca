/*
 * Runs the tutorial page where the player first sees the opening fight and then picks a starter
 * mercenary. Start and Enter choose the nodes from the tutorial step: step 0 shows the intro with
 * the boss and mercenary sprites, and any later step shows the three starter icons and previews
 * the first starter. UpdateContent speeds up quest (0, 0) once it has started, and WaitSpeedQuest
 * moves the tutorial to SHOW_TEAM once that quest's end time has passed. OnShowCharacter fills the
 * preview and records starter_id, which ValidateSelectStarter sends to the server. A success
 * response queues reloads that end in OnStarterSelected, and that opens the teams menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;
using UnityEngine.EventSystems;
using TMPro;
using CotcSdk;
using System.Collections;

namespace BraneBex
{
    /// <summary>
    /// Starter mercenary selection page
    /// </summary>
    public class Page_02_Pick_Starter : Page
    {
        public static string scene = "Page_TUTORIAL_PICK_STARTER";

        public Image bossSprite;
        public Image[] mercsSprite;
        public Image characterSprite;
        public TMP_Text mercName;
        public TMP_Text mercJob;
        public TMP_Text mercLevel;
        public TMP_Text mercPower;
        public Image mercFaction;
        public Image mercFactionFX;
        public TMP_Text mercRarity;
        public Text mercBio;
        public Slider mercHPSlider;
        public TMP_Text mercHPText;
        public Slider mercATKSlider;
        public TMP_Text mercATKText;
        public Slider mercSPDSlider;
        public TMP_Text mercSPDText;
        public Animator mercStatsFactionAnim;
        public Animator levitationAnimator;

        private bool wantQuitScene = false; // wait for tuto to end before allowing to quit scene

        public ButtonCharacterList[] iconCharacters;

        public GameObject starterNode;
        public GameObject starterSelectedTutoQuest;
        public GameObject introNode;

        public override void Awake()
        {
            // nameID is assigned before base.Awake runs, so the base setup already sees the class
            // name as this page's identifier.
            nameID = this.GetType().Name;
            base.Awake();
        }

        public override void Start()
        {
            base.Start();

            // Step 0 shows the intro, and any other step goes straight to the starter-selected
            // quest node.
            if (TutorialManager.GetStep() == 0)
            {
                introNode.SetActive(true);
                int i = 0;
                // Mercenaries fill mercsSprite in order, because i only advances for them. A
                // non-mercenary entry overwrites bossSprite, so the last such entry wins. The
                // array needs at least as many slots as there are mercenaries.
                foreach (QuestManager.ActualSubQuestCharacters c in TutorialManager.firstBigFightDescription.questDescription[0].characters)
                {
                    if (c.isMercenary)
                    {
                        mercsSprite[i].sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + c.characterID.ToString("D5"));
                        ++i;
                    }
                    else
                    {
                        bossSprite.sprite = ResourceManager.Instance.GetSprite("character_" + c.characterID.ToString("D5"));
                    }
                }
                starterNode.SetActive(false);
                starterSelectedTutoQuest.SetActive(false);
            }
            else
            {
                introNode.SetActive(false);
                starterNode.SetActive(false);
                starterSelectedTutoQuest.SetActive(true);
            }

            // Levitation stays off until OnShowCharacter shows a character whose merc_levitation
            // is 1.
            levitationAnimator.enabled = false;

        }

        public override void Enter()
        {
            base.Enter();
            MenuManager.Instance.HideLoadingSprite();
            // Enter repeats the node choice from Start. Past step 0 it also resets haveSpeedQuest,
            // so the speed-up can trigger again after re-entry.
            if (TutorialManager.GetStep() == 0)
            {
                introNode.SetActive(true);
                starterNode.SetActive(false);
            }
            else
            {
                introNode.SetActive(false);
                starterNode.SetActive(false);
                starterSelectedTutoQuest.SetActive(true);
                wantQuitScene = true;

                haveSpeedQuest = false;
                // At least three starters must exist. The same FindAll order is used by
                // OnShowCharacter1 to OnShowCharacter3, so icon i matches preview i.
                List<CharacterManager.Character> startersList = CharacterManager.Instance.characters.FindAll(Item => Item.starter_character == 1);

                for (int i = 0; i < 3; ++i)
                {
                    // The icons are filled for display only: their level and "new" zones are
                    // hidden and they are made unpressable.
                    iconCharacters[i].UpdateInfos(startersList[i], false, false, true, true, false, 14);
                    iconCharacters[i].zoneLevelCentered.SetActive(false);
                    iconCharacters[i].zonePictoNew.gameObject.SetActive(false);
                    iconCharacters[i].canPress = false;
                }

                // Previews the first starter, which also gives starter_id a value before any
                // validation.
                OnShowCharacter1(true);
            }
        }

        //during the fight with guided FTUE, the speed is not immediate but still accelerated
        bool haveSpeedQuest = false;
        public override void UpdateContent()
        {
            base.UpdateContent();
            if (QuestManager.Instance.GetQuestState(0, 0) == QuestManager.eQuestState.STARTED && !haveSpeedQuest)
            {
                haveSpeedQuest = true;
                QuestManager.Instance.SpeedQuest(true, null);
                StartCoroutine(WaitSpeedQuest());
            }
        }

        /// <summary>
        /// Does not call base, so the base back behaviour does not run on this page.
        /// </summary>
        public override void BackTrigger()
        {
        }

        public void HideIntro()
        {
            // The step check keeps the tutorial from being set and continued twice when the intro
            // is hidden again.
            if (TutorialManager.GetStep() != TutorialManager.eTUTO_STEP.SHOW_DEFEAT_BIG_FIGHT)
            {
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_DEFEAT_BIG_FIGHT);
                TutorialManager.ContinueTutorial();
            }
        }

        public IEnumerator WaitSpeedQuest()
        {
            bool wait = false;
            while (!wait)
            {
                // Polls every frame until the quest's realEndTime is no later than the server
                // time.
                wait = (QuestManager.Instance.mActualQuest.realEndTime <= GameManager.Instance.mServerTime) ? true : false;
                yield return null;
            }

            // Advances the tutorial only if SHOW_TEAM has not already been set, for example by
            // OnStarterSelected.
            if (TutorialManager.GetStep() != TutorialManager.eTUTO_STEP.SHOW_TEAM)
            {
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_TEAM);
                TutorialManager.ContinueTutorial();
            }
        }

        void OnQuestCreated(bool success)
        {
            if (success)
            {
                // On success the page selects chapter 0, quest 0 with team 0 and starts it. On
                // failure it only logs.
                QuestManager.Instance.SetChapterQuest(0, 0);
                int teamId = 0;

                QuestManager.Instance.teamId = teamId;

                QuestManager.Instance.StartQuest();
            }
            else
            {
                Utility.LogError("Error");
            }
        }

        private void OnShowCharacter(int characterID)
        {
            // The preview uses the maximum evolution's merc_id for the sprite and stats, but
            // starter_id keeps the characterID that was passed in, and that value is sent to the
            // server.
            CharacterManager.Character merc = CharacterManager.Instance.GetCharacterMaxEvo(characterID);
            starter_id = characterID;
            Bundle maxStats = CharacterManager.Instance.GetMaxStats(merc.merc_id);
            // Sprite
            characterSprite.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + merc.merc_id.ToString("D5"));
            // Name
            mercName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + characterID.ToString("D2"));
            // Caract
            mercJob.text = LocalizationManager.GetTermTranslation("class_" + merc.class_id);
            // Faction
            mercFaction.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_SQUARE_" + merc.faction);
            mercFactionFX.sprite = mercFaction.sprite;
            // Power
            mercPower.text = merc.merc_power.ToString();
            // Lvl
            mercLevel.text = "40";
            // Rarity
            mercRarity.text = LocalizationManager.GetTermTranslation("rarity_0" + merc.merc_rarity);
            //Stats
            mercATKSlider.maxValue = 10000;
            mercHPSlider.maxValue = 10000;
            mercATKSlider.value = (float)maxStats["ATK"];
            mercHPSlider.value = (float)maxStats["HP"];
            mercSPDSlider.value = (float)merc.merc_base_spd;
            // "N00" formats with group separators and no decimals in the current culture, so 12345
            // shows as "12,345" under an English culture.
            mercATKText.text = maxStats["ATK"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
            mercHPText.text = maxStats["HP"].AsInt().ToString("N00", Utility.GetCurrentCultureInfo());
            mercSPDText.text = merc.merc_base_spd.ToString();
            // Bio
            mercBio.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_" + characterID.ToString("D2") + "_bio");

            if (merc.merc_levitation == 1)
                levitationAnimator.enabled = true;
            else
                levitationAnimator.enabled = false;

            // Retriggers the faction stats animation every time the preview changes.
            mercStatsFactionAnim.SetTrigger("PLAY");
        }

        /// <summary>
        /// Acts only when value is true, so a false notification changes nothing. The lists are
        /// rebuilt on each call, and the call needs at least one starter (two or three for the
        /// other variants).
        /// </summary>
        public void OnShowCharacter1(bool value)
        {
            if (value)
            {
                List<CharacterManager.Character> startersList = CharacterManager.Instance.characters.FindAll(Item => Item.starter_character == 1);
                OnShowCharacter(startersList[0].merc_id);
            }
        }

        public void OnShowCharacter2(bool value)
        {
            if (value)
            {
                List<CharacterManager.Character> startersList = CharacterManager.Instance.characters.FindAll(Item => Item.starter_character == 1);
                OnShowCharacter(startersList[1].merc_id);
            }
        }

        public void OnShowCharacter3(bool value)
        {
            if (value)
            {
                List<CharacterManager.Character> startersList = CharacterManager.Instance.characters.FindAll(Item => Item.starter_character == 1);
                OnShowCharacter(startersList[2].merc_id);
            }
        }

        /// <summary>
        /// Set only by OnShowCharacter. At step 0 it stays 0 unless a preview has run.
        /// </summary>
        int starter_id;

        public void ValidateSelectStarter()
        {
            Bundle bundle = Bundle.CreateObject();
            bundle["characterID"] = starter_id;
            bundle["token"] = AntiCheatManager.Instance.token;

            // Sends the chosen character and the anti-cheat token to the "selectStarter" batch.
            // Catch handles transport errors, and Done inspects the returned code.
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("selectStarter", bundle)
                .Catch(ex =>
                    {
                        CotcException cex = ex as CotcException;
                        Utility.LogError("Failed : " + cex.ErrorCode + " (" + cex.HttpStatusCode + ")");

                        // After a failure the page waits for the connection to come back and then
                        // opens the Support popup. The error is also recorded in Crashlytics under
                        // the selected environment's name.
                        Singleton<GameManager>.Instance.WaitForConnection(
                            delegate
                            {
                                MenuManager.Instance.ShowPopup(typeof(Support).Name);
                            }
                        );

                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Select Starter", string.Empty + cex.ErrorCode + " " + cex.Message, cex.StackTrace);
                    }
                )
                .Done(result =>
                    {
                        // Codes 200 and 508 are handled identically: either way the user has a
                        // starter, so the client resets the quest modes, selects chapter 0, quest
                        // 0 and reloads its data.
                        if ((int)result["code"] == 200)
                        {
                            QuestManager.Instance.autoQuestMode = false;
                            QuestManager.Instance.expertModeOn = false;

                            QuestManager.Instance.SetChapterQuest(0, 0);
                            
                            // The queue runs in order: user mercenaries, then teams, then quest
                            // creation, then a ping. OnStarterSelected receives the overall
                            // success flag.
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserMercenaries));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserTeams));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(QuestManager.Instance.CreateQuest));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(CotCManager.Instance.DoPing));
                            Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(OnStarterSelected);
                        }
                        else if ((int)result["code"] == 508) // already chose a starter
                        {
                            QuestManager.Instance.autoQuestMode = false;
                            QuestManager.Instance.expertModeOn = false;

                            QuestManager.Instance.SetChapterQuest(0, 0);
                           
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserMercenaries));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(PersistentDatasManager.Instance.loadUserTeams));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(QuestManager.Instance.CreateQuest));
                            ResourceManager.Instance.AddLoadFunctionToQueue(new Callback_load(CotCManager.Instance.DoPing));
                            Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(OnStarterSelected);
                        }
                        else
                            Singleton<GameManager>.Instance.WaitForConnection(null);
                    }
                );
        }

        void OnStarterSelected(bool success)
        {
            if (success)
            {
                // Sets SHOW_TEAM without ContinueTutorial, unlike WaitSpeedQuest, and then opens
                // the teams menu directly.
                TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_TEAM);
                MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
            }
            else
            {
                Singleton<GameManager>.Instance.WaitForConnection(null);
            }
        }

        public void HideTuto()
        {
            // Swaps the starter-selected quest node for the starter picker node.
            starterSelectedTutoQuest.SetActive(false);
            starterNode.SetActive(true);
        }

    }
}
