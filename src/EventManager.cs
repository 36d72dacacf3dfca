/*
 * Fetches timed game events from the CotC backend, keeps the latest copy of each in public fields,
 * and clears and reloads each expiring one from a one-second coroutine. Most loaders follow one
 * pattern: build a Bundle that carries the anti-cheat token, run a named server batch or read a
 * VFS key, then store the reply and report success through the optional callback. Their failure
 * paths vary: the fuller ones log, hand GameManager a delegate that opens the Support popup, send
 * a Crashlytics custom exception and report false, while a few only log or wait for the
 * connection. Awake starts UpdateEvents, which compares each cached event's end time with the
 * current Unix milliseconds or with the server time, nulls the field and calls the matching
 * loader. mustShowHomeNotification reads the same cached state, plus other managers' data, to
 * decide whether the home screen needs a notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using LitJson;
using I2.Loc;
using CotcSdk;
using Fabric.Crashlytics;

namespace BraneBex
{
    /// <summary>
    /// One shared instance through Singleton&lt;EventManager&gt;; every event field below is public
    /// and is read and written by this class's loaders and its polling loop.
    /// </summary>
    public class EventManager : Singleton<EventManager>
    {
        /// <summary>
        /// Set by LoadGoldGachaEvent to the "gold_gacha" member of a getEvent reply, or null when
        /// none. UpdateEvents reads its "end_date" in milliseconds.
        /// </summary>
        public Bundle mGoldGachaEvent;
        /// <summary>
        /// Set by LoadSuperQuestEvent from the "super_quest" member of a getEvent reply; expired by
        /// UpdateEvents through "end_date".
        /// </summary>
        public Bundle mSuperQuestEvent;
        /// <summary>
        /// Parsed by loadDailyRush. An empty list is stored as null, and UpdateEvents only checks
        /// element 0's end date.
        /// </summary>
        public List<DailyRush> mDailyRush;
        /// <summary>
        /// Resolved once in Awake from the "US/Pacific" id.
        /// </summary>
        System.TimeZoneInfo tz;
        /// <summary>
        /// The "daily_login" member of the getDailyLogin batch reply, replaced on each successful
        /// load.
        /// </summary>
        public Bundle mDailyLogin;
        /// <summary>
        /// Parsed from the per-gamer VFS value under USER_DAILY_LOGIN_SUCCESS by
        /// SetDailyLoginSuccess.
        /// </summary>
        public Bundle mDailyLoginSuccess;
        /// <summary>
        /// The whole getCastleBattle reply, or null when the reply's cb_id is 0. UpdateEvents
        /// expires it against server time through "cb_end_date".
        /// </summary>
        public Bundle mCastleBattle;
        /// <summary>
        /// Parsed from the game-wide VFS key POINT_BOOST_EVENT. No expiry check in UpdateEvents.
        /// </summary>
        public Bundle mPointBoostEvent;
        /// <summary>
        /// The "weapon_featured" member of a getEvent reply. UpdateEvents reads "end_date", and
        /// mustShowHomeNotification compares its "event_id" with saved user data.
        /// </summary>
        public Bundle mWeaponFeatured;
        /// <summary>
        /// The "weapon_xp_boost" member of a getEvent reply. Its presence alone decides the
        /// callback result of getWeaponXpBoost.
        /// </summary>
        public Bundle mWeaponXpBoostEvent;
        /// <summary>
        /// Typed copy of the "hero_pack_featuring" member, filled by loadHeroPackFeatured together
        /// with mHeroDay.
        /// </summary>
        public HeroPackFeatured mHeroPackFeatured;
        /// <summary>
        /// Typed copy of the "hero_day" member from the same getHeroPackFeaturing reply as
        /// mHeroPackFeatured.
        /// </summary>
        public HeroDay mHeroDay;
        /// <summary>
        /// Parsed from the game-wide VFS key SPEED_QUEST. It is set to null before parsing, so a
        /// failed parse leaves it null.
        /// </summary>
        public Bundle mSpeedBonusQuest;
        /// <summary>
        /// The "specials" member of the getSpecialsShop reply; UpdateEvents expires it through
        /// "sp_end_date".
        /// </summary>
        public Bundle mSpecialsShop;
        /// <summary>
        /// The "starter_pack" member of the getStarterPackPromo reply.
        /// </summary>
        public Bundle mStarterPackPromo;
        /// <summary>
        /// The "no_potions_quests" member of a getNoPotionsQuests reply with code 200; expired
        /// through "np_end_date".
        /// </summary>
        public Bundle mNoPotionsQuests;
        /// <summary>
        /// The "quest_drop_event" member of a getEvent reply; expired through "end_date".
        /// </summary>
        public Bundle mQuestDropEvent;
        /// <summary>
        /// The "emerald_drop" member of a getEvent reply. UpdateEvents has no expiry check for this
        /// field.
        /// </summary>
        public Bundle mEmeraldDropEvent;
        /// <summary>
        /// The "power_warps" member of a getEvent reply; expired through "end_date", where a
        /// missing value counts as 0.
        /// </summary>
        public Bundle mPowerWarpsEvent;

        /// <summary>
        /// Target type for LitJson's JsonMapper, which fills properties by name, so each property
        /// name must match the server's JSON key exactly, including the mixed-case Daily_Rush_Type.
        /// </summary>
        public class DailyRush
        {
            public int daily_rush_id { get; set; }
            public long dr_start_date { get; set; }
            /// <summary>
            /// Milliseconds since the Unix epoch. UpdateEvents subtracts the elapsed milliseconds
            /// since Utility.unixStartDateTime and treats a result of 0 or less as expired.
            /// </summary>
            public long dr_end_date { get; set; }
            public float daily_rush_multiplier { get; set; }
            public int gold_increase { get; set; }
            public int xp_increase { get; set; }
            public int ore_potion_chance { get; set; }
            public int weapon_rarity_chance { get; set; }
            public int all_bonuses { get; set; }
            /// <summary>
            /// Quest ids come as strings in the JSON array, so a numeric array element would not
            /// map onto this list.
            /// </summary>
            public List<string> quest_id { get; set; }
            public string Daily_Rush_Type { get; set; }
        }

        /// <summary>
        /// Filled by JsonMapper from the "hero_pack_featuring" object, so property names must match
        /// its JSON keys.
        /// </summary>
        public class HeroPackFeatured
        {
            public int feat_pack_id { get; set; }
            public long feat_pack_start_date { get; set; }
            /// <summary>
            /// Epoch milliseconds. When it passes, UpdateEvents clears mHeroPackFeatured and calls
            /// loadHeroPackFeatured again.
            /// </summary>
            public long feat_pack_end_date { get; set; }
            public List<int> merc_id { get; set; }
        }

        /// <summary>
        /// Filled by JsonMapper from the "hero_day" object of the same reply that carries the
        /// featured hero pack.
        /// </summary>
        public class HeroDay
        {
            public int hd_pack_id { get; set; }
            public long hd_pack_start_date { get; set; }
            /// <summary>
            /// Expiry of the hero day uses this promo end date, not a plain pack end date; the JSON
            /// key must be spelled exactly this way to be mapped.
            /// </summary>
            public long hd_promo_pack_end_date { get; set; }
            public List<int> merc_id { get; set; }
        }

        /// <summary>
        /// Holds no setup; the work is done in Awake, which starts the polling coroutine.
        /// </summary>
        public EventManager()
        {

        }

        /// <summary>
        /// Runs the base Awake first, then starts the one-second polling coroutine and resolves the
        /// "US/Pacific" time zone.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            // The coroutine runs on this component, so Unity stops it if the component's
            // GameObject is disabled or destroyed, and polling stops with it.
            StartCoroutine(UpdateEvents());
            ReadOnlyCollection<System.TimeZoneInfo> zones = System.TimeZoneInfo.GetSystemTimeZones();
            if (zones.Count > 0)
            {
                foreach (System.TimeZoneInfo z in zones)
                {

                }
                string TimeZoneId = "US/Pacific";
                // FindSystemTimeZoneById throws TimeZoneNotFoundException when the id is not known
                // on the platform, rather than returning null. This lookup only runs when at least
                // one system zone is listed.
                tz = System.TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
                if (tz != null)
                {

                }
            }
            else
            {

            }
        }

        /// <summary>
        /// Asks the getQuestDailyRush batch for the next daily rush and maps the reply, a JSON
        /// array, onto mDailyRush. The callback gets false on request or parse failure and true
        /// otherwise, even when no rush exists. UpdateEvents calls this again when the first rush
        /// ends.
        /// </summary>
        public void loadDailyRush(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["nextDailyRush"] = true;
            // The token is read at call time, so it must already be set on AntiCheatManager before
            // any loader runs.
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            // Run returns a CotC promise. The Catch handler handles a failed batch, and the Done
            // handler handles the reply bundle.
            CotCManager.Instance.Gamer.Batches.Run("getQuestDailyRush", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                // GameManager receives a delegate that opens the Support popup; when that delegate
                // runs is decided by WaitForConnection.
                GameManager.Instance.WaitForConnection(delegate
                {
                    MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
                });
                // The Crashlytics entry name is prefixed with the name of the currently selected
                // CotC environment, so reports from different backends can be told apart.
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Quest Daily Rush", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>
            {
                try
                {
                    // The reply is turned back into JSON text and mapped as a list. A root that is
                    // not an array, or a field of the wrong type, throws and lands in the catch
                    // below.
                    mDailyRush = JsonMapper.ToObject<List<DailyRush>>(result.ToJson());
                }
                catch (System.Exception ex)
                {
                    GameManager.Instance.WaitForConnection(null);
                    Utility.LogError("Error :" + ex.Message);
                    Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Daily Rush", "Parse Error " + ex.Message, ex.StackTrace);
                    if (cbk != null) cbk(false);
                    // The early return leaves mDailyRush at its previous value, because the
                    // throwing assignment never completed.
                    return;
                }
                // A reply of [] gives Count 0, and the field becomes null, so an empty reply is
                // stored the same way as "no rush".
                if (mDailyRush.Count == 0)
                    mDailyRush = null;
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Runs getDailyLogin with the token and keeps only the "daily_login" member of the reply.
        /// The callback is true on any completed request.
        /// </summary>
        public void loadDailyLogin(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getDailyLogin", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + "Get Daily Login", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>
            {
                mDailyLogin = null;
                mDailyLogin = result["daily_login"];
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Reads the gamer's own VFS value under USER_DAILY_LOGIN_SUCCESS. The callback gets
        /// whatever SetDailyLoginSuccess returns, or false on request failure.
        /// </summary>
        public void loadDailyLoginSuccess(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.USER_DAILY_LOGIN_SUCCESS).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + "Get Daily Login Success", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                // The VFS reply nests the value as result → "result" → key, so the value is taken
                // two levels down before it is parsed.
                bool done = SetDailyLoginSuccess(result["result"][CotCUserKeysStorage.USER_DAILY_LOGIN_SUCCESS]);
                if (cbk != null) cbk(done);
            });
        }

        /// <summary>
        /// Public so a caller can store a value it already holds. The bundle is handed to
        /// Bundle.FromJson, so it is expected to carry JSON text. This method always returns true;
        /// a parse exception is not caught here and reaches the caller.
        /// </summary>
        public bool SetDailyLoginSuccess(Bundle dailySuccess)
        {
            mDailyLoginSuccess = null;
            mDailyLoginSuccess = Bundle.FromJson(dailySuccess);
            return true;
        }

        /// <summary>
        /// Runs getCastleBattle and stores the whole reply. A cb_id of 0 means no battle and clears
        /// the field. UpdateEvents reloads it without a callback when cb_end_date passes server
        /// time.
        /// </summary>
        public void loadCastleBattle(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getCastleBattle", requestParams).
            Catch((System.Exception ex) =>	// code executed in case of error
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Castle Battle", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>	// code executed on request success
            {
                try
                {
                    mCastleBattle = result;
                    // Example: a reply of {"cb_id":0} sets mCastleBattle to null, while
                    // {"cb_id":7,...} keeps the whole bundle. An exception while reading cb_id
                    // goes to the catch below.
                    if (mCastleBattle["cb_id"] == 0)
                    {
                        mCastleBattle = null;
                    }
                }
                catch (System.Exception ex)
                {
                    // This parse-failure path logs and reports to Crashlytics but does not call
                    // WaitForConnection, unlike the parse failures of the other batch loaders.
                    Utility.LogError("Error " + ex.Message);
                    Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Load Castle Battle", "Parse Error " + ex.Message, ex.StackTrace);
                    if (cbk != null) cbk(false);
                    return;
                }

                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Reads POINT_BOOST_EVENT from the game-wide VFS (Cloud.Game), not from the gamer's. Its
        /// failure path only logs and reports false: there is no popup and no Crashlytics report.
        /// </summary>
        public void loadCastleBattlePointBoostEvent(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.POINT_BOOST_EVENT).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                mPointBoostEvent = null;
                // The value is parsed outside any try block, so a parse exception escapes the Done
                // handler and skips the callback.
                mPointBoostEvent = Bundle.FromJson(result["result"][CotCGameKeysStorage.POINT_BOOST_EVENT]);
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Uses the shared getEvent batch with eventType "weapon_featured". The other getEvent
        /// loaders below differ only in the eventType they send and the reply member they read,
        /// which is named after that eventType.
        /// </summary>
        public void loadWeaponFeatured(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "weapon_featured";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Weapon Featured", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>
            {
                // Only a reply code of 200 changes mWeaponFeatured. Any other code keeps the
                // previous value and still reports true at the end.
                if ((int)result["code"] == 200)
                {
                    try
                    {
                        // The member must be both present and non-null to be stored; otherwise the
                        // field is cleared, so an ended event disappears on reload.
                        if (result.Has("weapon_featured") && result["weapon_featured"] != null)
                        {
                            mWeaponFeatured = result["weapon_featured"];
                        }
                        else mWeaponFeatured = null;
                    }
                    catch (System.Exception ex)
                    {
                        // On a parse failure, WaitForConnection gets null, so no Support popup
                        // follows; the error is only logged and reported.
                        GameManager.Instance.WaitForConnection(null);
                        Utility.LogError("Error :" + ex.Message);
                        Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Weapon Feat", "Parse Error " + ex.Message, ex.StackTrace);
                        if (cbk != null) cbk(false);
                        return;
                    }
                }
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Unlike the other loaders, the callback here reports whether a weapon XP boost exists,
        /// not whether the request worked. A successful reply without the member gives false. The
        /// reply code is not checked.
        /// </summary>
        public void getWeaponXpBoost(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "weapon_xp_boost";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Weapon XP Boost", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>
            {
                // Only Has is tested here, so a member that is present but null is still stored.
                if (result.Has("weapon_xp_boost"))
                {
                    mWeaponXpBoostEvent = result["weapon_xp_boost"];
                }
                else mWeaponXpBoostEvent = null;
                if (cbk != null)
                {
                    if (mWeaponXpBoostEvent != null)
                    {
                        cbk(true);
                    }
                    else
                    {
                        cbk(false);
                    }
                }
            });
        }

        /// <summary>
        /// A single getHeroPackFeaturing call fills both mHeroPackFeatured and mHeroDay. Each one
        /// is set from its own member or set to null. A reply code other than 200 leaves both
        /// unchanged and still reports true.
        /// </summary>
        public void loadHeroPackFeatured(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getHeroPackFeaturing", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Hero Featuring", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).

            Done((Bundle result) =>
            {
                if ((int)result["code"] == 200)
                {
                    if (result.Has("hero_pack_featuring") && result["hero_pack_featuring"] != null)
                    {
                        // The CotC bundle is serialised to JSON text so that LitJson can map it
                        // onto the typed class.
                        string JSonString = result["hero_pack_featuring"].ToJson();
                        try
                        {
                            mHeroPackFeatured = JsonMapper.ToObject<HeroPackFeatured>(JSonString);
                        }
                        catch (System.Exception ex)
                        {
                            GameManager.Instance.WaitForConnection(null);
                            Utility.LogError("Error :" + ex.Message);
                            Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Hero Pack Feat", "Parse Error " + ex.Message, ex.StackTrace);
                            if (cbk != null) cbk(false);
                            // Returning here skips the hero_day block, so a bad hero pack leaves
                            // mHeroDay at its previous value.
                            return;
                        }
                    }
                    else mHeroPackFeatured = null;

                    if (result.Has("hero_day") && result["hero_day"] != null)
                    {
                        string JSonString = result["hero_day"].ToJson();
                        try
                        {
                            mHeroDay = JsonMapper.ToObject<HeroDay>(JSonString);
                        }
                        catch (System.Exception ex)
                        {
                            GameManager.Instance.WaitForConnection(null);
                            Utility.LogError("Error :" + ex.Message);
                            Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Hero Day", "Parse Error " + ex.Message, ex.StackTrace);
                            if (cbk != null) cbk(false);
                            return;
                        }
                    }
                    else mHeroDay = null;
                }
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Endless loop, one pass per second. For each cached event, it checks whether the end time
        /// has passed, nulls the field and then calls its loader. Most events are checked against
        /// local UTC milliseconds. Castle battle, tower gates, score attack and raid boss use
        /// GameManager.mServerTime. Nulling first means the next tick skips that event while the
        /// reload is in flight, and it also stays null if the reload fails.
        /// </summary>
        public IEnumerator UpdateEvents()
        {
            float timeStep = 1.0f; //1sec
            // Built once and yielded on every pass, so the loop does not allocate a new wait
            // object every second.
            WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
            while (true)
            {
                // Elapsed time since Utility.unixStartDateTime. Its TotalMilliseconds is compared
                // with end dates stored in milliseconds.
                TimeSpan unixTimestampTime = DateTime.UtcNow - Utility.unixStartDateTime;
                // Only the first rush in the list is checked; later entries wait until the list is
                // reloaded.
                if (Singleton<EventManager>.Instance.mDailyRush != null && Singleton<EventManager>.Instance.mDailyRush.Count > 0)
                {
                    DailyRush rush = Singleton<EventManager>.Instance.mDailyRush[0];
                    if (rush != null)
                    {
                        long endDate = mDailyRush[0].dr_end_date;          // Milliseconds 
                        // Example: with endDate 1,700,000,005,000 and 1,700,000,000,000 ms
                        // elapsed, the difference is 5,000, so it is not yet expired; five seconds
                        // later it reaches 0 and the reload starts.
                        if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                        {
                            mDailyRush = null;
                            // With a logged-in gamer, a current menu listed in allowSynchOnPage,
                            // no open popup and tutorial step 13 or higher, the reload runs
                            // without a callback. In every other case,
                            // MenuManager.UpdateContentCbk is passed so the menu refreshes when
                            // the reply arrives.
                            if (CotCManager.Instance.Gamer != null && MenuManager.Instance.CurrentMenu != null
                                && GameManager.Instance.allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID)
                                && MenuManager.Instance.CurrentPopup == null && (int)TutorialManager.GetStep() >= 13)
                            {
                                loadDailyRush(null);
                            }
                            else
                            {
                                loadDailyRush(MenuManager.Instance.UpdateContentCbk);
                            }
                        }
                    }
                }
                if (Singleton<EventManager>.Instance.mWeaponFeatured != null)
                {
                    // The Bundle value is cast to long; the end date is in milliseconds, like the
                    // daily rush.
                    long endDate = (long)mWeaponFeatured["end_date"];   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mWeaponFeatured = null;
                        // Both chest open times are stamped with the current Unix time before the
                        // featured weapon is reloaded.
                        Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_wood_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                        Singleton<PersistentDatasManager>.Instance.userDatas["lastTimeOpen_gold_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                        loadWeaponFeatured(MenuManager.Instance.UpdateContentCbk);
                    }
                }
                if (mCastleBattle != null)
                {
                    // Server-time check. The battle only expires while cb_id is non-zero.
                    // lastServerSynch is set ahead by serverSynchAfterTime before the reload.
                    if (mCastleBattle["cb_end_date"].AsLong() < Singleton<GameManager>.Instance.mServerTime
                        && mCastleBattle["cb_id"].AsInt() != 0)
                    {
                        mCastleBattle = null;
                        Singleton<GameManager>.Instance.lastServerSynch = Singleton<GameManager>.Instance.mServerTime + Singleton<GameManager>.Instance.serverSynchAfterTime;
                        Singleton<EventManager>.Instance.loadCastleBattle(null);
                    }
                }
                // Daily popup check. It compares the current day of month with the saved
                // "last_day". AsInt(-1) makes a missing value always differ, so a fresh save shows
                // the popup once the menu conditions allow it.
                if (Singleton<PersistentDatasManager>.Instance.userDatas != null)
                {
                    DateTime time = System.DateTime.UtcNow;
                    time.Subtract(new System.TimeSpan(-8, 0, 0));
                    // Example: a saved last_day of 14 and a current day of 15 pass this test. The
                    // menu, popup and tutorial conditions match the daily rush reload, so the
                    // popup never covers another popup.
                    if (time.Day != Singleton<PersistentDatasManager>.Instance.userDatas["last_day"].AsInt(-1)
                        && CotCManager.Instance.Gamer != null && MenuManager.Instance.CurrentMenu != null
                        && GameManager.Instance.allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID)
                        && MenuManager.Instance.CurrentPopup == null && (int)TutorialManager.GetStep() >= 13)
                    {
                        // Reuses the shared general popup: it sets the localised title and body,
                        // hides the right button and wires the left button to OnDailyNotified.
                        PopupGeneral generalPopup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);
                        generalPopup.title.text = LocalizationManager.GetTermTranslation("PopUps/Daily_Title");
                        generalPopup.content.text = LocalizationManager.GetTermTranslation("PopUps/Daily_Content");
                        generalPopup.buttonRight.gameObject.SetActive(false);
                        generalPopup.buttonLeft.gameObject.SetActive(true);
                        generalPopup.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Daily_Button_A");
                        generalPopup.SetCallbackLeft(OnDailyNotified);
                        MenuManager.Instance.ShowPopup(generalPopup);

                        // Saved right after the popup is shown, so later ticks on the same day
                        // fail the day comparison and the popup appears once per day change.
                        Singleton<PersistentDatasManager>.Instance.userDatas["last_day"] = time.Day;
                        PersistentDatasManager.Instance.SaveUserDatas();
                    }
                }

                // Epoch milliseconds from the typed class. When they pass, the whole hero pack
                // call is repeated.
                if (mHeroPackFeatured != null)
                {
                    long endDate = mHeroPackFeatured.feat_pack_end_date;  // Milliseconds
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mHeroPackFeatured = null;
                        loadHeroPackFeatured(MenuManager.Instance.UpdateContentCbk);
                    }
                }

                // An ended hero day also calls loadHeroPackFeatured, because one batch carries
                // both the hero pack and the hero day.
                if (mHeroDay != null)
                {
                    long endDate = mHeroDay.hd_promo_pack_end_date;  // Milliseconds
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mHeroDay = null;
                        loadHeroPackFeatured(MenuManager.Instance.UpdateContentCbk);
                    }
                }

                // Specials use their own "sp_end_date" key in milliseconds; when it passes,
                // loadSpecialsShop reloads with the menu refresh callback.
                if (mSpecialsShop != null)
                {
                    long endDate = (long)mSpecialsShop["sp_end_date"];   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mSpecialsShop = null;
                        loadSpecialsShop(MenuManager.Instance.UpdateContentCbk);
                    }
                }

                // No-potions quests expire through "np_end_date" and are reloaded through
                // GetNoPotionsQuests.
                if (mNoPotionsQuests != null)
                {
                    long endDate = (long)mNoPotionsQuests["np_end_date"];   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mNoPotionsQuests = null;
                        GetNoPotionsQuests(MenuManager.Instance.UpdateContentCbk);
                    }
                }

                // The quest drop event uses the plain "end_date" key of its getEvent member.
                if (mQuestDropEvent != null)
                {
                    long endDate = (long)mQuestDropEvent["end_date"];   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mQuestDropEvent = null;
                        LoadQuestDropEvent(MenuManager.Instance.UpdateContentCbk);
                    }
                }

                // Tower gates state belongs to TowerGatesManager, but it is expired here against
                // server time, with lastServerSynch moved ahead before the reload.
                if (TowerGatesManager.Instance.mTowerGatesEvent != null && (long)TowerGatesManager.Instance.mTowerGatesEvent["end_date"] < GameManager.Instance.mServerTime)
                {
                    TowerGatesManager.Instance.mTowerGatesEvent = null;
                    GameManager.Instance.lastServerSynch = GameManager.Instance.mServerTime + GameManager.Instance.serverSynchAfterTime;
                    TowerGatesManager.Instance.LoadTowerGatesEvent(null);
                }

                if (ScoreAttackManager.Instance.mScoreAttackEvent != null)
                {
                    // 600,000 ms is a ten-minute grace period. Example: with sa_end_date 1,000,000
                    // the event is cleared only once server time passes 1,600,000.
                    long delayToCloseAfterEnd = 600000;// 10 mins
                    if ((long)ScoreAttackManager.Instance.mScoreAttackEvent["sa_end_date"] + delayToCloseAfterEnd < GameManager.Instance.mServerTime)
                    {
                        ScoreAttackManager.Instance.mScoreAttackEvent = null;
                        GameManager.Instance.lastServerSynch = GameManager.Instance.mServerTime + GameManager.Instance.serverSynchAfterTime;
                        ScoreAttackManager.Instance.LoadScoreAttackEvent(null);
                    }
                }

                // The raid boss event is expired against server time like tower gates and reloaded
                // through RaidBossManager with the arguments shown.
                if (RaidBossManager.Instance.mRaidBossEvent != null && (long)RaidBossManager.Instance.mRaidBossEvent["rb_end_date"] < GameManager.Instance.mServerTime)
                {
                    RaidBossManager.Instance.mRaidBossEvent = null;
                    GameManager.Instance.lastServerSynch = GameManager.Instance.mServerTime + GameManager.Instance.serverSynchAfterTime;
                    RaidBossManager.Instance.LoadRaidBossEvent(false, null, 0);
                }

                if (mGoldGachaEvent != null)
                {
                    // AsLong(0) turns a missing end date into 0, so such an event counts as
                    // expired on the first tick and is reloaded at once.
                    long endDate = mGoldGachaEvent["end_date"].AsLong(0);   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mGoldGachaEvent = null;
                        // No callback is passed, so the menu is not refreshed when the gold gacha
                        // reply arrives.
                        LoadGoldGachaEvent(null);
                    }
                }

                if (mPowerWarpsEvent != null)
                {
                    long endDate = mPowerWarpsEvent["end_date"].AsLong(0);   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mPowerWarpsEvent = null;
                        // Same as the gold gacha: the reload runs with no menu refresh callback.
                        LoadPowerWarpsEvent(null);
                    }
                }

                if (mSuperQuestEvent != null)
                {
                    long endDate = mSuperQuestEvent["end_date"].AsLong(0);   // Milliseconds 
                    if ((endDate - unixTimestampTime.TotalMilliseconds) <= 0)
                    {
                        mSuperQuestEvent = null;
                        // The super quest reload also runs without a callback; the field stays
                        // null until the reply is stored.
                        LoadSuperQuestEvent(null);
                    }
                }
                // A single yield at the end of each pass, so every check above runs once per
                // second in a fixed order.
                yield return waitForSecs;
            }
        }

        /// <summary>
        /// Left-button handler of the daily popup. It closes the popup, sets lastServerSynch ahead
        /// by serverSynchAfterTime, and raises mustDoSynchWhenPossible so GameManager synchronises
        /// when it can.
        /// </summary>
        void OnDailyNotified()
        {
            Singleton<MenuManager>.Instance.HidePopup();
            GameManager.Instance.lastServerSynch = GameManager.Instance.mServerTime + Singleton<GameManager>.Instance.serverSynchAfterTime;
            GameManager.Instance.mustDoSynchWhenPossible = true;
            int lastDay = (int)Singleton<PersistentDatasManager>.Instance.userDatas["last_day"];
        }

        /// <summary>
        /// Reads SPEED_QUEST from the game-wide VFS. The field is cleared before parsing, so a
        /// parse failure leaves it null, while the daily rush keeps its old value in the same case.
        /// </summary>
        public void loadSpeedBonusQuestEvent(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.SPEED_QUEST).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Speed Quest Config", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                mSpeedBonusQuest = null;
                try
                {
                    // The value sits two levels down, under "result" and then the key, as in the
                    // other VFS reads.
                    mSpeedBonusQuest = Bundle.FromJson(result["result"][CotCGameKeysStorage.SPEED_QUEST]);
                }
                catch (System.Exception ex)
                {
                    GameManager.Instance.WaitForConnection(null);
                    Utility.LogError("Error :" + ex.Message);
                    Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Parse Speed Quest", "Parse Error " + ex.Message, ex.StackTrace);
                    if (cbk != null) cbk(false);
                    return;
                }
                if (cbk != null) cbk(true);
            });
        }

        /// <summary>
        /// Runs getSpecialsShop. Its failure path only logs and calls WaitForConnection(null), with
        /// no Support popup and no Crashlytics report. A completed request always reports true,
        /// whatever the reply code.
        /// </summary>
        public void loadSpecialsShop(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getSpecialsShop", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed : " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(null);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                mSpecialsShop = null;
                // The field was cleared just before, so a reply without "specials" leaves no shop
                // cached and UpdateEvents skips it.
                if (result.Has("specials") && result["specials"] != null)
                {
                    mSpecialsShop = result["specials"];
                }
                if (cbk != null) cbk(true);
            });

        }

        /// <summary>
        /// Returns true at the first reason found, checked in this order: a pending ally not yet
        /// seen, an unseen message among the last twenty inbox entries, a finished achievement not
        /// yet acknowledged, a featured weapon event whose id differs from the saved one, and
        /// otherwise unread chat. Before tutorial step 13 it is always false.
        /// </summary>
        public bool mustShowHomeNotification()
        {
            if ((int)TutorialManager.GetStep() >= 13)
            {
                Bundle allAliensIds = Singleton<AlliesManager>.Instance.mUserAlliesPending;
                if (allAliensIds != null)
                {
                    // The pending allies bundle is read as an array, and each entry's "customId"
                    // is looked up in the saved list of allies already shown.
                    int totalReceived = allAliensIds.AsArray().Count;
                    for (int c = 0; c < totalReceived; c++)
                    {
                        string ally = allAliensIds[c]["customId"].AsString();
                        if (!Singleton<PersistentDatasManager>.Instance.mLastAlliesPending.Contains(ally))
                        {
                            return true;
                        }
                    }
                }
                if (Singleton<PersistentDatasManager>.Instance.mUserInbox != null)
                {
                    int totalMessages = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;
                    if (totalMessages > 0)
                    {
                        // Only the last twenty inbox entries are checked. Example: with 25
                        // messages, min is 5, and i runs from 24 down to 5.
                        int min = Math.Max(totalMessages - 20, 0);
                        for (int i = totalMessages - 1; i >= min; --i)
                        {
                            if (!Singleton<PersistentDatasManager>.Instance.mLastInboxMessageIds.Contains((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"]))
                            {
                                return true;
                            }
                        }
                    }
                }
                if (Singleton<PersistentDatasManager>.Instance.mAchievements != null)
                {
                    int totalAchievements = Singleton<PersistentDatasManager>.Instance.mAchievements.Count;
                    for (int a = 0; a < totalAchievements; a++)
                    {
                        Bundle achievement = Singleton<PersistentDatasManager>.Instance.mAchievements[a];
                        if (Singleton<PersistentDatasManager>.Instance.mUserAchievements.ContainsKey(achievement["achiev_name"]))
                        {
                            AchievementDefinition userAchiev = Singleton<PersistentDatasManager>.Instance.mUserAchievements[achievement["achiev_name"]];
                            // Progress is scaled and truncated, so only a full 1.0 counts.
                            // Example: 0.999 gives 99 and no notification, while 1.0 gives 100.
                            int progress = (int)(userAchiev.Progress * 100);
                            if (progress == 100 && !Singleton<PersistentDatasManager>.Instance.mLastAchievementIds.Contains((int)achievement["achiev_id"]))
                            {
                                return true;
                            }
                        }
                    }
                }
                // A featured weapon event whose "event_id" differs from the saved
                // "weapon_featured_id" counts as news until the saved id is updated.
                if (mWeaponFeatured != null && Singleton<PersistentDatasManager>.Instance.userDatas["weapon_featured_id"] != mWeaponFeatured["event_id"])
                {
                    return true;
                }
                return Singleton<TchatManager>.Instance.HaveUnreadMessage();
            }
            else return false;
        }

        /// <summary>
        /// Runs getStarterPackPromo and stores its "starter_pack" member. A second lambda is passed
        /// to Done as the rejection handler: it logs, calls WaitForConnection(null) and reports
        /// false.
        /// </summary>
        public void getStarterPackPromo(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getStarterPackPromo", requestParams).
            Catch((System.Exception ex) =>   // code executed in case of error
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Starter Pack Promo", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>   // code executed on request success
            {
                mStarterPackPromo = null;
                // The "starter_pack" member is taken without a Has check, unlike the getEvent
                // loaders.
                mStarterPackPromo = result["starter_pack"];

                if (cbk != null) cbk(true);
            },
            (Exception reject) =>
            {
                CotcException exception = (CotcException)reject;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(null);
                if (cbk != null) cbk(false);
            });
        }

        /// <summary>
        /// Runs getNoPotionsQuests. Only a reply code of 200 replaces the field and reports true.
        /// Any other code keeps the previous value and reports false, while loadWeaponFeatured
        /// reports true in the same case.
        /// </summary>
        public void GetNoPotionsQuests(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getNoPotionsQuests", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get No Potions Quests", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                // The Bundle is compared with 200 directly, without the explicit int cast used by
                // loadWeaponFeatured.
                if (result["code"] == 200)
                {
                    mNoPotionsQuests = null;
                    if (result.Has("no_potions_quests") && result["no_potions_quests"] != null)
                    {
                        mNoPotionsQuests = result["no_potions_quests"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }

        /// <summary>
        /// Sends eventType "quest_drop_event" to getEvent. On code 200 it stores the same-named
        /// member or null; on any other code it keeps the old value and reports false.
        /// </summary>
        public void LoadQuestDropEvent(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "quest_drop_event";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Quest Drop Event", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                if (result["code"] == 200)
                {
                    mQuestDropEvent = null;
                    if (result.Has("quest_drop_event") && result["quest_drop_event"] != null)
                    {
                        mQuestDropEvent = result["quest_drop_event"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }

        /// <summary>
        /// Sends eventType "emerald_drop" to getEvent. It follows the same code-200 rule as the
        /// quest drop loader, but nothing in UpdateEvents ever expires or reloads this field.
        /// </summary>
        public void LoadEmeraldDropEvent(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "emerald_drop";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Emerald Drop Event", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                if (result["code"] == 200)
                {
                    mEmeraldDropEvent = null;
                    if (result.Has("emerald_drop") && result["emerald_drop"] != null)
                    {
                        mEmeraldDropEvent = result["emerald_drop"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }

        /// <summary>
        /// Sends eventType "power_warps" to getEvent and stores the same-named member. UpdateEvents
        /// calls this again without a callback once "end_date" passes.
        /// </summary>
        public void LoadPowerWarpsEvent(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "power_warps";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Power Warp Event", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                if (result["code"] == 200)
                {
                    mPowerWarpsEvent = null;
                    if (result.Has("power_warps") && result["power_warps"] != null)
                    {
                        mPowerWarpsEvent = result["power_warps"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }

        /// <summary>
        /// Sends eventType "gold_gacha" to getEvent. On code 200 it replaces the cached event or
        /// clears it when the member is absent or null.
        /// </summary>
        public void LoadGoldGachaEvent(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "gold_gacha";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get gold_gacha Event", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>
            {
                if (result["code"] == 200)
                {
                    // The field is cleared before the Has check, so a 200 reply without
                    // "gold_gacha" ends the event on the client.
                    mGoldGachaEvent = null;
                    if (result.Has("gold_gacha") && result["gold_gacha"] != null)
                    {
                        mGoldGachaEvent = result["gold_gacha"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }

        /// <summary>
        /// Sends eventType "super_quest" to getEvent. The storage and callback rules are the same
        /// as the gold gacha loader, and UpdateEvents reloads it when "end_date" passes.
        /// </summary>
        public void LoadSuperQuestEvent(Callback_OperationDone cbk)
        {
            Bundle requestParams = Bundle.CreateObject();
            requestParams["eventType"] = "super_quest";
            requestParams["token"] = Singleton<AntiCheatManager>.Instance.token;

            CotCManager.Instance.Gamer.Batches.Run("getEvent", requestParams).
            Catch((System.Exception ex) =>  // code executed in case of error
            {
                CotcException exception = (CotcException)ex;
                Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
                GameManager.Instance.WaitForConnection(delegate
                {
                    Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
                });
                Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get super_quest Event", System.String.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
                if (cbk != null) cbk(false);
            }).
            Done((Bundle result) =>  // code executed on request success
            {
                if (result["code"] == 200)
                {
                    // The field is cleared only inside the 200 branch, so a reply with another
                    // code keeps the current super quest cached.
                    mSuperQuestEvent = null;
                    if (result.Has("super_quest") && result["super_quest"] != null)
                    {
                        mSuperQuestEvent = result["super_quest"];
                    }
                    if (cbk != null) cbk(true);
                }
                else
                {
                    if (cbk != null) cbk(false);
                }

            });
        }
    }
}
