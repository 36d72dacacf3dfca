/*
 * Builds the events page, with one ItemEvent tile for each timed event, and sends taps on those
 * tiles to the right popup or page. Enter calls UpdateContent, which reads each event object from
 * its manager singleton. It shows either an end countdown or a no-event state, sets a "new" marker
 * by comparing a stored viewed ID with the event's ID, and for four tiles also shows a
 * player-level lock. The tap handlers then decide from each tile's noEvent flag alone, so they
 * depend on UpdateContent having run first. PopupGenericEvent.eventType is a static field shared
 * with that popup type, and each handler sets it before showing the popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;

namespace BraneBex
{
    public class EventsMenu : Page
    {
        /// <summary>
        /// Static scene key for this page; nothing in this class reads it.
        /// </summary>
        public static string scene = "Page_EVENTS";

        /// <summary>
        /// Scene-assigned tiles, one per event, each filled by its own section of UpdateContent.
        /// They are dereferenced without null checks, except powerWarps and xpBoost.textEnd.
        /// </summary>
        public ItemEvent xpBoost;
        public ItemEvent towerGates;
        public ItemEvent pvpArena;
        public ItemEvent switchBS;
        public ItemEvent goldGacha;
        public ItemEvent raidBoss;
        public ItemEvent questDrop;
        public ItemEvent emeraldDrop;
        public ItemEvent powerWarps;
        public ItemEvent weaponFeat;

        /// <summary>
        /// Assigns nameID before base.Awake runs, so the base setup already sees this page's name,
        /// which here is "EventsMenu" from the runtime type.
        /// </summary>
        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();

        }

        /// <summary>
        /// The base entry work runs first, then every tile is rebuilt from the managers' current
        /// event data, so each visit shows fresh countdowns and markers.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
            UpdateContent();
        }

        /// <summary>
        /// Back goes straight to the home screen rather than to any earlier page.
        /// </summary>
        public override void BackTrigger()
        {
            Singleton<NavigationManager>.Instance.GotoHomeScreen();
        }

        /// <summary>
        /// Rebuilds every tile in a fixed order. Each section reads its event object, and a null
        /// object gives the no-event state: the localized no-event text, a hidden "new" marker and
        /// an active noEvent overlay. Otherwise the tile's GameObject is made active, the overlay
        /// is hidden and "ends N days" is written. Neither branch ever deactivates a tile's
        /// GameObject. The Open/Goto handlers below later read the noEvent flag set here.
        /// </summary>
        public override void UpdateContent()
        {
            base.UpdateContent();
            // reqLevel is reset before each level-gated section (10, 10, 20, then 1), so that
            // default applies when there is no event or the event has no level field.
            int reqLevel = 10;
            //Castle
            if (Singleton<EventManager>.Instance.mCastleBattle != null && Singleton<EventManager>.Instance.mCastleBattle["cb_id"] != 0)
            {
                // Shown only when the castle object exists and its "cb_id" is not 0; an object
                // with id 0 is handled as no event.
                pvpArena.gameObject.SetActive(true);
                pvpArena.noEvent.SetActive(false);
                // The countdown subtracts UtcNow from the converted end date and shows
                // TimeSpan.Days, which drops partial days. For example, 2 days 23 hours left shows
                // 2, and under one day shows 0. Past end dates can show 0 or a negative number.
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mCastleBattle["cb_end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                pvpArena.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                // The "new" marker is shown whenever the stored viewed ID differs from the current
                // event's ID. This page only reads these viewed keys; it never writes them.
                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_Viewed_ID"].AsInt();
                if (viewedID != Singleton<EventManager>.Instance.mCastleBattle["cb_id"].AsInt())
                {
                    pvpArena.notifNew.SetActive(true);
                }
                else
                {
                    pvpArena.notifNew.SetActive(false);
                }


                // The event's own "level" field replaces the default minimum, which is still 10 if
                // the field is missing.
                reqLevel = Singleton<EventManager>.Instance.mCastleBattle["level"].AsInt(10);
            }
            else
            {
                // The no-event branch leaves reqLevel at 10, so the lock check below still runs
                // for an absent event.
                pvpArena.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                pvpArena.notifNew.SetActive(false);
                pvpArena.noEvent.SetActive(true);
            }

            // The lock is shown when the player's level is below the requirement, and the "XX" in
            // the localized term becomes the number. Example: a requirement of 15 and a player at
            // level 12 shows the lock with 15. At level 15 the lock is hidden.
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < reqLevel)
            {
                pvpArena.levelLocked.SetActive(true);
                pvpArena.levelRequired.text = LocalizationManager.GetTermTranslation("UI/TEXT_LVL_XX").Replace("XX", "" + reqLevel);
            }
            else
            {
                pvpArena.levelLocked.SetActive(false);
            }

            //Tower Gates
            reqLevel = 10;
            // Tower gates has no id check: any non-null event object counts as active.
            if (Singleton<TowerGatesManager>.Instance.mTowerGatesEvent != null)
            {
                towerGates.gameObject.SetActive(true);
                towerGates.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                towerGates.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                // Here the event's ID is read from "event_id" instead of "cb_id".
                int viewedGatesID = Singleton<PersistentDatasManager>.Instance.userDatas["tower_gates_Viewed_ID"].AsInt();
                if (viewedGatesID != Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["event_id"].AsInt())
                {
                    towerGates.notifNew.SetActive(true);
                } else {
                    towerGates.notifNew.SetActive(false);
                }

                // The requirement comes from "min_level" here, not "level", and still defaults to
                // 10.
                reqLevel = Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["min_level"].AsInt(10);
            }
            else
            {
                towerGates.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                towerGates.notifNew.SetActive(false);
                towerGates.noEvent.SetActive(true);
            }

            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < reqLevel)
            {
                towerGates.levelLocked.SetActive(true);
                towerGates.levelRequired.text = LocalizationManager.GetTermTranslation("UI/TEXT_LVL_XX").Replace("XX", "" + reqLevel);
            }
            else
            {
                towerGates.levelLocked.SetActive(false);
            }

            //Score Attack
            reqLevel = 20;
            // Score attack fills the switchBS tile, with a default minimum level of 20.
            if (Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent != null) 
            {
                switchBS.gameObject.SetActive(true);
                switchBS.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["sa_end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                switchBS.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                // If the first viewed key reads as 0, the second key is read in its place. The
                // marker is then compared against whichever value came out.
                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_Viewed_ID"].AsInt();
                if (viewedID == 0)
                {
                    viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["scoreAttackViewed_ID"].AsInt();
                }
         
                if (viewedID != Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"].AsInt())
                {
                    switchBS.notifNew.SetActive(true);
                }
                else
                {
                    switchBS.notifNew.SetActive(false);
                }


                // The default here stays 20, matching the reset above, so a missing "level" keeps
                // the same gate.
                reqLevel = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["level"].AsInt(20);
            }
            else
            {
                switchBS.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                switchBS.notifNew.SetActive(false);
                switchBS.noEvent.SetActive(true);
            }

            // The same lock rule as the other tiles. With no event, the threshold stays 20.
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < reqLevel)
            {
                switchBS.levelLocked.SetActive(true);
                switchBS.levelRequired.text = LocalizationManager.GetTermTranslation("UI/TEXT_LVL_XX").Replace("XX", "" + reqLevel);
            }
            else
            {
                switchBS.levelLocked.SetActive(false);
            }


            //WeaponFeatured
            if (Singleton<EventManager>.Instance.mWeaponFeatured != null)
            {
                // The weapon-featured tile has no level gate; only the countdown, icon and marker
                // are set.
                weaponFeat.gameObject.SetActive(true);
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mWeaponFeatured["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                weaponFeat.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");
                weaponFeat.noEvent.SetActive(false);
                // The weapon ID is zero-padded to five digits for the sprite name: ID 42 gives
                // "weapon_icon_00042", and a missing field gives "weapon_icon_00000".
                weaponFeat.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("weapon_icon_" + (Singleton<EventManager>.Instance.mWeaponFeatured["weapon_featured"].AsInt(0)).ToString("D5"));
                // The stored viewed ID is compared inline with "event_id"; a mismatch shows the
                // marker.
                if (Singleton<PersistentDatasManager>.Instance.userDatas["weapon_featured_Viewed_ID"].AsInt() != Singleton<EventManager>.Instance.mWeaponFeatured["event_id"].AsInt())
                {
                    weaponFeat.notifNew.SetActive(true);
                }
                else
                {
                    weaponFeat.notifNew.SetActive(false);
                }
            }
            else
            {
                // With no event, the icon is put back to the generic sprite, so a featured
                // weapon's icon from an earlier visit is not left showing.
                weaponFeat.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("ICON_generic_ITEM");
                weaponFeat.notifNew.SetActive(false);
                weaponFeat.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                weaponFeat.noEvent.SetActive(true);
            }

            //Raid Boss
            reqLevel = 1;
            // The lock is cleared first, and the check after this block decides it again.
            raidBoss.levelLocked.SetActive(false);
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) 
            {
                raidBoss.gameObject.SetActive(true);
                raidBoss.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                raidBoss.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                if (Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"].AsInt() != Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"].AsInt())
                {
                    raidBoss.notifNew.SetActive(true);
                }
                else
                {
                    raidBoss.notifNew.SetActive(false);
                }

                // The event's level field overrides the reset value of 1, and the fallback is 20.
                // With no event, reqLevel stays 1, so the lock appears only for a player level
                // below 1.
                reqLevel = Singleton<RaidBossManager>.Instance.mRaidBossEvent["level"].AsInt(20);
            }
            else
            {
                raidBoss.notifNew.SetActive(false);
                raidBoss.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                raidBoss.noEvent.SetActive(true);
            }

            // The same lock rule as the castle, tower and score attack tiles.
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < reqLevel)
            {
                raidBoss.levelLocked.SetActive(true);
                raidBoss.levelRequired.text = LocalizationManager.GetTermTranslation("UI/TEXT_LVL_XX").Replace("XX", "" + reqLevel);
            }
            else
            {
                raidBoss.levelLocked.SetActive(false);
            }

            //Quest Drop
            if (Singleton<EventManager>.Instance.mQuestDropEvent != null) 
            {

                // Quest drop, emerald drop, gold gacha, XP boost and power warps have no level
                // gate. Each shows only the countdown, the marker and the no-event overlay.
                questDrop.gameObject.SetActive(true);
                questDrop.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mQuestDropEvent["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                questDrop.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                // The viewed key for quest drop is matched against the event's "event_id".
                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["quest_drop_Viewed_ID"].AsInt();
                if (viewedID != Singleton<EventManager>.Instance.mQuestDropEvent["event_id"].AsInt())
                {
                    questDrop.notifNew.SetActive(true);
                }
                else
                {
                    questDrop.notifNew.SetActive(false);
                }
            }
            else
            {
                questDrop.notifNew.SetActive(false);
                questDrop.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                questDrop.noEvent.SetActive(true);
            }

            //Emerald Drop
            if (Singleton<EventManager>.Instance.mEmeraldDropEvent != null)
            {
                // Emerald drop sets the countdown and marker first, then the icon and title from
                // the event's "type".
                emeraldDrop.gameObject.SetActive(true);
                emeraldDrop.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mEmeraldDropEvent["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                emeraldDrop.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["emerald_drop_Viewed_ID"].AsInt();
                if (viewedID != Singleton<EventManager>.Instance.mEmeraldDropEvent["event_id"].AsInt())
                {
                    emeraldDrop.notifNew.SetActive(true);
                }
                else
                {
                    emeraldDrop.notifNew.SetActive(false);
                }

                // A missing "type" falls back to "emerald". Any other value, not just one
                // spelling, takes the mini-diamond icon and title.
                if (string.Compare(Singleton<EventManager>.Instance.mEmeraldDropEvent["type"].AsString("emerald"), "emerald") == 0)
                {
                    emeraldDrop.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["emerald"]);
                    emeraldDrop.title.text = LocalizationManager.GetTermTranslation("UI/TEXT_EMSDROP_EVENT");
                }
                else
                {
                    emeraldDrop.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping["mini_diamonds"]);
                    emeraldDrop.title.text = LocalizationManager.GetTermTranslation("UI/TEXT_MINI_EVENT");
                }
            }
            else
            {
                emeraldDrop.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                emeraldDrop.notifNew.SetActive(false);
                emeraldDrop.noEvent.SetActive(true);
            }

            //goldGacha
            if (Singleton<EventManager>.Instance.mGoldGachaEvent != null)
            {
                // Gold gacha follows the same countdown and marker pattern with no extra fields.
                goldGacha.gameObject.SetActive(true);
                goldGacha.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mGoldGachaEvent["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                goldGacha.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["gold_gacha_Viewed_ID"].AsInt();
                if (viewedID != Singleton<EventManager>.Instance.mGoldGachaEvent["event_id"].AsInt())
                {
                    goldGacha.notifNew.SetActive(true);
                }
                else
                {
                    goldGacha.notifNew.SetActive(false);
                }
            }
            else
            {
                goldGacha.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                goldGacha.notifNew.SetActive(false);
                goldGacha.noEvent.SetActive(true);
            }

            // XP boost guards textEnd against null in both branches, so this tile may be set up
            // without a countdown label.
            if (Singleton<EventManager>.Instance.mWeaponXpBoostEvent != null)
            {
                xpBoost.gameObject.SetActive(true);
                xpBoost.noEvent.SetActive(false);
                DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mWeaponXpBoostEvent["end_date"]);
                TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                // Only the label write is skipped when textEnd is missing; the marker and
                // multipliers are still set.
                if (xpBoost.textEnd != null)
                {
                    xpBoost.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");
                }

                int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["weapon_xp_boost_Viewed_ID"].AsInt();
            
                // The multipliers are written as plain float text, with fallbacks of 1.5 and 2
                // when the fields are missing; a fallback of 2 shows as "2".
                xpBoost.xpBoostSuper.text = "" + Singleton<EventManager>.Instance.mWeaponXpBoostEvent["super_multiplier"].AsFloat(1.5f);
                xpBoost.xpBoostExtreme.text = "" + Singleton<EventManager>.Instance.mWeaponXpBoostEvent["extreme_multiplier"].AsFloat(2f);

                if (viewedID != Singleton<EventManager>.Instance.mWeaponXpBoostEvent["event_id"].AsInt())
                {
                    xpBoost.notifNew.SetActive(true);
                }
                else
                {
                    xpBoost.notifNew.SetActive(false);
                }
            }
            else
            {
                xpBoost.notifNew.SetActive(false);
                if (xpBoost.textEnd != null)
                {
                    xpBoost.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                }

                xpBoost.noEvent.SetActive(true);
            }

            // With no powerWarps tile assigned, the whole section is skipped.
            if (powerWarps != null)
            {
                if (Singleton<EventManager>.Instance.mPowerWarpsEvent != null)
                {
                    powerWarps.gameObject.SetActive(true);
                    powerWarps.noEvent.SetActive(false);
                    DateTime endDate = Utility.FromUnixTime(Singleton<EventManager>.Instance.mPowerWarpsEvent["end_date"]);
                    TimeSpan endTimeSpan = endDate - DateTime.UtcNow;
                    powerWarps.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_ENDS") + " " + endTimeSpan.Days + " " + LocalizationManager.GetTermTranslation("UI/TEXT_TIMER_DAYS");

                    int viewedID = Singleton<PersistentDatasManager>.Instance.userDatas["power_warps_Viewed_ID"].AsInt();
                    if (viewedID != Singleton<EventManager>.Instance.mPowerWarpsEvent["event_id"].AsInt())
                    {
                        powerWarps.notifNew.SetActive(true);
                    }
                    else
                    {
                        powerWarps.notifNew.SetActive(false);
                    }
                    

                    // A faction other than "NONE" picks the faction picture. The raw field is cast
                    // to string and used as the key into factionMapping, whose number becomes part
                    // of the sprite name.
                    if (string.Compare(Singleton<EventManager>.Instance.mPowerWarpsEvent["faction"].AsString("NONE"), "NONE") != 0)
                    {
                        int tempFaction = Utility.factionMapping[(string)Singleton<EventManager>.Instance.mPowerWarpsEvent["faction"]];
                        powerWarps.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_FACTION_" + tempFaction);
                    }
                        
                    // The profession is checked after the faction, so when both are set, the
                    // profession picture replaces the faction one. When neither is set, the icon
                    // is not changed.
                    if (string.Compare(Singleton<EventManager>.Instance.mPowerWarpsEvent["profession"].AsString("NONE"), "NONE") != 0)
                    {
                        int tempID = Utility.professionMapping[(string)Singleton<EventManager>.Instance.mPowerWarpsEvent["profession"]];
                        powerWarps.icon.sprite = Singleton<ResourceManager>.Instance.GetSprite("PICTO_JOB_" + tempID);
                    }


                    // The multiplier is compared as a float, so 1.5 counts as above 1; values
                    // above 1 are appended, to one decimal.
                    if (Singleton<EventManager>.Instance.mPowerWarpsEvent["ATK_multiplier"].AsFloat(0) > 1)
                        powerWarps.textEnd.text += "    ATK x" + Utility.FloatToString(Singleton<EventManager>.Instance.mPowerWarpsEvent["ATK_multiplier"].AsFloat(0),1);
                    // HP is appended after ATK, so when both are above 1 the countdown label reads
                    // days, then ATK, then HP. This works because textEnd was set fresh just
                    // above, so appended parts never pile up across calls.
                    if (Singleton<EventManager>.Instance.mPowerWarpsEvent["HP_multiplier"].AsFloat(0) > 1)
                        powerWarps.textEnd.text += "    HP x" + Utility.FloatToString(Singleton<EventManager>.Instance.mPowerWarpsEvent["HP_multiplier"].AsFloat(0),1);

                }
                else
                {
                    // No icon reset here, so a faction or profession picture from an earlier event
                    // stays on the tile.
                    powerWarps.textEnd.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
                    powerWarps.notifNew.SetActive(false);
                    powerWarps.noEvent.SetActive(true);
                }
            }

                
        }
        
        /// <summary>
        /// Reuses the shared general popup: it sets the no-event title, body and OK label, hides
        /// the right button, and makes the left button close the popup before showing it.
        /// </summary>
        void ShowNoEvent()
        {
            var popupScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
            popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/NO_EVENT_TITLE")
                                    , LocalizationManager.GetTermTranslation("PopUps/NO_EVENT_BODY")
                                    , LocalizationManager.GetTermTranslation("UI/BTN_OK")
                                    , "NO");
            // The right button is hidden because only the OK action is wired up here.
            popupScript.buttonRight.gameObject.SetActive(false);
            // The callback captures popupScript, so pressing OK hides this same popup instance.
            popupScript.SetCallbackLeft(() =>
            {
                Singleton<MenuManager>.Instance.HidePopup(popupScript);
            });
            Singleton<MenuManager>.Instance.ShowPopup(popupScript);
        }

        #region XPBoost
        /// <summary>
        /// The choice rests on noEvent.activeSelf, the tile's own flag set by UpdateContent, and
        /// not on the manager data. If the event ends after the page was filled, the popup still
        /// opens.
        /// </summary>
        public void OpenWeaponXPBoost()
        {
            if (xpBoost.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                // The static event key is assigned before ShowPopup, so it already holds this
                // tile's key when the popup appears.
                PopupGenericEvent.eventType = "weapon_xp_boost";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion

        #region TowerGates
        /// <summary>
        /// The tower gates tile follows the same rule: the no-event popup when the overlay flag is
        /// set, otherwise the generic popup keyed "tower_gates".
        /// </summary>
        public void GotoTowerGates()
        {
            if (towerGates.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "tower_gates";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
#endregion

        #region PVP Arena
        /// <summary>
        /// The PVP arena tile opens the generic popup keyed "castle_battle", the same key family as
        /// the castle data it displays.
        /// </summary>
        public void GotoArena()
        {
            if (pvpArena.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "castle_battle";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }

        }
        #endregion

        #region Score Attack
        /// <summary>
        /// Score attack reads the switchBS overlay and uses the "score_attack" key.
        /// </summary>
        public void GotoScoreAttack()
        {
            if (switchBS.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "score_attack";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion

        #region Weapon Featured
        /// <summary>
        /// Weapon featured opens the chest rewards popup instead of the generic event popup and
        /// sets no event key.
        /// </summary>
        public void OpenWeaponFeatured()
        {
            if (weaponFeat.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                   Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupChestRewards).Name);
            }
        }
        #endregion

        #region Boss Raid
        /// <summary>
        /// Raid boss can go to a full page instead of a popup, depending on player level and the
        /// raid config state.
        /// </summary>
        public void GotoBossRaid()
        {
            if (raidBoss.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
				// If the event object became null after UpdateContent left the overlay inactive,
				// the tap does nothing.
				if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null) 
				{
                    // The join page opens only if the player's level meets the event level, with 0
                    // as the fallback here, and the raid config "state" is not 1. Example: event
                    // level 20, player 25, state 0 opens the join page. Player 18, or state 1,
                    // opens the generic popup instead.
                    if(
                      Singleton<PersistentDatasManager>.Instance.mUserConfig.level >= Singleton<RaidBossManager>.Instance.mRaidBossEvent["level"].AsInt(0)
                      && Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"] != 1
                      )
                    {        
                        Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
                    }
                    else
                    {

                        // This is the fallback for players below the level or when the state is 1;
                        // the generic popup is shown with the "raid_boss" key.
                        PopupGenericEvent.eventType = "raid_boss";
                        Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
					}
				}
            }
        }
        #endregion


        #region Quest Drop
        /// <summary>
        /// Quest drop uses the same noEvent check and the "quest_drop" key.
        /// </summary>
        public void OpenQuestDrop()
        {
            if (questDrop.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "quest_drop";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion

        #region Emerald Drop
        /// <summary>
        /// Emerald drop passes "emerald_drop" whether the tile showed the emerald or the
        /// mini-diamond version.
        /// </summary>
        public void OpenEmeraldDrop()
        {
            if (emeraldDrop.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "emerald_drop";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion

        #region Gold Gacha
        /// <summary>
        /// Gold gacha uses the "gold_gacha" key.
        /// </summary>
        public void OpenGoldGacha()
        {
            if (goldGacha.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "gold_gacha";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion

        #region Power Warps
        /// <summary>
        /// Unlike UpdateContent, this reads powerWarps without a null check, so it needs the tile
        /// to be assigned.
        /// </summary>
        public void OpenPowerWarps()
        {
            if (powerWarps.noEvent.activeSelf)
            {
                ShowNoEvent();
            }
            else
            {
                PopupGenericEvent.eventType = "power_warps";
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupGenericEvent).Name);
            }
        }
        #endregion
    }


    /// <summary>
    /// Holds the scene references for one event tile. Each tile uses only some of the fields;
    /// fields a tile never touches may stay unassigned.
    /// </summary>
    public class ItemEvent : MonoBehaviour
    {
        /// <summary>
        /// The countdown or no-event line. Power warps also appends multipliers to it, and for
        /// xpBoost it may be null.
        /// </summary>
        public TMP_Text textEnd;
        public GameObject notifNew;

        /// <summary>
        /// levelRequired and levelLocked are used only by the castle, tower gates, score attack and
        /// raid boss tiles.
        /// </summary>
        public Text levelRequired;
        public GameObject levelLocked;
        public GameObject noEvent;

         //Icon quest drop /emerald
        public Image icon;
        /// <summary>
        /// The only title written here is the emerald drop one, which switches with the event type.
        /// </summary>
        public TMP_Text title;

        //XPboost
        public Text xpBoostSuper;
        /// <summary>
        /// xpBoostSuper and xpBoostExtreme are written only by the XP boost section, as plain
        /// multiplier text.
        /// </summary>
        public Text xpBoostExtreme;
    }
}
