/*
 * Keeps the client's copy of the player's quest progress and sends each quest action to the server
 * as a named batch run through the CotcSdk gamer. Three lists, each indexed first by chapter and
 * then by quest, hold the per-mode quest records, the live quest runs and their loots.
 * loadUserQuests fills all three, and later calls such as CreateQuest, StartQuest, SpeedQuest,
 * HealMercenary, AbortQuest and InvalidateQuest replace single entries or the whole quest list
 * from each reply. The chapterId and questId fields select the current quest, so SetChapterQuest
 * must run before the per-quest calls; most of those calls copy both ids into locals before the
 * request and index the reply by those copies. Batch replies go through
 * GameManager.CheckGameState, and failures lead to WaitForConnection, a support popup and a
 * Crashlytics report. Losing focus or quitting schedules local notifications for running manual
 * quests, and regaining focus cancels them.
 */
using LitJson;
using CotcSdk;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Derives from Singleton, so other code reaches it as Singleton&lt;QuestManager&gt;.Instance,
    /// and several callbacks here use that instance rather than this.
    /// </summary>
    public class QuestManager : Singleton<QuestManager>
    {
        /// <summary>
        /// Chooses the quest mode sent to the server: false sends mode 0 and true sends mode 1 in
        /// CreateQuest and StartQuest. SetChapterQuest resets it from the stored questMode, and
        /// SwitchMode toggles it.
        /// </summary>
        public bool expertModeOn;
        /// <summary>
        /// Sent as autoQuest 1 or 0 by StartQuest. When it is off, StartQuest caps a positive
        /// embeededRedTonic at 1 before sending it.
        /// </summary>
        public bool autoQuestMode;
        /// <summary>
        /// Sent as autoHeal 1 only when the selected quest index is not 4 and the quest is not on
        /// the event's no-potions list; in every other case StartQuest sends 0.
        /// </summary>
        public bool autoHealMode;
        public bool redTonicActive;
        /// <summary>
        /// Zero-based indexes of the selected quest, used for all three lists and for the server
        /// payloads. StartQuest adds one to each to build the no-potions key, so chapterId 0 and
        /// questId 2 give "1_3".
        /// </summary>
        public int chapterId;
        public int questId;
        /// <summary>
        /// Index into PersistentDatasManager.mUserTeams of the team sent with startQuest.
        /// StartQuest refuses to start when all five of its slots are -1, and on success it marks
        /// the team as used for this chapter and quest.
        /// </summary>
        public int teamId;
        /// <summary>
        /// Red tonic count sent with startQuest. For a manual quest StartQuest overwrites any
        /// positive value with 1, so 3 becomes 1, and the field keeps that reduced value
        /// afterwards.
        /// </summary>
        public int embeededRedTonic;
        /// <summary>
        /// Potion counts sent with startQuest, by index: 0 small, 1 big, 2 revive. These are the
        /// requested counts; the local stock is reduced by the counts the server writes on the run.
        /// </summary>
        public int[] embeededPotions = new int[3];
        /// <summary>
        /// The constructor is called with 1, so all four multipliers start at 1.
        /// </summary>
        public RedTonicConfigData redTonicData = new RedTonicConfigData(1);

        /// <summary>
        /// One entry per chapter, each holding its quests and, for each quest, one UserSubQuestMode
        /// per mode. loadUserQuests clears it and rebuilds it, and most successful quest calls
        /// replace it whole from the reply's "quests" field.
        /// </summary>
        public List<UserQuestChapter> mUserQuests;
        /// <summary>
        /// Live quest runs, read as _actualQuest[chapter].actualQuests[quest]. Calls replace one
        /// entry at a time, and the run's isRunning and isInvalid flags feed GetQuestState.
        /// </summary>
        public List<ActualQuestChapter> _actualQuest;
        /// <summary>
        /// Quest loots with the same chapter and quest indexing. StartQuest sets the entry to null,
        /// and AbortQuest, InvalidateQuest and loadActualQuestLoots fill it again from the server.
        /// </summary>
        List<ActualQuestLootsChapter> _actualQuestLoots;
        /// <summary>
        /// Reset to null before the takeRewardQuest, speedQuest and healMercenaryInQuest requests.
        /// Only a 200 reply to TakeRewardQuest sets it, from "achievementsTriggered".
        /// </summary>
        public Bundle mAchievementsTriggered;
        /// <summary>
        /// Filled by TakeRewardQuest from the reply's "weaponsSeen". A parse failure there is
        /// logged and reported, but the reward flow still goes on.
        /// </summary>
        public List<int> mWeaponsSeen;

        /// <summary>
        /// Four multipliers, all set to the same starting value by the constructor.
        /// </summary>
        public struct RedTonicConfigData
        {
            public int mercAtkMultiplier;
            public int mercHpMultiplier;
            public int mercXPMultiplier;
            public int playerXPMultiplier;

            /// <summary>
            /// Every multiplier takes the single argument, so (2) gives 2 for all four. In C#, new
            /// RedTonicConfigData() with no argument produces the zeroed default struct and does
            /// not reach this constructor, so 1 must be passed explicitly, as the field above does.
            /// </summary>
            public RedTonicConfigData(int multipliersInitialValue = 1)
            {
                mercAtkMultiplier = multipliersInitialValue;
                mercHpMultiplier = multipliersInitialValue;
                mercXPMultiplier = multipliersInitialValue;
                playerXPMultiplier = multipliersInitialValue;
            }
        }

        /// <summary>
        /// One enemy of a generated sub-quest, filled by LitJson. LitJson matches members by name,
        /// so these names must match the server's JSON keys exactly.
        /// </summary>
        public class UserSubQuestPool
        {
            public int enemyID { get; set; }
            public int characterID { get; set; }
            public System.Int64 HP { get; set; }
            public int ATK { get; set; }
            public int SPD { get; set; }
            public int position { get; set; }
            public int ID { get; set; }
            public float skillProc { get; set; }
            public int skillSize { get; set; }
            public float enemy_xp { get; set; }
            public List<int> skillTiming { get; set; }
            public int weapon_set { get; set; }
            public List<int> weapon_pskill_id { get; set; }
        }

        /// <summary>
        /// One generated fight with its enemy list. enemies is a public field, not a property, and
        /// LitJson fills it by name as well.
        /// </summary>
        public class UserSubQuest
        {
            public System.Int64 createDate { get; set; }
            public List<UserSubQuestPool> enemies;
            public int isSuper { get; set; }
        }

        /// <summary>
        /// State of one quest in one mode. GetQuestState reads subQuestMode[questMode], so index 0
        /// is the normal mode and index 1 the expert mode.
        /// </summary>
        public class UserSubQuestMode
        {
            public bool isInvalid { get; set; }
            public List<UserSubQuest> subQuest { get; set; }
        }

        /// <summary>
        /// One quest's saved record. SwitchMode only allows a mode change when stars is exactly 3.
        /// </summary>
        public class UserQuest
        {
            public bool isCompleted { get; set; }
            public int questDuration { get; set; }
            public int stars { get; set; }
            public List<UserSubQuestMode> subQuestMode { get; set; }
        }

        /// <summary>
        /// A chapter of quest records. isCompleted on a chapter and on its quests decides which
        /// quests the running-quest scans in AbortQuest and InvalidateQuest visit.
        /// </summary>
        public class UserQuestChapter
        {
            public List<UserQuest> quests;
            public bool isCompleted { get; set; }
        }

        /// <summary>
        /// Full state of one fighter, either a mercenary or an enemy, as the server describes it
        /// inside a run's fights and results. It implements ICloneable through reflection over its
        /// own properties.
        /// </summary>
        public class ActualSubQuestCharacters : System.ICloneable
        {
            public int internalID { get; set; }
            public int characterID { get; set; }
            public bool isMercenary { get; set; }
            public int ID { get; set; }
            public int enemyID { get; set; }
            public System.Int64 HP { get; set; }
            public System.Int64 initialHP { get; set; }
            public System.Int64 buffHP { get; set; }
            public int ATK { get; set; }
            public int initialATK { get; set; }
            public int SPD { get; set; }
            public int initialSPD { get; set; }
            public int rarity { get; set; }
            public int inactiveRound { get; set; }
            public System.Int64 lastDamage { get; set; }
            public int lastDamageByIndex { get; set; }
            public int isMindControlled { get; set; }
            public int skillsInactiveTurn { get; set; }
            public int isInactiveTurn { get; set; }
            public float reducePhysicalDamage { get; set; }
            public float reduceMagicalDamage { get; set; }
            public float haveExtraAction { get; set; }
            public int poisonTurn { get; set; }
            public float poisonEffect { get; set; }
            public int haveFocusDealDamage { get; set; }
            public bool isLeader { get; set; }
            public string weaponCode { get; set; }
            public int weaponID { get; set; }
            public List<int> skillIDs { get; set; }
            public List<float> skillProcs { get; set; }
            public int skillSize { get; set; }
            public int profession { get; set; }
            public int faction { get; set; }
            public List<int> skillsCountTrigger { get; set; }
            public bool haveCounterAttack { get; set; }
            public float reduceDamage { get; set; }
            public float recoverHPEachTurn { get; set; }
            public int immunityPoison { get; set; }
            public int immunityMindControl { get; set; }
            public int immunityTechnicalShield { get; set; }
            public int immunityDisable { get; set; }
            public int immunityDebuffHP { get; set; }
            public int immunityDispell { get; set; }
            public bool haveSwitchStats { get; set; }
            public int weapon_set { get; set; }
            public List<int> weapon_pskill_id { get; set; }
            public float enemy_xp { get; set; }
            public int weaponSkillInactiveTurn { get; set; }
            public float buffCoefHP { get; set; }
            public float debuffCoefHP { get; set; }
            public float buffCoefATK { get; set; }
            public float debuffCoefATK { get; set; }
            public int buffIncHP { get; set; }
            public int debuffIncHP { get; set; }
            public int buffIncATK { get; set; }
            public int debuffIncATK { get; set; }
            public List<int> skillTiming { get; set; }
            public double totalAttack { get; set; }
            public double totalDamage { get; set; }
            public double maxAttack { get; set; }

            /// <summary>
            /// Reads or writes a public property by name through reflection. An unknown name makes
            /// GetProperty return null, and the access then throws NullReferenceException; a value
            /// of the wrong type makes SetValue throw.
            /// </summary>
            public object this[string propertyName]
            {
                get { return this.GetType().GetProperty(propertyName).GetValue(this, null); }
                set { this.GetType().GetProperty(propertyName).SetValue(this, value, null); }
            }

            /// <summary>
            /// Copies each public property by name through the indexer. The copy is shallow: list
            /// properties such as skillIDs, skillProcs and skillTiming are reference types, so the
            /// clone and the original share the same list objects.
            /// </summary>
            public object Clone()
            {
                ActualSubQuestCharacters o = new ActualSubQuestCharacters();
                foreach (var pi in typeof(ActualSubQuestCharacters).GetProperties())
                {
                    // C# exposes the indexer as a property named Item. GetProperties lists it, and
                    // reading it without an index argument would throw, so it is skipped.
                    if (pi.Name != "Item")
                    {
                        o[pi.Name] = this[pi.Name];
                    }
                }
                // The result is typed as object, as ICloneable requires, so callers must cast it
                // back to ActualSubQuestCharacters.
                return o;
            }
        }

        /// <summary>
        /// Snapshot of one target's state after an action: health, status effects, immunities and
        /// remaining inactive turns.
        /// </summary>
        public class AttackTargets
        {
            public int ID { get; set; }
            public int characterID { get; set; }
            public int internalID { get; set; }
            public bool isMercenary { get; set; }
            public System.Int64 HP { get; set; }
            public System.Int64 buffHP { get; set; }
            public int ATK { get; set; }
            public int SPD { get; set; }
            public int isMindControlled { get; set; }
            public System.Int64 lastDamage { get; set; }
            public int lastDamageByIndex { get; set; }
            public int skillsInactiveTurn { get; set; }
            public int isInactiveTurn { get; set; }
            public float reducePhysicalDamage { get; set; }
            public float reduceMagicalDamage { get; set; }
            public float haveExtraAction { get; set; }
            public int poisonTurn { get; set; }
            public float poisonEffect { get; set; }
            public int haveFocusDealDamage { get; set; }
            public float reduceDamage { get; set; }
            public float recoverHPEachTurn { get; set; }
            public int immunityPoison { get; set; }
            public int immunityMindControl { get; set; }
            public int immunityTechnicalShield { get; set; }
            public int immunityDisable { get; set; }
            public int weaponSkillInactiveTurn { get; set; }
            public int immunityDebuffHP { get; set; }
            public int immunityDispell { get; set; }
        }

        /// <summary>
        /// One skill use inside an attack, with whether it succeeded, the targets it touched and
        /// any counter attacks. counterAttack holds ActualSubQuestAttack objects, so actions can
        /// nest to any depth.
        /// </summary>
        public class ActualSubQuestAttackSkills
        {
            public int ID { get; set; }
            public int familyID { get; set; }
            public bool isSuccess { get; set; }
            public List<AttackTargets> targets { get; set; }
            public List<ActualSubQuestAttack> counterAttack { get; set; }
        }

        /// <summary>
        /// One attacker's action, identified by ID, characterID and internalID. Its counterAttack
        /// list holds further actions of the same type, which makes the fight log a tree.
        /// </summary>
        public class ActualSubQuestAttack
        {
            public int ID { get; set; }
            public int characterID { get; set; }
            public int internalID { get; set; }
            public List<ActualSubQuestAttackSkills> skills { get; set; }
            public List<AttackTargets> attackTargets { get; set; }
            public List<ActualSubQuestAttack> counterAttack { get; set; }
        }

        /// <summary>
        /// A passive skill effect for one character, with the targets it changed; the isMercenary
        /// flag tells which side the character is on.
        /// </summary>
        public class FightDescriptionSkillsPassive
        {
            public int pSkillID { get; set; }
            public int mercenaryID { get; set; }
            public int characterID { get; set; }
            public int internalID { get; set; }
            public bool isMercenary { get; set; }
            public List<AttackTargets> targets { get; set; }
        }

        /// <summary>
        /// One turn of the main fight phase: effects applied at the start of the turn, then the
        /// attacks of the turn.
        /// </summary>
        public class FightTurnDescription
        {
            public int turn { get; set; }
            public List<ActualSubQuestAttack> startTurnDescription { get; set; }
            public List<ActualSubQuestAttack> principalPhaseTurn { get; set; }
        }

        /// <summary>
        /// One heal applied to a character during a run: the potion type, how many were used and
        /// the health involved.
        /// </summary>
        public class HealDescription
        {
            public int ID { get; set; }
            public int internalID { get; set; }
            public int characterID { get; set; }
            public int potionType { get; set; }
            public int nbPotions { get; set; }
            public int HP { get; set; }
        }

        /// <summary>
        /// One fight of a run, with its phases, heals and outcome. TakeRewardQuest treats a
        /// lootWeaponID of -1 as no weapon dropped.
        /// </summary>
        public class ActualSubQuest
        {
            public int duration { get; set; }
            public int nbTurns { get; set; }
            /// <summary>
            /// The fighters at the start of this fight; resultEnemies holds the enemies' state
            /// after it.
            /// </summary>
            public List<ActualSubQuestCharacters> characters { get; set; }
            public List<FightDescriptionSkillsPassive> skillsPassive { get; set; }
            public List<ActualSubQuestAttack> preemptivePhase { get; set; }
            public List<FightTurnDescription> principalPhase { get; set; }
            public List<ActualSubQuestCharacters> resultEnemies { get; set; }
            public List<HealDescription> charactersHeal { get; set; }
            public int lootWeaponID { get; set; }
            public int oneMoreATK { get; set; }
            public int oneMoreHP { get; set; }
            public bool haveWin { get; set; }
        }

        /// <summary>
        /// One quest run as stored by the server. questMode is 0 or 1, autoQuest and autoHeal are 0
        /// or 1, realEndTime is compared in milliseconds against GameManager.mServerTime, and
        /// nbQuest counts the fights already played, which AbortQuest checks.
        /// </summary>
        public class ActualQuest
        {
            public bool isRunning { get; set; }
            public bool isInvalid { get; set; }
            public System.Int64 firstStartTime { get; set; }
            public System.Int64 startTime { get; set; }
            public System.Int64 endTime { get; set; }
            public System.Int64 realEndTime { get; set; }
            public int questMode { get; set; }
            public int autoQuest { get; set; }
            public int autoHeal { get; set; }
            public int nbSmallPotions { get; set; }
            public int nbBigPotions { get; set; }
            public int nbRevivePotions { get; set; }
            public List<int> mercenariesOrder { get; set; }
            public List<ActualSubQuest> questDescription { get; set; }
            public bool haveWin { get; set; }
            public List<ActualSubQuestCharacters> resultCharacters { get; set; }
            /// <summary>
            /// A value above 0 makes HealMercenary refuse healing with a popup and send no request.
            /// </summary>
            public float noPotionsQuestsMultiplier { get; set; }
            public int redTonic { get; set; }

            public int nbQuest { get; set; }
            public int nbQuestWin { get; set; }
            public int nbKilled { get; set; }
            public int currentQuest { get; set; }
        }

        /// <summary>
        /// One chapter's runs, indexed by quest.
        /// </summary>
        public class ActualQuestChapter
        {
            public List<ActualQuest> actualQuests { get; set; }
        }

        /// <summary>
        /// Per-mercenary outcome of a run: levels gained, stat changes and the XP values around the
        /// level-up.
        /// </summary>
        public class ActualQuestLootsMercenaryRewards
        {
            public int ID { get; set; }
            public int levelUp { get; set; }
            public int ATK { get; set; }
            public int HP { get; set; }
            public int SPD { get; set; }
            public float XP { get; set; }
            public float XPPreviousLevelUp { get; set; }
            public float XPNextLevelUp { get; set; }
        }

        /// <summary>
        /// Everything a run awards. Like ActualSubQuestCharacters, it offers reflection access to
        /// its properties by name.
        /// </summary>
        public class ActualQuestLoots
        {
            /// <summary>
            /// Same reflection indexer as in ActualSubQuestCharacters: an unknown name throws
            /// NullReferenceException.
            /// </summary>
            public object this[string propertyName]
            {
                get { return this.GetType().GetProperty(propertyName).GetValue(this, null); }
                set { this.GetType().GetProperty(propertyName).SetValue(this, value, null); }
            }

            public float player_xp { get; set; }
            public int gold { get; set; }
            public int diamonds { get; set; }
            public int big_potion { get; set; }
            public int small_potion { get; set; }
            public int revive_potion { get; set; }
            /// <summary>
            /// Team number of the run; InvalidateQuest adds 100 to it to find the team's
            /// notification id.
            /// </summary>
            public int team { get; set; }
            public int max_life { get; set; }
            public int level { get; set; }
            public int quest_speedup { get; set; }
            public int magic_find { get; set; }
            public int stars { get; set; }
            public float totalMercenaryXP { get; set; }
            public int ore_platinum { get; set; }
            public int ore_silver { get; set; }
            public int ore_bronze { get; set; }
            public int ore_copper { get; set; }
            public List<int> weaponIDs { get; set; }
            public List<int> oneMoreATKs { get; set; }
            public List<int> oneMoreHPs { get; set; }
            public List<ActualQuestLootsMercenaryRewards> mercenaryRewards { get; set; }
            public int green_star { get; set; }
            public int red_star { get; set; }
            public int red_tonic { get; set; }
            public int emerald { get; set; }
            public int lootRaidBossID { get; set; }
            public int lootRaidBossCharacterID { get; set; }
            public int lootRaidBossLevel { get; set; }
            public float lootRaidBossHP { get; set; }
            public int raidBossID { get; set; }
            public List<int> dropWeaponID { get; set; }
            public List<int> dropMercID { get; set; }

            public int questDropID { get; set; }
            public int mini_diamonds { get; set; }
        }

        /// <summary>
        /// One chapter's loots, indexed by quest.
        /// </summary>
        public class ActualQuestLootsChapter
        {
            public List<ActualQuestLoots> actualQuestLoots { get; set; }
        }

        /// <summary>
        /// Quest state returned by GetQuestState, derived from one saved-record flag and two run
        /// flags.
        /// </summary>
        public enum eQuestState
        {
            INITIAL,
            CREATED,
            STARTED,
            INVALIDATE,
            ERROR,
        };

        // Values of ActualQuest.questMode, and of an enemy's position (2 is the boss, at the back).
        public enum eQuestMode { MODE_NORMAL = 0, MODE_EXPERT = 1 }
        public enum eENEMY_POSITION { POSITION_BACK = 2 }

        /// <summary>
        /// Only defers to the Singleton base class.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Derives the state from the saved record's isInvalid for the run's mode and from the
        /// run's isRunning and isInvalid. A true record flag always gives INITIAL; otherwise the
        /// run flags (isRunning, isInvalid) map as follows: (false, false) gives CREATED, (true,
        /// false) STARTED, (false, true) INVALIDATE and (true, true) ERROR.
        /// </summary>
        public eQuestState GetQuestState(int localChapterId, int localQuestId)
        {
            // The run's questMode picks the record's mode entry. Out-of-range chapter, quest or
            // mode indexes throw ArgumentOutOfRangeException, and no branch below catches that.
            int mode = _actualQuest[localChapterId].actualQuests[localQuestId].questMode;
            if (mUserQuests[localChapterId].quests[localQuestId].subQuestMode[mode].isInvalid == true)
            {
                return eQuestState.INITIAL;
            }
            else if (mUserQuests[localChapterId].quests[localQuestId].subQuestMode[mode].isInvalid == false && _actualQuest[localChapterId].actualQuests[localQuestId].isRunning == false && _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid == false)
            {
                return eQuestState.CREATED;
            }
            else if (mUserQuests[localChapterId].quests[localQuestId].subQuestMode[mode].isInvalid == false && _actualQuest[localChapterId].actualQuests[localQuestId].isRunning == true && _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid == false)
            {
                return eQuestState.STARTED;
            }
            else if (mUserQuests[localChapterId].quests[localQuestId].subQuestMode[mode].isInvalid == false && _actualQuest[localChapterId].actualQuests[localQuestId].isRunning == false && _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid == true)
            {
                return eQuestState.INVALIDATE;
            }
            else
                return eQuestState.ERROR;
        }

        /// <summary>
        /// Fetches the player's quest records, runs and loots with one getQuest batch and parses
        /// them into the three lists. cbk gets true only when the reply is 200 and all three parses
        /// succeed, and false on a transport error, a rejected promise or a non-200 reply that
        /// CheckGameState accepts.
        /// </summary>
        public void loadUserQuests(Callback_OperationDone cbk)
        {
            Bundle dataBundle = Bundle.CreateObject();
            // Each batch request in this class carries the anti-cheat token taken at call time.
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;
            // Catch handles errors raised while the batch runs; the second delegate passed to Done
            // handles a rejected promise. Both show the support popup once the connection is back
            // and report to Crashlytics.
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("getQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);

                if (cbk != null)
                    cbk.Invoke(false);
            }).Done(result =>
            {
                // CheckGameState runs for every code, even 200. Its result only decides whether a
                // non-200 reply still calls cbk with false.
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);
                if ((int)result["code"] == 200)
                {
                    // The old list is dropped before parsing, so if SetQuests fails, mUserQuests
                    // stays null and later null checks, such as the one in
                    // CancelQuestsNotifications, see that.
                    if (mUserQuests != null)
                    {
                        mUserQuests.Clear();
                        mUserQuests = null;
                    }
                    // The three parsers run one after another even when one fails, so one bad
                    // section does not stop the others from refreshing; the callback gets the AND
                    // of all three results.
                    bool mSetQuestsDone = SetQuests(result["quests"]);
                    bool mSetActualQuestsDone = SetActualQuests(result["actual_quests"]);
                    bool mSetActualQuestsLootsDone = SetActualQuestsLoots(result["actual_quest_loots"]);

                    if (cbk != null)
                        cbk.Invoke(mSetQuestsDone && mSetActualQuestsDone && mSetActualQuestsLootsDone);
                }
                else
                {
                    // When CheckGameState returns false for a non-200 code, cbk is not called at
                    // all, so a load queue waiting on it does not go on.
                    if (isOk == true)
                    {
                        if (cbk != null)
                            cbk.Invoke(false);
                    }
                }
            },
            rejected =>
            {
                CotcException excep = rejected as CotcException;

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Load User Quest", string.Empty + excep.ErrorCode + " " + excep.Message, string.Empty);

                if (cbk != null)
                    cbk.Invoke(false);
            });
        }

        /// <summary>
        /// Turns the Bundle back into JSON text and maps it with LitJson. On failure the field
        /// keeps whatever it held before the call, the connection wait starts and the error is
        /// reported.
        /// </summary>
        public bool SetQuests(Bundle _quests)
        {
            try
            {
                // A chapter with no "quests" key leaves that entry's quests list null.
                mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(_quests.ToJson());
                return true;
            }
            catch (System.Exception e)
            {
                Singleton<GameManager>.Instance.WaitForConnection();
                Utility.LogError("Error :" + e.Message);
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " User Quests", "Parse Error " + e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Same parse-and-report pattern as SetQuests, for the run list; nothing clears
        /// _actualQuest first, so a failed parse leaves the previous runs in place.
        /// </summary>
        public bool SetActualQuests(Bundle _quests)
        {
            try
            {
                _actualQuest = JsonMapper.ToObject<List<ActualQuestChapter>>(_quests.ToJson());
                return true;
            }
            catch (System.Exception e)
            {
                Singleton<GameManager>.Instance.WaitForConnection();
                Utility.LogError("Error :" + e.Message);
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Actual Quests", "Parse Error " + e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Same pattern for the loot list. Unlike the other two parsers, it does not call
        /// WaitForConnection in any other way, but it still does so on failure and returns false.
        /// </summary>
        public bool SetActualQuestsLoots(Bundle _quests)
        {
            try
            {
                _actualQuestLoots = JsonMapper.ToObject<List<ActualQuestLootsChapter>>(_quests.ToJson());
                return true;
            }
            catch (System.Exception e)
            {
                Singleton<GameManager>.Instance.WaitForConnection();
                Utility.LogError("Error :" + e.Message);
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Actual Quests Loots", "Parse Error " + e.Message, e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The run for the current chapterId and questId. It returns null only while no run list
        /// has been loaded, and it is also null when the selected entry itself is null;
        /// out-of-range ids throw.
        /// </summary>
        public ActualQuest mActualQuest
        {
            get
            {
                if (_actualQuest == null)
                    return null;
                return _actualQuest[chapterId].actualQuests[questId];
            }
        }

        /// <summary>
        /// Reloads one run from the gamer's key-value storage, under a key made of a storage
        /// prefix, the chapter id, "_" and the quest id, for example prefix + "2_3". The ids are
        /// copied first so that the key read back in the reply matches the key requested even if
        /// the selection changes meanwhile.
        /// </summary>
        public void loadActualQuest(Callback_OperationDone cbk)
        {
            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;
            Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.USER_ACTUAL_QUEST + string.Empty + chapterId + "_" + questId).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed : " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                if (cbk != null)
                    cbk.Invoke(false);
            }).Done(result =>
            {
                // The entry is cleared before parsing, so a failed parse leaves it null rather
                // than holding the previous run.
                if (_actualQuest[localChapterId].actualQuests[localQuestId] != null)
                {
                    _actualQuest[localChapterId].actualQuests[localQuestId] = null;
                }
                try
                {
                    // The stored value is a JSON string, so it is cast to string and parsed with
                    // LitJson. A missing key or a value that is not a string throws and ends in
                    // the catch below.
                    _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>((string)result["result"][CotCUserKeysStorage.USER_ACTUAL_QUEST + string.Empty + localChapterId + "_" + localQuestId]);

                    if (cbk != null)
                        cbk.Invoke(true);
                }
                catch (System.Exception e)
                {
                    Singleton<GameManager>.Instance.WaitForConnection();
                    Utility.LogError("Error :" + e.Message);
                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Actual Quest", "Parse Error " + localChapterId + " " + localQuestId, e.Message);
                    if (cbk != null)
                        cbk.Invoke(false);
                }
            });
        }

        /// <summary>
        /// No null checks: it throws while _actualQuestLoots is null or the ids are out of range,
        /// and it returns null after StartQuest has cleared the entry.
        /// </summary>
        public ActualQuestLoots mActualQuestLoots
        {
            get
            {
                return _actualQuestLoots[chapterId].actualQuestLoots[questId];
            }
        }

        /// <summary>
        /// Loads one run's loots from the same storage, under the loots prefix with the same
        /// chapter_quest suffix, and replaces the matching loot entry.
        /// </summary>
        public void loadActualQuestLoots(Callback_OperationDone cbk)
        {
            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;
            Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.USER_ACTUAL_QUEST_LOOTS + string.Empty + chapterId + "_" + questId).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed : " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                if (cbk != null)
                    cbk.Invoke(false);
            }).Done(result =>
            {
                try
                {
                    // On a parse failure the previous loot entry stays in place, and only a log
                    // line is written before cbk gets false.
                    _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId] = JsonMapper.ToObject<ActualQuestLoots>((string)result["result"][CotCUserKeysStorage.USER_ACTUAL_QUEST_LOOTS + string.Empty + localChapterId + "_" + localQuestId]);
                }
                catch (System.Exception e)
                {
                    Utility.LogError("Error :" + e.Message);
                    if (cbk != null)
                        cbk.Invoke(false);
                    return;
                }

                if (cbk != null)
                    cbk.Invoke(true);
            });
        }

        /// <summary>
        /// Stores the selection and sets expertModeOn from the run's stored mode: questMode 0 gives
        /// normal, and any other value gives expert. _actualQuest must already hold the entry, or
        /// the lookup throws.
        /// </summary>
        public void SetChapterQuest(int _chapterId, int _questId)
        {
            this.chapterId = _chapterId;
            this.questId = _questId;
            if (_actualQuest[chapterId].actualQuests[questId].questMode == 0)
                expertModeOn = false;
            else expertModeOn = true;
        }

        /// <summary>
        /// Locks the menu, then queues CreateQuest, a server ping and the optional OnRestart
        /// loader, in that order, and starts the queue. When the queue reports, the chosen next
        /// step opens either the fight screen or the chapter description.
        /// </summary>
        public void NaviguateToQuestFightScreen(bool gotoChapterPresentation = false, Callback_load OnRestart = null)
        {
            MenuManager.Instance.LockMenu();

            // CreateQuest is queued first so the quest exists in the requested mode before the
            // ping and OnRestart run.
            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(CreateQuest);
            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
            if (OnRestart != null)
                Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(OnRestart);

            if (!gotoChapterPresentation)
                Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(NaviguateToQuestFightScreenNextStep);
            else
                Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(NaviguateToChapterScreenNextStep);
        }

        /// <summary>
        /// Coroutine version of NaviguateToQuestFightScreen that first waits for a pending sync.
        /// Unless the mission rewards popup is on top, it polls GameManager.mustDoSynchWhenPossible
        /// every 0.1 s for at most 20 s, about 200 polls, then queues the same loaders; it does not
        /// lock the menu.
        /// </summary>
        System.Collections.IEnumerator WaitSynch(bool gotoChapterPresentation, Callback_load OnRestart = null)
        {
            float timeout = 20f;
            float timeStep = 0.1f;
            // One WaitForSeconds object is reused for every poll instead of allocating one per
            // step.
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

            if (MenuManager.Instance.CurrentMenu.nameID != MenuManager.POPUP_MISSION_REWARDS)
            {
                while (GameManager.Instance.mustDoSynchWhenPossible && timeout > 0)
                {
                    yield return waitForSecs;
                    timeout -= timeStep;
                }
            }

            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(CreateQuest);
            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
            if (OnRestart != null)
                Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(OnRestart);

            if (!gotoChapterPresentation)
                Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(NaviguateToQuestFightScreenNextStep);
            else
                Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(NaviguateToChapterScreenNextStep);
        }

        /// <summary>
        /// Load-queue callback: on success it opens the description of the current chapter and may
        /// show the rating popup. On failure it only logs, so the menu locked earlier is not
        /// unlocked here.
        /// </summary>
        private void NaviguateToChapterScreenNextStep(bool status)
        {
            if (status)
            {
                // ChapterDescription reads its chapter from this static field, so it must be set
                // before ShowMenu.
                ChapterDescription.ID = chapterId; // get chapter description
                MenuManager.Instance.ShowMenu(typeof(ChapterDescription).Name, delegate () { });
                GameManager.Instance.ShowPopupEvalIfNeeded();
            }
            else
            {
                Utility.LogError("cannot ping");
            }

        }

        /// <summary>
        /// Load-queue callback for the fight screen. When the fight screen is already shown, only
        /// its content is refreshed; otherwise it is opened, unless the mission result or
        /// full-weapon popup is on top or no menu is current, in which cases nothing is shown.
        /// </summary>
        private void NaviguateToQuestFightScreenNextStep(bool status)
        {
            if (status)
            {
                if (MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == typeof(QuestFightScreen).Name)
                {
                    MenuManager.Instance.UpdateContent();
                    GameManager.Instance.ShowPopupEvalIfNeeded();
                }
                else if (MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID != MenuManager.POPUP_MISSION_RESULT && MenuManager.Instance.CurrentMenu.nameID != MenuManager.POPUP_FULL_WEAPON)
                {
                    MenuManager.Instance.ShowMenu(typeof(QuestFightScreen).Name, delegate () { });
                    GameManager.Instance.ShowPopupEvalIfNeeded();
                }
            }
            else
            {
                Utility.LogError("cannot ping");
            }
        }

        /// <summary>
        /// Asks the server to create the selected quest in the current mode and stores the returned
        /// run and the whole quest list. cbk gets true only when the reply code is not 500,
        /// CheckGameState accepts it and both parses succeed.
        /// </summary>
        public void CreateQuest(Callback_OperationDone cbk)
        {

            MenuManager.Instance.LockMenu();

            // Mode 0 is normal and 1 is expert, matching the eQuestMode values.
            int mode = 0;
            if (expertModeOn) mode = 1;

            // Locals capture the selection at request time; the reply is stored under these ids
            // even if chapterId or questId change before it arrives.
            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["mode"] = mode;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run("createQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Create Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
                if (cbk != null)
                    cbk.Invoke(false);

            }).Done(result =>
            {
                bool isOK = GameManager.Instance.CheckGameState((int)result["code"]);
                // Unlike the other calls, which require 200, any code except 500 counts as success
                // here once CheckGameState accepts it.
                if ((System.Int32)result["code"] != 500 && isOK)
                {
                    try
                    {
                        // The run entry is replaced before the quest list; if the second parse
                        // fails, the new run is already stored while the old quest list remains.
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(result["quests"].ToJson());
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection(() =>
                        {
                            MenuManager.Instance.ShowPopup(typeof(Support).Name);
                        });

                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Create Quest", e.Message, e.StackTrace);
                        if (cbk != null)
                            cbk.Invoke(false);
                        return;
                    }

                    if (cbk != null)
                        cbk.Invoke(true);
                }
                else
                {
                    if (cbk != null)
                        cbk.Invoke(false);

                    // cbk gets false first; the connection wait only starts when CheckGameState
                    // accepted the code.
                    if (isOK == true)
                        GameManager.Instance.WaitForConnection();
                }

            }, rejected =>
            {
                CotcException excep = rejected as CotcException;

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Create Quest", string.Empty + excep.ErrorCode + " " + excep.Message, string.Empty);
                if (cbk != null)
                    cbk.Invoke(false);
            });
        }

        /// <summary>
        /// Starts the selected quest with the selected team, after two local checks that show a
        /// popup and return without a request: an empty team and a full inbox. On a 200 reply it
        /// stores the new run and quest list, clears the old loots, marks the team as busy,
        /// subtracts the potions used and refreshes the menus.
        /// </summary>
        public void StartQuest()
        {
            // check if team is empty
            bool isTeamEmpty = true;
            // A slot value of -1 means empty, so the team counts as empty only when all five slots
            // hold -1.
            for (int i = 0; i < 5; i++)
            {
                if (Singleton<PersistentDatasManager>.Instance.mUserTeams[teamId].slots[i] != -1)
                {
                    isTeamEmpty = false;
                }

            }

            if (isTeamEmpty)
            {
                // empty popup show popup yes no middle screen
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Start_Quest_Team_Empty_Title");
                popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Start_Quest_Team_Empty_Body");
                popupScript.buttonRight.gameObject.SetActive(true);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
                popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");
                popupScript.SetCallbackLeft(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });
                // Yes closes the popup and opens the teams menu so a team can be filled; No only
                // closes the popup.
                popupScript.SetCallbackRight(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                    Singleton<MenuManager>.Instance.ShowMenu(MenuManager.TEAMS_MENU);
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                return;
            }


            // The check is inclusive: an inbox holding exactly Utility.maxInbox items already
            // blocks the start.
            if (Singleton<PersistentDatasManager>.Instance.mUserInbox.Count >= Utility.maxInbox)
            {
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Title");
                popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_OK") ;

                popupScript.SetCallbackLeft(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);

                return;
            }

            // The request only goes out past both checks, so the lock and loading sprite are never
            // set while a warning popup is up.
            Singleton<MenuManager>.Instance.HidePopup();
            Singleton<MenuManager>.Instance.LockMenu();
            Singleton<MenuManager>.Instance.ShowLoadingSprite();

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            System.Int32 mode = 0;
            if (expertModeOn) mode = 1;

            System.Int32 auto = 0;
            if (autoQuestMode) auto = 1;

            System.Int32 autoHeal = 0;
            // Quest index 4 never gets auto-heal, whatever autoHealMode says.
            if (autoHealMode)
                if (localQuestId != 4) autoHeal = 1;

            bool isNoPotionsQuest = false;
            if (Singleton<EventManager>.Instance.mNoPotionsQuests != null)
            {
                // mNoPotionsQuests["quest_id"] lists quest keys as "chapter_quest" with one-based
                // numbers, compared against this quest's key.
                List<Bundle> mNoPotionsQuestList = Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray();
                string currentQuestId = (chapterId + 1) + "_" + (questId + 1);
                for (int i = 0; i < mNoPotionsQuestList.Count; i++)
                {
                    if (mNoPotionsQuestList[i] == currentQuestId)
                    {
                        isNoPotionsQuest = true;
                        break;
                    }
                }
            }

            // A first list element of "all" turns auto-heal off for every quest; otherwise only a
            // matching key does. An empty list makes indexing element 0 throw, which the IsEmpty
            // check here does not cover.
            if (Singleton<EventManager>.Instance.mNoPotionsQuests != null && !Singleton<EventManager>.Instance.mNoPotionsQuests.IsEmpty)
            {
                if (Singleton<EventManager>.Instance.mNoPotionsQuests["quest_id"].AsArray()[0] == "all" || isNoPotionsQuest)
                {
                    autoHeal = 0;
                }
            }

            int localRedtonic = 0;
            // For a manual quest the red tonic count is capped at 1, and the capped value is
            // written back to embeededRedTonic before being sent.
            if (auto == 0)
            {
                if (embeededRedTonic > 0)
                    embeededRedTonic = 1;
            }
            localRedtonic = embeededRedTonic;

            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["teamId"] = teamId;
            dataBundle["questMode"] = mode;
            dataBundle["autoQuest"] = auto;
            dataBundle["autoHeal"] = autoHeal;
            dataBundle["small_potion"] = embeededPotions[0];
            dataBundle["big_potion"] = embeededPotions[1];
            dataBundle["revive_potion"] = embeededPotions[2];
            dataBundle["red_tonic"] = localRedtonic;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run("startQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });
                
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Start Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(
            result =>
            {
                bool isOK = GameManager.Instance.CheckGameState((int)result["code"]);

                // Only code 200 counts as success here; 508 reloads data and other codes go
                // through the connection wait.
                if ((System.Int32)result["code"] == 200)
                {
                    //	Updating datas
                    try
                    {
                        // The reply's run replaces the local one before the loots entry is
                        // cleared, so mActualQuestLoots returns null until loots are loaded again.
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(result["quests"].ToJson());

                        // invalidate quest loots
                        _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId] = null;
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Start Quest", "Parse Error " + localChapterId + " " + localQuestId, e.Message);
                        // On a parse failure the method returns before the team is marked and
                        // potions are deducted, so local team and potion state stay as before the
                        // start.
                        return;
                    }

                    // Marks which team is busy and on which quest; notifications, AbortQuest and
                    // TakeRewardQuest look teams up by these three fields.
                    Singleton<PersistentDatasManager>.Instance.mUserTeams[teamId].isUsedForQuest = true;
                    Singleton<PersistentDatasManager>.Instance.mUserTeams[teamId].chapterId = chapterId;
                    Singleton<PersistentDatasManager>.Instance.mUserTeams[teamId].questId = questId;


                    // Local stock drops by the counts the server stored on the run, not by the
                    // requested embeededPotions, so the two agree with the server's view.
                    Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion -= _actualQuest[localChapterId].actualQuests[localQuestId].nbSmallPotions;
                    Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion -= _actualQuest[localChapterId].actualQuests[localQuestId].nbBigPotions;
                    Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion -= _actualQuest[localChapterId].actualQuests[localQuestId].nbRevivePotions;

                    // A ping is queued before the menu refresh so the refresh follows a server
                    // round trip.
                    Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
                    Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);

                    long Mode = 0;
                    if (_actualQuest[localChapterId].actualQuests[localQuestId].questMode == 0)
                        Mode = 0;
                    else Mode = 1;

                    // Logs the chapter_quest key of the started quest with 0 for normal or 1 for
                    // expert.
                    GameManager.Instance.googleAnalytics.LogEvent("QUEST", "FIGHT", string.Empty + localChapterId + "_" + localQuestId, Mode);
                    GameManager.Instance.googleAnalytics.LogEvent("QUEST", "USE", "AUTO_QUEST", 1);

                }
                else
                {
                    // On 508 the quests, teams and ping are reloaded and the menu is refreshed at
                    // once, without the connection wait.
                    if ((System.Int32)result["code"] == 508)
                    {
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<QuestManager>.Instance.loadUserQuests);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserTeams);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
                        Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);
                    }
                    else if (isOK == true)
                    {
                        // For other codes that CheckGameState accepts, the same reload runs only
                        // after the connection wait completes, and the popup is hidden before the
                        // menu refresh.
                        GameManager.Instance.WaitForConnection(() =>
                        {
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<QuestManager>.Instance.loadUserQuests);
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserTeams);
                            Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
                            Singleton<ResourceManager>.Instance.StartLoadFunctionQueue((bool success) =>
                            {
                                MenuManager.Instance.HidePopup();
                                Singleton<MenuManager>.Instance.UpdateContentCbk(success);
                            });
                        });
                    }
                }

            });
        }

        /// <summary>
        /// Schedules one local notification per running manual quest that has not yet reached its
        /// end time, using the time left as the delay. It does nothing unless the tutorial has
        /// reached the quest-modes step, notifications are turned on in userDatas and quest, run
        /// and team data are loaded; any exception is logged and reported.
        /// </summary>
        public void ScheduleQuestsNotifications()
        {
            try
            {
                // mActualQuest must also be non-null, which requires a run for the current
                // selection, even though the loop below goes over every chapter and quest.
                if (TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.DISCOVERY_QUEST_MODES_STEP && Singleton<PersistentDatasManager>.Instance.userDatas != null && Singleton<PersistentDatasManager>.Instance.userDatas["NOTIFICATION"] == 1 && mUserQuests != null && mActualQuest != null && Singleton<PersistentDatasManager>.Instance.mUserTeams != null)
                {
                    // Title and body use the same localized term.
                    var notificationMsgTitle = I2.Loc.LocalizationManager.GetTermTranslation("Notifications/Quest_Finished");
                    var notificationMsgText = I2.Loc.LocalizationManager.GetTermTranslation("Notifications/Quest_Finished");
                    int timeToQuestEnds = 0;
                    System.TimeSpan ts;

                    int teamIDalt = 0;
                    for (int iChapter = 0, nbChapter = mUserQuests.Count; iChapter < nbChapter; iChapter++)
                    {
                        var chapter = mUserQuests[iChapter];
                        for (int iQuest = 0; iQuest < chapter.quests.Count; iQuest++)
                        {
                            // Only manual runs (autoQuest 0) whose realEndTime is still ahead of
                            // the server time get a notification.
                            if (_actualQuest[iChapter].actualQuests[iQuest].isRunning == true
                                && _actualQuest[iChapter].actualQuests[iQuest].autoQuest == 0
                                && _actualQuest[iChapter].actualQuests[iQuest].realEndTime > GameManager.Instance.mServerTime)
                            {
                                // The team is found by chapter and quest alone. If no team
                                // matches, Find returns null and reading ID throws; the outer
                                // catch then ends the loop, so later quests get no notification.
                                teamIDalt = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.chapterId == iChapter && Item.questId == iQuest).ID;
                                // realEndTime and the server time are in milliseconds, and the
                                // delay is their difference in whole seconds. For example, a
                                // difference of 5 400 000 ms gives 5400 s, a TimeSpan of 1 h 30
                                // min. The cast to int applies to the difference before the
                                // division by 1000.
                                timeToQuestEnds = (int)(_actualQuest[iChapter].actualQuests[iQuest].realEndTime - GameManager.Instance.mServerTime) / 1000;
                                ts = new System.TimeSpan(0, 0, timeToQuestEnds);

                                // Each team has its own notification id of 100 plus the team's ID,
                                // so team 3 uses 103. CancelQuestsNotifications and AbortQuest use
                                // the same formula to cancel it.
                                int notificationId = 100 + teamIDalt;

                                if (Application.platform == RuntimePlatform.Android)
                                {
                                    var builder = new Area730.Notifications.NotificationBuilder(notificationId, notificationMsgTitle, notificationMsgText);
                                    // On Android the notification is set for an exact time, with
                                    // default value 3 and a single alert.
                                    builder.setTicker(notificationMsgTitle).setDelay(ts).setExactTime(true).setDefaults(3).setAlertOnlyOnce(true);
                                    Area730.Notifications.AndroidNotifications.scheduleNotification(builder.build());
                                }
                                else if (Application.platform == RuntimePlatform.IPhonePlayer)
                                {
                                    var builder = new Area730.Notifications.IOS.IOSNotificationBuilder(notificationId, notificationMsgTitle, notificationMsgText);
                                    builder.setDelay(ts);
                                    Area730.Notifications.IOS.IOSNotifications.scheduleNotification(builder.build());
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ioex)
            {
                Utility.LogError("Catch error on schedule notification quest " + ioex.Message);
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Set Notification Quest", "Error " + ioex.Message, ioex.StackTrace);
            }
        }

        /// <summary>
        /// Cancels the notification of every team that is busy on some quest, using the same 100
        /// plus team ID formula as the scheduler. It returns early when quests or teams are not
        /// loaded.
        /// </summary>
        public void CancelQuestsNotifications()
        {
            if (mUserQuests == null || Singleton<PersistentDatasManager>.Instance.mUserTeams == null)
                return;

            for (int iChapter = 0, nbChapter = mUserQuests.Count; iChapter < nbChapter; iChapter++)
            {
                for (int iQuest = 0; iQuest < mUserQuests[iChapter].quests.Count; iQuest++)
                {
                    // Unlike the scheduler's lookup, this requires isUsedForQuest, and a missing
                    // team is skipped instead of throwing.
                    var team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.isUsedForQuest == true && Item.chapterId == iChapter && Item.questId == iQuest);

                    if (team == null)
                        continue;

                    int teamIDalt = team.ID;
                    int notificationId = 100 + teamIDalt;

                    if (Application.platform == RuntimePlatform.Android)
                    {
                        Area730.Notifications.AndroidNotifications.cancelNotification(notificationId);
                    }
                    else if (Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        Area730.Notifications.IOS.IOSNotifications.cancelNotification(notificationId);
                    }
                }
            }
        }

        void OnApplicationPause(bool paused)
        {
        }

        /// <summary>
        /// Losing focus schedules notifications and regaining it cancels them, so they only fire
        /// while the game is not in front.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            if (focus == false)
            {
                ScheduleQuestsNotifications();
            }
            else
            {
                CancelQuestsNotifications();
            }
        }

        /// <summary>
        /// Quitting schedules them too, in case focus was not lost first.
        /// </summary>
        void OnApplicationQuit()
        {
            ScheduleQuestsNotifications();
        }

        /// <summary>
        /// Asks the server to stop the current quest, optionally taking rewards. Manual runs are
        /// reset to not running and their map is rewound; auto runs get their end times set to the
        /// start time and, when at least one fight was played, go to the result screen with the
        /// returned loots. The team's notification is cancelled when no quest is left running.
        /// </summary>
        public void AbortQuest(bool takeRewards = false)
        {
            MenuManager.Instance.LockMenu();
            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;
            // Passed through to the server as-is; the local handling below does not read it.
            dataBundle["takeRewards"] = takeRewards;

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run("abortQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });
                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Abort Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(result =>
            {
                // The menu is unlocked as soon as the reply arrives, whatever the code.
                MenuManager.Instance.UnlockMenu();
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);

                if (result["code"] == 200)
                {
                    // This lookup reads the current chapterId and questId fields, not the locals,
                    // so it finds the team of whatever quest is selected when the reply arrives.
                    PersistentDatasManager.Team t = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.chapterId == chapterId && Item.questId == questId && Item.isUsedForQuest == true);

                    // A manual run goes back to CREATED: both flags false give that state in
                    // GetQuestState, and the team is freed at once.
                    if (_actualQuest[localChapterId].actualQuests[localQuestId].autoQuest == 0)
                    {
                        _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid = false;
                        _actualQuest[localChapterId].actualQuests[localQuestId].isRunning = false;
                        if (t != null)
                            t.isUsedForQuest = false;

                        QuestFightScreen questFightScreenScript = (QuestFightScreen)Singleton<MenuManager>.Instance.GetMenu(typeof(QuestFightScreen).Name);
                        questFightScreenScript.mapScrollerObject.Init();

                        // The map path name is "pve_map_" plus chapter and quest, for example
                        // "pve_map_1_4". The last quest, index 4, uses 2 steps and all other
                        // quests 5, and a path that cannot be loaded is created.
                        string pathText = "pve_map_" + Singleton<QuestManager>.Instance.chapterId + "_" + Singleton<QuestManager>.Instance.questId;
                        int mapStep = 5;
                        if (Singleton<QuestManager>.Instance.questId == 4) mapStep = 2;
                        if (!questFightScreenScript.mapScrollerObject.LoadPath(pathText, true))
                        {
                            questFightScreenScript.mapScrollerObject.CreatePath(pathText, mapStep, true);
                        }

                        // The map scroller is moved to location 0, the start of the path.
                        questFightScreenScript.mapScrollerObject.SetToLocation(0, false);

                        // The user config is reloaded, so local potion and currency values come
                        // back from the server.
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
                        Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);

                    }
                    else
                    {
                        // An auto run's end is moved to its start, so it no longer counts as
                        // having time left, for example in the notification scheduler.
                        _actualQuest[localChapterId].actualQuests[localQuestId].endTime = _actualQuest[localChapterId].actualQuests[localQuestId].startTime;
                        _actualQuest[localChapterId].actualQuests[localQuestId].realEndTime = _actualQuest[localChapterId].actualQuests[localQuestId].startTime;

                        // With at least one fight played, the reply's loots and run replace the
                        // local ones, and the run is marked not running and invalid, which
                        // GetQuestState reports as INVALIDATE, before the result screen opens.
                        if (_actualQuest[localChapterId].actualQuests[localQuestId].autoQuest == 1 && _actualQuest[localChapterId].actualQuests[localQuestId].nbQuest >= 1)
                        {
                            _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId] = JsonMapper.ToObject<ActualQuestLoots>(result["actual_quest_loots"].ToJson());
                            _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());

                            _actualQuest[localChapterId].actualQuests[localQuestId].isRunning = false;
                            _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid = true;

                            NaviguateToQuestResult(true);
                        }
                        else if (t != null && _actualQuest[localChapterId].actualQuests[localQuestId].nbQuest == 0)
                        {
                            t.isUsedForQuest = false;
                        }
                    }

                    long Mode = 0;
                    if (_actualQuest[localChapterId].actualQuests[localQuestId].questMode == 0)
                        Mode = 0;
                    else Mode = 1;

                    GameManager.Instance.googleAnalytics.LogEvent("QUEST", "ABORT", string.Empty + localChapterId + "_" + localQuestId, Mode);

                    // Cancel notification on abort
                    int teamIDalt = t != null ? 100 + t.ID : 0;
                    bool isAtLeastOneQuestRunning = false;
                    // Scans fixed bounds of 10 chapters and 5 quests. A chapter after the first is
                    // visited only if the one before it is completed, and a quest after the first
                    // only if the one before it is; break stops the current chapter only, but the
                    // flag is already set. The lists must be at least that large for any chapter
                    // the scan reaches, or indexing throws.
                    for (int j = 0; j < 10; j++)
                    {
                        // for each chapter
                        if (j > 0)
                        {
                            if (mUserQuests[j-1].isCompleted == false)
                            {
                                continue;
                            }
                        }
                        for (int k = 0; k < 5; k++)
                        {
                            // for each quest
                            if (k > 0)
                            {
                                if (mUserQuests[j].quests[k - 1].isCompleted == false)
                                {
                                    continue;
                                }
                            }
                            if (GetQuestState(j, k) == QuestManager.eQuestState.STARTED)
                            {
                                isAtLeastOneQuestRunning = true;
                                break;
                            }
                        }
                    }

                    // The notification is cancelled only when no visited quest is STARTED and a
                    // team was found.
                    if (isAtLeastOneQuestRunning == false && t != null)
                    {
                        if (Application.platform == RuntimePlatform.Android)
                        {
                            Area730.Notifications.AndroidNotifications.cancelNotification(teamIDalt);
                        }
                        else if (Application.platform == RuntimePlatform.IPhonePlayer)
                        {
                            Area730.Notifications.IOS.IOSNotifications.cancelNotification(teamIDalt);
                        }
                    }

                }
                else if (isOk == true)
                    GameManager.Instance.WaitForConnection();

            });
        }

        /// <summary>
        /// Pays one diamond to replay the last lost fight of the current quest. With no diamonds it
        /// opens the diamond popup instead of sending a request; on 200 it stores the new run and
        /// quest list, subtracts the diamond locally and reopens the fight screen after a ping.
        /// </summary>
        public void RestartLostSubQuest()
        {
            MenuManager.Instance.LockMenu();

            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds <= 0)
            {
                PopupGotoStore();
            }
            else
            {
                Bundle dataBundle = Bundle.CreateObject();
                dataBundle["chapterId"] = chapterId;
                dataBundle["questId"] = questId;
                dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

                System.Int32 localChapterId = chapterId;
                System.Int32 localQuestId = questId;

                Singleton<CotCManager>.Instance.Gamer.Batches.Run("restartLastFightLost", dataBundle).Catch(ex =>
                {
                    CotcException excep = ex as CotcException;
                    Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                    GameManager.Instance.WaitForConnection(() =>
                    {
                        MenuManager.Instance.ShowPopup(typeof(Support).Name);
                    });

                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " restart Lost Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
                }).Done(result =>
                {
                    bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);
                    if ((int)result["code"] == 200)
                    {
                        MenuManager.Instance.HidePopup();
                        // The number of fights before the reply is kept for the analytics label,
                        // for example "0_2_3" for a third restart point in chapter 0, quest 2.
                        int restart = _actualQuest[localChapterId].actualQuests[localQuestId].questDescription.Count;
                        try
                        {
                            _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                            mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(result["quests"].ToJson());
                        }
                        catch (System.Exception e)
                        {
                            GameManager.Instance.WaitForConnection();
                            Utility.LogError("Error :" + e.Message);
                            Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Restart Lost Quet", "Parse Error " + localChapterId + " " + localQuestId, e.Message);
                            // A parse failure returns before the diamond is subtracted and before
                            // the fight screen reopens.
                            return;
                        }
                        // The local count is decremented by one instead of being read from the
                        // reply.
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds--;
                        Singleton<CotCManager>.Instance.DoPing(delegate (bool isDone)
                        {
                            Singleton<MenuManager>.Instance.ShowMenu(typeof(QuestFightScreen).Name, delegate () { });
                        });

                        long Mode = 0;
                        if (_actualQuest[localChapterId].actualQuests[localQuestId].questMode == 0)
                            Mode = 0;
                        else Mode = 1;

                        GameManager.Instance.googleAnalytics.LogEvent("QUEST", "RETRY", string.Empty + localChapterId + "_" + localQuestId + "_" + restart, Mode);
                    }
                    else
                    {
                        // Code 508 is accepted without any action, 507 opens the diamond popup,
                        // and other codes that CheckGameState accepts start the connection wait.
                        if ((int)result["code"] == 508)
                        {
                        }
                        else if ((int)result["code"] == 507)
                        {
                            PopupGotoStore();
                        }
                        else if (isOk == true)
                            GameManager.Instance.WaitForConnection();
                    }
                });
            }
        }

        /// <summary>
        /// Opens the diamond purchase popup through the navigation manager.
        /// </summary>
        void PopupGotoStore()
        {
            Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
        }

        /// <summary>
        /// Hides the current popup and opens the BuyDiamonds popup over it.
        /// </summary>
        void GoToStore()
        {
            MenuManager.Instance.HidePopup();
            MenuManager.Instance.ShowPopup(typeof(BuyDiamonds).Name, true);
        }

        /// <summary>
        /// Asks the server to close the current run and fetch its loots. On 200 the run is marked
        /// not running and invalid and the result screen opens; on 508 the run and loots are
        /// reloaded and the result screen opens only if the reloaded run is already in that state.
        /// </summary>
        public void InvalidateQuest()
        {
            MenuManager.Instance.LockMenu();
            Bundle b = Bundle.CreateObject();
            b["chapterId"] = chapterId;
            b["questId"] = questId;
            b["token"] = Singleton<AntiCheatManager>.Instance.token;

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            // Auto runs also ask the server to stop the auto quest; manual runs leave this key
            // out.
            if (_actualQuest[localChapterId].actualQuests[localQuestId].autoQuest == 1)
                b["stopAutoQuest"] = true;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run("invalidateQuest", b).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Invalidate Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(result =>
            {
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);
                // The menu is unlocked as soon as the reply arrives, before any branch runs.
                MenuManager.Instance.UnlockMenu();

                if ((int)result["code"] == 200)
                {
                    try
                    {
                        // Loots are parsed before the run; if the run parse fails, the new loots
                        // are already stored.
                        _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId] = JsonMapper.ToObject<ActualQuestLoots>(result["actual_quest_loots"].ToJson());
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        _actualQuest[localChapterId].actualQuests[localQuestId].isRunning = false;
                        _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid = true;

                        // The result screen opens before the notification scan, so an exception in
                        // the scan is caught below after the screen is already shown.
                        NaviguateToQuestResult(true);

                        bool isAtLeastOneQuestRunning = false;
                        // Same 10-by-5 scan as in AbortQuest. Here it sits inside the try, so an
                        // index past the end of the lists is reported as a parse error.
                        for (int j = 0; j < 10; j++)
                        {
                            // for each chapter
                            if (j > 0)
                            {
                                if (mUserQuests[j - 1].isCompleted == false)
                                {
                                    continue;
                                }
                            }
                            for (int k = 0; k < 5; k++)
                            {
                                // for each quest
                                if (k > 0)
                                {
                                    if (mUserQuests[j].quests[k - 1].isCompleted == false)
                                    {
                                        continue;
                                    }
                                }
                                if (GetQuestState(j, k) == QuestManager.eQuestState.STARTED)
                                {
                                    isAtLeastOneQuestRunning = true;
                                    break;
                                }
                            }
                        }

                        if (isAtLeastOneQuestRunning == false)
                        {
                            // The notification id comes from the loots' team number rather than a
                            // team lookup, for example team 2 gives 102. On Android a notification
                            // already shown is also cleared.
                            int teamIDalt = 100 + _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId].team;

                            if (Application.platform == RuntimePlatform.Android)
                            {
                                Area730.Notifications.AndroidNotifications.clear(teamIDalt);
                                Area730.Notifications.AndroidNotifications.cancelNotification(teamIDalt);
                            }
                            else if (Application.platform == RuntimePlatform.IPhonePlayer)
                            {
                                Area730.Notifications.IOS.IOSNotifications.cancelNotification(teamIDalt);
                            }
                        }

                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Invalidate Quest ", "Parse Error " + localChapterId + " " + localQuestId + e.Message, e.StackTrace);
                    }
                }
                else if ((int)result["code"] == 508)
                {
                    try
                    {
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        _actualQuestLoots[localChapterId].actualQuestLoots[localQuestId] = JsonMapper.ToObject<ActualQuestLoots>(result["actual_quest_loots"].ToJson());
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Invalidate Quest ", "Parse Error " + localChapterId + " " + localQuestId + e.Message, e.StackTrace);
                    }
                    // Runs even if parsing failed, so it then tests whichever run entry is stored.
                    if (_actualQuest[localChapterId].actualQuests[localQuestId].isRunning == false && _actualQuest[localChapterId].actualQuests[localQuestId].isInvalid == true)
                    {
                        NaviguateToQuestResult(true);
                    }
                }
                else if (isOk == true)
                    GameManager.Instance.WaitForConnection();
            }, rejected =>
            {
                CotcException excep = rejected as CotcException;

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Invalidate Quest", string.Empty + excep.ErrorCode + " " + excep.Message, string.Empty);
            });
        }

        /// <summary>
        /// Hides the current popup and opens the mission result popup; status is not read.
        /// </summary>
        void NaviguateToQuestResult(bool status)
        {
            MenuManager.Instance.HidePopup();
            MenuManager.Instance.ShowMenu(MenuManager.POPUP_MISSION_RESULT);
        }

        /// <summary>
        /// Claims the rewards of the current quest. With wantInfos the server returns only
        /// achievement and weapon-seen data, and cbk gets true at once; otherwise mercenaries,
        /// weapons and caps are replaced from the reply, heal-seen flags are reset, the team is
        /// freed and a reload queue runs with cbk as its final callback.
        /// </summary>
        public void TakeRewardQuest(Callback_OperationDone cbk, bool wantInfos = false)
        {
            MenuManager.Instance.LockMenu();

            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["wantAchievementsInfos"] = wantInfos;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            // Reset before the request so a failed call does not leave the previous quest's
            // achievements in place.
            mAchievementsTriggered = null;
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("takeRewardQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Faile: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Take Rewards Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(result =>
            {
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);
                
                if ((int)result["code"] == 200)
                {
                    mAchievementsTriggered = null;
                    mAchievementsTriggered = result["achievementsTriggered"];
                    try
                    {
                        mWeaponsSeen = JsonMapper.ToObject<List<int>>(result["weaponsSeen"].ToJson());
                    }
                    catch (System.Exception e)
                    {
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Quest Weapons Seen", "Parse Error " + localChapterId + " " + localQuestId + e.Message, e.StackTrace);
                    }
                    

                    // Info-only replies stop here, before any mercenary, weapon or team state
                    // changes.
                    if ((bool)result["wantInfosOnly"])
                    {
                        if (cbk != null)
                            cbk.Invoke(true);
                        return;
                    }

                    try
                    {
                        // An empty section is replaced by a parse of "[]", so both lists become
                        // empty, never null.
                        if (!result["mercenaries"].IsEmpty)
                        {
                            Singleton<PersistentDatasManager>.Instance.mUserMercenaries = JsonMapper.ToObject<List<PersistentDatasManager.Mercenary>>(result["mercenaries"].ToJson());
                        }
                        else
                            Singleton<PersistentDatasManager>.Instance.mUserMercenaries = JsonMapper.ToObject<List<PersistentDatasManager.Mercenary>>("[]");

                        if (!result["weapons"].IsEmpty)
                        {
                            Singleton<PersistentDatasManager>.Instance.mUserWeapons = JsonMapper.ToObject<List<PersistentDatasManager.Weapon>>(result["weapons"].ToJson());
                        }
                        else
                            Singleton<PersistentDatasManager>.Instance.mUserWeapons = JsonMapper.ToObject<List<PersistentDatasManager.Weapon>>("[]");

                        if (result.Has(CotCUserKeysStorage.QUEST_EMERALD_CAP))
                        {
                            // Cap and team cost are only updated when the reply carries those
                            // keys; AsInt(20) falls back to 20 when the value does not read as an
                            // integer.
                            Singleton<PersistentDatasManager>.Instance.mQuestEmeraldCap = result[CotCUserKeysStorage.QUEST_EMERALD_CAP];
                        }
                        if (result.Has("max_team_cost"))
                        {
                            Singleton<PersistentDatasManager>.Instance.mUserProperties["max_team_cost"] = result["max_team_cost"].AsInt(20);
                        }
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Quest", "Parse Error " + localChapterId + " " + localQuestId + e.Message, e.StackTrace);
                        if (cbk != null)
                            cbk.Invoke(false);
                        return;
                    }

                    // Resets four PlayerPrefs flags named "actualSubQuestHealSeen_" plus chapter,
                    // quest and sub-quest index 0 to 3, then saves them, so all four read 0 for
                    // the next run of this quest.
                    PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 0, 0);
                    PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 1, 0);
                    PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 2, 0);
                    PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 3, 0);
                    PlayerPrefs.Save();

                    // The menu is locked again, to cover the reload queue started below.
                    MenuManager.Instance.LockMenu();

                    // For a won run, each fight's dropped weapon is looked up and logged with its
                    // localized rarity; -1 marks a fight without a drop, and a weapon missing from
                    // WeaponsManager is skipped.
                    if (Singleton<QuestManager>.Instance.mActualQuest.haveWin)
                    {
                        foreach (var us in Singleton<QuestManager>.Instance.mActualQuest.questDescription)
                        {
                            if (us.lootWeaponID != -1)
                            {
                                WeaponsManager.Weapon w = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == us.lootWeaponID);

                                if (w != null)
                                    GameManager.Instance.googleAnalytics.LogEvent("QUEST", "LOOT", I2.Loc.LocalizationManager.GetTermTranslation(w.weapon_rarity), w.weapon_id);
                            }
                        }
                    }

                    // Frees the team that was busy on the selected quest; the lookup reads the
                    // current fields, not the locals.
                    PersistentDatasManager.Team t = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.isUsedForQuest == true && Item.chapterId == chapterId && Item.questId == questId);
                    if (t != null)
                        t.isUsedForQuest = false;

                    // The queue reloads quests, achievements, config and inbox, and cbk runs once
                    // it finishes.
                    Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<QuestManager>.Instance.loadUserQuests);
                    Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
                    Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
                    Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
                    Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(cbk);
                }
                else if (isOk == true)
                {
                    // 508 runs a longer reload that also brings back mercenaries, weapons and
                    // teams, since the local copies were not updated by this reply.
                    if (result["code"].AsInt() == 508)
                    {
                        PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 0, 0);
                        PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 1, 0);
                        PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 2, 0);
                        PlayerPrefs.SetInt("actualSubQuestHealSeen_" + chapterId + "_" + questId + "_" + 3, 0);
                        PlayerPrefs.Save();

                        MenuManager.Instance.LockMenu();

                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<QuestManager>.Instance.loadUserQuests);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserMercenaries);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserWeapons);
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserTeams);
                        Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(cbk);
                    }
                    else
                    {
                        if (cbk != null)
                            cbk.Invoke(false);
                    }
                }
            });
        }

        /// <summary>
        /// Switches between normal and expert mode for the selected quest and recreates it. It
        /// silently does nothing when the ids are out of range, when the run is running or invalid,
        /// or when the quest does not have exactly 3 stars.
        /// </summary>
        public void SwitchMode()
        {
            if (chapterId >= mUserQuests.Count) return;
            if (questId >= mUserQuests[chapterId].quests.Count) return;

            if (_actualQuest[chapterId].actualQuests[questId].isRunning || _actualQuest[chapterId].actualQuests[questId].isInvalid) return;
            if (mUserQuests[chapterId].quests[questId].stars != 3) return;

            expertModeOn = !expertModeOn;
            // Goes through NaviguateToQuestFightScreen, so the server creates the quest in the new
            // mode before the fight screen refreshes.
            NaviguateToQuestFightScreen(false);
        }

        /// <summary>
        /// Spends currency to speed up or instantly finish the current quest. On 200 it stores the
        /// new run and quest list and sets diamonds and mini_diamonds to the totals in the reply;
        /// 507 opens the diamond popup and 508 reloads the quests.
        /// </summary>
        public void SpeedQuest(bool instantFinish = true, Callback_OperationDone cbk = null)
        {
            MenuManager.Instance.LockMenu();

            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["instantFinish"] = instantFinish;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            mAchievementsTriggered = null;
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("speedQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed: " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Speed Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(result =>
            {
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);
                if ((int)result["code"] == 200)
                {
                    MenuManager.Instance.HidePopup();
                    // The entry is cleared first, so a failed parse leaves it null rather than
                    // holding the old run.
                    if (_actualQuest[localChapterId].actualQuests[localQuestId] != null)
                    {
                        _actualQuest[localChapterId].actualQuests[localQuestId] = null;
                    }

                    try
                    {
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(result["quests"].ToJson());
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Speed Quest", "Parse Error " + localChapterId + " " + localQuestId + " " + e.Message, e.StackTrace);
                        if (cbk != null)
                            cbk.Invoke(false);
                        return;
                    }

                    // Both currencies are overwritten with the server's totals instead of being
                    // reduced locally.
                    Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds = (int)result["mini_diamonds"];
                    Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds = (int)result["diamonds"];

                    // cbk runs before the analytics event is logged.
                    if (cbk != null)
                        cbk.Invoke(true);

                    long Mode = 0;
                    // The analytics value is 1 for an instant finish and 0 for a speed-up.
                    if (instantFinish == false)
                        Mode = 0;
                    else Mode = 1;

                    GameManager.Instance.googleAnalytics.LogEvent("QUEST", "SPEED", string.Empty + localChapterId + "_" + localQuestId, Mode);
                }
                else
                {
                    // The 508 path queues a reload and also starts the connection wait, and cbk
                    // gets false.
                    if ((int)result["code"] == 508)
                    {
                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(loadUserQuests);

                        Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
                        Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);
                        Singleton<GameManager>.Instance.WaitForConnection();
                        if (cbk != null)
                            cbk.Invoke(false);
                    }
                    else if ((int)result["code"] == 507)
                    {
                        PopupGotoStore();
                        if (cbk != null)
                            cbk.Invoke(false);
                    }
                    else
                    {
                        if (isOk == true)
                            GameManager.Instance.WaitForConnection();
                        if (cbk != null)
                            cbk.Invoke(false);
                    }
                }
            });
        }

        /// <summary>
        /// Uses a potion of the given type on one mercenary inside the running quest. Runs with a
        /// positive noPotionsQuestsMultiplier get a popup and no request; on 200 the run, quest
        /// list and potion counts are replaced from the reply and the fight screen is refreshed.
        /// </summary>
        public void HealMercenary(int merc_id, int potionType)
        {
            if (Singleton<QuestManager>.Instance._actualQuest[chapterId].actualQuests[questId].noPotionsQuestsMultiplier > 0)
            {
                PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Title");
                popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/NoPotionsQuests_Error_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackLeft(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript);

                return;
            }

            // The menu is locked only when a request is actually sent.
            MenuManager.Instance.LockMenu();

            Bundle dataBundle = Bundle.CreateObject();
            dataBundle["chapterId"] = chapterId;
            dataBundle["questId"] = questId;
            dataBundle["mercenaryID"] = merc_id;
            dataBundle["potionType"] = potionType;
            dataBundle["token"] = Singleton<AntiCheatManager>.Instance.token;

            System.Int32 localChapterId = chapterId;
            System.Int32 localQuestId = questId;

            mAchievementsTriggered = null;
            Singleton<CotCManager>.Instance.Gamer.Batches.Run("healMercenaryInQuest", dataBundle).Catch(ex =>
            {
                CotcException excep = ex as CotcException;
                Utility.LogError("Failed : " + excep.ErrorCode + " (" + excep.HttpStatusCode + ")");

                GameManager.Instance.WaitForConnection(() =>
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name);
                });

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Heal Mercenary in Quest", string.Empty + excep.ErrorCode + " " + excep.Message, excep.StackTrace);
            }).Done(result =>
            {
                bool isOk = GameManager.Instance.CheckGameState((int)result["code"]);

                // The screen is fetched before the code is checked, so both the success and the
                // refusal branches can refresh it.
                QuestFightScreen questFightScreenScript = (QuestFightScreen)Singleton<MenuManager>.Instance.GetMenu(typeof(QuestFightScreen).Name);

                if ((int)result["code"] == 200)
                {
                    Singleton<MenuManager>.Instance.UnlockMenu();

                    try
                    {
                        _actualQuest[localChapterId].actualQuests[localQuestId] = JsonMapper.ToObject<ActualQuest>(result["actual_quest"].ToJson());
                        mUserQuests = JsonMapper.ToObject<List<UserQuestChapter>>(result["quests"].ToJson());

                        // Potion counts are set from the reply's totals rather than reduced
                        // locally.
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = (int)result["small_potion"];
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = (int)result["big_potion"];
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = (int)result["revive_potion"];

                        questFightScreenScript.UpdateAfterHeal(true);

                        GameManager.Instance.googleAnalytics.LogEvent("QUEST", "HEAL", string.Empty + localChapterId + "_" + localQuestId, potionType);
                    }
                    catch (System.Exception e)
                    {
                        GameManager.Instance.WaitForConnection();
                        Utility.LogError("Error :" + e.Message);
                        Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Heal Mercenary", "Parse Error " + localChapterId + " " + localQuestId + " " + e.Message, e.StackTrace);
                    }
                }
                else if (isOk == true)
                {
                    // 500 only starts the connection wait and leaves the menu locked; any other
                    // code that CheckGameState accepts unlocks the menu, copies the reply's potion
                    // totals and refreshes the screen with false.
                    if ((int)result["code"] == 500)
                    {
                        GameManager.Instance.WaitForConnection();
                    }
                    else
                    {
                        Singleton<MenuManager>.Instance.UnlockMenu();
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = (int)result["small_potion"];
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = (int)result["big_potion"];
                        Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = (int)result["revive_potion"];
                        questFightScreenScript.UpdateAfterHeal(false);
                    }
                }
            });
        }
    }
}
