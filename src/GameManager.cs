/*
 * Central singleton that applies frame-rate, vsync and cache settings and starts analytics,
 * AppsFlyer, OneSignal and anti-cheat hooks at launch, and keeps a local estimate of server time
 * running in Update. Its main job is a throttled re-sync with the CotC backend. Setting
 * mustDoSynchWhenPossible to true starts DoSynch, which waits for an idle, allowed menu and then
 * walks a callback chain: version check, patch, asset bundles, ping, then the refreshGameDatas
 * batch. That chain ends in LoadDatas, which pushes the reply into the other managers across
 * several frames. Each failure exit clears synchFunction and unlocks the menu, and a successful
 * end can run CheckEventsReward, which shows at most one event notice. The remaining methods load
 * single config keys and build dialogs on the shared general popup for connection errors, server
 * state codes, capacity increases and click-repeat detection.
 */
using System;
using UnityEngine;
using System.Collections;
using CotcSdk;
using System.Collections.Generic;
using I2.Loc;
using LitJson;

namespace BraneBex
{
    /// <summary>
    /// Derives from Singleton&lt;GameManager&gt;, so other code reaches it through
    /// GameManager.Instance, as several lambdas in this class also do.
    /// </summary>
    public class GameManager : Singleton<GameManager>
    {
        /// <summary>
        /// Read once in Awake and copied into Application.targetFrameRate.
        /// </summary>
        [Tooltip("Maximum target FPS for transition")]
        public int targetFPS = 60;
        /// <summary>
        /// Read once in Awake into QualitySettings.vSyncCount; in Unity, 0 leaves vsync off, while
        /// 1 or more syncs to that many vertical blanks and makes targetFrameRate ignored.
        /// </summary>
        [Tooltip("Force or not V-Synch")]
        public int vSyncCount;
        /// <summary>
        /// Minimum gap, in mServerTime units, between two syncs started through
        /// mustDoSynchWhenPossible. Update advances mServerTime by elapsed milliseconds, so the
        /// default 500000 is about 500 seconds. With lastServerSynch at 2,000,000, a request is
        /// ignored until mServerTime passes 2,500,000.
        /// </summary>
        [Tooltip("On va pouvoir faire une synchro lorsque l'on revient dans le jeu seulement is ce temps est dépassé. Cela va permettre de trop faire d'appel serveur, genre on sort du jeu toutes les 30 secondes. Cela n'est pas utile de refaire un synch à chaque fois")]
        public long serverSynchAfterTime = 500000;
        /// <summary>
        /// Applied in Awake to Caching.expirationDelay, which Unity counts in seconds.
        /// </summary>
        [Tooltip("temps en secondes pour lequel un assetBundle doit être maintenu dans le cache avant d'être effacé: par defaut 150 jours = 12 960 000")]
        public int cacheExpirationTime = 12960000;

        /// <summary>
        /// Value of mServerTime when the last refreshGameDatas reply was handled, set in
        /// StartLoadDatas whether parsing succeeded or not. mustDoSynchWhenPossible compares
        /// against it. It starts at 0, so the first request after launch passes once mServerTime
        /// exceeds serverSynchAfterTime.
        /// </summary>
        [HideInInspector]
        public long lastServerSynch;
        /// <summary>
        /// Local clock estimate: LoadDatas overwrites it with the reply's "currentTime", and Update
        /// adds elapsed real milliseconds in between, so it keeps advancing between replies.
        /// </summary>
        [HideInInspector]
        public long mServerTime;

        [HideInInspector]
        public int userMercenaryIdToEvolve = -1;

        /// <summary>
        /// Passed both to AppsFlyer.setAppsFlyerKey and to AppsFlyer.init in Start.
        /// </summary>
        public string APPSFLYER_DEV_KEY = string.Empty;
        public string IphoneId = "123456789";

        /// <summary>
        /// Handed to AppsFlyer.setGCMProjectNumber in Start.
        /// </summary>
        public string GCM_SenderID = "YOUR_GCM_SENDER_ID";
        /// <summary>
        /// App id given to OneSignal.StartInit in Start.
        /// </summary>
        public string OneSignalAppID = string.Empty;

        private bool tokenSent = false;
        /// <summary>
        /// Setter filter: true is stored only while userDatas has no "EvalAccept" key, so once that
        /// key exists the rating popup cannot be armed again. False is stored unconditionally, and
        /// the getter returns the raw field.
        /// </summary>
        public bool willShowPopupEval { get { return _willShowPopupEval; } set {
                if (value)
                {
                    if (!Singleton<PersistentDatasManager>.Instance.userDatas.Has("EvalAccept"))
                        _willShowPopupEval = value;
                }
                else
                {
                    _willShowPopupEval = value;
                }
            }
        }
       

        /// <summary>
        /// Backing field. ShowPopupEvalIfNeeded reads and resets it directly, so that reset
        /// bypasses the EvalAccept check in the setter.
        /// </summary>
        private bool _willShowPopupEval; 
        /// <summary>
        /// Set from the Inspector for Awake, then replaced in Start by FindObjectOfType. Start's
        /// configuration therefore applies to whichever GoogleAnalyticsV4 the scene holds, and both
        /// methods skip configuration when it is null.
        /// </summary>
        public GoogleAnalyticsV4 googleAnalytics = null;

        /// <summary>
        /// Handle of the running sync. It is set when DoSynch starts and stays non-null after the
        /// coroutine stops polling, until one of the callback-chain exits sets it back to null.
        /// mustDoSynchWhenPossible reads it as "sync in progress" and uses it to stop the
        /// coroutine.
        /// </summary>
        private System.Collections.IEnumerator synchFunction = null;

        /// <summary>
        /// Default used until LoadDatas reads TIME_BATTLE_POINT from game_kvs, where AsInt is given
        /// the same 12 as its default.
        /// </summary>
        [HideInInspector]
        public int mTimeForBattlePoint = 12;

        /// <summary>
        /// realtimeSinceStartup at the previous Update. Awake primes it, so the first frame adds
        /// only the time since Awake rather than since launch.
        /// </summary>
        private float lastInterval = 0;

        /// <summary>
        /// The flag is cleared whether or not the popup was shown, so a later call does nothing
        /// until willShowPopupEval is set true again.
        /// </summary>
        public void ShowPopupEvalIfNeeded()
        {
            if (_willShowPopupEval)
                MenuManager.Instance.ShowPopup(typeof(PopupEval).Name, true, null);
            _willShowPopupEval = false;
        }

        /// <summary>
        /// The getter is true while a sync is pending or running. Setting true starts DoSynch only
        /// when none is running and more than serverSynchAfterTime has passed since
        /// lastServerSynch; otherwise the request is dropped, not queued. Setting false stops the
        /// coroutine, which ends its polling but does not cancel server callbacks DoSynch has
        /// already issued.
        /// </summary>
        public bool mustDoSynchWhenPossible
        {
            get { return synchFunction != null; }
            set
            {
                // Worked check: lastServerSynch 0, serverSynchAfterTime 500000 and mServerTime
                // 500000 give 500000 < 500000, which is false, so nothing starts; at 500001 the
                // sync starts.
                if (value && synchFunction == null && (lastServerSynch + serverSynchAfterTime) < mServerTime)
                {
                    synchFunction = DoSynch();
                    StartCoroutine(synchFunction);
                }
                if (!value && synchFunction != null)
                {
                    StopCoroutine(synchFunction);
                    synchFunction = null;
                }
            }
        }

        public AudioClip SFXError;

        /// <summary>
        /// Calls the Singleton base first, then applies engine settings, registers LitJson
        /// importers and fills the menu allow list that DoSynch and the later callbacks consult.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            Application.targetFrameRate = targetFPS;
            QualitySettings.vSyncCount = vSyncCount;
            Caching.expirationDelay=cacheExpirationTime;
            // Baseline for the first delta computed in Update.
            lastInterval = Time.realtimeSinceStartup;

            // LitJson reads small JSON integers as int and throws when such a value must fill a
            // long field. These importers convert int to long and long to double, so typed
            // ToObject<T> parses such as the DailyRush and HeroDay ones in LoadDatas can fill
            // those fields.
            JsonMapper.RegisterImporter<int, long>(value => Convert.ToInt64(value));
            JsonMapper.RegisterImporter<long, double>(value => Convert.ToDouble(value));

                
           // dryRun follows Debug.isDebugBuild here: true in development builds, false in release
           // ones.
           if (googleAnalytics != null)
            {
                googleAnalytics.dryRun = Debug.isDebugBuild;
            }

            if (googleAnalytics != null)
            {
                googleAnalytics.bundleVersion = Application.version;
                googleAnalytics.anonymizeIP = true;
            }

            // NeverSleep keeps the screen from dimming or locking while the game runs.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // Only these menus permit a sync. DoSynch waits for one of them, and
            // CheckAssetBundles, SynchTime and StartLoadDatas abort the chain if the player has
            // meanwhile moved to a menu outside the list.
            allowSynchOnPage.Add(MenuManager.TEAMS_MENU);
            allowSynchOnPage.Add(MenuManager.BUY_MENU);
            allowSynchOnPage.Add(MenuManager.CHARACTERS_LIST_EVOLVE);
            allowSynchOnPage.Add(MenuManager.CHARACTERS_LIST_MENU);
            allowSynchOnPage.Add(MenuManager.CHARACTERS_LIST_SELECT);
            allowSynchOnPage.Add(MenuManager.CHARACTERS_LIST_SELL);
            allowSynchOnPage.Add(MenuManager.CHARACTER_DETAILS_MENU);
            allowSynchOnPage.Add(MenuManager.WEAPONS_DETAILS_MENU);
            allowSynchOnPage.Add(MenuManager.WEAPONS_LIST_FUSION_MENU);
            allowSynchOnPage.Add(MenuManager.WEAPONS_LIST_MENU);
            allowSynchOnPage.Add(MenuManager.WEAPONS_LIST_SELL);
            allowSynchOnPage.Add(MenuManager.PAGE_HELP_ARENA);
            allowSynchOnPage.Add(MenuManager.PAGE_HELP_QUICK);
            allowSynchOnPage.Add(MenuManager.PAGE_HELP_THINGS);
            allowSynchOnPage.Add(MenuManager.PAGE_HELP_TIPS);
        }
		#region GameInit
        /// <summary>
        /// Runs after Awake; it re-acquires GoogleAnalyticsV4 from the scene and sets up AppsFlyer,
        /// OneSignal and the anti-cheat callback.
        /// </summary>
        void Start()
        {
            googleAnalytics = FindObjectOfType<GoogleAnalyticsV4>();

            // Unlike Awake, this only forces dryRun on; in release builds the found component's
            // own dryRun is left as it is.
            if (Debug.isDebugBuild && googleAnalytics != null)
                googleAnalytics.dryRun = true;

            if (googleAnalytics != null)
                googleAnalytics.bundleVersion = Application.version;
            
			
			
            AppsFlyer.setAppsFlyerKey(APPSFLYER_DEV_KEY);

            if (Debug.isDebugBuild)
            {
                AppsFlyer.setIsDebug(true);
            }
            
            // AppsFlyer SET APP ID
            AppsFlyer.setAppID(Application.identifier);
            // init is called after the key, the debug flag and the app id are set; the GCM project
            // number is set right after.
            AppsFlyer.init(APPSFLYER_DEV_KEY);
            AppsFlyer.setGCMProjectNumber(GCM_SenderID);

            // OneSignal code starts here
            OneSignal.StartInit(OneSignalAppID)
                .HandleNotificationOpened(HandleNotificationOpened)
                .EndInit();

            // Notifications that arrive while the app is in focus appear as an in-app alert.
            OneSignal.inFocusDisplayType = OneSignal.OSInFocusDisplayOption.InAppAlert;

            // AntiCheatManager reports rapid repeated clicks through this delegate, handled by
            // HandleOnClickRepeaterDetection.
            Singleton<AntiCheatManager>.Instance.onClickRepeaterDetected = HandleOnClickRepeaterDetection;
        }
        /// <summary>
        /// Registered as the OneSignal opened-notification handler. Its body is empty, so opening a
        /// notification triggers nothing from here.
        /// </summary>
        private static void HandleNotificationOpened(OSNotificationOpenedResult result)
        {
        }
		#endregion
        /// <summary>
        /// Turns unscaled real time into milliseconds on mServerTime each frame. Example: previous
        /// 10.000 s and now 10.0169 s give diff 0.0169, which adds (long)16.9 = 16, since the cast
        /// truncates.
        /// </summary>
        void Update()
        {
            float now = Time.realtimeSinceStartup;
            float diff = now - lastInterval;

            mServerTime += (long)(diff * 1000);
            lastInterval = now;
        }
        /// <summary>
        /// Coroutine started only by mustDoSynchWhenPossible. It checks every 0.1 s whether the UI
        /// is idle; once it is, it starts the async chain and leaves the loop. The chain then
        /// continues through callbacks after the coroutine has ended.
        /// </summary>
        private System.Collections.IEnumerator DoSynch()
        {
            bool waitSynch = true;
            float timeStep = 0.1f;

            // One WaitForSeconds instance is reused on every iteration instead of allocating one
            // per poll.
            var waitForSecs=new WaitForSeconds(timeStep);
            while(waitSynch)
            {
                // All must hold: a logged-in gamer, a current menu from allowSynchOnPage, no popup
                // or notification on screen, and the tutorial at or past PERSONALIZE_TEAM. A sync
                // therefore does not start over a dialog or during the early tutorial.
                if (CotCManager.Instance.Gamer != null &&
                    MenuManager.Instance.CurrentMenu != null &&
                    allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID) &&
                    MenuManager.Instance.CurrentPopup == null &&
                    MenuManager.Instance.CurrentNotification==null &&
                    TutorialManager.GetStep() >= TutorialManager.eTUTO_STEP.PERSONALIZE_TEAM)
                {
                    // Ends the loop after this pass; the yield below still runs once before the
                    // coroutine exits.
                    waitSynch = false;

				    // The lock and loading sprite stay up for the whole chain, and each failure
				    // branch here and in the later callbacks undoes both. The resource load queue
				    // is stopped so it does not run alongside the sync.
				    MenuManager.Instance.LockMenu();
				    ResourceManager.Instance.StopLoadFunctionQueue();
				    MenuManager.Instance.ShowLoadingSprite();
				    // Success continues to ApplyPatch, whose result goes to CheckAssetBundles;
				    // failure ends the sync here.
				    CotCManager.Instance.CheckGameVersion((bool isSuccess) =>
				    {

					    if (isSuccess)
					    {
                            MenuManager.Instance.ShowLoadingSprite();

						    MenuManager.Instance.LockMenu();
						    CotCManager.Instance.ApplyPatch(CheckAssetBundles);
						
					    }
					    else
					    {
						    MenuManager.Instance.HideLoadingSprite();

						    // Clearing synchFunction lets mustDoSynchWhenPossible start a new sync
						    // later.
						    synchFunction = null;
						    MenuManager.Instance.UnlockMenu();
					    }
				    });

                }
               
               yield return waitForSecs;
            }
        }
        /// <summary>
        /// Second link, called with the ApplyPatch result. It re-checks that the current menu is
        /// still allowed, since the player may have moved during the patch, then asks
        /// ResourceManager to check bundles with SynchTime as the next link.
        /// </summary>
        private void CheckAssetBundles(bool isDone)
        {

            if (isDone)
            {

                if (MenuManager.Instance.CurrentMenu != null &&
                    allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID))
                {
                    MenuManager.Instance.ShowLoadingSprite();
                    MenuManager.Instance.LockMenu();
                    ResourceManager.Instance.CheckAssetBundles(SynchTime);

                }
                else
                {
                    // Same cleanup as every failure exit: hide the loading sprite, clear
                    // synchFunction, unlock the menu.
                    MenuManager.Instance.HideLoadingSprite();

                    synchFunction = null;
                    MenuManager.Instance.UnlockMenu();
                }
            }
            else
            {
                MenuManager.Instance.HideLoadingSprite();

                synchFunction = null;
                MenuManager.Instance.UnlockMenu();
            }
        }
        /// <summary>
        /// Third link, called with the asset-bundle result. After the same menu check it pings the
        /// server and hands the outcome to StartLoadDatas.
        /// </summary>
        private void SynchTime(bool isDone)
        {

            if (isDone)
            {

                if (MenuManager.Instance.CurrentMenu != null &&
                    allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID))
                {
                    CotCManager.Instance.DoPing(StartLoadDatas);

                }
                else
                {
                    MenuManager.Instance.HideLoadingSprite();

                    synchFunction = null;
                    MenuManager.Instance.UnlockMenu();
                }
            }
            else
            {
                MenuManager.Instance.HideLoadingSprite();

                synchFunction = null;
                MenuManager.Instance.UnlockMenu();
            }
        }
        /// <summary>
        /// Last network link. On success, and while still on an allowed menu, it runs the server
        /// batch "refreshGameDatas" and parses the reply with LoadDatas; otherwise it does the
        /// usual cleanup.
        /// </summary>
        private void StartLoadDatas(bool isDone)
        {

            if (isDone && MenuManager.Instance.CurrentMenu != null &&
                allowSynchOnPage.Contains(MenuManager.Instance.CurrentMenu.nameID))
            {

                GameVersionData versionData = Resources.Load("GameVersionData", typeof(GameVersionData)) as GameVersionData;

                MenuManager.Instance.ShowLoadingSprite();
                Bundle meta = Bundle.CreateObject();
                // The AntiCheatManager token goes in the batch metadata. A reply code of 519 is
                // met in CheckGameState with the BadToken popup and a token refresh.
                meta["token"] = Singleton<AntiCheatManager>.Instance.token;
                float startTime = Time.realtimeSinceStartup;
                CotCManager.Instance.Gamer.Batches.Run("refreshGameDatas", meta).Catch((ex) =>
                {
                    CotcException cotcException = (CotcException)ex;
                    Utility.LogError("Failed: " + cotcException.ErrorCode + " (" + cotcException.HttpStatusCode + ")");
                    // On failure, WaitForConnection itself unlocks the menu and hides the loading
                    // sprite. Its button callback opens the Support popup when the connection
                    // popup is dismissed.
                    synchFunction = null;
                    GameManager.Instance.WaitForConnection(() => {
                        MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
                    });

                    // The Crashlytics entry name carries the selected CotC environment name, so
                    // reports from different environments are distinguishable.
                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Refresh Game Datas", string.Empty + cotcException.ErrorCode + " " + cotcException.Message, cotcException.StackTrace);

                }).Done((result2) =>
                {

                    float endTime = Time.realtimeSinceStartup;
                    float diff = (endTime - startTime);

                    // LoadDatas runs as a coroutine, so parsing spreads over several frames. Its
                    // callback fires once: false at the first failing step, or true at the end.
                    StartCoroutine(LoadDatas(result2["datas"], (success) =>
                    {
                        // Stamped for both outcomes, so a failed parse still delays the next sync
                        // by serverSynchAfterTime. On success, LoadDatas has already copied
                        // "currentTime" into mServerTime, so this records the server's own time.
                        lastServerSynch = mServerTime;
                        if (success)
                        {
                            // After the data is in, the queue is rebuilt to reload localization
                            // and ping again; OnApplicationPauseCheckFiles receives the queue
                            // result.
                            ResourceManager.Instance.StopLoadFunctionQueue();
                            ResourceManager.Instance.AddLoadFunctionToQueue(ResourceManager.Instance.loadLocalization);
                            ResourceManager.Instance.AddLoadFunctionToQueue(CotCManager.Instance.DoPing);

                            // A non-zero return locks the menu; no other return value changes the
                            // lock here.
                            if (ResourceManager.Instance.StartLoadFunctionQueue(OnApplicationPauseCheckFiles) != 0) {

                                MenuManager.Instance.LockMenu();
                            }
                          
                                                       
                        }
                        else
                        {
                            // LoadDatas failure: the same cleanup as the other failure exits.
                            synchFunction = null;
                            Debug.Log("Failed");
                            MenuManager.Instance.UnlockMenu();
                            MenuManager.Instance.HideLoadingSprite();

                        }

                    }));
                });
            }
            else
            {
                MenuManager.Instance.HideLoadingSprite();

                synchFunction = null;
                MenuManager.Instance.UnlockMenu();
            }
        }
        /// <summary>
        /// End of a successful chain. synchFunction is cleared first, so a new sync can be
        /// requested whatever the outcome. On success the event notices are checked unless a popup
        /// already occupies the screen; on failure the connection popup with a plain OK button is
        /// shown.
        /// </summary>
        private void OnApplicationPauseCheckFiles(bool isDone)
        {
            synchFunction = null;
            if (isDone)
            {
                if (MenuManager.Instance.CurrentPopup == null)
                    CheckEventsReward();
            }
            else
            {
                WaitForConnection();
            }
        }
		/// <summary>
		/// Picks which single event notice to show after a data load. Viewed ids come from
		/// userDatas; for the castle-battle and score-attack ids, a 0 under the snake_case key
		/// falls back to the camelCase key. The else-if chain is a priority order, so only the
		/// first pending item is shown and the others are left for a later call. Returns true when
		/// something was shown.
		/// </summary>
		public bool CheckEventsReward()
        {
            // Event Rewards
            bool eventFound = false;
            Bundle castleBattleEvent = EventManager.Instance.mCastleBattle;
            int castleBattleViewedID = Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_Viewed_ID"].AsInt();
            if (castleBattleViewedID == 0)
            {
                castleBattleViewedID = Singleton<PersistentDatasManager>.Instance.userDatas["castleBattleViewed_ID"].AsInt();
            }


            int raidBossViewedID = Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"].AsInt();


            int castleBattleEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_EndViewed_ID"].AsInt();
            if (castleBattleEndViewedeID == 0)
                castleBattleEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["castleBattleEndViewed_ID"].AsInt();

            int towerGatesEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["tower_gates_EndViewed_ID"].AsInt();
            int scoreAttackEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_EndViewed_ID"].AsInt();
            if (scoreAttackEndViewedeID == 0)
                scoreAttackEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["scoreAttackEndViewed_ID"].AsInt();

            int raidBossEndViewedeID = Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_EndViewed_ID"].AsInt();

            int towerGatesViewedID = Singleton<PersistentDatasManager>.Instance.userDatas["tower_gates_Viewed_ID"].AsInt();

            int scoreAttackViewedID = Singleton<PersistentDatasManager>.Instance.userDatas["score_attack_Viewed_ID"].AsInt();


            // Daily login has top priority, and both of its ids must be non-zero.
            if (EventManager.Instance.mDailyLogin != null && EventManager.Instance.mDailyLogin["daily_login_id"] != 0 && EventManager.Instance.mDailyLogin["day_id"] != 0)
            {
                eventFound = true;
                MenuManager.Instance.ShowPopup(typeof(PopupDailyLogin).Name, true);
            }
            else if (CastleBattleManager.Instance.mCastleBattleEndedRewards != null && CastleBattleManager.Instance.mCastleBattleEndedRewards["event_id"].AsInt() != castleBattleEndViewedeID && CastleBattleManager.Instance.mCastleBattleEndedRewards["event_id"].AsInt() != -1)
            {
                // Ended-event rewards show when event_id is neither -1 nor the last id viewed.
                // Example: event_id 42 with stored castle_battle_EndViewed_ID 41 shows the popup;
                // a stored 42 skips it.
                eventFound = true;
                MenuManager.Instance.ShowPopup(typeof(PopupCastleBattleEndRewards).Name, true);
            }
            else if (TowerGatesManager.Instance.mTowerGatesEndedRewards != null && TowerGatesManager.Instance.mTowerGatesEndedRewards["event_id"] != -1 && TowerGatesManager.Instance.mTowerGatesEndedRewards["event_id"] != towerGatesEndViewedeID)
            {
                eventFound = true;
                // PopupGenericEvent.eventType is static and is set before ShowPopup, so it is in
                // place when the popup opens; several specific popups here set it too.
                PopupGenericEvent.eventType = "tower_gates";
                MenuManager.Instance.ShowPopup(typeof(PopupTowerGatesEventEnded).Name, true);
            }
            else if (ScoreAttackManager.Instance.mScoreAttackEndedRewards != null && ScoreAttackManager.Instance.mScoreAttackEndedRewards["event_id"] != -1 && ScoreAttackManager.Instance.mScoreAttackEndedRewards["event_id"] != scoreAttackEndViewedeID)
            {
                eventFound = true;
                PopupGenericEvent.eventType = "score_attack";
                MenuManager.Instance.ShowPopup(typeof(PopupScoreAttackEnded).Name, true);
            }

            else if (castleBattleEvent != null && castleBattleEvent["cb_id"] != 0 && castleBattleEvent["cb_id"] != castleBattleViewedID)
            {
                // Running castle-battle announcement: cb_id non-zero and different from
                // castleBattleViewedID.
                eventFound = true;
                PopupGenericEvent.eventType = "castle_battle";
                MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name, true);
            }
            else if (RaidBossManager.Instance.mRaidBossEndedRewards != null && RaidBossManager.Instance.mRaidBossEndedRewards["event_id"] != -1 && RaidBossManager.Instance.mRaidBossEndedRewards["event_id"] != raidBossEndViewedeID)
            {
                eventFound = true;
                PopupGenericEvent.eventType = "raid_boss";
                MenuManager.Instance.ShowPopup(typeof(PopupRaidBossEndRewards).Name, true);
            }
            else if (RaidBossManager.Instance.mRaidBossEvent != null && RaidBossManager.Instance.mRaidBossConfig != null && RaidBossManager.Instance.mRaidBossConfig["state"] != 1 && MenuManager.Instance.CurrentMenu != null && MenuManager.Instance.CurrentMenu.nameID == typeof(HomeMenu).Name && RaidBossManager.Instance.mRaidBossEvent["raid_id"] != raidBossViewedID && Singleton<PersistentDatasManager>.Instance.mUserConfig.level >= RaidBossManager.Instance.mRaidBossEvent["level"].AsInt())
            {
                // The raid boss join page opens as a full menu, not a popup. It requires HomeMenu
                // as the current menu, a config state other than 1, an unseen raid_id and a player
                // level at least the event's level.
                eventFound = true;
                MenuManager.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
            }
            else if (TowerGatesManager.Instance.mTowerGatesEvent != null && TowerGatesManager.Instance.mTowerGatesEvent["event_id"] != 0 && TowerGatesManager.Instance.mTowerGatesEvent["event_id"] != towerGatesViewedID)
            {
                eventFound = true;
                PopupGenericEvent.eventType = "tower_gates";
                MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name, true);
            }
            else if (ScoreAttackManager.Instance.mScoreAttackEvent != null && ScoreAttackManager.Instance.mScoreAttackEvent["score_id"] != 0 && ScoreAttackManager.Instance.mScoreAttackEvent["score_id"] != scoreAttackViewedID)
            {
                eventFound = true;
                PopupGenericEvent.eventType = "score_attack";
                MenuManager.Instance.ShowPopup(typeof(PopupGenericEvent).Name, true);
            }
            else
            {

                // Fallback when nothing above is pending: tower-gates anomaly or gatekeeper counts
                // above the counts stored in PlayerPrefs. Example: anomalies 3 with
                // TOWER_GATES_ANOMALIES_VIEWED 2 triggers the popup; 2 against 2 does not.
                if (TowerGatesManager.Instance.mTowerGatesEvent != null &&
                    (
                        TowerGatesManager.Instance.mTowerGatesEvent["anomalies"].AsInt() >
                        PlayerPrefs.GetInt("TOWER_GATES_ANOMALIES_VIEWED", 0) ||
                        TowerGatesManager.Instance.mTowerGatesEvent["gatekeeper"].AsInt() >
                        PlayerPrefs.GetInt("TOWER_GATES_GATEKEEPER_VIEWED", 0)
                    )
                )
                {
                    // Unlike the branches above, these two check for an open popup and lock the
                    // menu before showing. If a popup is open, nothing shows and eventFound stays
                    // false.
                    if (MenuManager.Instance.CurrentPopup == null)
                    {
                        eventFound = true;
                        MenuManager.Instance.LockMenu();
                        MenuManager.Instance.ShowPopup(typeof(PopupTowerGatesSpecificTypeAppear).Name, true);
                    }
                }
                else if (RaidBossManager.Instance.mRaidBossEvent != null && (
                    (RaidBossManager.Instance.mRaidBossEvent["super"].AsInt() >= 1 &&
                    PlayerPrefs.GetInt("RAID_BOSS_SUPER_VIEWED", 0) == 0)
                    ||
                    (RaidBossManager.Instance.mRaidBossEvent["extreme"].AsInt() >= 1 &&
                    PlayerPrefs.GetInt("RAID_BOSS_EXTREME_VIEWED", 0) == 0)
                    ||
                    (RaidBossManager.Instance.mRaidBossEvent["revenge"].AsInt() >= 1 &&
                    PlayerPrefs.GetInt("RAID_BOSS_REVENGE_VIEWED", 0) == 0)
                ))
                {
                    // Raid boss super, extreme or revenge types show while their PlayerPrefs flag
                    // is still 0, and only when the config state equals 1, the opposite of the
                    // join-page condition above.
                    if (MenuManager.Instance.CurrentPopup == null && RaidBossManager.Instance.mRaidBossConfig != null && RaidBossManager.Instance.mRaidBossConfig["state"].AsInt() == 1)
                    {
                        eventFound = true;
                        MenuManager.Instance.LockMenu();
                        MenuManager.Instance.ShowPopup(typeof(PopupRaidBossTypeAppear).Name, true);
                    }
                }

            }
            return eventFound;
        }
        /// <summary>
        /// Connection-error dialog on the shared POPUP_GENERAL instance. It first unlocks the menu,
        /// hides the loading sprite and plays SFXError, so callers in the sync chain need no
        /// separate cleanup. Without cbk, OK and close both just hide the popup. With cbk, the
        /// close button is hidden and the left button hides the popup and leads to cbk.
        /// </summary>
        public void WaitForConnection(Callback cbk = null)
        {
            MenuManager.Instance.UnlockMenu();
            MenuManager.Instance.HideLoadingSprite();
            Singleton<SoundManager>.Instance.PlaySingle(SFXError);
            PopupGeneral popupScript = (MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL)) as PopupGeneral;
            // The "YES"/"NO" labels do not survive: the right button is switched off below and the
            // left text is replaced in both branches.
            popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Title"), LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Body"), "YES", "NO");
            popupScript.buttonRight.gameObject.SetActive(false);
            popupScript.buttonLeft.gameObject.SetActive(true);
            if (cbk == null)
            {
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackLeft(() =>
                 {
                     MenuManager.Instance.HidePopup(popupScript);
                 });
                popupScript.SetCallbackClose(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });
            }
            else
            {


                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Button");
                popupScript.SetCallbackLeft(() =>
                {
                    // cbk is handed to HidePopup as its third argument rather than called
                    // directly, which ties it to the popup closing.
                    MenuManager.Instance.HidePopup(popupScript, false, () => cbk());
                });
                popupScript.SetCallbackClose(null);
                popupScript.closeButton.gameObject.SetActive(false);
            }
            MenuManager.Instance.ShowPopup(popupScript, false);
        }
        /// <summary>
        /// Only hides the current popup; nothing is retried here.
        /// </summary>
        public void RetryLastAction()
        {
            MenuManager.Instance.HidePopup();
        }
        /// <summary>
        /// Expense table as parsed LitJson data, filled by loadExpenses or by LoadDatas from
        /// game_kvs.
        /// </summary>
        public JsonData mGameExpenses;
        /// <summary>
        /// Fetches one game VFS key and parses its string value as JSON; cbk may be null. A server
        /// error gives cbk(false). A parse error also shows the connection popup and reports to
        /// Crashlytics, and mGameExpenses keeps its previous value, since it is assigned only after
        /// a successful parse.
        /// </summary>
        public void loadExpenses(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.EXPENSES).Catch((ex) =>
            {
                CotcException cotcException = (CotcException)ex;
                Utility.LogError("Failed: " + cotcException.ErrorCode + " (" + cotcException.HttpStatusCode + ")");
                if (cbk != null)
                    cbk(false);
            }).Done((result) =>
            {
                try
                {
                    mGameExpenses = JsonMapper.ToObject((string)result["result"][CotCGameKeysStorage.EXPENSES]);

                    if (cbk != null)
                        cbk(true);
                }
                catch (Exception e)
                {
                    GameManager.Instance.WaitForConnection();
                    Utility.LogError("Error :" + e.Message);

                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Expenses", e.Message, e.StackTrace);

                    if (cbk != null)
                        cbk(false);
                }
            });

        }
        /// <summary>
        /// Skill list, replaced by SetSkills from loadSkills or from the game_kvs step of
        /// LoadDatas.
        /// </summary>
        public List<Bundle> mSkills;
        /// <summary>
        /// Same fetch pattern as loadExpenses; parsing and error handling live in SetSkills, whose
        /// result becomes the callback value.
        /// </summary>
        public void loadSkills(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.SKILLS).Catch((ex) =>
            {
                CotcException cotcException = (CotcException)ex;
                Utility.LogError("Failed: " + cotcException.ErrorCode + " (" + cotcException.HttpStatusCode + ")");
                if (cbk != null)
                    cbk(false);
            }).Done((result) =>
            {
                bool value = SetSkills(result["result"][CotCGameKeysStorage.SKILLS]);

                if (cbk != null)
                    cbk(value);
            });

        }
        /// <summary>
        /// Parses the value as JSON and takes it as an array. mSkills is nulled before parsing, so
        /// a failed parse leaves it null rather than holding the old list. On failure the
        /// connection popup is shown, the error is logged and reported, and false is returned.
        /// </summary>
        public bool SetSkills(Bundle _datas)
        {
            try
            {
                if (mSkills != null)
                    mSkills = null;

                mSkills = (Bundle.FromJson(_datas)).AsArray();
                return true;
            }
            catch (Exception e)
            {
                GameManager.Instance.WaitForConnection();
                Utility.LogError("Error :" + e.Message);

                Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Skills", e.Message, e.StackTrace);
                return false;
            }

        }
        /// <summary>
        /// Loot quest config, parsed from a JSON string by loadLootConfig or by LoadDatas.
        /// </summary>
        public Bundle mLootQuestConfig;
        /// <summary>
        /// Works like loadExpenses, but the field is nulled before parsing, so a parse failure
        /// leaves mLootQuestConfig null.
        /// </summary>
        public void loadLootConfig(Callback_OperationDone cbk)
        {
            CotCManager.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.LOOT_QUEST_CONFIG).Catch((ex) =>
            {
                CotcException cotcException = (CotcException)ex;
                Utility.LogError("Failed: " + cotcException.ErrorCode + " (" + cotcException.HttpStatusCode + ")");
                if (cbk != null)
                    cbk(false);
            }).Done((result) =>
            {
                try
                {
                    if (mLootQuestConfig != null)
                        mLootQuestConfig = null;

                    mLootQuestConfig = Bundle.FromJson((string)result["result"][CotCGameKeysStorage.LOOT_QUEST_CONFIG]);

                    if (cbk != null)
                        cbk(true);
                }
                catch (Exception e)
                {
                    GameManager.Instance.WaitForConnection();
                    Utility.LogError("Error :" + e.Message);

                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get mLootQuestConfig", e.Message, e.StackTrace);
                    if (cbk != null)
                        cbk(false);
                }
            });
        }

        /// <summary>
        /// Confirmation dialog on the shared popup. The right button (text B) only closes it; the
        /// left button (text A) calls IncreaseChest, whose result reaches OnIncreaseCalled.
        /// </summary>
        public void OpenPopupIncreaseChest()
        {
            PopupGeneral popupScript = (MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL)) as PopupGeneral;

            popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Increase_Warning_Title");
            popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Increase_Warning_Body");

            popupScript.buttonRight.gameObject.SetActive(true);
            popupScript.buttonLeft.gameObject.SetActive(true);
            popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Increase_Warning_Button_B");
            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Increase_Warning_Button_A");
            popupScript.SetCallbackRight(() =>
            {
                MenuManager.Instance.HidePopup(popupScript);
            });
            popupScript.SetCallbackLeft(this.IncreaseChest);
            MenuManager.Instance.ShowPopup(popupScript, true);

        }
        void IncreaseChest()
        {
            Singleton<PersistentDatasManager>.Instance.IncreaseChest(OnIncreaseCalled);
        }
        /// <summary>
        /// Same dialog as OpenPopupIncreaseChest with barrack texts, leading to
        /// PersistentDatasManager.IncreaseBarrack.
        /// </summary>
        public void OpenPopupIncreaseBarrack()
        {
            PopupGeneral popupScript = (MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL)) as PopupGeneral;

            popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Increase_Warning_Title");
            popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Increase_Warning_Body");

            popupScript.buttonRight.gameObject.SetActive(true);
            popupScript.buttonLeft.gameObject.SetActive(true);
            popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Increase_Warning_Button_B");
            popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Increase_Warning_Button_A");
            popupScript.SetCallbackRight(() =>
            {
                MenuManager.Instance.HidePopup(popupScript);
            });
            popupScript.SetCallbackLeft(this.IncreaseBarrack);
            MenuManager.Instance.ShowPopup(popupScript, true);
        }
        void IncreaseBarrack()
        {
            Singleton<PersistentDatasManager>.Instance.IncreaseBarrack(OnIncreaseCalled);
        }
        /// <summary>
        /// Shared result handler for both increases. Success refreshes the current menu content and
        /// hides the popup. Failure reuses the same POPUP_GENERAL instance as a connection-problem
        /// message whose button only hides it.
        /// </summary>
        private void OnIncreaseCalled(bool isSuccess)
        {
            if (isSuccess)
            {
                MenuManager.Instance.UpdateContent();
                MenuManager.Instance.HidePopup();
            }
            else
            {
                PopupGeneral popupScript = (MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL)) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Body");

                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Button");
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });
                MenuManager.Instance.ShowPopup(popupScript, true);
            }
        }
        /// <summary>
        /// Maps a server state code to a blocking popup and returns false; any other code returns
        /// true so the caller goes on. Each handled code hides the loading sprite and the close
        /// button, and all but 518 also stop the resource load queue. LoadDatas calls this with the
        /// reply's "code" field.
        /// </summary>
        public bool CheckGameState(int code)
        {
            // 515 shows the Game_Update texts, and its button opens the store page; no callback
            // here hides this popup.
            if (code == 515)
            {
                MenuManager.Instance.HideLoadingSprite();
                PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Game_Update_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Game_Update_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Game_Update_Button");
                popupScript.closeButton.gameObject.SetActive(false);

                popupScript.SetCallbackLeft(() => { CotCManager.Instance.GoStorePage(); });


                MenuManager.Instance.ShowPopup(popupScript, true);

                ResourceManager.Instance.StopLoadFunctionQueue();

                return false;
            }
            else if (code == 514)
            {

                // 514 shows the maintenance texts, and OK calls ResourceManager.ForceReload.
                MenuManager.Instance.HideLoadingSprite();

                PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Game_UnderMaintenance_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Game_UnderMaintenance_Body");

                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.closeButton.gameObject.SetActive(false);
                popupScript.SetCallbackLeft(() => { ResourceManager.Instance.ForceReload(); });


                MenuManager.Instance.ShowPopup(popupScript, true);
                ResourceManager.Instance.StopLoadFunctionQueue();

                return false;
            }
            else if (code == 404)
            {
                // 404 shows the user-inactivate texts, and OK reloads the same way as 514.
                MenuManager.Instance.HideLoadingSprite();
                PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Game_UserInactivate_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Game_UserInactivate_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.closeButton.gameObject.SetActive(false);
                popupScript.SetCallbackLeft(() => { ResourceManager.Instance.ForceReload(); });

                MenuManager.Instance.ShowPopup(popupScript, true);
                ResourceManager.Instance.StopLoadFunctionQueue();
                return false;
            }
            else if (code == 518)
            {
                // 518 is the only handled code whose button just hides the popup, and it leaves
                // the load queue running.
                MenuManager.Instance.HideLoadingSprite();
                PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/TeamCostOver_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/TeamCostOver_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.closeButton.gameObject.SetActive(false);
                popupScript.SetCallbackLeft(() =>
                {
                    MenuManager.Instance.HidePopup(popupScript);
                });

                MenuManager.Instance.ShowPopup(popupScript, true);

                return false;
            }
            else if (code == 519)
            {
                // For 519, both OK and close request a new anti-cheat token and then call
                // ForceReload, whatever the success value is. The close button is hidden, but its
                // callback is set as well.
                Utility.LogError("BAD TOKEN");

                MenuManager.Instance.HideLoadingSprite();
                PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/BadToken_Title");
                popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/BadToken_Body");
                popupScript.buttonRight.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.closeButton.gameObject.SetActive(false);
                popupScript.SetCallbackLeft(() =>
                {
                    Singleton<AntiCheatManager>.Instance.GetNewToken((success) =>
                    {
                        ResourceManager.Instance.ForceReload();
                    
                    });
                   
                });

                popupScript.SetCallbackClose(() =>
                {
                    Singleton<AntiCheatManager>.Instance.GetNewToken((success) =>
                    {
                        ResourceManager.Instance.ForceReload();

                    });
                });
                
                MenuManager.Instance.ShowPopup(popupScript, true);

                ResourceManager.Instance.StopLoadFunctionQueue();
                return false;
            }
            // Any other code, 200 included, lets the caller continue.
            return true;
        }
        /// <summary>
        /// Menu nameIDs on which a sync may start or continue, filled in Awake. The field
        /// initializer runs before Awake, so the list exists when Awake adds to it.
        /// </summary>
        public List<string> allowSynchOnPage = new List<string>();
        /// <summary>
        /// Coroutine that spreads the refresh reply over the game's managers. Steps run in a fixed
        /// order, most followed by a yield null, so parsing spans several frames. The first failing
        /// step calls cbk(false) and stops, leaving earlier steps applied. Reaching the end updates
        /// mServerTime from "currentTime" and calls cbk(true); cbk may be null.
        /// </summary>
        public IEnumerator LoadDatas(Bundle _datas, Callback_OperationDone cbk)
        {
            // CheckGameState shows the matching popup itself, so only the callback is needed here.
            if (_datas.Has("code") && !CheckGameState((int)_datas["code"]))
            {
                if (cbk != null)
                    cbk(false);
                yield break;
            }

            // User properties are loaded on demand and polled every frame. The callback may come
            // in a later frame, so stopLoading carries a failure out of the lambda, which has
            // already called cbk(false).
            if (PersistentDatasManager.Instance.mUserProperties == null)
            {
                bool waitUserProperties = true;
                bool stopLoading = false;
                PersistentDatasManager.Instance.loadUserProperties((success) =>
                {
                    if (!success)
                    {
                        stopLoading = true;
                        if (cbk != null)
                            cbk(false);

                    }
                    waitUserProperties = false;
                });
                while (waitUserProperties)
                {
                    yield return null;
                }
                if (stopLoading)
                    yield break;
            }

                // USER_DATAS is optional, while the next setters read their keys without a Has
                // check.
                if (_datas["fs"].Has(CotCUserKeysStorage.USER_DATAS) && !PersistentDatasManager.Instance.SetUserDatas(_datas["fs"][CotCUserKeysStorage.USER_DATAS]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

            

                //----------------PARSE----------------
                if (!PersistentDatasManager.Instance.SetUserTeams(_datas["fs"][CotCUserKeysStorage.TEAMS]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (!PersistentDatasManager.Instance.SetUserBalance(_datas["balance"]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (!PersistentDatasManager.Instance.SetUserProperties(_datas["properties"]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;
                if (!PersistentDatasManager.Instance.SetUserMercenaries(_datas["fs"][CotCUserKeysStorage.MERCENARIES]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (!PersistentDatasManager.Instance.SetUserWeapons(_datas["fs"][CotCUserKeysStorage.WEAPONS]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (_datas["fs"].Has(CotCUserKeysStorage.CONTEXTUAL_TUTOS_SEEN) && !TutorialManager.Instance.SetContextualTutoSeen(_datas["fs"][CotCUserKeysStorage.CONTEXTUAL_TUTOS_SEEN]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;
                if (_datas["fs"].Has(CotCUserKeysStorage.FRIENDS_DAILY_FIGHT) && !AlliesManager.Instance.SetFriendsDailyFight(_datas["fs"][CotCUserKeysStorage.FRIENDS_DAILY_FIGHT]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (!QuestManager.Instance.SetQuests(Bundle.FromJson(_datas["fs"][CotCUserKeysStorage.USER_QUEST])))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;
                // Rebuilds the current quests as 10 groups of 5 entries, read from keys made of
                // prefix + i + "_" + x; for i = 2 and x = 3 the key is USER_ACTUAL_QUEST followed
                // by "2_3". Backslashes are removed before each string is parsed as JSON, and each
                // group is wrapped in an object under "actualQuests" or "actualQuestLoots".
                Bundle actualQuests = Bundle.CreateArray();
                Bundle actualQuestsLoots = Bundle.CreateArray();
                for (int i = 0; i < 10; i++)
                {
                    Bundle questsByLocal = Bundle.CreateObject();
                    questsByLocal["actualQuests"] = Bundle.CreateArray();
                    Bundle questsLootsByLocal = Bundle.CreateObject();
                    questsLootsByLocal["actualQuestLoots"] = Bundle.CreateArray();
                    for (int x = 0; x < 5; x++)
                    {
                        questsByLocal["actualQuests"].Add(Bundle.FromJson(_datas["fs"][CotCUserKeysStorage.USER_ACTUAL_QUEST + "" + i + "_" + x].AsString(null).Replace("\\", "")));
                        questsLootsByLocal["actualQuestLoots"].Add(Bundle.FromJson(_datas["fs"][CotCUserKeysStorage.USER_ACTUAL_QUEST_LOOTS + "" + i + "_" + x].AsString(null).Replace("\\", "")));
                    }
                    actualQuests.Add(questsByLocal);
                    actualQuestsLoots.Add(questsLootsByLocal);
                }

                if (!QuestManager.Instance.SetActualQuests(actualQuests))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;
                if (!QuestManager.Instance.SetActualQuestsLoots(actualQuestsLoots))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                // Daily login success, castle battle config and castle battle fight description
                // are required steps in this order; a false from any of them ends loading.
                if(!EventManager.Instance.SetDailyLoginSuccess(_datas["fs"][CotCUserKeysStorage.USER_DAILY_LOGIN_SUCCESS]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;

                if (!CastleBattleManager.Instance.SetCastleBattleConfig(_datas["fs"][CotCUserKeysStorage.USER_CASTLE_BATTLE_CONFIG]))
                {
                    if (cbk != null)
                        cbk(false);
                    yield break;
                }
                yield return null;
                // Stored directly, without a success check.
                CastleBattleManager.Instance.mLostLifeTimer = _datas["fs"][CotCUserKeysStorage.USER_LOST_LIFE_DATE].AsLong();

                if (!CastleBattleManager.Instance.SetCastleBattleFightDescription(_datas["fs"][CotCUserKeysStorage.USER_CASTLE_BATTLE_FIGHT]))
                {
                    if (cbk != null)
                        cbk(false);

                    yield break;
                }
                yield return null;


                // Optional keys; the extra yield runs only when the key is present.
                if (_datas["fs"].Has(CotCUserKeysStorage.QUEST_EMERALD_CAP))
                {
                    Singleton<PersistentDatasManager>.Instance.mQuestEmeraldCap = _datas["fs"][CotCUserKeysStorage.QUEST_EMERALD_CAP];
                    yield return null;
                }

                if (_datas["fs"].Has(CotCUserKeysStorage.ACHVTS_UNLOCKED))
                {
                    Singleton<PersistentDatasManager>.Instance.mAchvtsUnlocked = _datas["fs"][CotCUserKeysStorage.ACHVTS_UNLOCKED];
                    yield return null;
                }

            
                // Event and Game KVs 
                try
                {
                    // Inbox
                    if (_datas.Has("inbox"))
                    {
                        // From here to the catch, any exception, including the two explicit throws
                        // below, is logged and reported; it then clears synchFunction, unlocks the
                        // menu and calls cbk(false).
                        Singleton<PersistentDatasManager>.Instance.mUserInbox = _datas["inbox"]["inbox"]["messages"].AsArray();
                    }

                    // Castle battle ended rewards 
                    if (_datas.Has("castle_battle_ended_rewards"))
                    {
                        // Most event fields are cleared and reassigned only when their key is
                        // present, so an absent key keeps the previous value. hero_pack_featuring
                        // is the exception: it is set to null when absent.
                        CastleBattleManager.Instance.mCastleBattleEndedRewards = null;
                        CastleBattleManager.Instance.mCastleBattleEndedRewards = _datas["castle_battle_ended_rewards"];
                    }

                    // Score Attack Ended rewards 
                    if (_datas.Has("score_attack_ended_rewards"))
                    {
                        ScoreAttackManager.Instance.mScoreAttackEndedRewards = null;
                        ScoreAttackManager.Instance.mScoreAttackEndedRewards = _datas["score_attack_ended_rewards"];
                    }

                    // Tower Gates Ended rewards 
                    if (_datas.Has("tower_gates_ended_rewards"))
                    {
                        TowerGatesManager.Instance.mTowerGatesEndedRewards = null;
                        TowerGatesManager.Instance.mTowerGatesEndedRewards = _datas["tower_gates_ended_rewards"];
                    }

                    if (_datas.Has("daily_rush"))
                    {
                        // Typed LitJson parse of the reply's JSON text; the int and long importers
                        // registered in Awake apply here.
                        EventManager.Instance.mDailyRush = JsonMapper.ToObject<List<EventManager.DailyRush>>(_datas["daily_rush"].ToJson());
                    }

                    if (_datas.Has("daily_login"))
                    {
                        EventManager.Instance.mDailyLogin = null;
                        EventManager.Instance.mDailyLogin = _datas["daily_login"]["daily_login"];
                    }

                    if (_datas.Has("weapon_featured"))
                    {
                        EventManager.Instance.mWeaponFeatured = null;
                        if (_datas["weapon_featured"].Has("weapon_featured") && _datas["weapon_featured"]["weapon_featured"] != null)
                        {
                            EventManager.Instance.mWeaponFeatured = _datas["weapon_featured"]["weapon_featured"];
                            // When the featured-weapon event id differs from the stored one, both
                            // chest timestamps are reset to the current UTC Unix time and the new
                            // id is saved. Example: stored id 7 and event id 8 reset the timers
                            // and store 8.
                            if (PersistentDatasManager.Instance.userDatas["weapon_featured_id"].AsInt() != EventManager.Instance.mWeaponFeatured["event_id"].AsInt())
                            {
                                PersistentDatasManager.Instance.userDatas["lastTimeOpen_wood_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                                PersistentDatasManager.Instance.userDatas["lastTimeOpen_gold_chest"] = Utility.ToUnixTime(DateTime.UtcNow);
                                PersistentDatasManager.Instance.userDatas["weapon_featured_id"] = EventManager.Instance.mWeaponFeatured["event_id"].AsInt();
                                PersistentDatasManager.Instance.SaveUserDatas();
                            }
                        }
                    }

                    if (_datas.Has("hero_pack_featuring"))
                    {

                        string yololo = _datas["hero_pack_featuring"].ToJson();
                        EventManager.Instance.mHeroPackFeatured = null;
                        EventManager.Instance.mHeroPackFeatured = JsonMapper.ToObject<EventManager.HeroPackFeatured>(yololo);
                    }
                    else
                        EventManager.Instance.mHeroPackFeatured = null;

                    if (_datas.Has("hero_day"))
                    {
                        string yolooh = _datas["hero_day"].ToJson();
                        EventManager.Instance.mHeroDay = null;
                        EventManager.Instance.mHeroDay = JsonMapper.ToObject<EventManager.HeroDay>(yolooh);
                    }
                    if (_datas.Has("special_shop"))
                    {
                        EventManager.Instance.mSpecialsShop = null;
                        if (_datas["special_shop"].Has("specials") && _datas["special_shop"]["specials"] != null)
                        {
                            EventManager.Instance.mSpecialsShop = _datas["special_shop"]["specials"];
                        }
                    }
                // A false from SetAlliesFriendship is turned into an exception so it takes the
                // catch path.
                if (_datas.Has("allies_friendship") && !AlliesManager.Instance.SetAlliesFriendship(_datas["allies_friendship"]))
                {
                    throw new Exception("failed parse allies_friendship");
                }

                if (_datas.Has("starter_promo"))
                    {
                        EventManager.Instance.mStarterPackPromo = null;
                        if (_datas["starter_promo"].Has("starter_pack"))
                        {
                            EventManager.Instance.mStarterPackPromo = _datas["starter_promo"]["starter_pack"];
                        }
                    }

                    if (_datas.Has("no_potions_quests"))
                    {
                        EventManager.Instance.mNoPotionsQuests = null;
                        if (_datas["no_potions_quests"].Has("no_potions_quests") && _datas["no_potions_quests"]["no_potions_quests"] != null)
                        {
                            EventManager.Instance.mNoPotionsQuests = _datas["no_potions_quests"]["no_potions_quests"];
                        }
                    }

                    // Castle Battle
                    //blocage tant que pas le vrai ID
                    if (_datas.Has("indexation_castle_battle") && _datas["indexation_castle_battle"] == false)
                    {
                        // An explicit false for indexation_castle_battle ends loading with
                        // cbk(false), and the keys handled after this point are not applied.
                        if (cbk != null)
                            cbk(false);

                        yield break;
                    }


                    if (_datas.Has("castle_battle"))
                    {
                        EventManager.Instance.mCastleBattle = _datas["castle_battle"];
                        // A cb_id of 0 is stored as null, which CheckEventsReward treats as no
                        // castle battle.
                        if (EventManager.Instance.mCastleBattle["cb_id"] == 0)
                        {
                            EventManager.Instance.mCastleBattle = null;
                        }
                    }

                    // Tower Gates & Score Attack
                    if (_datas.Has("tower_gates"))
                    {
                        // Event and config are taken only when the event key is present and the
                        // inner code is 200; any other reply clears both.
                        if (_datas["tower_gates"].Has("tower_gates_event") && _datas["tower_gates"]["code"] == 200)
                        {
                            TowerGatesManager.Instance.mTowerGatesEvent = _datas["tower_gates"]["tower_gates_event"];
                            TowerGatesManager.Instance.mTowerGatesConfig = _datas["tower_gates"]["tower_gates_config"];
                        }
                        else
                        {
                            TowerGatesManager.Instance.mTowerGatesEvent = null;
                            TowerGatesManager.Instance.mTowerGatesConfig = null;
                        }
                    }

                    if (_datas.Has("score_attack"))
                    {
                        if (_datas["score_attack"].Has("score_attack_event") && _datas["score_attack"]["code"] == 200)
                        {
                            ScoreAttackManager.Instance.mScoreAttackEvent = _datas["score_attack"]["score_attack_event"];
                            ScoreAttackManager.Instance.mScoreAttackConfig = _datas["score_attack"]["score_attack_config"];
                        }
                        else
                        {
                            ScoreAttackManager.Instance.mScoreAttackEvent = null;
                            ScoreAttackManager.Instance.mScoreAttackConfig = null;
                        }
                    }


                    
                    if (_datas.Has("quest_drop"))
                    {
                        EventManager.Instance.mQuestDropEvent = null;
                        if (_datas["quest_drop"].Has("quest_drop_event") && _datas["quest_drop"]["quest_drop_event"] != null)
                        {
                            EventManager.Instance.mQuestDropEvent = _datas["quest_drop"]["quest_drop_event"];
                        }
                    }
                    if (_datas.Has("emerald_drop"))
                    {
                        EventManager.Instance.mEmeraldDropEvent = null;
                        if (_datas["emerald_drop"].Has("emerald_drop") && _datas["emerald_drop"]["emerald_drop"] != null)
                        {
                            EventManager.Instance.mEmeraldDropEvent = _datas["emerald_drop"]["emerald_drop"];
                        }
                    }
                    if (_datas.Has("gold_gacha"))
                    {
                        EventManager.Instance.mGoldGachaEvent = null;
                        if (_datas["gold_gacha"].Has("gold_gacha") && _datas["gold_gacha"]["gold_gacha"] != null)
                        {
                            EventManager.Instance.mGoldGachaEvent = _datas["gold_gacha"]["gold_gacha"];
                        }
                    }

                    if (_datas.Has("raid_boss_ended_rewards"))
                    {
                        RaidBossManager.Instance.mRaidBossEndedRewards = null;
                        RaidBossManager.Instance.mRaidBossEndedRewards = _datas["raid_boss_ended_rewards"];
                    }

                    //Raid Boss
                    if (_datas.Has("raid_boss"))
                    {
                        // All three raid fields are cleared first and set together only when the
                        // event carries a raid_id.
                        RaidBossManager.Instance.mRaidBossEvent = null;
                        RaidBossManager.Instance.mRaidBossConfig = null;
                        RaidBossManager.Instance.mRaidBossSharingPoints = null;
                        if (_datas["raid_boss"].Has("raid_boss_event") && _datas["raid_boss"]["raid_boss_event"].Has("raid_id"))
                        {
                            RaidBossManager.Instance.mRaidBossEvent = _datas["raid_boss"]["raid_boss_event"];
                            RaidBossManager.Instance.mRaidBossConfig = _datas["raid_boss"]["raid_boss_config"];
                            RaidBossManager.Instance.mRaidBossSharingPoints = _datas["raid_boss"]["sharing_points"];
                        }
                    }

                // Same pattern as allies_friendship: a parse failure becomes an exception.
                if (_datas.Has("raid_allies") && !Singleton<RaidBossManager>.Instance.SetRaidBossAllies(_datas["raid_allies"]))
                {
                    throw new Exception("parse raid_allies failed");
                }

                if (_datas.Has("power_warps"))
                {
                    EventManager.Instance.mPowerWarpsEvent = null;
                    if (_datas["power_warps"].Has("power_warps") && _datas["power_warps"]["power_warps"] != null)
                    {
                        EventManager.Instance.mPowerWarpsEvent = _datas["power_warps"]["power_warps"];
                    }
                }
                    if (_datas.Has("weapon_xp_boost"))
                    {
                        EventManager.Instance.mWeaponXpBoostEvent = null;
                        if (_datas["weapon_xp_boost"].Has("weapon_xp_boost") && _datas["weapon_xp_boost"]["weapon_xp_boost"] != null)
                        {
                            EventManager.Instance.mWeaponXpBoostEvent = _datas["weapon_xp_boost"]["weapon_xp_boost"];
                        }
                    }

                    if (_datas.Has("super_quest"))
                    {
                        EventManager.Instance.mSuperQuestEvent = null;
                        if (_datas["super_quest"].Has("super_quest") && _datas["super_quest"]["super_quest"] != null)
                        {
                            EventManager.Instance.mSuperQuestEvent = _datas["super_quest"]["super_quest"];
                        }
                    }
                }
                catch (Exception e)
                {
                    // After cbk(false), the StartLoadDatas callback repeats the unlock, hides the
                    // loading sprite and clears synchFunction again.
                    Utility.LogError("Error " + e.Message);
                    Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Parse Refresh Game Datas", "Parse Error " + e.Message, e.StackTrace);
                    synchFunction = null;
                    MenuManager.Instance.UnlockMenu();
                    if (cbk != null)
                        cbk(false);

                    yield break;


                }

                if (_datas.Has("game_kvs"))
                {

                    // game_kvs values arrive as JSON strings and are parsed here. Characters,
                    // weapons, passive skills and skills can stop the load; the remaining keys are
                    // applied without checks.
                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.POINT_BOOST_EVENT))
                    {
                        EventManager.Instance.mPointBoostEvent = null;
                        EventManager.Instance.mPointBoostEvent = Bundle.FromJson((string)_datas["game_kvs"][CotCGameKeysStorage.POINT_BOOST_EVENT]);
                    }
                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.SPEED_QUEST))
                    {
                        EventManager.Instance.mSpeedBonusQuest = Bundle.FromJson((string)_datas["game_kvs"][CotCGameKeysStorage.SPEED_QUEST]);
                    }

                    //fs
                    if (_datas["game_kvs"].Has(CotCUserKeysStorage.CHARACTERS) && !CharacterManager.Instance.SetCharacters(_datas["game_kvs"][CotCUserKeysStorage.CHARACTERS]))
                    {
                        if (cbk != null)
                            cbk(false);

                        yield break;
                    }
                    yield return null;

                    if (_datas["game_kvs"].Has(CotCUserKeysStorage.WEAPONS) && !WeaponsManager.Instance.SetWeapons(_datas["game_kvs"][CotCUserKeysStorage.WEAPONS]))
                    {
                        if (cbk != null)
                            cbk(false);

                        yield break;
                    }
                    yield return null;

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.SKILLS_PASSIVE) && !WeaponsManager.Instance.SetPassiveSkills(_datas["game_kvs"][CotCGameKeysStorage.SKILLS_PASSIVE]))
                    {
                        if (cbk != null)
                            cbk(false);

                        yield break;
                    }
                    yield return null;

                    // SetSkills shows the connection popup itself when it fails.
                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.SKILLS) && !SetSkills(_datas["game_kvs"][CotCGameKeysStorage.SKILLS]))
                    {
                        if (cbk != null)
                            cbk(false);

                        yield break;
                    }

                    // AsInt is given 12 as its default.
                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.TIME_BATTLE_POINT))
                        mTimeForBattlePoint = _datas["game_kvs"][CotCGameKeysStorage.TIME_BATTLE_POINT].AsInt(12);

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.EXPENSES))
                        mGameExpenses = JsonMapper.ToObject((string)_datas["game_kvs"][CotCGameKeysStorage.EXPENSES]);

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.LOOT_QUEST_CONFIG))
                        mLootQuestConfig = Bundle.FromJson((string)_datas["game_kvs"][CotCGameKeysStorage.LOOT_QUEST_CONFIG]);

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.CASTLE_BATTLE_REWARDS))
                        CastleBattleManager.Instance.SetRewardsConfiguration((string)_datas["game_kvs"][CotCGameKeysStorage.CASTLE_BATTLE_REWARDS]);

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.CASTLE_BATTLE_MATCH_MAKING_PARAMS))
                        CastleBattleManager.Instance.SetMatchMakingConfiguration((string)_datas["game_kvs"][CotCGameKeysStorage.CASTLE_BATTLE_MATCH_MAKING_PARAMS]);

                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.TOWER_GATES_REWARDS))
                        TowerGatesManager.Instance.SetRewardsConfiguration((string)_datas["game_kvs"][CotCGameKeysStorage.TOWER_GATES_REWARDS]);


                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.RED_TONIC_CONFIG))
                    {
                        // Only integer values are copied into redTonicData, so missing keys or
                        // non-integer values keep the previous multipliers. Example:
                        // {"mercAtkMultiplier":2,"mercHpMultiplier":1.5} sets the attack
                        // multiplier to 2 and leaves the HP multiplier unchanged.
                        JsonData redTonic = JsonMapper.ToObject((string)_datas["game_kvs"][CotCGameKeysStorage.RED_TONIC_CONFIG]);
                        string key = "mercAtkMultiplier";
                        if (redTonic.Keys.Contains(key) && redTonic[key].IsInt)
                        {
                            QuestManager.Instance.redTonicData.mercAtkMultiplier = (int)redTonic[key];
                        }
                        key = "mercHpMultiplier";
                        if (redTonic.Keys.Contains(key) && redTonic[key].IsInt)
                        {
                            QuestManager.Instance.redTonicData.mercHpMultiplier = (int)redTonic[key];
                        }
                        key = "mercXPMultiplier";
                        if (redTonic.Keys.Contains(key) && redTonic[key].IsInt)
                        {
                            QuestManager.Instance.redTonicData.mercXPMultiplier = (int)redTonic[key];
                        }
                        key = "playerXPMultiplier";
                        if (redTonic.Keys.Contains(key) && redTonic[key].IsInt)
                        {
                            QuestManager.Instance.redTonicData.playerXPMultiplier = (int)redTonic[key];
                        }
                    }
                

                    // AsInt is given 1000 as its default.
                    if (_datas["game_kvs"].Has(CotCGameKeysStorage.MAX_INBOX))
                        Utility.maxInbox = _datas["game_kvs"][CotCGameKeysStorage.MAX_INBOX].AsInt(1000);
                }
                // Syncs the local clock. StartLoadDatas then records this value as
                // lastServerSynch, and Update keeps counting from it.
                if (_datas.Has("currentTime"))
                    GameManager.Instance.mServerTime = _datas["currentTime"];


                if (cbk != null)
                    cbk(true);
            
        }
        /// <summary>
        /// Called by AntiCheatManager on repeated clicks, as hooked in Start. Only the left button
        /// stays visible; pressing it plays a video for the CheatPlacement zone and hides the popup
        /// in the video callback, whatever the success value is.
        /// </summary>
        public void HandleOnClickRepeaterDetection()
        {

                PopupGeneral popupScript = Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;

                popupScript.SetInfos(
                    LocalizationManager.GetTermTranslation("PopUps/CHEAT_CLICK_TITLE"),
                LocalizationManager.GetTermTranslation("PopUps/CHEAT_CLICK_BODY"),
                    LocalizationManager.GetTermTranslation("UI/BTN_OK"),
                    "NO"

                );
                popupScript.buttonRight.gameObject.SetActive(false);
                // The close button is hidden, though a close callback with the same
                // video-then-hide behaviour is still set below.
                popupScript.closeButton.gameObject.SetActive(false);
                popupScript.buttonLeft.gameObject.SetActive(true);
                popupScript.SetCallbackLeft(() => {

                    AdsManager.Instance.PlayAVideo(AdsManager.eZoneName.CheatPlacement, (success) =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);

                    });
                });
                popupScript.SetCallbackClose(() =>
                {
                    AdsManager.Instance.PlayAVideo(AdsManager.eZoneName.CheatPlacement, (success) =>
                    {
                        Singleton<MenuManager>.Instance.HidePopup(popupScript);

                    });
                });
                Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
            
        }
    }
}
