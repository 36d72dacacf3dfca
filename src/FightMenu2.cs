/*
 * Plays back a fight whose outcome is already fixed in a description object: attacks, targets, HP
 * after each hit, damage and the win flag are read here, never computed. Enter picks the
 * description from the mode flags, lays the characters out in mercenary, opponent or boss slots
 * and clones their status into mercenariesStates. After LaunchFight sets mIsReady, Update steps a
 * timer-driven state machine through the passive, preemptive, principal and result phases. It
 * starts coroutines that drive SlotFightCutItem animations and wait on count-down latches released
 * by NotifyEndSkillAnimation and NotifyNextTurn. Quit and LaunchReplay reset the slots, then leave
 * or call Enter again.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CotcSdk;
using UnityEngine.UI;
using TMPro;

namespace BraneBex
{
    /// <summary>
    /// Fight playback page built on Page. Awake, Enter, Leave, Update and BackTrigger override the
    /// base page, while PrepareToResultPhase, StartTurn, ActiveFXBonus and
    /// NotifyContextualTutoClosed are virtual. A derived page can therefore change the result
    /// banner, the way one principal turn plays, or the all-out effect, and still reuse the slot
    /// layout and the state machine in Update.
    /// </summary>
    public class FightMenu2 : Page
    {
        public static string scene = "Page_FIGHT";

        /// <summary>
        /// Integer codes stored in mFightState. Update's switch handles TRANSITION_START,
        /// PASSIVE_SKILLS_PHASE, TRANSITION_TO_PREEMPTIVE_PHASE_MSG,
        /// TRANSITION_TO_PREEMPTIVE_PHASE, PREEMPTIVE_PHASE, TRANSITION_TO_PRINCIPAL_PHASE,
        /// PRINCIPAL_PHASE, TRANSITION_TO_RESULT_PHASE and RESULT_PHASE. Play follows the order of
        /// those cases, not the numeric order of the values. The coroutines compare against
        /// RESULT_PHASE to stop early, and NotifyNextTurn switches on PREEMPTIVE_PHASE and
        /// PRINCIPAL_PHASE.
        /// </summary>
        protected class FightStates
        {
            public const int PASSIVE_SKILLS_PHASE   = 0;
            public const int PREEMPTIVE_PHASE       = 1;
            public const int PRINCIPAL_PHASE        = 2;
            public const int RESULT_PHASE           = 3;
            public const int TRANSITION_TO_PASSIVE_SKILLS_PHASE_MSG    = 9;
            public const int TRANSITION_TO_PASSIVE_SKILLS_PHASE        = 4;
            public const int TRANSITION_TO_PREEMPTIVE_PHASE_MSG        = 10;
            public const int TRANSITION_TO_PREEMPTIVE_PHASE        = 5;
            public const int TRANSITION_TO_PRINCIPAL_PHASE         = 6;
            public const int TRANSITION_TO_RESULT_PHASE            = 7;
            public const int TRANSITION_START                      = 8;
            public const int BEFORE_TRANSITION_START 			   = 9;

        }

        /// <summary>
        /// Links a character's internalID to the slot index that displays it. Enter sets internalID
        /// to -1 for every mercenary and opponent entry before the layout pass. isBoss makes
        /// GetCharacterAnimController read the bosses array instead of opponents at the same index,
        /// so a boss and a plain opponent can share an index without clashing.
        /// </summary>
        private class SlotInfos
        {
            public int internalID;
            public int slotID;
            public bool isBoss;
        };

        // Members System
        private SlotInfos[] opponentsPosition;
        /// <summary>
        /// Runs parallel to mercenaries: entry i describes the character shown by slot i, and Enter
        /// sets its slotID to that same i, so GetMercPosition ends up returning the array index.
        /// opponentsPosition, declared just above, does the same job for both opponents and bosses
        /// and is read with whichever array its isBoss flag selects.
        /// </summary>
        private SlotInfos[] mercenariesPosition;
        /// <summary>
        /// Slot components taken from groupMercenaries' children in child order by Prepare, which
        /// runs only from Awake, so the array and its SlotInfos partners are built once and reused
        /// by every Enter and replay.
        /// </summary>
        protected SlotFightCutItem[] mercenaries;
        private SlotFightCutItem[] opponents;
        /// <summary>
        /// Children of groupBoss. Enter, PrepareToResultPhase, LaunchReplay, Quit and Skip loop
        /// over exactly three of them, so groupBoss needs at least three children. Index 1 takes
        /// the main boss with its intro animation, and indices 0 and 2 take the support enemies
        /// placed through iSlotBoss.
        /// </summary>
        protected SlotFightCutItem[] bosses;
        /// <summary>
        /// Each slot group pairs by index with its FX group: child i of groupMercenaries uses child
        /// i of groupFXMercenaries as slotFx, and the same holds for the boss and opponent groups.
        /// An FX group therefore needs at least as many children as its slot group. groupOpponent
        /// may be left null, and most opponent loops check for that.
        /// </summary>
        public GameObject groupMercenaries;
        public GameObject groupBoss;
        public GameObject groupOpponent;
        public GameObject groupFXMercenaries;
        public GameObject groupFXBoss;
        public GameObject groupFXOpponent;

        /// <summary>
        /// Character IDs in slot order. In every mode except tower gates, a mercenary's position in
        /// this list is the slot index it gets in Enter. Tower gates fights do not set it and place
        /// mercenaries in the order they appear in characters.
        /// </summary>
        private List<int> mercenariesOrder;
        /// <summary>
        /// Skill families that count as damage in StartSkill: their targets, other than the caster,
        /// get the Hurt trigger, and the damage number and counter-attack handling run for them.
        /// Filled by Prepare.
        /// </summary>
        private List<int> skillFamilyDamage = new List<int>();
        /// <summary>
        /// Skill families played with a Hit_ trigger chosen from the caster's rarity instead of the
        /// per-family switch in StartSkill. Every entry is also in skillFamilyDamage. Damage
        /// families 24, 25, 27 and 30 are not in this list and go through the switch.
        /// </summary>
        private List<int> skillFamilyWithRarity = new List<int>();
        /// <summary>
        /// Per-character status keyed by internalID, built in Enter from character.Clone() for
        /// every character placed in a slot. StartSkill, StartSimpleAttack and StartPassivePhase
        /// copy status fields into it from attack targets, and StartTurn counts its turn counters
        /// down. Dictionary.Add throws on a duplicate key, which is why Enter clears the dictionary
        /// first.
        /// </summary>
        private Dictionary<int, QuestManager.ActualSubQuestCharacters> mercenariesStates = new Dictionary<int, QuestManager.ActualSubQuestCharacters>();

        /// <summary>
        /// Index of the current action. It points into preemptivePhase during the preemptive phase
        /// and into principalPhase during the principal phase. StartPassivePhase also advances it
        /// once per passive skill it finds, and the next transition sets it back to 0.
        /// </summary>
        protected int mCurrentActionIndex;
        /// <summary>
        /// Mode flags that select the data source in Enter. Enter tests them in the order quest,
        /// friend, tower gates, score attack, raid boss, tutorial, then falls back to castle
        /// battle, so an earlier true flag wins over any later one. The Show methods set them
        /// before showing the page, and Leave clears only the friend, tower gates and score attack
        /// flags.
        /// </summary>
        public bool isQuestFight = true;
        public bool isFriendFight = false;
        public bool isTowerGatesFight = false;
        public bool isScoreAttackFight = false;
        public bool isRaidBossFight = false;
        public bool isTutoFight = false;

        public string BgNameForBoss = string.Empty;

        /// <summary>
        /// Given as a percentage; Enter divides it by 100 before handing it to every slot, so the
        /// default 15 reaches each SlotFightCutItem as 0.15.
        /// </summary>
        [Tooltip("La valeur de jauge restante à partir de laquelle on déclenche l'anim de mort si besoin (en %)")]
        public float valueTriggeredDeathAnim = 15f;

        [Tooltip("Correspond au temps d'attente entre le début de l'animation UnScale et le début de l'attaque d'un autre mercenaire.")]
        public float endAttackAnimationWaitTime = 0.1f;

        /// <summary>
        /// Used by the counter loops in StartSkill, StartSimpleAttack and StartTurn. A counter of
        /// family 29 or 34 waits while the counter-attacker's bar value is above lifeToValue +
        /// lastDamage * this factor. With lifeToValue 0.40, lastDamage 0.20 and factor 0.25, the
        /// counter starts once the bar has fallen to 0.45.
        /// </summary>
        [Tooltip("On attends que la jauge est diminué de X pourcent du dégât total avant de contre attaquer (telluric inversion ou autre)")]
        public float waitJaugeDecreaseToCounterWhenDamageLeft = 0.25f;

        /// <summary>
        /// Win flag copied from the chosen description in Enter. PrepareToResultPhase and Skip read
        /// it to choose the victory or defeat text and sound.
        /// </summary>
        protected bool haveWin;
        /// <summary>
        /// Starts at TRANSITION_START; Enter also resets it there. SkipFight forces RESULT_PHASE,
        /// which makes every playback coroutine return at its next start.
        /// </summary>
        protected int mFightState = FightStates.TRANSITION_START;
        /// <summary>
        /// Gate for Update's state machine. Enter clears it and LaunchFight sets it, so a fight
        /// shown by Enter stays frozen on the start band until LaunchFight is called. BackTrigger
        /// and HideTuto clear it before quitting.
        /// </summary>
        protected bool mIsReady = false;
        /// <summary>
        /// Countdown used by the transition states. It is reset to mTimeTransition on each
        /// transition and decremented by Time.deltaTime only while a transition state is active.
        /// </summary>
        private float timer = 0.5f;
        /// <summary>
        /// Measured in scaled seconds, because it is consumed through Time.deltaTime and Enter sets
        /// Time.timeScale to fightSpeed. At the default fightSpeed of 1.2, a 2 s transition takes
        /// about 1.67 real seconds.
        /// </summary>
        public float mTimeTransition = 2f;
        public float fightSpeed = 1.2f;
        /// <summary>
        /// Index of the sub quest to play. Enter clamps it into 0..chapterCount-1 for quest fights,
        /// and the tutorial branch forces it to 0.
        /// </summary>
        public int subQuestId;
        public TMP_Text textArea;
        public GameObject slotArea;
        public GameObject replayButton;
        public GameObject quitButton;
        public GameObject quitButton2;
        public Animator bandStart;
        public Animator bandPhase;
        public TMP_Text phaseText;
        public Animator[] bandSkill;
        public TMP_Text[] skillText;

        /// <summary>
        /// These five lists are set by Enter from whichever description the mode flags select. The
        /// playback code only reads them; status that changes during the fight lives in
        /// mercenariesStates.
        /// </summary>
        private List<QuestManager.ActualSubQuestCharacters> characters { get; set; }
        private List<QuestManager.FightDescriptionSkillsPassive> skillsPassive { get; set; }
        private List<QuestManager.ActualSubQuestAttack> preemptivePhase { get; set; }
        private List<QuestManager.FightTurnDescription> principalPhase { get; set; }
        protected List<QuestManager.ActualSubQuestCharacters> resultEnemies { get; set; }

        /// <summary>
        /// Animator found on the parent of NavigationManager's BgTop the first time Enter runs. It
        /// is enabled to play the boss-intro quake, reset by Quit, and disabled by Leave.
        /// </summary>
        private Animator BG;

        public Animator Content;

        /// <summary>
        /// All-out effect object. ActiveFXBonus shows it briefly when
        /// CastleBattleManager.wantAllOut is set, and LaunchFight hides it.
        /// </summary>
        public GameObject FX_ALLOUT;
        public GameObject firstTuto;
        public MultiContextualTutorial tutoContextuel;
        public FightSkillTuto fightSkillTuto;

        public AudioClip SFXWinFight;
        public AudioClip SFXLostFight;
        public AudioClip SFXShowFight;

        /// <summary>
        /// Count-down latches shared by all playback coroutines. A coroutine raises
        /// notifyEndSkillAnimationCount once per animation it starts, and NotifyEndSkillAnimation
        /// lowers it and sets notifyEndSkillAnimation at zero. notifyNextTurnCount and
        /// notifyNextTurn work the same way through NotifyNextTurn. notifyFightTurnCount and
        /// notifyFighTurnEnded pace StartTurn's loop over one turn's actions.
        /// </summary>
        private bool notifyEndSkillAnimation = false;
        private int notifyEndSkillAnimationCount = 0;
        private bool notifyFighTurnEnded = false;
        private int notifyFightTurnCount = 0;
        private int notifyNextTurnCount = 0;
        private bool notifyNextTurn = false;

        /// <summary>
        /// Forces nameID to this class's name unless it already names RaidBossFight or
        /// TowerGatesFight, so those two keep their own identity. Prepare then runs once, after the
        /// base Awake.
        /// </summary>
        public override void Awake()
        {
            //quand on vient de depcha et qu'on veut aller au fight, il y a la couche go backCastleBattle qui force le passage au waiting.
            if (nameID != typeof(RaidBossFight).Name && nameID != typeof(TowerGatesFight).Name)
            {
                nameID = typeof(FightMenu2).Name;
            }

            base.Awake();
            Prepare();
        }

        /// <summary>
        /// One-time setup from Awake. It fills the two skill-family lists, takes a SlotFightCutItem
        /// from each child of the slot groups, and gives every slot this page and its FX child at
        /// the same index before calling FirstInit. Finally it hides all groups and tutorials, so
        /// Enter starts from a hidden layout. The lists are appended without checks, so a second
        /// call would add each family twice; the Contains tests would still answer the same.
        /// </summary>
        protected void Prepare()
        {
            // Families that take the damage path in StartSkill.
            skillFamilyDamage.Add(1);
            skillFamilyDamage.Add(2);
            skillFamilyDamage.Add(3);
            skillFamilyDamage.Add(24);
            skillFamilyDamage.Add(25);
            skillFamilyDamage.Add(27);
            skillFamilyDamage.Add(30);
            skillFamilyDamage.Add(32);
            skillFamilyDamage.Add(36);
            skillFamilyDamage.Add(39);

            // Families played with the rarity-based Hit_ trigger.
            skillFamilyWithRarity.Add(1);
            skillFamilyWithRarity.Add(2);
            skillFamilyWithRarity.Add(3);
            skillFamilyWithRarity.Add(32);
            skillFamilyWithRarity.Add(36);
            skillFamilyWithRarity.Add(39);

            replayButton.SetActive(false);
			// Array sizes follow the scene's child counts, not a constant, except for
			// opponentsPosition below, which is fixed at five.
			mercenaries = new SlotFightCutItem[groupMercenaries.transform.childCount];
            bosses = new SlotFightCutItem[groupBoss.transform.childCount];
			// Pour contourner la mini latence d'activation lors du script loading
			groupBoss.SetActive(true);
			groupMercenaries.SetActive(true);
			groupFXBoss.SetActive(true);
			groupFXMercenaries.SetActive(true);

            Transform child = null;

            // SlotInfos objects are created once here. Enter only rewrites their fields, so they
            // stay valid across replays.
            mercenariesPosition = new SlotInfos[groupMercenaries.transform.childCount];
            for (int iMercenary = 0; iMercenary < groupMercenaries.transform.childCount; iMercenary++)
            {
                mercenariesPosition[iMercenary] = new SlotInfos();

                child = groupMercenaries.transform.GetChild(iMercenary);
                mercenaries[iMercenary] = child.gameObject.GetComponent<SlotFightCutItem>();
                mercenaries[iMercenary].mercSprite.sprite = null;
                mercenaries[iMercenary].fightMenu = this;
                // Pairs slot i with FX child i; GetChild throws if the FX group has fewer children
                // than the slot group.
                mercenaries[iMercenary].slotFx = groupFXMercenaries.transform.GetChild(iMercenary);
                mercenaries[iMercenary].FirstInit();
            }

            // Fixed at five entries, whatever the opponent child count. The opponent reset loop in
            // Enter indexes it with opponents.Length, so groupOpponent may have at most five
            // children. Boss slots 0 to 2 use the same entries.
            opponentsPosition = new SlotInfos[5];
            for (int iOpponent = 0; iOpponent < 5; iOpponent++)
            {
                opponentsPosition[iOpponent] = new SlotInfos();
            }


            // groupOpponent is optional. When it is null, opponents stays null and every opponent
            // loop in this class is skipped by the same null check, except the castle-battle
            // layout in Enter, which uses the group directly.
            if (groupOpponent != null)
            {
                groupOpponent.SetActive(true);
                opponents = new SlotFightCutItem[groupOpponent.transform.childCount];
                groupFXOpponent.SetActive(true);
                // Pour contourner la mini latence d'activation lors du script loading
                for (int iOpponent = 0; iOpponent < groupOpponent.transform.childCount; iOpponent++)
                {
                    opponents[iOpponent] = groupOpponent.transform.GetChild(iOpponent).gameObject.GetComponent<SlotFightCutItem>();
                    opponents[iOpponent].mercSprite.sprite = null;
                    opponents[iOpponent].fightMenu = this;
                    opponents[iOpponent].slotFx = groupFXOpponent.transform.GetChild(iOpponent);
                    opponents[iOpponent].FirstInit();
                }
                groupOpponent.SetActive(false);
            }

            for (int iBoss = 0; iBoss < groupBoss.transform.childCount; iBoss++)
            {
                child = groupBoss.transform.GetChild(iBoss);
                bosses[iBoss] = child.gameObject.GetComponent<SlotFightCutItem>();
                bosses[iBoss].mercSprite.sprite = null;
                bosses[iBoss].fightMenu = this;
                bosses[iBoss].slotFx = groupFXBoss.transform.GetChild(iBoss);
                bosses[iBoss].FirstInit();
            }
            groupBoss.SetActive(false);

            groupMercenaries.SetActive(false);
            groupFXBoss.SetActive(false);
            groupFXMercenaries.SetActive(false);
            if (groupFXOpponent != null)
            {
                groupFXOpponent.SetActive(false);
            }
			
			// Reset pour les bandskill ==> Despawn de la bande de skill
			bandSkill[0].gameObject.SetActive(true);
			bandSkill[1].gameObject.SetActive(true);

            // Tuto
            firstTuto.SetActive(false);
            // Tutorial and effect objects start hidden. AnimationOpenEnded and the result phase
            // decide later whether to show them.
            FX_ALLOUT.SetActive(false);
            // The contextual tutorial is optional; fightSkillTuto and firstTuto are used without
            // null checks.
            if (tutoContextuel != null)
            {
                tutoContextuel.gameObject.SetActive(false);
            }
            fightSkillTuto.gameObject.SetActive(false);
        }

        /// <summary>
        /// Closes whatever popup is showing as soon as the page starts its opening animation.
        /// </summary>
        public override void AnimationOpenStarted()
        {
            base.AnimationOpenStarted();
            Singleton<MenuManager>.Instance.HidePopup(null, false);
        }

        /// <summary>
        /// Chooses the tutorial to show once the page has finished opening, based on the tutorial
        /// step and persistent flags in userDatas. A flag at 0 means not shown yet, and showing a
        /// tutorial sets it to 1. ActiveFXBonus starts at once unless haveTuto was set; in that
        /// case user data is saved and the all-out effect waits for NotifyContextualTutoClosed.
        /// Only the skill and passive-skill searches set haveTuto.
        /// </summary>
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
            bool haveTuto = false;
            // The steps are compared as enum values, so the declaration order of eTUTO_STEP
            // decides which branch runs. The equality test for SHOW_FAST_FORWARD_QUEST_2 comes
            // before the >= test, so at exactly that step only the contextual tutorial is
            // considered.
            if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.SHOW_DIAGONALE_FAST_FORWARD)
            {
                firstTuto.SetActive(false);
            }
            else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
            {
                if (tutoContextuel != null)
                {
                    tutoContextuel.gameObject.SetActive(true);
                    tutoContextuel.InstantiatePrefab(0);
                }
            }
            else if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2)
            {
                // Fixed priority: the proc tutorial, then the speed tutorial, then the
                // active-skill family search, then the passive-skill search. Each later stage runs
                // only when every earlier one has been seen.
                fightSkillTuto.Init();
                if (Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightProc"].AsInt() == 0)
                {
                    Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightProc"] = 1;
                    fightSkillTuto.gameObject.SetActive(true);
                    fightSkillTuto.iconProc.SetActive(true);
                    fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Proc_Title");
                    fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Proc_Body");
                }
                else if (Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSpeed"].AsInt() == 0)
                {
                    Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSpeed"] = 1;
                    fightSkillTuto.gameObject.SetActive(true);
                    fightSkillTuto.iconSpeed.SetActive(true);
                    fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Speed_Title");
                    fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Speed_Body");
                }
                else
                {
                    // Nested search over mercenary characters, their skill IDs and GameManager's
                    // skill descriptions. The first skill whose family matches an unseen tutorial
                    // wins. The inner break and the haveTuto checks at the top of the outer loops
                    // stop all three loops.
                    for (int iCharacter = 0; iCharacter < characters.Count; iCharacter++)
                    {
                        if (haveTuto) break;

                        if (!characters[iCharacter].isMercenary) continue;

                        for (int iSkill = 0; iSkill < characters[iCharacter].skillIDs.Count; iSkill++)
                        {
                            if (haveTuto) break;

                            for (int iDescSkill = 0; iDescSkill < Singleton<GameManager>.Instance.mSkills.Count; iDescSkill++)
                            {
                                if (Singleton<GameManager>.Instance.mSkills[iDescSkill]["skill_id"] == characters[iCharacter].skillIDs[iSkill])
                                {
                                    int skillFamilly = Singleton<GameManager>.Instance.mSkills[iDescSkill]["skill_family"].AsInt(1);
                                    // Categories are tested in the order buff, debuff, per-family
                                    // explanation, counter. Buff, debuff and counter each share
                                    // one flag. The per-family explanation keeps one flag per
                                    // family number, so family 5 would use the key
                                    // tutoFightSkillFamily_5 and the terms Skills/SKILL_FAMILY_5
                                    // and Tutorial/Contextual_Fight_Skill_Family_5.
                                    if (fightSkillTuto.skillBuff.Contains(skillFamilly) && Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Buff"].AsInt() == 0)
                                    {
                                        haveTuto = true;
                                        Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Buff"] = 1;
                                        fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Buff_Title");
                                        fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Buff_Body");
                                    }
                                    else if (fightSkillTuto.skillDebuff.Contains(skillFamilly) && Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Debuff"].AsInt() == 0)
                                    {
                                        haveTuto = true;
                                        Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Debuff"] = 1;
                                        fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Debuff_Title");
                                        fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Debuff_Body");
                                    }
                                    else if (fightSkillTuto.skillToExplain.Contains(skillFamilly) && Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_" + skillFamilly].AsInt() == 0)
                                    {
                                        haveTuto = true;
                                        Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_" + skillFamilly] = 1;
                                        fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/SKILL_FAMILY_" + skillFamilly);
                                        fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Family_" + skillFamilly);
                                    }
                                    else if (fightSkillTuto.skillCounter.Contains(skillFamilly) && Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Counter"].AsInt() == 0)
                                    {
                                        haveTuto = true;
                                        Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightSkillFamily_Counter"] = 1;
                                        fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Counter_Title");
                                        fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_Skill_Counter_Body");
                                    }

                                    // Shows the chosen tutorial with the matching skill family,
                                    // then leaves the description loop; the outer loops stop
                                    // through their haveTuto checks.
                                    if (haveTuto)
                                    {
                                        fightSkillTuto.gameObject.SetActive(true);
                                        fightSkillTuto.ActiveSkill(skillFamilly);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Passive fallback, reached only when no active-skill tutorial matched. Each
                    // mercenary passive skill is looked up by pskill_id. The flag key uses the
                    // family as a string and the texts use it as an int, so family 4 reads the key
                    // tutoFightPSkillFamily_4 and the term Skills/PSKILL_FAMILY_4.
                    if (!haveTuto)
                    {
                        foreach (QuestManager.FightDescriptionSkillsPassive skillPassiveToActivate in skillsPassive)
                        {
                            if (haveTuto) break;

                            if (!skillPassiveToActivate.isMercenary) continue;

                            CotcSdk.Bundle skill = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == skillPassiveToActivate.pSkillID);
                            // A pskill_id missing from WeaponsManager.mPassiveSkills gives null
                            // and is skipped.
                            if (skill != null)
                            {
                                if (Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightPSkillFamily_" + (string)skill["pskill_family"]].AsInt() == 0 && fightSkillTuto.passiveSkillToExplain.Contains(skill["pskill_family"].AsInt()))
                                {
                                    haveTuto = true;
                                    Singleton<PersistentDatasManager>.Instance.userDatas["tutoFightPSkillFamily_" + (string)skill["pskill_family"]] = 1;
                                    fightSkillTuto.fightSkillTutoTitle.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_FAMILY_" + skill["pskill_family"].AsInt());
                                    fightSkillTuto.fightSkillTutoText.text = I2.Loc.LocalizationManager.GetTermTranslation("Tutorial/Contextual_Fight_PSkill_Family_" + skill["pskill_family"].AsInt());
                                    fightSkillTuto.gameObject.SetActive(true);
                                    fightSkillTuto.ActivePSkill(skill["pskill_family"].AsInt());
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // With no blocking tutorial, the all-out effect plays now. Otherwise the new flag
            // values are saved, and NotifyContextualTutoClosed starts the effect later.
            if (!haveTuto)
            {
                StartCoroutine(ActiveFXBonus());
            }
            else
            {
                Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
            }
        }

        /// <summary>
        /// Hides every slot and FX group and stops the background animator. It resets only the
        /// friend, tower gates and score attack flags; isQuestFight, isRaidBossFight and
        /// isTutoFight keep their values for the next Enter.
        /// </summary>
        public override void Leave()
        {
            base.Leave();
            replayButton.SetActive(false);
            if (BG != null)
                BG.enabled = false;

            groupBoss.SetActive(false);
            groupMercenaries.SetActive(false);
            if (groupOpponent != null)
            {
                groupOpponent.SetActive(false);
            }
            groupFXBoss.SetActive(false);
            groupFXMercenaries.SetActive(false);
            if (groupFXOpponent != null)
            {
                groupFXOpponent.SetActive(false);
            }
            isFriendFight = false;
            isTowerGatesFight = false;
            isScoreAttackFight = false;
        }

        /// <summary>
        /// Prepares a new playback. It picks the data source from the mode flags, hides every slot,
        /// chooses the boss layout or the opponent layout, then fills the slots from characters in
        /// list order and records a clone of each character. It ends with the state machine at
        /// TRANSITION_START, all latches cleared, the start band on and mIsReady false, so nothing
        /// plays until LaunchFight.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
            mIsReady = false;

            // Looked up only once and then kept for later Enters.
            if (BG == null)
            {
                BG = Singleton<NavigationManager>.Instance.BgTop.transform.parent.GetComponent<Animator>();
            }


            // Must be cleared before the layout loop adds entries again, because Dictionary.Add
            // throws on a repeated internalID and LaunchReplay calls Enter a second time on the
            // same page.
            mercenariesStates.Clear();
            Singleton<MenuManager>.Instance.HidePopup(null, false);

            quitButton.SetActive(false);
            quitButton2.SetActive(false);
            bandStart.gameObject.SetActive(false);
            bandPhase.gameObject.SetActive(false);

            groupBoss.SetActive(false);
            if (groupOpponent != null)
            {
                groupOpponent.SetActive(false);
            }
            groupMercenaries.SetActive(true);
            groupFXMercenaries.SetActive(true);

            // A quest with no sub-quest descriptions cannot be shown: Quit is started, GameManager
            // waits for a connection, and Enter returns before any slot is filled or any state is
            // reset.
            if (isQuestFight)
            {
                mercenariesOrder = Singleton<QuestManager>.Instance.mActualQuest.mercenariesOrder;
                int chapterCount = Singleton<QuestManager>.Instance.mActualQuest.questDescription.Count;
                if (chapterCount <= 0)
                {
                    StartCoroutine(Quit());
                    Singleton<GameManager>.Instance.WaitForConnection(null);
                    return;
                }


                // Clamps subQuestId into range: with three descriptions, 5 becomes 2 and -1
                // becomes 0.
                if (subQuestId > (chapterCount - 1))
                {
                    subQuestId = (chapterCount - 1);
                }

                if (subQuestId < 0)
                {
                    subQuestId = 0;
                }

                characters = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].characters;
                skillsPassive = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].skillsPassive;
                preemptivePhase = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].preemptivePhase;
                principalPhase = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].principalPhase;
                resultEnemies = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].resultEnemies;
                haveWin = Singleton<QuestManager>.Instance.mActualQuest.questDescription[subQuestId].haveWin;

                // Chapter and quest numbers are shown 1-based. With chapterId 1, questId 2 and
                // subQuestId 0, the label starts "2.3-1" and the title term is
                // Chapter/CHAPTER_02_MISSION_03, because D2 pads to two digits.
                int chapterIndex = Singleton<QuestManager>.Instance.chapterId + 1;
                int questIndex = Singleton<QuestManager>.Instance.questId + 1;

                slotArea.SetActive(true);
                textArea.text = string.Format("{0}.{1}-{2}", chapterIndex, questIndex, subQuestId + 1);
                textArea.text += " " + I2.Loc.LocalizationManager.GetTermTranslation("Chapter/CHAPTER_" + chapterIndex.ToString("D2") + "_MISSION_" + questIndex.ToString("D2"));
            }
            else if (isFriendFight)
            {
                mercenariesOrder = Singleton<AlliesManager>.Instance.mFriendFight.mercenariesOrder;
                characters = Singleton<AlliesManager>.Instance.mFriendFight.fightDescription.characters;
                skillsPassive = Singleton<AlliesManager>.Instance.mFriendFight.fightDescription.skillsPassive;
                preemptivePhase = Singleton<AlliesManager>.Instance.mFriendFight.fightDescription.preemptivePhase;
                principalPhase = Singleton<AlliesManager>.Instance.mFriendFight.fightDescription.principalPhase;
                resultEnemies = Singleton<AlliesManager>.Instance.mFriendFight.fightDescription.resultEnemies;
                haveWin = Singleton<AlliesManager>.Instance.mFriendFight.haveWin;

                slotArea.SetActive(false);
            }
            else if (isTowerGatesFight)
            {
                characters = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.fightDescription.characters;
                skillsPassive = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.fightDescription.skillsPassive;
                preemptivePhase = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.fightDescription.preemptivePhase;
                principalPhase = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.fightDescription.principalPhase;
                resultEnemies = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.fightDescription.resultEnemies;
                haveWin = Singleton<TowerGatesManager>.Instance.mTowerGatesFight.haveWin;
                slotArea.SetActive(true);
                textArea.text = string.Format("{0} - {1}", I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_FIGHT"), Singleton<TowerGatesManager>.Instance.mTowerGatesFight.ID);
            }
            else if (isScoreAttackFight)
            {
                mercenariesOrder = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.mercenariesOrder;
                characters = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.fightDescription.characters;
                skillsPassive = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.fightDescription.skillsPassive;
                preemptivePhase = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.fightDescription.preemptivePhase;
                principalPhase = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.fightDescription.principalPhase;
                resultEnemies = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.fightDescription.resultEnemies;
                haveWin = Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.haveWin;
                slotArea.SetActive(true);
                textArea.text = string.Format("{0} - {1}", I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_FIGHT"), Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.ID);
            }
            else if (isRaidBossFight)
            {
                mercenariesOrder = Singleton<RaidBossManager>.Instance.mRaidBossFight.mercenariesOrder;
                characters = Singleton<RaidBossManager>.Instance.mRaidBossFight.fightDescription.characters;
                skillsPassive = Singleton<RaidBossManager>.Instance.mRaidBossFight.fightDescription.skillsPassive;
                preemptivePhase = Singleton<RaidBossManager>.Instance.mRaidBossFight.fightDescription.preemptivePhase;
                principalPhase = Singleton<RaidBossManager>.Instance.mRaidBossFight.fightDescription.principalPhase;
                resultEnemies = Singleton<RaidBossManager>.Instance.mRaidBossFight.fightDescription.resultEnemies;
                haveWin = Singleton<RaidBossManager>.Instance.mRaidBossFight.haveWin;
                slotArea.SetActive(true);
                textArea.text = "Fight";
            }
            else if (isTutoFight)
            {
                mercenariesOrder = TutorialManager.firstBigFightDescription.mercenariesOrder;
                subQuestId = 0;
                characters = TutorialManager.firstBigFightDescription.questDescription[subQuestId].characters;
                skillsPassive = TutorialManager.firstBigFightDescription.questDescription[subQuestId].skillsPassive;
                preemptivePhase = TutorialManager.firstBigFightDescription.questDescription[subQuestId].preemptivePhase;
                principalPhase = TutorialManager.firstBigFightDescription.questDescription[subQuestId].principalPhase;
                resultEnemies = TutorialManager.firstBigFightDescription.questDescription[subQuestId].resultEnemies;
                haveWin = TutorialManager.firstBigFightDescription.questDescription[subQuestId].haveWin;
            }
            else
            {
                mercenariesOrder = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.mercenariesOrder;
                characters = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.fightDescription.characters;
                skillsPassive = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.fightDescription.skillsPassive;
                preemptivePhase = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.fightDescription.preemptivePhase;
                principalPhase = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.fightDescription.principalPhase;
                resultEnemies = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.fightDescription.resultEnemies;
                haveWin = Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin;
                slotArea.SetActive(false);
            }

            // Hides every mercenary slot and its FX child and marks the slot free. Each slot also
            // gets the death threshold as a fraction, for example 15 becomes 0.15.
            for (int iMercenary = 0; iMercenary < mercenaries.Length; iMercenary++)
            {
                mercenariesPosition[iMercenary].internalID = -1;
                mercenariesPosition[iMercenary].isBoss = false;
                mercenaries[iMercenary].gameObject.SetActive(false);
                groupFXMercenaries.transform.GetChild(iMercenary).gameObject.SetActive(false);
                mercenaries[iMercenary].valueTriggeredDeathAnim = valueTriggeredDeathAnim / 100;
            }

            if (groupOpponent != null)
            {
                for (int iOpponent = 0; iOpponent < opponents.Length; iOpponent++)
                {
                    opponentsPosition[iOpponent].internalID = -1;
                    opponentsPosition[iOpponent].isBoss = false;
                    opponents[iOpponent].gameObject.SetActive(false);
                    groupFXOpponent.transform.GetChild(iOpponent).gameObject.SetActive(false);
                    opponents[iOpponent].valueTriggeredDeathAnim = valueTriggeredDeathAnim / 100;
                }
            }

            // The boss reset always covers three slots, matching the three-boss assumption used
            // elsewhere.
            for (int iBoss = 0; iBoss < 3; iBoss++)
            {
                bosses[iBoss].gameObject.SetActive(false);
                bosses[iBoss].valueTriggeredDeathAnim = valueTriggeredDeathAnim / 100;
                groupFXBoss.transform.GetChild(iBoss).gameObject.SetActive(false);
            }

            // iSlotMerc counts opponent slots, and in tower gates, score attack and raid boss
            // fights it also indexes resultEnemies. iSlotBoss starts at 0 and jumps by 2, so
            // support enemies land in boss slots 0 and 2 and slot 1 stays for the main boss.
            // characterFaction and characterID are the chapter and quest indices used to reach
            // mUserQuests.
            int iSlotMerc = 0;
            int iSlotBoss = 0;
            int htmlOrderBoss = 0;
            int characterFaction = Singleton<QuestManager>.Instance.chapterId;
            int characterID = Singleton<QuestManager>.Instance.questId;
            bool hasBoss = false;

            // A quest uses the boss layout when the user's sub quest has an enemy with position 2;
            // otherwise it uses the opponent layout. groupFXOpponent is switched without the null
            // check used for groupOpponent.
            if (isQuestFight)
            {
                QuestManager.UserSubQuestPool boss = Singleton<QuestManager>.Instance.mUserQuests[characterFaction].quests[characterID].subQuestMode[Singleton<QuestManager>.Instance.mActualQuest.questMode].subQuest[subQuestId].enemies.Find(Item => Item.position == 2);
                if (boss != null)
                {
                    hasBoss = true;
                    groupBoss.SetActive(true);

                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(false);
                    }

                    groupFXBoss.SetActive(true);
                    groupFXOpponent.SetActive(false);
                }
                else
                {
                    groupBoss.SetActive(false);
                    groupFXBoss.SetActive(false);
                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(true);
                    }
                    groupFXOpponent.SetActive(true);
                }
            }
            else if (isTowerGatesFight)
            {
                // Tower gates and score attack fights use the boss layout when any character has
                // enemyID 2.
                if (characters.Find(Item => Item.enemyID == 2) != null)
                {
                    hasBoss = true;
                    groupBoss.SetActive(true);
                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(false);
                    }

                    groupFXBoss.SetActive(true);
                    groupFXOpponent.SetActive(false);
                }
                else
                {
                    groupBoss.SetActive(false);
                    groupFXBoss.SetActive(false);
                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(true);
                    }
                    groupFXOpponent.SetActive(true);
                }
            }
            else if (isScoreAttackFight)
            {
                if (characters.Find(Item => Item.enemyID == 2) != null)
                {
                    hasBoss = true;
                    groupBoss.SetActive(true);
                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(false);
                    }

                    groupFXBoss.SetActive(true);
                    groupFXOpponent.SetActive(false);
                }
                else
                {
                    groupBoss.SetActive(false);
                    groupFXBoss.SetActive(false);
                    if (groupOpponent != null)
                    {
                        groupOpponent.SetActive(true);
                    }
                    groupFXOpponent.SetActive(true);
                }
            }
            else if (isRaidBossFight)
            {
                // Raid boss fights always expect a boss with enemyID 2. Its HP goes into boss slot
                // 1 before the layout loop runs. Without one, an error is logged and groupBoss
                // stays hidden.
                int indentBoss = characters.FindIndex(Item => Item.enemyID == 2);
                if (indentBoss != -1)
                {
                    hasBoss = true;
                    groupBoss.SetActive(true);
                    groupFXBoss.SetActive(true);
                    bosses[1].SetLife(characters[indentBoss].HP);
                }
                else
                {
                    Utility.LogError("Must have boss");
                }
            }
            else if (isTutoFight)
            {
                hasBoss = true;
                groupBoss.SetActive(true);
                if (groupOpponent != null)
                {
                    groupOpponent.SetActive(false);
                }

                groupFXBoss.SetActive(true);
                groupFXOpponent.SetActive(false);
            }
            else
            {
                groupBoss.SetActive(false);
                groupFXBoss.SetActive(false);
                groupOpponent.SetActive(true);
                groupFXOpponent.SetActive(true);
            }

            // Tower gates fights give mercenaries slots in list order, so the first mercenary goes
            // to slot 0. Other modes use the character's ID position in mercenariesOrder: with
            // order [12, 7, 30], ID 7 gets slot 1. FindIndex returns -1 for a missing ID and the
            // next line would then throw, so the order must list every mercenary.
            int mercIndex = -1;
            foreach (QuestManager.ActualSubQuestCharacters character in characters)
            {
                if (character.isMercenary)
                {
                    if (isTowerGatesFight)
                    {
                        mercIndex++;
                    }
                    else
                    {

                        mercIndex = mercenariesOrder.FindIndex(Item => Item == character.ID);
                    }

                    mercenariesPosition[mercIndex].internalID = character.internalID;
                    mercenariesPosition[mercIndex].slotID = mercIndex;
                    mercenaries[mercIndex].gameObject.SetActive(true);
                    mercenaries[mercIndex].UpdateInfos(character);
                    groupFXMercenaries.transform.GetChild(mercIndex).gameObject.SetActive(true);
                    mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                    // A mercenary that starts at 0 HP or less plays its death animation straight
                    // away instead of a life update.
                    if (character.HP <= 0)
                    {
                        StartCoroutine(mercenaries[mercIndex].WeMustDie(true));
                    }
                    else
                    {
                        StartCoroutine(mercenaries[mercIndex].UpdateLife());
                    }
                }
                else
                {
                    // For a boss quest, the enemy's position comes from the user's sub-quest enemy
                    // with the same enemyID, and Find must succeed. BossSupport enemies fill boss
                    // slots 0 and then 2. The Boss enemy takes slot 1 with its intro, the
                    // background quake and the content quake. An enemy in any other position gets
                    // no slot but is still added to mercenariesStates.
                    if (isQuestFight)
                    {
                        if (hasBoss)
                        {
                            int characterPosition = Singleton<QuestManager>.Instance.mUserQuests[characterFaction].quests[characterID].subQuestMode[Singleton<QuestManager>.Instance.mActualQuest.questMode].subQuest[subQuestId].enemies.Find(Item => Item.enemyID == character.enemyID).position;

                            if (characterPosition == (int)CompanionPosition.BossSupport)
                            {
                                opponentsPosition[iSlotBoss].internalID = character.internalID;
                                opponentsPosition[iSlotBoss].slotID = iSlotBoss;
                                bosses[iSlotBoss].gameObject.SetActive(true);
                                groupFXBoss.transform.GetChild(iSlotBoss).gameObject.SetActive(true);
                                bosses[iSlotBoss].UpdateInfos(character);
                                opponentsPosition[iSlotBoss].isBoss = true;
                                StartCoroutine(bosses[iSlotBoss].UpdateLife());
                                iSlotBoss += 2;
                            }
                            else if (characterPosition == (int)CompanionPosition.Boss)
                            {
                                opponentsPosition[1].internalID = character.internalID;
                                opponentsPosition[1].slotID = 1;
                                bosses[1].gameObject.SetActive(true);
                                bosses[1].UpdateInfos(character);
                                opponentsPosition[1].isBoss = true;
                                groupFXBoss.transform.GetChild(1).gameObject.SetActive(true);
                                bosses[1].movementAnim.SetTrigger("BossIntro");

                                BG.enabled = true;
                                BG.SetTrigger("quake");

                                Content.SetTrigger("quake2");

                                StartCoroutine(bosses[1].UpdateLife());
                            }

                            mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                        }
                        else
                        {
                            opponentsPosition[iSlotMerc].internalID = character.internalID;
                            opponentsPosition[iSlotMerc].slotID = iSlotMerc;
                            opponents[iSlotMerc].gameObject.SetActive(true);
                            opponents[iSlotMerc].UpdateInfos(character);
                            groupFXOpponent.transform.GetChild(iSlotMerc).gameObject.SetActive(true);
                            StartCoroutine(opponents[iSlotMerc].UpdateLife());
                            mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                            iSlotMerc++;
                        }
                    }
                    else if (isTowerGatesFight || isScoreAttackFight || isRaidBossFight)
                    {
                        // The enemy kind comes from resultEnemies[iSlotMerc].enemyID: 1 goes to a
                        // support slot and 2 to the main boss slot. iSlotMerc advances once per
                        // opponent, so resultEnemies must list enemies in the same order as the
                        // non-mercenary entries of characters.
                        if (hasBoss)
                        {
                            int idBoss = resultEnemies[iSlotMerc].enemyID;
                            if (idBoss == 1)
                            {
                                opponentsPosition[iSlotBoss].internalID = character.internalID;
                                opponentsPosition[iSlotBoss].slotID = iSlotBoss;
                                bosses[iSlotBoss].gameObject.SetActive(true);
                                groupFXBoss.transform.GetChild(iSlotBoss).gameObject.SetActive(true);
                                bosses[iSlotBoss].UpdateInfos(character);
                                opponentsPosition[iSlotBoss].isBoss = true;
                                StartCoroutine(bosses[iSlotBoss].UpdateLife());
                                iSlotBoss += 2;
                            }
                            else if (idBoss == 2)
                            {
                                opponentsPosition[1].internalID = character.internalID;
                                opponentsPosition[1].slotID = 1;
                                bosses[1].gameObject.SetActive(true);
                                bosses[1].UpdateInfos(character);
                                opponentsPosition[1].isBoss = true;
                                groupFXBoss.transform.GetChild(1).gameObject.SetActive(true);
                                bosses[1].movementAnim.SetTrigger("BossIntro");

                                BG.enabled = true;
                                BG.SetTrigger("quake");

                                Content.SetTrigger("quake2");

                                StartCoroutine(bosses[1].UpdateLife());
                            }
                            mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                            iSlotMerc++;
                        }
                        else
                        {
                            opponentsPosition[iSlotMerc].internalID = character.internalID;
                            opponentsPosition[iSlotMerc].slotID = iSlotMerc;
                            opponents[iSlotMerc].gameObject.SetActive(true);
                            opponents[iSlotMerc].UpdateInfos(character);
                            groupFXOpponent.transform.GetChild(iSlotMerc).gameObject.SetActive(true);
                            mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                            StartCoroutine(opponents[iSlotMerc].UpdateLife());
                            iSlotMerc++;
                        }
                    }
                    else if (isTutoFight)
                    {
                        opponentsPosition[1].internalID = character.internalID;
                        opponentsPosition[1].slotID = 1;
                        bosses[1].gameObject.SetActive(true);
                        bosses[1].UpdateInfos(character);
                        opponentsPosition[1].isBoss = true;
                        groupFXBoss.transform.GetChild(1).gameObject.SetActive(true);
                        bosses[1].movementAnim.SetTrigger("BossIntro");

                        BG.enabled = true;
                        BG.SetTrigger("quake");
                        Content.SetTrigger("quake2");

                        StartCoroutine(bosses[1].UpdateLife());
                        mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                    }
                    else
                    {
                        opponentsPosition[iSlotMerc].internalID = character.internalID;
                        opponentsPosition[iSlotMerc].slotID = iSlotMerc;
                        opponents[iSlotMerc].gameObject.SetActive(true);
                        opponents[iSlotMerc].UpdateInfos(character);
                        groupFXOpponent.transform.GetChild(iSlotMerc).gameObject.SetActive(true);
                        mercenariesStates.Add(character.internalID, (QuestManager.ActualSubQuestCharacters)character.Clone());
                        StartCoroutine(opponents[iSlotMerc].UpdateLife());
                        iSlotMerc++;
                    }
                }
            }

            // Scales Time.deltaTime and WaitForSeconds for the whole playback: at 1.2 a 0.5 s wait
            // takes about 0.42 real seconds.
            Time.timeScale = fightSpeed;
            // Resets the state, index and every latch so that a replay through LaunchReplay starts
            // from a clean count.
            mFightState = FightStates.TRANSITION_START;
            mCurrentActionIndex = 0;
            notifyEndSkillAnimation = false;
            notifyEndSkillAnimationCount = 0;
            notifyNextTurnCount = 0;
            notifyNextTurn = false;
            notifyFightTurnCount = 0;
            notifyFighTurnEnded = false;
            timer = mTimeTransition;
            // The start band is switched on here; LaunchFight turns IsOn off. The phase text is
            // preset to the first phase label.
            phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_1");
            bandStart.gameObject.SetActive(true);
            bandStart.SetBool("IsOn", true);

            if (slotArea.activeSelf)
            {
                slotArea.GetComponent<Animator>().SetTrigger("Show");
            }
            mIsReady = false;
        }

        // Lance le combat apres le show du band start
        public void LaunchFight()
        {
            // Opens Update's gate and restarts the countdown for TRANSITION_START.
            mIsReady = true;
            timer = mTimeTransition;

            bandStart.SetBool("IsOn", false);

            if (slotArea.activeSelf)
            {
                slotArea.GetComponent<Animator>().SetTrigger("Hide");
            }

            replayButton.SetActive(false);
            quitButton.SetActive(true);
            quitButton2.SetActive(false);
            // Before tutorial step FIRST_FIGHT_WON neither quit button shows, which also keeps
            // BackTrigger inactive during the fight.
            if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.FIRST_FIGHT_WON)
            {
                quitButton.SetActive(false);
                quitButton2.SetActive(false);
            }
            FX_ALLOUT.SetActive(false);
        }

        /// <summary>
        /// Runs the fight state machine once per frame after the base update. Every transition
        /// state counts timer down by scaled time. The phase states only poll: the passive phase
        /// waits for notifyNextTurn, and the preemptive and principal phases wait until
        /// mCurrentActionIndex has passed the end of their list, which the coroutines and
        /// NotifyNextTurn advance.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (!mIsReady)
                return;

            switch (mFightState)
            {
                // After one transition delay, jumps to the first non-empty phase and opens the
                // phase band with its text. With no passive skills and two preemptive attacks, the
                // text becomes UI/SKILL_BAND_PHASE_2 and the state becomes
                // TRANSITION_TO_PREEMPTIVE_PHASE_MSG.
                case FightStates.TRANSITION_START:
                    timer -= Time.deltaTime;
                    if (timer <= 0)
                    {
                        timer = mTimeTransition;
                        if (skillsPassive.Count != 0)
                        {
                            phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_1");
                            bandPhase.gameObject.SetActive(true);
                            bandPhase.SetTrigger("Open");
                            // The passive phase is driven by its coroutine; Update only waits for
                            // it to call NotifyNextTurn.
                            mFightState = FightStates.PASSIVE_SKILLS_PHASE;
                            mCurrentActionIndex = 0;
                            StartCoroutine(StartPassivePhase());
                        }
                        else if (preemptivePhase.Count != 0)
                        {
                            phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_2");
                            bandPhase.gameObject.SetActive(true);
                            bandPhase.SetTrigger("Open");
                            mFightState = FightStates.TRANSITION_TO_PREEMPTIVE_PHASE_MSG;
                        }
                        else
                        {
                            mFightState = FightStates.TRANSITION_TO_PRINCIPAL_PHASE;
                            bandPhase.gameObject.SetActive(true);
                            bandPhase.SetTrigger("Open");
                            phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_3");
                        }
                    }
                    break;
                // StartPassivePhase sets notifyNextTurnCount to one and calls NotifyNextTurn once
                // at its end, which sets the flag polled here.
                case FightStates.PASSIVE_SKILLS_PHASE:
                    if (!notifyNextTurn) return;
                    if (preemptivePhase.Count != 0)
                    {
                        phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_2");
                        bandPhase.gameObject.SetActive(true);
                        bandPhase.SetTrigger("Open");
                        mFightState = FightStates.TRANSITION_TO_PREEMPTIVE_PHASE_MSG;
                    }
                    else
                    {
                        mFightState = FightStates.TRANSITION_TO_PRINCIPAL_PHASE;
                        bandPhase.gameObject.SetActive(true);
                        bandPhase.SetTrigger("Open");
                        phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_3");
                    }
                    break;
                // The preemptive phase starts after two full countdowns: this state waits one,
                // resets timer, then the next state waits another. With mTimeTransition 2, that is
                // about 4 s of scaled time after the band opens.
                case FightStates.TRANSITION_TO_PREEMPTIVE_PHASE_MSG:
                    timer -= Time.deltaTime;
                    if (timer <= 0)
                    {
                        timer = mTimeTransition;
                        mFightState = FightStates.TRANSITION_TO_PREEMPTIVE_PHASE;
                    }
                    break;
                // This state is entered only when preemptivePhase is non-empty, so index 0 exists.
                // Each later attack is started by NotifyNextTurn.
                case FightStates.TRANSITION_TO_PREEMPTIVE_PHASE:
                    timer -= Time.deltaTime;
                    if (timer <= 0)
                    {
                        mFightState = FightStates.PREEMPTIVE_PHASE;
                        mCurrentActionIndex = 0;
                        StartCoroutine(StartMercenaryTurn(preemptivePhase[mCurrentActionIndex]));
                    }
                    break;
                // NotifyNextTurn raises mCurrentActionIndex after each preemptive attack. Once it
                // reaches the list's Count, the phase is over.
                case FightStates.PREEMPTIVE_PHASE:
                    if (preemptivePhase.Count > mCurrentActionIndex)
                        return;

                    // Timer is reset so the next transition gets its full duration.
                    timer = mTimeTransition;
                    if (principalPhase.Count > 0)
                    {
                        mFightState = FightStates.TRANSITION_TO_PRINCIPAL_PHASE;
                        bandPhase.SetTrigger("Open");
                        phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/SKILL_BAND_PHASE_3");
                    }
                    else
                    {
                        mFightState = FightStates.TRANSITION_TO_RESULT_PHASE;
                        mCurrentActionIndex = 0;
                    }
                    break;
                // Only the first principal turn is started here; each StartTurn starts the next
                // one itself after raising mCurrentActionIndex.
                case FightStates.TRANSITION_TO_PRINCIPAL_PHASE:
                    timer -= Time.deltaTime;
                    if (timer <= 0)
                    {
                        mCurrentActionIndex = 0;
                        mFightState = FightStates.PRINCIPAL_PHASE;
                        // With an empty principalPhase, the PRINCIPAL_PHASE case sees Count 0 and
                        // moves to the result phase on the next frame.
                        if (principalPhase.Count > 0)
                        {
                            StartCoroutine(StartTurn(principalPhase[mCurrentActionIndex]));
                        }
                    }
                    break;
                // Waits until StartTurn has moved mCurrentActionIndex past the last turn.
                case FightStates.PRINCIPAL_PHASE:
                    if (principalPhase.Count > mCurrentActionIndex)
                        return;

                    PrepareToResultPhase();
                    break;
                // After the result countdown, the buttons depend on the tutorial step. Before
                // FIRST_FIGHT_WON, firstTuto is shown and no replay or quit button appears;
                // HideTuto then quits. From that step on, replay and the result-screen quit button
                // appear.
                case FightStates.TRANSITION_TO_RESULT_PHASE:
                    timer -= Time.deltaTime;
                    if (timer <= 0)
                    {
                        mFightState = FightStates.RESULT_PHASE;
                        if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.FIRST_FIGHT_WON)
                        {
                            replayButton.SetActive(false);
                            quitButton.SetActive(false);
                            quitButton2.SetActive(false);
                            firstTuto.SetActive(true);
                        }
                        else
                        {
                            replayButton.SetActive(true);
                            quitButton.SetActive(false);
                            quitButton2.SetActive(true);
                        }
                    }
                    break;
                // Terminal state. The coroutines test for it and return at their next start.
                case FightStates.RESULT_PHASE:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Starts the result countdown. Any slot whose life is at zero or below plays its death
        /// animation, every focus effect is turned off, and for every mode except raid boss the
        /// phase band shows victory or defeat with its sound. The mercenary loop follows
        /// groupMercenaries' child count and the boss loop always covers three slots.
        /// </summary>
        protected virtual void PrepareToResultPhase()
        {
            mFightState = FightStates.TRANSITION_TO_RESULT_PHASE;
            timer = mTimeTransition;

            foreach (QuestManager.ActualSubQuestCharacters character in characters)
            {
                SlotFightCutItem animes = GetCharacterAnimController(character);
                if (animes.lifeToValue <= 0)
                {
                    StartCoroutine(animes.WeMustDie(character.isMercenary));
                }
            }

            for (int iPlayer = 0; iPlayer < groupMercenaries.transform.childCount; iPlayer++)
            {
                mercenaries[iPlayer].fxFocus.SetActive(false);
            }

            if (groupOpponent != null)
            {
                for (int iPlayer = 0; iPlayer < groupOpponent.transform.childCount; iPlayer++)
                {
                    opponents[iPlayer].fxFocus.SetActive(false);
                }
            }

            for (int iPlayer = 0; iPlayer < 3; iPlayer++)
            {
                bosses[iPlayer].fxFocus.SetActive(false);
            }
            if (isRaidBossFight)
            {
            }
            else
            {
                bandPhase.SetTrigger("Open");

                if (haveWin)
                {
                    phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_VICTORY");
                    Singleton<SoundManager>.Instance.PlaySingle(SFXWinFight);
                }
                else
                {
                    phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_DEFEATED");
                    Singleton<SoundManager>.Instance.PlaySingle(SFXLostFight);
                }
            }
        }

        /// <summary>
        /// Opens band 0 when the attacker is currently on the mercenary side (mind control
        /// included) and band 1 otherwise. The text is the name term of the first skill, so a skill
        /// ID of 42 would read Skills/skill_name_42.
        /// </summary>
        public void DisplayBanskill(QuestManager.ActualSubQuestAttack currentAttack)
        {
            if (IsMercenary(currentAttack.internalID))
            {
                bandSkill[0].SetTrigger("Open");
                skillText[0].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_name_" + currentAttack.skills[0].ID);
            }
            else
            {
                bandSkill[1].SetTrigger("Open");
                skillText[1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/skill_name_" + currentAttack.skills[0].ID);
            }
		}
		
        /// <summary>
        /// Plays one active skill and its aftermath. Only skills[0] is used, since iSkill stays 0.
        /// Family 3 first gets a self animation on the caster. Each target then gets status copied
        /// into mercenariesStates, a family-specific effect, life change and numbers. The coroutine
        /// then waits for all target animations, plays the counter attacks of families 25, 26, 27
        /// and 36, then the remaining counters, each one after the other, and finally tells the
        /// caster's slot that its action ended.
        /// </summary>
        public IEnumerator StartSkill(QuestManager.ActualSubQuestAttack currentAttack)
        {
            if (mFightState == FightStates.RESULT_PHASE) yield break;

            // The target count is fixed before the loop; targets is the same list object read by
            // index below.
            int nbTarget = currentAttack.skills[0].targets.Count;

            List<QuestManager.AttackTargets> targets = currentAttack.skills[0].targets;
            SlotFightCutItem anim = null;
            // The caster's side after mind control. Family 30 compares it with each target's side
            // to tell allies from enemies.
            bool launchByMercenary = IsMercenary(currentAttack.internalID);
            int iSkill = 0;

            //pour skill de buff allié
            if (currentAttack.skills[iSkill].familyID == 3)
            {
                // The caster must be in its own target list, since FindIndex returns -1 otherwise
                // and indexing would throw. Both latches are raised by one: the extra next-turn
                // count is released by the NotifyNextTurn call for family 3 near the end of this
                // method. The one-second wait is in scaled time.
                int iTarget = targets.FindIndex(Item => Item.internalID == currentAttack.internalID);
                anim = GetCharacterAnimController(targets[iTarget]);
                anim.SetLife(targets[iTarget].HP, true);
                //--------AJOUT POUR HP UP
                anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_HP_UP");
                anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                anim.pictoBuffHPStats.SetActive(true);
                //---------
                notifyEndSkillAnimationCount++;
                notifyNextTurnCount++;
                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID + "_self");
                yield return new WaitForSeconds(1.0f);
            }

            for (int iTarget = 0; iTarget < nbTarget; iTarget++)
            {
                anim = GetCharacterAnimController(targets[iTarget]);
                // Each target re-arms the end-of-animation latch and adds one to its count, so the
                // wait after the loop lasts until every target's animation has reported.
                notifyEndSkillAnimation = false;
                notifyEndSkillAnimationCount++;

                // Copies the server-side status of each target into mercenariesStates before
                // anything is shown, so StartTurn's countdowns use the values from this attack.
                // The Dictionary indexer throws if a target was not placed in a slot by Enter.
                mercenariesStates[targets[iTarget].internalID].isMindControlled = targets[iTarget].isMindControlled;
                mercenariesStates[targets[iTarget].internalID].isMercenary = targets[iTarget].isMercenary;
                mercenariesStates[targets[iTarget].internalID].isInactiveTurn = targets[iTarget].isInactiveTurn;
                mercenariesStates[targets[iTarget].internalID].skillsInactiveTurn = targets[iTarget].skillsInactiveTurn;
                mercenariesStates[targets[iTarget].internalID].poisonTurn = targets[iTarget].poisonTurn;
                mercenariesStates[targets[iTarget].internalID].poisonEffect = targets[iTarget].poisonEffect;
                mercenariesStates[targets[iTarget].internalID].weaponSkillInactiveTurn = targets[iTarget].weaponSkillInactiveTurn;
                mercenariesStates[targets[iTarget].internalID].haveFocusDealDamage = targets[iTarget].haveFocusDealDamage;
                mercenariesStates[targets[iTarget].internalID].reduceMagicalDamage = targets[iTarget].reduceMagicalDamage;
                mercenariesStates[targets[iTarget].internalID].reducePhysicalDamage = targets[iTarget].reducePhysicalDamage;

                // Rarity families trigger Hit_ plus Utility.rarityName[rarity - 1], so rarity 1
                // uses the first name. A self target plays nothing, so its animation is counted as
                // done at once to keep the latch balanced.
                if (skillFamilyWithRarity.Contains(currentAttack.skills[iSkill].familyID))
                {
                    if (currentAttack.internalID != targets[iTarget].internalID)
                    {
                        int rarity = characters.Find(Item => Item.internalID == currentAttack.internalID).rarity;
                        anim.fxAnim.SetTrigger("Hit_" + Utility.rarityName[rarity - 1]);
                    }
                    else
                    {
                        NotifyEndSkillAnimation();
                    }
                }
                else
                {
                    // Each case sets the family's effect on the target slot and the matching stat
                    // pictos, buff text and life. The trigger name follows the family number, for
                    // example "Skill_Family_11" for family 11. Family 30 and the rarity families
                    // use other trigger names.
                    switch (currentAttack.skills[iSkill].familyID)
                    {
                        // Family 2 updates life on every target but plays the family effect only
                        // on targets other than the caster.
                        case 2:
                            anim.SetLife(targets[iTarget].HP);
                            if (targets[iTarget].internalID != currentAttack.internalID)
                            {
                                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            }
                            break;
                        // For family 3 the caster was already handled before the loop, so only
                        // other targets are animated here.
                        case 3:
                            if (targets[iTarget].internalID != currentAttack.internalID)
                            {
                                anim.SetLife(targets[iTarget].HP);
                                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            }
                            break;
                        case 4:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_HP_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.pictoBuffHPStats.SetActive(true);
                            break;
                        // The caster of family 5 shows attack down, plus HP up in the same text
                        // when it is the only target; every other target shows HP up.
                        case 5:
                            if (currentAttack.internalID == targets[iTarget].internalID)
                            {
                                anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_DOWN");
                                anim.pictoDebuffATKStats.SetActive(true);
                                if (targets.Count == 1)
                                {
                                    //--------AJOUT POUR HP UP
                                    anim.buffDebuffText.text += " " + I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_HP_UP");
                                    anim.pictoBuffHPStats.SetActive(true);
                                    //--------
                                }
                            }
                            else
                            {
                                anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_HP_UP");
                                anim.pictoBuffHPStats.SetActive(true);
                            }
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            break;
                        case 6:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoBuffATKStats.SetActive(true);
                            break;
                        case 7:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_WPROC_NULL");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoDebuffATKStats.SetActive(true);
                            break;
                        case 8:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_HP_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.pictoDebuffHPStats.SetActive(true);
                            break;
                        case 9:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoDebuffATKStats.SetActive(true);
                            break;
                        case 10:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_HP_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoDebuffHPStats.SetActive(true);
                            anim.pictoDebuffATKStats.SetActive(true);
                            break;
                        case 11:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoDebuffSPDStats.SetActive(true);
                            break;
                        case 12:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_ATK_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoDebuffSPDStats.SetActive(true);
                            anim.pictoDebuffATKStats.SetActive(true);
                            break;
                        case 13:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_HP_DOWN");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.pictoDebuffSPDStats.SetActive(true);
                            anim.pictoDebuffHPStats.SetActive(true);
                            break;
                        case 14:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_HP_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.pictoBuffATKStats.SetActive(true);
                            anim.pictoBuffHPStats.SetActive(true);
                            break;
                        case 15:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_ATK_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoBuffATKStats.SetActive(true);
                            anim.pictoBuffSPDStats.SetActive(true);
                            break;
                        case 16:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_HP_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.pictoBuffHPStats.SetActive(true);
                            anim.pictoBuffSPDStats.SetActive(true);
                            break;
                        case 17:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_SPD_UP");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.pictoBuffSPDStats.SetActive(true);
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            break;
                        case 18:
                            anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_STATS_SWITCH");
                            anim.buffDebuffTextAnimator.SetTrigger("ShowText");
                            anim.SetLife(targets[iTarget].HP, true);
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoPConfusion.SetActive(true);
                            break;
                        // The mind-control picto follows the target's isMindControlled count: 0
                        // hides it and any other value shows it.
                        case 19:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            if (targets[iTarget].isMindControlled == 0)
                            {
                                anim.pictoMindControl.SetActive(false);
                            }
                            else
                            {
                                anim.pictoMindControl.SetActive(true);
                            }
                            break;
                        case 20:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoFreezed.SetActive(true);
                            break;
                        case 21:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            mercenariesStates[targets[iTarget].internalID].reducePhysicalDamage = targets[iTarget].reducePhysicalDamage;
                            anim.pictoReducePhysicalDamage.SetActive(true);
                            break;
                        case 22:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            mercenariesStates[targets[iTarget].internalID].reduceMagicalDamage = targets[iTarget].reduceMagicalDamage;
                            anim.pictoReduceMagicalDamage.SetActive(true);
                            break;
                        // Family 24 formats the damage with N00 in the current culture: group
                        // separators, no decimals. So 12345 shows as -12,345 in an English
                        // culture, while family 26 below writes -12345.
                        case 24:
                            anim.fxAnim.SetTrigger("Poison");
                            StartCoroutine(anim.PoisonFx());
                            anim.textPoints.text = "-" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                            anim.pictoPoison.SetActive(true);
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        case 26:
                            anim.fxAnim.SetTrigger("Poison");
                            StartCoroutine(anim.PoisonFx());
                            anim.pictoPoison.SetActive(true);
                            anim.textPoints.text = "-" + targets[iTarget].lastDamage;
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        case 29:
                            anim.textPoints.text = "+" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[0].familyID);
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        // Targets on the caster's side get the Skill_Family_31 trigger and a focus
                        // effect, and opposing targets get the family 30 trigger. The focus is
                        // turned off after the skill for targets whose haveFocusDealDamage is 0.
                        case 30:
                            if (IsMercenary(targets[iTarget].internalID) == launchByMercenary)
                            {
                                anim.fxAnim.SetTrigger("Skill_Family_31");
                                anim.fxFocus.SetActive(true);
                            }
                            else
                            {
                                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            }
                            break;
                        case 31:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.fxFocus.SetActive(true);
                            mercenariesStates[targets[iTarget].internalID].haveFocusDealDamage = targets[iTarget].haveFocusDealDamage;
                            break;
                        // Family 32 raises the latch count once more and sets Skill_Freeze a frame
                        // after the family trigger, but only when the target's stored
                        // immunityDisable is 0.
                        case 32:
                            notifyEndSkillAnimationCount++;
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            if (mercenariesStates[targets[iTarget].internalID].immunityDisable == 0)
                            {
                                yield return new WaitForEndOfFrame();
                                anim.fxAnim.SetTrigger("Skill_Freeze");
                                anim.pictoFreezed.SetActive(true);
                            }
                            break;
                        case 33:
                            anim.textPoints.text = "+" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        case 34:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoBuffHPStats.SetActive(false);
                            anim.pictoDebuffHPStats.SetActive(false);
                            anim.pictoBuffATKStats.SetActive(false);
                            anim.pictoDebuffATKStats.SetActive(false);
                            anim.pictoBuffSPDStats.SetActive(false);
                            anim.pictoDebuffSPDStats.SetActive(false);
                            anim.initialLifeValue = targets[iTarget].HP;
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        // Family 35 sets only the freeze animator bool and starts no effect, so
                        // its end is counted at once.
                        case 35:
                            anim.fxFreeze.SetBool("Freeze", true);
                            NotifyEndSkillAnimation();
                            break;
                        // Clears each passive picto whose flag in the target data shows the effect
                        // is gone, and writes the reduceDamage and recoverHPEachTurn flags back to
                        // mercenariesStates. HP and ATK buff pictos are hidden when the new value
                        // is not above the character's initial value.
                        case 37:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            if (targets[iTarget].reduceDamage == 1)
                            {
                                anim.pictoPassiveReduceDmg.SetActive(false);
                                mercenariesStates[targets[iTarget].internalID].reduceDamage = 1;
                            }
                            if (targets[iTarget].immunityPoison == 0)
                            {
                                anim.pictoPassiveImmunePoison.SetActive(false);
                            }
                            if (targets[iTarget].immunityDebuffHP == 0)
                            {
                                anim.pictoPassiveImmuneDebuffHP.SetActive(false);
                            }
                            if (targets[iTarget].immunityTechnicalShield == 0)
                            {
                                anim.pictoPassiveImmuneTechSkill.SetActive(false);
                            }
                            if (targets[iTarget].immunityDisable == 0)
                            {
                                anim.pictoPassiveImmuneDisable.SetActive(false);
                            }
                            if (targets[iTarget].immunityMindControl == 0)
                            {
                                anim.pictoPassiveImmuneMC.SetActive(false);
                            }
                            if (targets[iTarget].recoverHPEachTurn == 1)
                            {
                                anim.pictoPassiveRecoverHP.SetActive(false);
                                mercenariesStates[targets[iTarget].internalID].recoverHPEachTurn = 1;
                            }
                            QuestManager.ActualSubQuestCharacters character = GetCharacter(targets[iTarget].internalID);
                            if (character.initialHP >= targets[iTarget].HP)
                            {
                                anim.pictoBuffHPStats.SetActive(false);
                            }
                            if (targets[iTarget].ATK <= character.initialATK)
                            {
                                anim.pictoBuffATKStats.SetActive(false);
                            }
                            anim.pictoBuffSPDStats.SetActive(false);
                            anim.SetLife(targets[iTarget].HP, true);
                            break;
                        // Clears every stat picto, then sets life twice: first with buffHP and the
                        // true flag, then with HP.
                        case 38:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.pictoBuffHPStats.SetActive(false);
                            anim.pictoDebuffHPStats.SetActive(false);
                            anim.pictoBuffATKStats.SetActive(false);
                            anim.pictoDebuffATKStats.SetActive(false);
                            anim.pictoBuffSPDStats.SetActive(false);
                            anim.pictoDebuffSPDStats.SetActive(false);
                            anim.SetLife(targets[iTarget].buffHP, true);
                            anim.SetLife(targets[iTarget].HP);
                            break;
                        // The caster, and targets whose isMercenary matches the caster's stored
                        // state, show attack up. Other targets take the caster's faction pictos,
                        // using faction minus one with 0 wrapped to 3: faction 1 gives 3, 2 gives
                        // 1, 3 gives 2. Base and stroke sprites are optional on the slot.
                        case 40:
                            if (targets[iTarget].internalID == currentAttack.internalID || targets[iTarget].isMercenary == mercenariesStates[currentAttack.internalID].isMercenary)
                            {
                                anim.buffDebuffText.text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/FTEXT_ATK_UP");
                                anim.buffDebuffTextAnimator.SetTrigger("ShowText");

                                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID + "_self");
                                anim.pictoBuffATKStats.SetActive(true);
                            }
                            else
                            {
                                int spriteNum = GetCharacter(currentAttack.internalID).faction;
                                spriteNum--;
                                if (spriteNum == 0) spriteNum = 3;

                                anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                                anim.factionPicto1.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + spriteNum);
                                if (anim.factionBase1 != null)
                                    anim.factionBase1.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_SLOTS_" + spriteNum);
                                if (anim.factionStroke1 != null)
                                    anim.factionStroke1.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_STROKE_" + spriteNum);

                                if (anim.factionBase2 != null)
                                {
                                    anim.factionPicto2.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + spriteNum);
                                    anim.factionBase2.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_SLOTS_" + spriteNum);
                                    anim.factionStroke2.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_STROKE_" + spriteNum);
                                }
                            }
                            break;

                        default:
                            anim.fxAnim.SetTrigger("Skill_Family_" + currentAttack.skills[iSkill].familyID);
                            anim.SetLife(targets[iTarget].HP);
                            break;
                    }
                }

                // Damage families make every target except the caster play Hurt, then show the
                // damage number. How the number and the life change are shown depends on whether
                // the attack has counter attacks and which character owns them.
                if (skillFamilyDamage.Contains(currentAttack.skills[iSkill].familyID))
                {
                    if (targets[iTarget].internalID != currentAttack.internalID)
                    {
                        anim.movementAnim.SetTrigger("Hurt");
                        if (anim.fxMovementAnim != null)
                        {
                            anim.fxMovementAnim.SetTrigger("Hurt");
                        }
                    }

                    // Without counters, family 30 shows damage only on the opposing side and
                    // family 3 only on targets other than the caster. A lastDamage of 0 shows no
                    // number, and HP at or below 0 starts the death animation.
                    if (currentAttack.skills[iSkill].counterAttack.Count == 0)
                    {
                        if ((currentAttack.skills[iSkill].familyID == 30 && IsMercenary(targets[iTarget].internalID) != launchByMercenary)
                            || currentAttack.skills[iSkill].familyID != 30)
                        {
                            if ((targets[iTarget].internalID != currentAttack.internalID && currentAttack.skills[iSkill].familyID == 3) || currentAttack.skills[iSkill].familyID != 3)
                            {
                                if (targets[iTarget].lastDamage != 0)
                                {
                                    anim.textPoints.text = "-" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                                    anim.SetLife(targets[iTarget].HP);
                                    anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                    if (anim.pictoReduceMagicalDamage.activeSelf)
                                    {
                                        anim.FadeAlphaCarapace();
                                    }
                                    if (targets[iTarget].HP <= 0)
                                    {
                                        StartCoroutine(anim.WeMustDie(IsMercenary(targets[iTarget])));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        //cas ou la cible a des attaques contre
                        QuestManager.ActualSubQuestAttack counter = currentAttack.skills[iSkill].counterAttack.Find(Item => Item.internalID == targets[iTarget].internalID);
                        // The target counters this hit itself. For family 29, HP is floored at 1,
                        // so a computed -50 shows as 1 and the bar does not empty before the
                        // counter plays. For family 25, the number shows -0 and life is left
                        // unchanged.
                        if (counter != null)
                        {
                            long value = targets[iTarget].lastDamage;
                            if (counter.skills[0].familyID == 29)
                            {
                                //le skill actuel est immunisé
                                anim.textPoints.text = "-" + value.ToString("N00", Utility.GetCurrentCultureInfo());

                                if (anim.pictoReduceMagicalDamage.activeSelf)
                                {
                                    anim.FadeAlphaCarapace();
                                }

                                //on crée une commande diff
                                long tmpHpAfter = targets[iTarget].HP;
                                if (tmpHpAfter <= 0)
                                {
                                    tmpHpAfter = 1;
                                }
                                anim.SetLife(tmpHpAfter);
                            }
                            else
                            {
                                if (anim.pictoReduceMagicalDamage.activeSelf)
                                {
                                    anim.FadeAlphaCarapace();
                                }

                                if (counter.skills[0].familyID != 25)
                                {
                                    anim.textPoints.text = "-" + value.ToString("N00", Utility.GetCurrentCultureInfo());
                                    anim.SetLife(targets[iTarget].HP);
                                }
                                else
                                {
                                    //en fonction de l'ordre, la cible peut avoir déjà subi le skill du ghost... donc pas de dmg
                                    anim.textPoints.text = "-0";
                                }
                            }

                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                        }
                        else
                        {
                            //voir si on a un counter enemie aussi avec le panicAttack
                            counter = currentAttack.skills[iSkill].counterAttack.Find(Item => (Item.skills[0].familyID == 27 && Item.internalID != targets[iTarget].internalID));
                            // A family 27 counter from another character that lists this target
                            // cancels the hit: the number shows 0, the carapace fades and life
                            // does not change.
                            if (counter != null)
                            {
                                if (counter.skills[0].targets.Find(Item => Item.internalID == targets[iTarget].internalID) != null)
                                {
                                    //le skill actuel est immunisé
                                    anim.textPoints.text = "0";

                                    anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                    anim.FadeAlphaCarapace();
                                }
                                else
                                {
                                    anim.textPoints.text = "-" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                                    anim.SetLife(targets[iTarget].HP);
                                    anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                    if (anim.pictoReduceMagicalDamage.activeSelf)
                                    {
                                        anim.FadeAlphaCarapace();
                                    }
                                }
                            }
                            else
                            {
                                anim.textPoints.text = "-" + targets[iTarget].lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                                anim.SetLife(targets[iTarget].HP);
                                anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                if (anim.pictoReduceMagicalDamage.activeSelf)
                                {
                                    anim.FadeAlphaCarapace();
                                }
                            }
                        }
                    }

                    // Damage families yield one frame per target, so hits appear one after
                    // another. The other families process every target in the same frame.
                    yield return null;
                }
            }

            //attente que toutes les animations de target soit fini
            while (notifyEndSkillAnimation == false)
            {
                yield return null;
            }

            // Turns off the focus effects that family 30 turned on, except on targets whose
            // haveFocusDealDamage is not 0. The same reset runs again after the counter attacks.
            if (currentAttack.skills[iSkill].familyID == 30)
            {
                //on remet les focus à false
                for (int iTarget = 0; iTarget < nbTarget; iTarget++)
                {
                    if (targets[iTarget].haveFocusDealDamage == 0)
                    {
                        anim = GetCharacterAnimController(targets[iTarget]);
                        anim.fxFocus.SetActive(false);
                    }
                }
            }

            //avec les skill tellurique inversion, les counter attack sont attack impossible à block, et ne déclenche pas de next turn
            for (int iCounterAttack = 0; iCounterAttack < currentAttack.skills[iSkill].counterAttack.Count; iCounterAttack++)
            {
                // Counters of families 25, 26, 27 and 36 play here, one at a time. Each raises
                // notifyNextTurnCount by one for the report its attack will make, re-arms the
                // end-of-animation latch, and waits for it before the next counter starts.
                if (currentAttack.skills[iSkill].counterAttack[iCounterAttack].skills[0].familyID == 25)
                {
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.skills[iSkill].counterAttack[iCounterAttack].internalID));
                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.skills[iSkill].counterAttack[iCounterAttack]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
                else if (currentAttack.skills[iSkill].counterAttack[iCounterAttack].skills[0].familyID == 27
                    || currentAttack.skills[iSkill].counterAttack[iCounterAttack].skills[0].familyID == 26
                    || currentAttack.skills[iSkill].counterAttack[iCounterAttack].skills[0].familyID == 36)
                {   
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.skills[iSkill].counterAttack[iCounterAttack].internalID));
                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.skills[iSkill].counterAttack[iCounterAttack]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
            }

            //attente que les counter skills du RageHP soient fini.
            while (notifyEndSkillAnimation == false)
            {
                yield return null;
            }

            //si c'est un team Buff, on met le NextTurn manuellement
            if (currentAttack.skills[iSkill].familyID == 3)
            {
                NotifyNextTurn();
            }

            //on remet les focus à false
            if (currentAttack.skills[iSkill].familyID == 30)
            {
                for (int iTarget = 0; iTarget < nbTarget; iTarget++)
                {
                    if (targets[iTarget].haveFocusDealDamage == 0)
                    {
                        anim = GetCharacterAnimController(targets[iTarget]);
                        anim.fxFocus.SetActive(false);
                    }
                }
            }

            //counter attack speciaux
            for (int iCounter = 0; iCounter < currentAttack.skills[iSkill].counterAttack.Count; iCounter++)
            {
                // Every other counter plays after those. Families 29 and 34 first wait for the
                // counter-attacker's bar to drain, using waitJaugeDecreaseToCounterWhenDamageLeft.
                // Each counter raises notifyNextTurnCount and is awaited through
                // notifyEndSkillAnimation before the next one starts.
                if (currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID != 25
                    && currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID != 26
                    && currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID != 36
                    && currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID != 27)
                {
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.skills[iSkill].counterAttack[iCounter].internalID));
                    if (currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID == 29 || currentAttack.skills[iSkill].counterAttack[iCounter].skills[0].familyID == 34)
                    {
                        while (animCounter.mercLife.value > animCounter.lifeToValue + animCounter.lastDamage * waitJaugeDecreaseToCounterWhenDamageLeft)
                        {
                            yield return null;
                        }
                    }

                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.skills[iSkill].counterAttack[iCounter]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
            }

            // After all counters, the caster's slot is told that its skill action ended. A caster
            // whose life reached zero, for example from a counter, then plays its death.
            anim = GetCharacterAnimController(GetCharacter(currentAttack.internalID));
            anim.NotifyEndSkillAction();
            if (anim.lifeToValue <= 0)
            {
                StartCoroutine(anim.WeMustDie(IsMercenary(currentAttack.internalID)));
            }
        }

        /// <summary>
        /// Waits for the current end-of-animation latch, then plays one counter attack from the
        /// slot of currentAttack's own character. Like the counter loops, it raises
        /// notifyNextTurnCount first and waits for the attack's animation before it returns.
        /// </summary>
        private IEnumerator waitToLaunchCounterSkill(QuestManager.ActualSubQuestAttack currentAttack)
        {
            //attente que les counter skills du RageHP soient fini.
            while (notifyEndSkillAnimation == false)
            {
                yield return null;
            }

            SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.internalID));
            notifyNextTurnCount++;
            StartCoroutine(animCounter.Attack(currentAttack));
            notifyEndSkillAnimation = false;
            while (notifyEndSkillAnimation == false)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Lowers the animation count, and at zero or below sets the flag and clamps the count to
        /// 0, so a late extra call cannot leave it negative. With three targets the count is 3 and
        /// the third call releases the waiting coroutine.
        /// </summary>
        public void NotifyEndSkillAnimation()
        {
            notifyEndSkillAnimationCount--;
            if (notifyEndSkillAnimationCount <= 0)
            {
                notifyEndSkillAnimation = true;
                notifyEndSkillAnimationCount = 0;
            }
        }

        /// <summary>
        /// Plays a basic attack on every entry of attackTargets with the Hit_Common effect, using
        /// the same counter-attack display rules as StartSkill's damage path. It then plays the
        /// counters and calls NotifyEndSimpleAttackAction on the attacker's slot. The coroutine
        /// ends only once notifyNextTurn is set after that call.
        /// </summary>
        public IEnumerator StartSimpleAttack(QuestManager.ActualSubQuestAttack currentAttack)
        {
            if (mFightState == FightStates.RESULT_PHASE) yield break;

            SlotFightCutItem currentAnimController = GetCharacterAnimController(GetCharacter(currentAttack.internalID));
            
            // character starts at the first target and, after the loop, holds the last one; the
            // family 27 check in the counter loop compares with that last target.
            QuestManager.AttackTargets character = currentAttack.attackTargets[0];
            for (int iTarget = 0; iTarget < currentAttack.attackTargets.Count; iTarget++)
            {
                character = currentAttack.attackTargets[iTarget];
                // The reduce flags are stored first. A flag equal to 1 hides the matching picto on
                // the target.
                mercenariesStates[character.internalID].reduceMagicalDamage = character.reduceMagicalDamage;
                mercenariesStates[character.internalID].reducePhysicalDamage = character.reducePhysicalDamage;
                SlotFightCutItem anim = GetCharacterAnimController(character);

                if (character.reduceMagicalDamage == 1)
                {
                    anim.pictoReduceMagicalDamage.SetActive(false);
                }
                if (character.reducePhysicalDamage == 1)
                {
                    anim.pictoReducePhysicalDamage.SetActive(false);
                }
                notifyEndSkillAnimationCount++;

                anim.movementAnim.SetTrigger("Hurt");
                if (anim.fxMovementAnim != null)
                {
                    anim.fxMovementAnim.SetTrigger("Hurt");
                }
                anim.fxAnim.SetTrigger("Hit_Common");
                notifyEndSkillAnimation = false;

                // Without counters, the damage number and life are shown directly, and HP at or
                // below 0 starts the death animation.
                if (currentAttack.counterAttack.Count == 0)
                {
                    anim.textPoints.text = "-" + character.lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                    anim.SetLife(character.HP);
                    anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                    if (anim.pictoReduceMagicalDamage.activeSelf)
                    {
                        anim.FadeAlphaCarapace();
                    }
                    if (character.HP <= 0)
                    {
                        StartCoroutine(anim.WeMustDie(IsMercenary(character)));
                    }
                }
                else
                {
                    // The target counters this hit itself. Family 29 floors HP at 1 and family 25
                    // shows -0 without changing life, as in StartSkill.
                    QuestManager.ActualSubQuestAttack counter = currentAttack.counterAttack.Find(Item => Item.internalID == character.internalID);
                    if (counter != null)
                    {
                        long value = character.lastDamage;
                        if (counter.skills[0].familyID == 29)
                        {
                            anim.textPoints.text = "-" + value.ToString("N00", Utility.GetCurrentCultureInfo());
                            if (anim.pictoReducePhysicalDamage.activeSelf)
                            {
                                anim.FadeAlphaCarapace();
                            }
                            long tmpHpAfter = character.HP;
                            if (tmpHpAfter <= 0)
                            {
                                tmpHpAfter = 1;
                            }
                            anim.SetLife(tmpHpAfter);
                        }
                        else
                        {
                            if (anim.pictoReducePhysicalDamage.activeSelf)
                            {
                                anim.FadeAlphaCarapace();
                            }

                            if (counter.skills[0].familyID != 25)
                            {
                                anim.textPoints.text = "-" + value.ToString("N00", Utility.GetCurrentCultureInfo());
                                anim.SetLife(character.HP);
                            }
                            else
                            {
                                //en fonction de l'ordre, la cible peut avoir déjà subi le skill du ghost... donc pas de dmg
                                anim.textPoints.text = "-0";
                            }
                        }

                        anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                    }
                    else
                    {
                        // Any family 27 counter whose targets include this character cancels the
                        // hit: the number shows 0 and the carapace fades.
                        counter = currentAttack.counterAttack.Find(Item => Item.skills[0].familyID == 27);
                        if (counter != null)
                        {
                            if (counter.skills[0].targets.Find(Item => Item.internalID == character.internalID) != null)
                            {
                                //le skill actuel est immunisé
                                anim.textPoints.text = "0";

                                anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                anim.FadeAlphaCarapace();
                            }
                            else
                            {
                                anim.textPoints.text = "-" + character.lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                                anim.SetLife(character.HP);
                                anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                                if (anim.pictoReduceMagicalDamage.activeSelf)
                                {
                                    anim.FadeAlphaCarapace();
                                }
                            }
                        }
                        else
                        {
                            anim.textPoints.text = "-" + character.lastDamage.ToString("N00", Utility.GetCurrentCultureInfo());
                            anim.SetLife(character.HP);
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");
                            if (anim.pictoReduceMagicalDamage.activeSelf)
                            {
                                anim.FadeAlphaCarapace();
                            }
                        }
                    }
                }

                // Yields one frame per target so the hits are staggered.
                yield return null;

            }

            //attente que toutes les animations de target soit fini
            while (notifyEndSkillAnimation == false)
            {
                yield return null;
            }

            //avec les skill tellurique inversion, les counter attack sont attack impossible à block, et ne déclenche pas de next turn
            for (int iCounter = 0; iCounter < currentAttack.counterAttack.Count; iCounter++)
            {
                // Family 25 counters play first, each awaited before the next; they are not
                // blocked.
                if (currentAttack.counterAttack[iCounter].skills[0].familyID == 25)
                {
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.counterAttack[iCounter].internalID));
                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.counterAttack[iCounter]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
                else if (currentAttack.counterAttack[iCounter].skills[0].familyID == 27 && currentAttack.counterAttack[iCounter].internalID != character.internalID
                    || currentAttack.counterAttack[iCounter].skills[0].familyID == 26
                    || currentAttack.counterAttack[iCounter].skills[0].familyID == 36)
                {
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.counterAttack[iCounter].internalID));
                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.counterAttack[iCounter]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
            }

            //Counter qui on un protection
            for (int iCounter = 0; iCounter < currentAttack.counterAttack.Count; iCounter++)
            {
                // Every counter outside families 25, 26, 27 and 36 plays here. Families 29 and 34
                // first wait for the counter-attacker's bar to drain far enough.
                if (currentAttack.counterAttack[iCounter].skills[0].familyID != 25 
                    && currentAttack.counterAttack[iCounter].skills[0].familyID != 27 
                    && currentAttack.counterAttack[iCounter].skills[0].familyID != 26
                    && currentAttack.counterAttack[iCounter].skills[0].familyID != 36)
                {
                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(currentAttack.counterAttack[iCounter].internalID));
                    if (currentAttack.counterAttack[iCounter].skills[0].familyID == 29 || currentAttack.counterAttack[iCounter].skills[0].familyID == 34)
                    {
                        while (animCounter.mercLife.value > animCounter.lifeToValue + animCounter.lastDamage * waitJaugeDecreaseToCounterWhenDamageLeft)
                        {
                            yield return null;
                        }
                    }

                    notifyNextTurnCount++;
                    StartCoroutine(animCounter.Attack(currentAttack.counterAttack[iCounter]));
                    notifyEndSkillAnimation = false;
                    while (notifyEndSkillAnimation == false)
                    {
                        yield return null;
                    }
                }
            }
            // Cleared before NotifyEndSimpleAttackAction, so the loop below can only end on a
            // NotifyNextTurn that comes after that call.
            notifyNextTurn = false;
            currentAnimController.NotifyEndSimpleAttackAction();
            while (notifyNextTurn == false)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Plays every passive skill at the start of the fight. notifyNextTurnCount is set to
        /// exactly one, so the single NotifyNextTurn at the end releases Update's
        /// PASSIVE_SKILLS_PHASE. For each skill found in mPassiveSkills, each distinct target plays
        /// the family effect and takes its starting life. The mercenary and opponent bands then
        /// show the family name with short waits.
        /// </summary>
        private IEnumerator StartPassivePhase()
        {
            if (mFightState == FightStates.RESULT_PHASE) yield break;

            notifyNextTurnCount = 0;
            notifyNextTurnCount++;
            notifyNextTurn = false;

            List<CotcSdk.Bundle> pSkills = null;
            QuestManager.ActualSubQuestCharacters character = null;
            SlotFightCutItem anim = null;
            List<int> targets = new List<int>();

            // A quarter-second scaled pause before the first passive skill.
            yield return new WaitForSeconds(0.25f);

            bool haveMerc   = false;
            bool haveOppo   = false;

            pSkills = Singleton<WeaponsManager>.Instance.mPassiveSkills;
            foreach (QuestManager.FightDescriptionSkillsPassive skillPassiveToActivate in skillsPassive)
            {
                targets.Clear();
                haveMerc    = false;
                haveOppo    = false;

                CotcSdk.Bundle pSkill = pSkills.Find(Item => Item["pskill_id"] == skillPassiveToActivate.pSkillID);
                if (pSkill != null)
                {
                    mCurrentActionIndex++;

                    for (int iTarget = 0; iTarget < skillPassiveToActivate.targets.Count; iTarget++)
                    {
                        // A target listed twice for the same skill is animated only once; targets
                        // is cleared for every skill.
                        if (!targets.Contains(skillPassiveToActivate.targets[iTarget].internalID))
                        {
                            targets.Add(skillPassiveToActivate.targets[iTarget].internalID);
                            // recoverHPEachTurn is stored here for StartTurn's regeneration step.
                            mercenariesStates[skillPassiveToActivate.targets[iTarget].internalID].recoverHPEachTurn = skillPassiveToActivate.targets[iTarget].recoverHPEachTurn;
                            character = characters.Find(Item => Item.internalID == skillPassiveToActivate.targets[iTarget].internalID);
                            anim = GetCharacterAnimController(character);
                            StartCoroutine(anim.PassiveSkillFX(pSkill["pskill_family"].AsInt()));
                            anim.SetLife(skillPassiveToActivate.targets[iTarget].HP, true);

                            if (!haveMerc)
                                haveMerc = IsMercenary(character.internalID);

                            if (!haveOppo)
                                haveOppo = !IsMercenary(character.internalID);
                        }
                    }

                }

                // The waits run only when a known skill touched at least one target; an unknown
                // pSkillID adds no delay.
                if (haveMerc || haveOppo)
                    yield return new WaitForSeconds(0.25f);

                if (haveMerc)
                {
                    bandSkill[0].SetTrigger("Open");
                    skillText[0].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_FAMILY_" + pSkill["pskill_family"].AsInt());
                }

                if (haveOppo)
                {
                    bandSkill[1].SetTrigger("Open");
                    skillText[1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_FAMILY_" + pSkill["pskill_family"].AsInt());
                }

                if (haveMerc || haveOppo)
                    yield return new WaitForSeconds(0.5f);
            }

            NotifyNextTurn();
        }

        /// <summary>
        /// Plays one principal turn. It reannounces passive skills of family 4, applies
        /// start-of-turn effects (turn counters, mind control, regeneration, poison and their
        /// counters), then plays each action of principalPhaseTurn through StartMercenaryTurn, one
        /// at a time. At the end it raises mCurrentActionIndex and starts the next turn, so the
        /// turns form a chain of coroutines that Update watches through the index.
        /// </summary>
        protected virtual IEnumerator StartTurn(QuestManager.FightTurnDescription fightTurnDescription)
        {
            if (mFightState == FightStates.RESULT_PHASE) yield break;

            // Passive skills of family 4 show their band on every turn, on the side of their
            // owner.
            foreach (QuestManager.FightDescriptionSkillsPassive pSkillDescription in skillsPassive)
            {
                CotcSdk.Bundle pData = Singleton<WeaponsManager>.Instance.mPassiveSkills.Find(Item => Item["pskill_id"] == pSkillDescription.pSkillID);

                if (pData["pskill_family"] == 4)
                {
                    if (IsMercenary(pSkillDescription.internalID))
                    {
                        bandSkill[0].SetTrigger("Open");
                        skillText[0].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_NAME_" + pSkillDescription.pSkillID);
                    }
                    else
                    {
                        bandSkill[1].SetTrigger("Open");
                        skillText[1].text = I2.Loc.LocalizationManager.GetTermTranslation("Skills/PSKILL_NAME_" + pSkillDescription.pSkillID);
                    }
                }
            }

            // The start-of-turn block runs only when the turn has a startTurnDescription.
            if (fightTurnDescription.startTurnDescription != null)
            {
                // The latch is set first, so when no regeneration plays the wait below passes at
                // once.
                notifyEndSkillAnimation = true;

                foreach (QuestManager.ActualSubQuestAttack mercStartTurn in fightTurnDescription.startTurnDescription)
                {
                    QuestManager.ActualSubQuestCharacters mercStartTurnCharaactersInfo = characters.Find(Item => Item.internalID == mercStartTurn.internalID);
                    SlotFightCutItem anim = GetCharacterAnimController(mercStartTurnCharaactersInfo);
                    // Each turn counter in mercenariesStates drops by one per turn, and its picto
                    // or freeze state is cleared once it reaches 0. An expired mind control flips
                    // isMercenary back in mercenariesStates and hides the picto.
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].skillsInactiveTurn > 0 && mFightState != FightStates.PREEMPTIVE_PHASE)
                    {
                        mercenariesStates[mercStartTurnCharaactersInfo.internalID].skillsInactiveTurn--;
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].skillsInactiveTurn == 0)
                    {
                        anim.pictoFreezed.SetActive(false);
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].isInactiveTurn > 0 && mFightState != FightStates.PREEMPTIVE_PHASE)
                    {
                        mercenariesStates[mercStartTurnCharaactersInfo.internalID].isInactiveTurn--;
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].isInactiveTurn == 0)
                    {
                        anim.fxFreeze.SetBool("Freeze", false);
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].weaponSkillInactiveTurn > 0)
                    {
                        mercenariesStates[mercStartTurnCharaactersInfo.internalID].weaponSkillInactiveTurn--;
                        if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].weaponSkillInactiveTurn == 0 && mercenariesStates[mercStartTurnCharaactersInfo.internalID].initialATK <= mercenariesStates[mercStartTurnCharaactersInfo.internalID].ATK)
                        {
                            anim.pictoDebuffATKStats.SetActive(false);
                        }
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].isMindControlled > 0 && mFightState != FightStates.PREEMPTIVE_PHASE)
                    {
                        mercenariesStates[mercStartTurnCharaactersInfo.internalID].isMindControlled--;
                        if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].isMindControlled <= 0)
                        {
                            mercenariesStates[mercStartTurnCharaactersInfo.internalID].isMercenary = !mercenariesStates[mercStartTurnCharaactersInfo.internalID].isMercenary;
                            anim.pictoMindControl.SetActive(false);
                        }
                    }
                    // Regeneration adds initialHP * (recoverHPEachTurn - 1) to the current life
                    // (bar fraction times initialLifeValue), capped at initialLifeValue. With a
                    // maximum of 1000, the bar at 50% and 100 added, recovery is 600 and +100 is
                    // shown. At 95% it caps at 1000 and shows +50.
                    if (anim.lifeToValue > 0 && mercenariesStates[mercStartTurnCharaactersInfo.internalID].recoverHPEachTurn > 1 && mFightState != FightStates.PREEMPTIVE_PHASE)
                    {
                        //on va calculer la vie à régen par rapport a sa vie actuel
                        long recovery = (long)(anim.lifeToValue * anim.initialLifeValue + ((long)(mercenariesStates[mercStartTurnCharaactersInfo.internalID].initialHP * (mercenariesStates[mercStartTurnCharaactersInfo.internalID].recoverHPEachTurn - 1))));
                        if (recovery > anim.initialLifeValue)
                        {
                            recovery = anim.initialLifeValue;
                        }
                        long vieRegen = recovery - (long)(anim.lifeToValue * anim.initialLifeValue);
                        if (vieRegen > 0)
                        {
                            notifyEndSkillAnimationCount++;
                            notifyEndSkillAnimation = false;
                            anim.textPoints.text = "+" + vieRegen.ToString("N00", Utility.GetCurrentCultureInfo());
                            anim.hitPointsAnimator.SetTrigger("ShowHitPoints");

                            anim.fxAnim.SetTrigger("Recover_HP");
                            anim.SetLife((long)recovery);
                        }
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].reduceMagicalDamage == 1)
                    {
                        anim.pictoReduceMagicalDamage.SetActive(false);
                    }
                    if (mercenariesStates[mercStartTurnCharaactersInfo.internalID].reducePhysicalDamage == 1)
                    {
                        anim.pictoReducePhysicalDamage.SetActive(false);
                    }
                }

                // A short pause only when a regeneration started, then a wait for its animations.
                if (notifyEndSkillAnimation == false)
                {
                    yield return new WaitForSeconds(0.2f);
                }

                while (notifyEndSkillAnimation == false)
                {
                    yield return null;
                }


                // The count is set to the number of start-turn entries. The count is lowered here
                // only for entries that played no counter attack.
                notifyNextTurn = false;
                notifyNextTurnCount = fightTurnDescription.startTurnDescription.Count;
                foreach (QuestManager.ActualSubQuestAttack mercStartTurn in fightTurnDescription.startTurnDescription)
                {
                    QuestManager.ActualSubQuestCharacters character = characters.Find(Item => Item.internalID == mercStartTurn.internalID);
                    SlotFightCutItem anim = GetCharacterAnimController(character);
                    bool haveLaunchCounterAnimation = false;
                    // A running poison ticks one turn. The new HP is the current life minus
                    // poisonEffect: a bar at 30% of 2000 is 600, and with poisonEffect 150 it
                    // becomes 450. Life is applied only after the poison animation has reported
                    // its end.
                    if (mercenariesStates[character.internalID].poisonTurn > 0 && mFightState != FightStates.PREEMPTIVE_PHASE)
                    {
                        //ce poison dure encore, il faut pop l'anim
                        mercenariesStates[character.internalID].poisonTurn--;
                        long HP = (long)(anim.lifeToValue * anim.initialLifeValue - mercenariesStates[character.internalID].poisonEffect);
                        notifyEndSkillAnimationCount++;
                        notifyEndSkillAnimation = false;

                        anim.fxAnim.SetTrigger("Poison");
                        StartCoroutine(anim.PoisonFx());
                        anim.textPoints.text = "-" + mercenariesStates[character.internalID].poisonEffect.ToString("N00", Utility.GetCurrentCultureInfo());
                        anim.hitPointsAnimator.SetTrigger("ShowHitPoints");


                        while (notifyEndSkillAnimation == false)
                        {
                            yield return null;
                        }
                        anim.SetLife((long)HP);


                        //on verifie aussi le counter attack
                        if (mercStartTurn.counterAttack != null)
                        {
                            for (int iCounter = 0; iCounter < mercStartTurn.counterAttack.Count; iCounter++)
                            {
                                if (mercStartTurn.counterAttack[iCounter].skills[0].familyID == 29 && mercStartTurn.counterAttack[iCounter].internalID == character.internalID)
                                {
                                    SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(mercStartTurn.counterAttack[iCounter].internalID));
                                    while (animCounter.mercLife.value > animCounter.lifeToValue + mercenariesStates[character.internalID].poisonEffect * waitJaugeDecreaseToCounterWhenDamageLeft)
                                    {
                                        yield return null;
                                    }
                                    haveLaunchCounterAnimation = true; StartCoroutine(animCounter.Attack(mercStartTurn.counterAttack[iCounter]));
                                    HP = 1;
                                    notifyEndSkillAnimation = false;
                                    while (notifyEndSkillAnimation == false)
                                    {
                                        yield return null;
                                    }
                                }
                            }
                        }

                        if (HP <= 0)
                        {
                            StartCoroutine(anim.WeMustDie(IsMercenary(mercStartTurn.internalID)));
                        }
                    }
                    //on s'assure que le poison snap
                    if (mercenariesStates[character.internalID].poisonTurn == 0)
                    {
                        // The poison picto is hidden whenever no poison turns remain, whether or
                        // not a tick just played.
                        anim.pictoPoison.SetActive(false);
                    }

                    // Without an earlier counter, counters of family 28 or 36, and family 34 from
                    // another character, play here. Each waits for its bar and then for its
                    // animation.
                    if (!haveLaunchCounterAnimation && mercStartTurn.counterAttack != null)
                    {
                        for (int iCounter = 0; iCounter < mercStartTurn.counterAttack.Count; iCounter++)
                        {
                            if (mercStartTurn.counterAttack[iCounter].skills[0].familyID == 28 || (mercStartTurn.counterAttack[iCounter].skills[0].familyID == 34 && mercStartTurn.counterAttack[iCounter].internalID != character.internalID) || mercStartTurn.counterAttack[iCounter].skills[0].familyID == 36)
                            {
                                SlotFightCutItem animCounter = GetCharacterAnimController(GetCharacter(mercStartTurn.counterAttack[iCounter].internalID));
                                while (animCounter.mercLife.value > animCounter.lifeToValue + mercenariesStates[mercStartTurn.counterAttack[iCounter].internalID].poisonEffect * waitJaugeDecreaseToCounterWhenDamageLeft)
                                {
                                    yield return null;
                                }

                                haveLaunchCounterAnimation = true;
                                StartCoroutine(animCounter.Attack(mercStartTurn.counterAttack[iCounter]));
                                notifyEndSkillAnimation = false;
                                while (notifyEndSkillAnimation == false)
                                {
                                    yield return null;
                                }
                            }
                        }
                    }

                    if (!haveLaunchCounterAnimation)
                        NotifyNextTurn();
                }

                // Waits until every start-turn entry has been counted down before the actions
                // start.
                while (notifyNextTurn == false)
                {
                    yield return null;
                }
            }


            // Plays the turn's actions strictly one at a time. Each waits for notifyFighTurnEnded,
            // which NotifyNextTurn sets in PRINCIPAL_PHASE once the action's count reaches zero.
            notifyFightTurnCount = fightTurnDescription.principalPhaseTurn.Count;
            int currentFightIndex = 0;
            while (notifyFightTurnCount > 0)
            {
                notifyFighTurnEnded = false;
                StartCoroutine(StartMercenaryTurn(fightTurnDescription.principalPhaseTurn[currentFightIndex]));
                while (notifyFighTurnEnded == false)
                {
                    yield return null;
                }
                currentFightIndex++;
                notifyFightTurnCount--;

            }
            // Raising the index is what lets Update's PRINCIPAL_PHASE end after the last turn;
            // otherwise the next turn is started from here.
            mCurrentActionIndex++;
            if (principalPhase.Count > mCurrentActionIndex)
            {
                StartCoroutine(StartTurn(principalPhase[mCurrentActionIndex]));
            }
        }

        /// <summary>
        /// Starts one character's action. Both latches' counts are reset, and one NotifyNextTurn is
        /// expected. A character with inactive turns left skips its action outside the preemptive
        /// phase and reports the next turn at once. A null skills list starts no attack. Every
        /// character whose life reached zero then starts its death animation.
        /// </summary>
        private IEnumerator StartMercenaryTurn(QuestManager.ActualSubQuestAttack attackDescription)
        {
            if (mFightState == FightStates.RESULT_PHASE) yield break;

            QuestManager.ActualSubQuestCharacters character = characters.Find(Item => Item.internalID == attackDescription.internalID);

            notifyEndSkillAnimationCount = 0;
            notifyNextTurnCount = 0;
            notifyNextTurnCount++;

            SlotFightCutItem anim = GetCharacterAnimController(character);
            anim.fxFocus.SetActive(false);

            if (mercenariesStates[character.internalID].isInactiveTurn > 0 && mFightState != FightStates.PREEMPTIVE_PHASE)
            {
                NotifyNextTurn();
                yield break;
            }

            if (attackDescription.skills != null) //We can attack
            {
                StartCoroutine(anim.Attack(attackDescription));
            }

            foreach (QuestManager.ActualSubQuestCharacters chara in characters)
            {
                anim = GetCharacterAnimController(chara);

                if (anim.lifeToValue <= 0)
                {
                    StartCoroutine(anim.WeMustDie(chara.isMercenary));
                }
            }
        }

        public bool getNotifyNextTurn
        {
            get
            {
                return notifyNextTurn;
            }
        }
        /// <summary>
        /// Lowers the next-turn count, and at zero or below sets the flag and acts on the phase. In
        /// the preemptive phase it starts the next attack while any remain. In the principal phase
        /// it releases StartTurn's action loop. In the passive phase it does nothing more, because
        /// Update polls the flag. The count is not clamped, so extra calls push it below zero.
        /// </summary>
        public void NotifyNextTurn()
        {
            notifyNextTurnCount--;
            if (notifyNextTurnCount <= 0)
            {
                notifyNextTurn = true;

                switch (mFightState)
                {
                    case FightStates.PASSIVE_SKILLS_PHASE:
                        break;

                    case FightStates.PREEMPTIVE_PHASE:
                        mCurrentActionIndex++;
                        if (preemptivePhase.Count > mCurrentActionIndex)
                        {
                            StartCoroutine(StartMercenaryTurn(preemptivePhase[mCurrentActionIndex]));
                        }
                        break;

                    case FightStates.PRINCIPAL_PHASE:
                        notifyFighTurnEnded = true;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first character with this internalID, or null when none matches.
        /// </summary>
        private QuestManager.ActualSubQuestCharacters GetCharacter(int internalID)
        {
            QuestManager.ActualSubQuestCharacters character = characters.Find(Item => Item.internalID == internalID);
            return character;
        }

        /// <summary>
        /// Finds the slot for a character from the side it currently shows: a mercenary with
        /// isMindControlled 0, or an enemy with isMindControlled above 0, is looked up among
        /// mercenaries. Otherwise opponentsPosition is searched, and its isBoss flag picks bosses
        /// or opponents at the same index.
        /// </summary>
        private SlotFightCutItem GetCharacterAnimController(QuestManager.ActualSubQuestCharacters character)
        {
            SlotFightCutItem tmpController = null;
            bool isMercenary = ((character.isMercenary) && (character.isMindControlled == 0)) || ((!character.isMercenary) && (character.isMindControlled > 0));
            if (isMercenary)
            {
                int internalSlotIndex = GetMercPosition(character.internalID);
                tmpController = mercenaries[internalSlotIndex];
            }
            else
            {
                int internalSlotIndex = GetOppoPosition(character.internalID);
                if (opponentsPosition[internalSlotIndex].isBoss)
                {
                    tmpController = bosses[internalSlotIndex];
                }
                else
                {
                    tmpController = opponents[internalSlotIndex];
                }
            }
            return tmpController;
        }

        /// <summary>
        /// Same lookup for attack targets; the casts leave the value unchanged.
        /// </summary>
        private SlotFightCutItem GetCharacterAnimController(QuestManager.AttackTargets character)
        {
            SlotFightCutItem tmpController = null;
            bool isMercenary = ((character.isMercenary) && (character.isMindControlled == 0)) || ((!character.isMercenary) && (character.isMindControlled > 0));
            if (isMercenary)
            {
                int internalSlotIndex = 0;
                internalSlotIndex = GetMercPosition(((QuestManager.AttackTargets)character).internalID);
                tmpController = mercenaries[internalSlotIndex];
            }
            else
            {
                int internalSlotIndex = 0;
                internalSlotIndex = GetOppoPosition(((QuestManager.AttackTargets)character).internalID);
                if (opponentsPosition[internalSlotIndex].isBoss)
                {
                    tmpController = bosses[internalSlotIndex];
                }
                else
                {
                    tmpController = opponents[internalSlotIndex];
                }
            }
            return tmpController;
        }

        private bool IsMercenary(int internalID)
        {
            return IsMercenary(GetCharacter(internalID));
        }

        /// <summary>
        /// True when the character currently fights on the mercenary side. A mercenary with
        /// isMindControlled above 0 counts as an opponent, and an enemy with isMindControlled above
        /// 0 counts as a mercenary.
        /// </summary>
        private bool IsMercenary(QuestManager.ActualSubQuestCharacters character)
        {
            bool mindControl = ((character.isMercenary) && (character.isMindControlled == 0)) || ((!character.isMercenary) && (character.isMindControlled > 0));
            return mindControl;
        }

        private bool IsMercenary(QuestManager.AttackTargets character)
        {
            bool mindControl = ((character.isMercenary) && (character.isMindControlled == 0)) || ((!character.isMercenary) && (character.isMindControlled > 0));
            return mindControl;
        }

        /// <summary>
        /// Linear search over the slot table. When no slot holds the internalID it logs an error
        /// and returns 0, so the caller gets slot 0's controller.
        /// </summary>
        private int GetMercPosition(int internalID)
        {
            for (int i = 0; i < mercenariesPosition.Length; i++)
            {
                if (internalID == mercenariesPosition[i].internalID)
                {
                    return mercenariesPosition[i].slotID;
                }
            }
            Utility.LogError("Not Found Merc");
            return 0;
        }

        /// <summary>
        /// Same search over opponentsPosition, with the same fallback to slot 0 after logging.
        /// </summary>
        private int GetOppoPosition(int internalID)
        {
            for (int i = 0; i < opponentsPosition.Length; i++)
            {
                if (internalID == opponentsPosition[i].internalID)
                {
                    return opponentsPosition[i].slotID;
                }
            }
            Utility.LogError("Not Found Oppo");
            return 0;
        }

        /// <summary>
        /// Sets only isQuestFight and the sub-quest index. Other flags keep their values, but Enter
        /// tests the quest flag first.
        /// </summary>
        public void ShowQuestFight(int subQuestId)
        {
            isQuestFight = true;
            this.subQuestId = subQuestId;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        /// <summary>
        /// Clears every mode flag except isTowerGatesFight, which Leave clears. With the other
        /// flags false, Enter falls back to castle battle.
        /// </summary>
        public void ShowCastleBattleFight()
        {
            isQuestFight = false;
            isFriendFight = false;
            isRaidBossFight = false;
            isScoreAttackFight = false;
            isTutoFight = false;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        public void ShowFriendFight()
        {
            isQuestFight = false;
            isFriendFight = true;
            isRaidBossFight = false;
            isScoreAttackFight = false;
            isTutoFight = false;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        /// <summary>
        /// Each of the following Show methods sets its own flag, clears the other flags it lists,
        /// and shows the page with transition index 1 and the show sound.
        /// </summary>
        public void ShowTowerGatesFight()
        {
            isQuestFight = false;
            isFriendFight = false;
            isRaidBossFight = false;
            isTowerGatesFight = true;
            isScoreAttackFight = false;
            isTutoFight = false;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        public void ShowScoreAttackFight()
        {
            isQuestFight = false;
            isFriendFight = false;
            isRaidBossFight = false;
            isTowerGatesFight = false;
            isScoreAttackFight = true;
            isTutoFight = false;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        public void ShowRaidBossFight()
        {
            isQuestFight = false;
            isTowerGatesFight = false;
            isScoreAttackFight = false;
            isFriendFight = false;
            isRaidBossFight = true;
            isTutoFight = false;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        public void ShowTutoFight()
        {
            isQuestFight = false;
            isTowerGatesFight = false;
            isScoreAttackFight = false;
            isFriendFight = false;
            isRaidBossFight = false;
            isTutoFight = true;
            animator.SetInteger("TransitionIndex", 1);
            Singleton<MenuManager>.Instance.ShowMenu(this);
            Singleton<SoundManager>.Instance.PlaySingle(SFXShowFight);
        }

        /// <summary>
        /// Hides the result buttons, then restarts the same fight from its description.
        /// </summary>
        public void Replay()
        {
            replayButton.SetActive(false);
            quitButton2.SetActive(false);
            StartCoroutine(LaunchReplay());
        }


        /// <summary>
        /// Moves the slot groups 1000 units left so the slots reset out of view. It waits 0.2 s,
        /// hides the groups and moves them back; each -1000 is matched by a +1000. The page is then
        /// marked open and Enter runs again directly, followed by the start band and the all-out
        /// effect.
        /// </summary>
        private IEnumerator LaunchReplay()
        {
            groupBoss.transform.Translate(new Vector3(-1000, 0, 0));
            groupMercenaries.transform.Translate(new Vector3(-1000, 0, 0));

            if (groupOpponent != null)
            {
                groupOpponent.transform.Translate(new Vector3(-1000, 0, 0));
                for (int iOpponent = 0; iOpponent < groupOpponent.transform.childCount; iOpponent++)
                {
                    if (opponents[iOpponent].gameObject.activeSelf)
                    {
                        opponents[iOpponent].Init();
                    }
                }
            }

            for (int iPlayer = 0; iPlayer < groupMercenaries.transform.childCount; iPlayer++)
            {
                if (mercenaries[iPlayer].gameObject.activeSelf)
                {
                    mercenaries[iPlayer].Init();
                }
            }

            for (int iPlayer = 0; iPlayer < 3; iPlayer++)
            {
                if (bosses[iPlayer].gameObject.activeSelf)
                {
                    bosses[iPlayer].Init();
                }
            }

            yield return new WaitForSeconds(0.2f);
            groupBoss.SetActive(false);
            groupMercenaries.SetActive(false);
            if (groupOpponent != null)
            {
                groupOpponent.SetActive(false);
                groupOpponent.transform.Translate(new Vector3(1000, 0, 0));
            }
            groupBoss.transform.Translate(new Vector3(1000, 0, 0));
            groupMercenaries.transform.Translate(new Vector3(1000, 0, 0));

            IsOpen = true;
            IsClosed = false;
            Enter();
            bandStart.SetBool("IsOn", true);
            StartCoroutine(ActiveFXBonus());
        }

        /// <summary>
        /// Leaves the fight. It flags every active slot with quitCoroutine, waits two frames,
        /// resets the slots and the background animators, and clears the castle-battle retry flag.
        /// After one second it moves the groups back and routes by mode: tutorial step or lastMenu
        /// for quest, friend, raid boss and tutorial; result popups for tower gates; the score
        /// attack menu; castle-battle result popups; or the castle battle menu.
        /// </summary>
        private IEnumerator Quit()
        {
            IsOpen = false;
            groupBoss.transform.Translate(new Vector3(-1000, 0, 0));
            groupMercenaries.transform.Translate(new Vector3(-1000, 0, 0));

            if (groupOpponent != null)
            {
                groupOpponent.transform.Translate(new Vector3(-1000, 0, 0));
                for (int iOpponent = 0; iOpponent < groupOpponent.transform.childCount; iOpponent++)
                {
                    if (opponents[iOpponent].gameObject.activeSelf)
                    {
                        opponents[iOpponent].quitCoroutine = true;
                    }
                }
            }

            for (int iPlayer = 0; iPlayer < mercenaries.Length; iPlayer++)
            {
                if (mercenaries[iPlayer].gameObject.activeSelf)
                {
                    mercenaries[iPlayer].quitCoroutine = true;
                }
            }

            for (int iPlayer = 0; iPlayer < 3; iPlayer++)
            {
                if (bosses[iPlayer].gameObject.activeSelf)
                {
                    bosses[iPlayer].quitCoroutine = true;
                }
            }

            // Two frames for the slots' coroutines to see quitCoroutine before Init runs.
            yield return null;
            yield return null;

            if (groupOpponent != null)
            {
                for (int iOpponent = 0; iOpponent < groupOpponent.transform.childCount; iOpponent++)
                {
                    if (opponents[iOpponent].gameObject.activeSelf)
                    {
                        opponents[iOpponent].Init();
                    }
                }
            }

            for (int iPlayer = 0; iPlayer < mercenaries.Length; iPlayer++)
            {
                if (mercenaries[iPlayer].gameObject.activeSelf)
                {
                    mercenaries[iPlayer].Init();
                }
            }

            for (int iPlayer = 0; iPlayer < 3; iPlayer++)
            {
                if (bosses[iPlayer].gameObject.activeSelf)
                {
                    bosses[iPlayer].Init();
                }
            }

            BG.SetTrigger("Reset_Immediate");
            Content.SetTrigger("Reset_Immediate");

            Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;

            yield return new WaitForSeconds(1.0f);

            groupBoss.transform.Translate(new Vector3(1000, 0, 0));
            groupMercenaries.transform.Translate(new Vector3(1000, 0, 0));
            if (groupOpponent != null)
            {
                groupOpponent.transform.Translate(new Vector3(1000, 0, 0));
            }
            if (isQuestFight || isFriendFight || isRaidBossFight || isTutoFight)
            {
                // Before SHOW_PICK_STARTER, quitting moves the tutorial to that step. At
                // FIRST_FIGHT_WON it moves to SHOW_FIRST_FIGHT_RESULT. Otherwise the previous menu
                // is shown if one was recorded.
                if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.SHOW_PICK_STARTER)
                {
                    TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_PICK_STARTER, true);
                    TutorialManager.ContinueTutorial();
                }
                else if (TutorialManager.GetStep() == TutorialManager.eTUTO_STEP.FIRST_FIGHT_WON)
                {
                    TutorialManager.SetStep(TutorialManager.eTUTO_STEP.SHOW_FIRST_FIGHT_RESULT, true);
                    TutorialManager.ContinueTutorial();
                }
                else
                {
                    if (lastMenu != string.Empty)
                    {
                        Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
                    }
                }
            }
            else if (isTowerGatesFight)
            {
                if (Singleton<TowerGatesManager>.Instance.mTowerGatesFight.haveWin)
                {
                    if (!Singleton<TowerGatesManager>.Instance.comeFromPopupEnded)
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesVictory).Name);
                    }
                    else
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesEnded).Name);
                    }
                }
                else
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesDefeated).Name);
                }
            }
            else if (isScoreAttackFight)
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
            }
            else if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight != null)
            {
                // An invalid castle battle skips the result popups and returns to the castle
                // battle menu; so does a missing fight.
                if (!Singleton<CastleBattleManager>.Instance.mCastleBattleFight.isInvalid)
                {
                    if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin)
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleFightResult).Name, false, delegate { });
                    }
                    else
                    {
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleDefeated).Name, false, delegate { });
                    }
                }
                else
                {
                    Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
                }
            }
            else
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
            }
        }

        /// <summary>
        /// Setting RESULT_PHASE first makes every playback coroutine return at its next start;
        /// coroutines already past that check keep running until they finish.
        /// </summary>
        public void SkipFight()
        {
            mFightState = FightStates.RESULT_PHASE;
            StartCoroutine(Quit());
        }

        /// <summary>
        /// Jumps the display to the final state. It flags and resets every slot's effects, waits
        /// two frames, and sets each result character's life, including the ScoreAttackManager
        /// result characters, first with buffHP and then with HP. It then shows the victory or
        /// defeat band and the result buttons.
        /// </summary>
        private IEnumerator Skip()
        {
            quitButton.SetActive(false);

            if (groupOpponent != null)
            {
                for (int iOpponent = 0; iOpponent < opponents.Length; iOpponent++)
                {
                    if (opponents[iOpponent].gameObject.activeSelf)
                    {
                        opponents[iOpponent].quitCoroutine = true;
                    }

                    opponents[iOpponent].fxFocus.SetActive(false);
                    opponents[iOpponent].fxFreeze.SetBool("Freeze", false);
                }
            }

            for (int iPlayer = 0; iPlayer < mercenaries.Length; iPlayer++)
            {
                if (mercenaries[iPlayer].gameObject.activeSelf)
                {
                    mercenaries[iPlayer].quitCoroutine = true;
                }

                mercenaries[iPlayer].fxFocus.SetActive(false);
                mercenaries[iPlayer].fxFreeze.SetBool("Freeze", false);
            }

            for (int iPlayer = 0; iPlayer < 3; iPlayer++)
            {
                if (bosses[iPlayer].gameObject.activeSelf)
                {
                    bosses[iPlayer].quitCoroutine = true;
                }

                bosses[iPlayer].fxFocus.SetActive(false);
                bosses[iPlayer].fxFreeze.SetBool("Freeze", false);
            }

            yield return null;
            yield return null;

            foreach (QuestManager.ActualSubQuestCharacters rc in resultEnemies)
            {
                SlotFightCutItem anim = GetCharacterAnimController(rc);
                anim.SetLife(rc.buffHP, true);
                anim.SetLife(rc.HP);
            }

            foreach (QuestManager.ActualSubQuestCharacters rc in Singleton<ScoreAttackManager>.Instance.mScoreAttackFight.resultCharacters)
            {
                SlotFightCutItem anim = GetCharacterAnimController(rc);
                anim.SetLife(rc.buffHP, true);
                anim.SetLife(rc.HP);
            }

            yield return new WaitForSeconds(0.2f);
            bandPhase.SetTrigger("Open");

            if (haveWin)
            {
                phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_VICTORY");
                Singleton<SoundManager>.Instance.PlaySingle(SFXWinFight);
            }
            else
            {
                phaseText.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/FIGHT_RESULT_DEFEATED");
                Singleton<SoundManager>.Instance.PlaySingle(SFXLostFight);
            }
            replayButton.SetActive(true);
            quitButton2.SetActive(true);
        }

        /// <summary>
        /// Back acts only while a quit button is visible: during a fight from tutorial step
        /// FIRST_FIGHT_WON on, or on the result screen.
        /// </summary>
        public override void BackTrigger()
        {
            if (quitButton.activeSelf || quitButton2.activeSelf)
            {
                mIsReady = false;
                StartCoroutine(Quit());
            }
        }

        public void BackTriggerOverload()
        {
            if (lastMenu != string.Empty)
            {
                Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
            }
        }

        /// <summary>
        /// Closing the first-fight tutorial also ends the fight through Quit.
        /// </summary>
        public void HideTuto()
        {
            firstTuto.SetActive(false);
            mIsReady = false;
            StartCoroutine(Quit());
        }

        /// <summary>
        /// Starts the all-out effect that AnimationOpenEnded held back while a contextual tutorial
        /// was shown.
        /// </summary>
        public virtual void NotifyContextualTutoClosed()
        {
            StartCoroutine(ActiveFXBonus());
        }

        private void OnApplicationPause(bool isPaused)
        {
        }

        /// <summary>
        /// When CastleBattleManager.wantAllOut is set, waits 1 s and then shows FX_ALLOUT for 2 s,
        /// both in scaled time, so at fightSpeed 1.2 that is about 0.83 s and 1.67 s. Otherwise the
        /// effect is just hidden.
        /// </summary>
        protected virtual IEnumerator ActiveFXBonus()
        {
            if (Singleton<CastleBattleManager>.Instance.wantAllOut)
            {
                yield return new WaitForSeconds(1);
                FX_ALLOUT.SetActive(true);
                yield return new WaitForSeconds(2);
                FX_ALLOUT.SetActive(false);
            }
            else
            {
                FX_ALLOUT.SetActive(false);
            }
        }
    }
}
