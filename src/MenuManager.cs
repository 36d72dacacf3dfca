/*
 * Singleton that runs the game's UI navigation. It keeps a registry of Menu components and tracks
 * five slots: the current menu, header, footer, notification and a stack of popups. Every swap
 * goes through the OpenPanelDeleyed coroutine, which plays the outgoing panel's close animation
 * and then the incoming panel's open animation. Menus whose class names are listed in
 * menuSceneToLoad live in their own scenes: the Show methods load such a scene additively first,
 * then look its menu up by nameID, so the scene's Menu must have called RegisterMenu by then.
 * LockMenu and UnlockMenu bracket transitions so panels take no input while they animate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityStandardAssets.ImageEffects;

namespace BraneBex
{

    public class MenuManager : Singleton<MenuManager>
    {
        public const string pickStarterScene = "Page_TUTORIAL_PICK_STARTER";
        public const string principalScene = "principale";
        public const string firstloadingScene = "firstLoading";

        public const string evoScene = "Page_EVOLVE_CONFIRM_2";
        public const string packDrawScene = "Page_PACKDRAW";
        public const string fightScene = "Page_FIGHT";
        public const string fusionScene = "Page_FUSION";
        public const string homeScene = "Page_HOME";
        public const string inboxScene = "Page_INBOX";
        public const string battleScene = "Page_BATTLE";
        public const string battleDefeatedScene = "Page_BATTLE_DEFEATED";
        public const string battleVictoryScene = "Page_BATTLE_VICTORY";
        public const string diamaddScene = "Page_DIAMADD";
        public const string questFightScene = "Page_QUEST";
        public const string menuScene = "Page_MENU";
        public const string popupHelpTutoScene = "Popup_HELP_TUTORIAL";
        public const string helpScene = "Page_HELP";
        public const string popupBattleEventScene = "Popup_BATTLE_EVENT";
        public const string popupWeaponFeaturedScene = "Popup_WEAPON_FEATURED";
        public const string popupStarterScene = "Popup_STARTER";
        public const string popupBattleEndScene = "Popup_BATTLE_END_REWARDS";
        public const string profilScene = "Page_PROFIL";
        public const string popupFusionConfirm = "Popup_Fusion_Confirm";

		/// <summary>
		/// Filled in the Inspector. Start turns each entry into a key of menuSceneMapping. An empty
		/// entry and a repeated entry both fail the same check there and are logged as already
		/// mapped.
		/// </summary>
		[Tooltip ("Register menu contains in unity scene: [namespace.class] ex: BraneBex.ScoreAttackMain")]
		public string[] menuSceneToLoad;


		/// <summary>
		/// Known menu names. Awake seeds menuDependencies with every entry at zero. The static
		/// properties below return fixed positions in this array, counted from zero, so inserting
		/// or removing an entry before a position changes what those properties return.
		/// </summary>
		private static string[] 	MyEnum = new string[]{"StartMenu",
		"FactionMenu",
		"StartMenuFactionDesc",
		"HomeScreen",
		"QuestListingScreen",
		"QuestFightScreen",
		"BarrackScreen",
		"CastleBattleScreen",
		"CastleBattleFightScreen",
		"ItemListScreen",
		"ItemDetailsScreen",
		"ForgeScreen",
		"CharactersListScreen",
		"CharacterDetailsScreen",
		"TeamScreen",
		"SellScreen",
		"BuyScreen",
		"HeroPackBuyScreen",
		"Header",
		"Footer",
		"FooterTeam",
		"FooterTeamCharacterList",
		"PopupSpecScreen",
		"PopupFilterScreen",
		"CheckFileScreen",
		"PopupHealMercenary",
		"PopupRewardsDebug",
		"PopupConnectionLost",
		"PopupDebugFusion",
		"PopupProfil",
		"PopupDailyLogin",
		"PopupCastleBattle",
		"PopupCastleBattleRewards",
		"PopupCastleBattleEndRewards",
		"AlliesMenu",
		"FriendsMenu",
		"AlliesPendingMenu",
		"AchievementsMenu",
		"LeaderboardScreen",
		"PopupSearchAlly",
		"CharBoxMenu",
		"CharacterEvolveConfirm",
		"CharactersListEvolve",
		"CharactersListSell",
		"WeaponsListSell",
		"WeaponsBoxMenu",
        "ChapterDescriptionMenu",
        "POPUP_CONFIRM_START_MISSION",
		"CharactersListSelect",
		"POPUP_CHARACTERS_FILTER",
		"POPUP_WEAPONS_FILTER",
		"WEAPONS_LIST_FUSION_MENU",
		"WEAPONS_LIST_SELECT_MENU",
		"POPUP_MISSION_RESULT",
		"POPUP_MISSION_REWARDS",
		"POPUP_GENERAL",
		"POPUP_CASTLE_BATTLE_RESULT",
		"CASTLE_BATTLE_REWARDS_LIST",
		"ACHIEVEMENTS_SUB_MENU",
		"ACHIEVEMENT_REWARDS_MENU",
		"POPUP_DAILY_LOGIN_DETAILS",
		"INBOX_MENU_LIST",
		"POPUP_INBOX_FILTER",
		"FIGHT_MENU",
		"PACK_DRAW_ANIM",
		 "POPUP_QUEST_ENDED",
		"PAGE_MENU",
		"OPTIONS_MENU",
		"ACCOUNT_MENU",
		"BUY_DIAMONDS",
		 "LOGIN_MENU",
		"LOGIN_EMAIL_MENU",
		"POPUP_EVAL",
		"ACHIEVEMENTS_FILTER_POPUP",
         "POPUP_FULL_WEAPON",
        "POPUP_CASTLE_BATTLE_DEFEATED",
        "POPUP_FUSION_CONFIRM",
        "POPUP_CONFIRM_BATTLE",
		"POPUP_PACK_DETAILS",
        "PAGE_HELP" ,
        "PAGE_HELP_ARENA" ,
        "PAGE_HELP_QUICK" ,
        "PAGE_HELP_THINGS" ,
        "PAGE_HELP_TIPS" ,
        "POPUP_HELP" ,
        "POPUP_CLAIM" ,
        "POPUP_DAILY_RUSH" ,
        "POPUP_WEAPON_FEATURED" ,
        "CHARACTERS_ARCHIVE_LIST_MENU" ,
        "POPUP_CASTLE_BATTLE_PARTICIPATION_REWARDS" ,
        "POPUP_HELP_TUTORIAL" ,
        "TUTO_PICK_STARTER",
		"POPUP_LEGALS",
		"PAGE_LEGALS",
		"POPUP_SUPPORT",
		"POPUP_REFERRAL",
		"POPUP_RECOVER",
		"POPUP_STARTER",
		"POPUP_TO_NEXT_LEVEL",
		"POPUP_POINT_BOOST"
		};

		/// <summary>
		/// MyEnum[4] is "QuestListingScreen".
		/// </summary>
		public static string QUEST_LIST_MENU {
			get { 
				return MyEnum [4];
			}
		}

		/// <summary>
		/// The returned value differs from the property name: MyEnum[9] is "ItemListScreen".
		/// </summary>
		public static string WEAPONS_LIST_MENU {
			get { 
				return MyEnum [9];
			}
		}

		/// <summary>
		/// MyEnum[10] is "ItemDetailsScreen".
		/// </summary>
		public static string WEAPONS_DETAILS_MENU {
			get { 
				return MyEnum [10];
			}
		}

		/// <summary>
		/// MyEnum[12] is "CharactersListScreen".
		/// </summary>
		public static string CHARACTERS_LIST_MENU {
			get { 
				return MyEnum [12];
			}
		}

		/// <summary>
		/// MyEnum[13] is "CharacterDetailsScreen".
		/// </summary>
		public static string CHARACTER_DETAILS_MENU {
			get { 
				return MyEnum [13];
			}
		}

		/// <summary>
		/// MyEnum[14] is "TeamScreen".
		/// </summary>
		public static string TEAMS_MENU {
			get { 
				return MyEnum [14];
			}
		}


		/// <summary>
		/// MyEnum[15] is "SellScreen".
		/// </summary>
		public static string SELL_MENU {
			get { 
				return MyEnum [15];
			}
		}

		/// <summary>
		/// MyEnum[16] is "BuyScreen".
		/// </summary>
		public static string BUY_MENU {
			get { 
				return MyEnum [16];
			}
		}

		/// <summary>
		/// MyEnum[18] is "Header".
		/// </summary>
		public static string HEADER {
			get { 
				return MyEnum [18];
			}
		}

		/// <summary>
		/// MyEnum[19] is "Footer".
		/// </summary>
		public static string FOOTER {
			get { 
				return MyEnum [19];
			}
		}

		/// <summary>
		/// MyEnum[42] is "CharactersListEvolve".
		/// </summary>
		public static string CHARACTERS_LIST_EVOLVE {
			get { 
				return MyEnum [42];
			}
		}

		/// <summary>
		/// MyEnum[43] is "CharactersListSell".
		/// </summary>
		public static string CHARACTERS_LIST_SELL {
			get { 
				return MyEnum [43];
			}
		}

		/// <summary>
		/// MyEnum[44] is "WeaponsListSell".
		/// </summary>
		public static string WEAPONS_LIST_SELL {
			get { 
				return MyEnum [44];
			}
		}

		/// <summary>
		/// MyEnum[48] is "CharactersListSelect".
		/// </summary>
		public static string CHARACTERS_LIST_SELECT {
			get { 
				return MyEnum [48];
			}
		}

		/// <summary>
		/// From here on, each property returns the entry spelled the same as its own name, for
		/// example MyEnum[51] is "WEAPONS_LIST_FUSION_MENU".
		/// </summary>
		public static string WEAPONS_LIST_FUSION_MENU {
			get { 
				return MyEnum [51];
			}
		}
		public static string WEAPONS_LIST_SELECT_MENU {
			get { 
				return MyEnum [52];
			}
		}
		public static string POPUP_MISSION_RESULT {
			get { 
				return MyEnum [53];
			}
		}
		public static string POPUP_MISSION_REWARDS {
			get { 
				return MyEnum [54];
			}
		}
		public static string POPUP_GENERAL {
			get { 
				return MyEnum [55];
			}
		}
		public static string POPUP_FULL_WEAPON {
			get { 
				return MyEnum [74];
			}
		}
		/// <summary>
		/// Positions 80 to 83 are the four help sub-pages, which sit right after "PAGE_HELP" at
		/// position 79.
		/// </summary>
		public static string PAGE_HELP_ARENA {
			get { 
				return MyEnum [80];
			}
		}
		public static string PAGE_HELP_QUICK {
			get { 
				return MyEnum [81];
			}
		}
		public static string PAGE_HELP_THINGS {
			get { 
				return MyEnum [82];
			}
		}
		public static string PAGE_HELP_TIPS {
			get { 
				return MyEnum [83];
			}
		}
		public static string POPUP_CLAIM {
			get { 
				return MyEnum [85];
			}
		}
		/// <summary>
		/// MyEnum[88] is "CHARACTERS_ARCHIVE_LIST_MENU".
		/// </summary>
		public static string CHARACTERS_ARCHIVE_LIST_MENU {
			get { 
				return MyEnum [88];
			}
		}


        /// <summary>
        /// Panels shown in each slot. Start shows whichever of these are set in the Inspector.
        /// ShowMenu replaces CurrentMenu only in the completion callback of the transition, so
        /// during a transition it still holds the outgoing menu.
        /// </summary>
        public Menu CurrentMenu;
        public Menu CurrentHeader;
        public Menu CurrentFooter;
        public Popup CurrentPopup;
        public Menu CurrentNotification;

        /// <summary>
        /// nameID of the menu that was current before the last ShowMenu call with a different menu.
        /// ShowLastMenu reopens it. It stays empty until the first switch.
        /// </summary>
        public string LastMenu = string.Empty;

        /// <summary>
        /// Update spins loadingSprite while loadingNode is active. ShowLoadingSprite and
        /// HideLoadingSprite toggle only loadingNode.
        /// </summary>
        public GameObject loadingNode;
        public GameObject loadingSprite;

        /// <summary>
        /// Filled by RegisterCamera. GetCamera searches it by object name.
        /// </summary>
        private List<Camera> cameras = new List<Camera>();
        /// <summary>
        /// Reference count per scene name, seeded in Awake with every MyEnum entry. AddDependencies
        /// loads the scene on the step from 0 to 1. RemoveDependencies unloads it once the count is
        /// zero or below.
        /// </summary>
        private Dictionary<string, int> menuDependencies = new Dictionary<string, int>();

        /// <summary>
        /// Holds the BlurOptimized component of the last registered camera that has one.
        /// BlurMainMenu toggles it.
        /// </summary>
        private BlurOptimized blurEffect;
        public Image BgTop;
        public Image BgBottom;

        /// <summary>
        /// Set in Start to UpdateContentCbk. An operation handed this delegate refreshes the
        /// visible panels when it reports success.
        /// </summary>
        public Callback_OperationDone callbackUpdateContent;

        /// <summary>
        /// Open popups in opening order, newest last. It is created in Awake, so it is null for any
        /// call made before Awake runs. HidePopup with no argument closes the last entry.
        /// </summary>
        private List<Popup> StackPopup;

        /// <summary>
        /// Every Menu passed to RegisterMenu. GetMenu searches it by nameID and returns the first
        /// match.
        /// </summary>
        private List<Menu> register = new List<Menu>();

        /// <summary>
        /// Maps a menu nameID to the scene it lives in, built in Start. A menu listed here is
        /// loaded on demand by the Show methods and unloaded by OpenPanelDeleyed after it closes.
        /// </summary>
        private Dictionary<string, string> menuSceneMapping = new Dictionary<string, string>();

        public override void Awake()
        {
            base.Awake();

            // Dictionary.Add throws on a duplicate key, so MyEnum must not repeat a name. Seeding
            // here is what lets AddDependencies and RemoveDependencies use the indexer without
            // adding keys.
            foreach (var item in MyEnum)
            {
                this.menuDependencies.Add(item, 0);
            }

            StackPopup = new List<Popup>();
        }

        /// <summary>
        /// Replaces the loading objects set in the Inspector. Update and the loading show and hide
        /// methods read these fields on each call, so the swap takes effect at once.
        /// </summary>
        public void SetLoading(GameObject node, GameObject sprite)
        {
            loadingNode = node;
            loadingSprite = sprite;
        }

        /// <summary>
        /// Counts one more user of the named scene. Only the step from 0 to 1 starts an additive
        /// async load, and only if the scene is not already loaded. A name that is not a MyEnum
        /// entry throws KeyNotFoundException, because ++ reads through the indexer before it
        /// writes.
        /// </summary>
        public void AddDependencies(string menuName)
        {
            this.menuDependencies[menuName]++;

            if (this.menuDependencies[menuName] == 1)
            {
                if (!SceneManager.GetSceneByName(menuName).isLoaded)
                {
                    // backgroundLoadingPriority is a global setting, so every later background
                    // load also runs at Low until something changes it.
                    Application.backgroundLoadingPriority = ThreadPriority.Low;
                    SceneManager.LoadSceneAsync(menuName, LoadSceneMode.Additive);
                }
            }
        }

        /// <summary>
        /// Counts one user fewer and unloads a loaded scene once the count is zero or below. The
        /// count can go negative. Example: 1 to 0 unloads, 0 to -1 tries again, and then two
        /// AddDependencies calls (-1 to 0 to 1) are needed before a load starts.
        /// </summary>
        public void RemoveDependencies(string menuName)
        {
            this.menuDependencies[menuName]--;

            if (this.menuDependencies[menuName] <= 0)
            {
                if (SceneManager.GetSceneByName(menuName).isLoaded)
                {
                    SceneManager.UnloadSceneAsync(menuName);
                }
            }
        }

        /// <summary>
        /// Null is ignored. A new menu is added and its GameObject is set active only if
        /// AlwaysActive. If a menu with the same nameID is already registered, the older one is
        /// removed after an error log and the new one takes its place, so the latest registration
        /// wins.
        /// </summary>
        public void RegisterMenu(Menu menu)
        {
            if (menu == null)
            {
                return;
            }

            if (this.GetMenu(menu.nameID) == null)
            {
                this.register.Add(menu);
                menu.gameObject.SetActive(menu.AlwaysActive);
            }
            else
            {
                Utility.LogError("Two menu with same name ID " + menu.nameID);

                this.register.Remove(this.GetMenu(menu.nameID));
                this.register.Add(menu);
                menu.gameObject.SetActive(menu.AlwaysActive);
            }
        }

        /// <summary>
        /// Removes the given menu. Passed null, it instead purges entries whose Unity objects were
        /// destroyed, because UnityEngine.Object's overloaded == reports destroyed objects as equal
        /// to null.
        /// </summary>
        public void UnRegisterMenu(Menu menu)
        {
            if (menu != null)
            {
                this.register.Remove(menu);
            }
            else
            {
                this.register.RemoveAll(Item => Item == null);
            }
        }

        /// <summary>
        /// Empties the whole registry. GetMenu returns null for every name afterwards until menus
        /// register again.
        /// </summary>
        public void UnRegisterMenu()
        {
            this.register.Clear();
        }

        /// <summary>
        /// Each call appends, so a camera registered twice appears twice. A camera carrying
        /// BlurOptimized replaces any earlier blur target.
        /// </summary>
        public void RegisterCamera(Camera camera)
        {
            this.cameras.Add(camera);

            if (camera.GetComponent<BlurOptimized>() != null)
            {
                this.blurEffect = camera.GetComponent<BlurOptimized>();
            }
        }

        /// <summary>
        /// Linear search that skips destroyed cameras and returns the first camera whose name
        /// matches, or null.
        /// </summary>
        public Camera GetCamera(string cameraName)
        {
            foreach (var cam in this.cameras)
            {
                if (cam != null && cam.name == cameraName)
                {
                    return cam;
                }
            }

            return null;
        }

        /// <summary>
        /// Has no effect until a camera with BlurOptimized has been registered.
        /// </summary>
        public void BlurMainMenu(bool onOff)
        {
            if (blurEffect != null)
            {
                this.blurEffect.enabled = onOff;
            }
        }

        /// <summary>
        /// Reading menuSceneMapping with the menu's nameID throws KeyNotFoundException for an
        /// unmapped menu, so OpenPanelDeleyed checks ContainsKey before it starts this coroutine.
        /// The menu leaves the registry before the unload starts, so GetMenu stops returning it.
        /// The coroutine then waits for ResourceManager's unload and one more frame.
        /// </summary>
        public IEnumerator UnloadMenuScene(Menu menu)
        {
            var sceneName = this.menuSceneMapping[menu.nameID];

            if (SceneManager.GetSceneByName(sceneName).isLoaded)
            {
                MenuManager.Instance.UnRegisterMenu(menu);

                yield return StartCoroutine(ResourceManager.Instance.UnloadScene(sceneName));
                yield return null;
                
                this.counterScene = 0;
            }
        }

        private int counterScene;

        /// <summary>
        /// If the scene is not loaded yet, visible panels are locked and the scene is loaded
        /// additively through ResourceManager. cbk still runs when the scene was already loaded.
        /// The extra frame lets a newly loaded scene's objects finish starting up before cbk looks
        /// their menu up.
        /// </summary>
        public IEnumerator LoadSceneAndShowMenu(string sceneName, Callback cbk)
        {
            if (!SceneManager.GetSceneByName(sceneName).isLoaded)
            {
                this.LockMenu();
                
                yield return StartCoroutine(ResourceManager.Instance.LoadScene(sceneName, LoadSceneMode.Additive));
            }

            yield return null;

            if (cbk != null)
            {
                cbk();
            }
        }

        /// <summary>
        /// Returns the first registered menu with this nameID, or null if none matches.
        /// </summary>
        public Menu GetMenu(string nameID)
        {
            return this.register.Find(Item => Item.nameID == nameID);
        }

        /// <summary>
        /// Activates every registered GameObject, whatever its AlwaysActive flag.
        /// </summary>
        public void SetAllMenuActive()
        {
            foreach (var item in this.register)
            {
                item.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Touches only menus flagged AlwaysActive, which are the ones RegisterMenu leaves active.
        /// InactiveAlwaysActive below is its counterpart.
        /// </summary>
        public void ReactiveAlwaysActive()
        {
            foreach (var item in this.register)
            {
                if (item.AlwaysActive)
                {
                    item.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Deactivates only the AlwaysActive menus. ReactiveAlwaysActive turns them back on.
        /// </summary>
        public void InactiveAlwaysActive()
        {
            foreach (var item in this.register)
            {
                if (item.AlwaysActive)
                {
                    item.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Deactivates every registered menu except the current menu, header and footer. forceAll
        /// deactivates those three too. Popups and notifications in the registry get no exemption.
        /// </summary>
        public void SetAllMenuInactive(bool forceAll)
        {
            foreach (var item in this.register)
            {
                if ((item != MenuManager.Instance.CurrentMenu && item != MenuManager.Instance.CurrentFooter &&
                     item != MenuManager.Instance.CurrentHeader) || forceAll)
                {
                    item.gameObject.SetActive(false);
                }
            }
        }


        /// <summary>
        /// Start runs after Awake, so StackPopup and the dependency counts exist before the
        /// Inspector-set panels are shown below. The scene mapping is built first because the Show
        /// methods consult it.
        /// </summary>
        public void Start()
        {
            if (menuSceneToLoad != null)
            {
                for (int i = 0; i < menuSceneToLoad.Length; i++)
                {
                    // The key stored is the entry itself, and an entry is added only if it is not
                    // empty and not already a key.
                    if (!menuSceneMapping.ContainsKey (menuSceneToLoad [i]) && menuSceneToLoad [i] != string.Empty) {

							// Entries are bare class names because "BraneBex." is prepended
							// here, and a type name without an assembly qualifier is only found in
							// the executing assembly or mscorlib. The class needs a public static
							// field named "scene" that holds the scene name. The entry itself
							// becomes the key that ShowMenu, ShowPopup and ShowNotification look
							// up, so it must equal the menu's nameID.
							Type classType = Type.GetType ("BraneBex." + menuSceneToLoad [i]);

							if (classType != null) {

								FieldInfo field = classType.GetField ("scene");

								if (field != null) {
									// GetValue(null) reads a static field. The cast throws
									// InvalidCastException if the field holds something other than
									// a string.
									menuSceneMapping.Add (menuSceneToLoad [i], (string)field.GetValue (null));
								} else {
									Utility.LogError ("Scene missing or incorrect " + menuSceneToLoad [i]);
								}

							} else {
								Utility.LogError ("class missing or incorrect " + menuSceneToLoad [i]);
							} 
						} else {
						Utility.LogError ("menu Mapping Already in " + menuSceneToLoad [i]);
						} 
                }
            }
            
            callbackUpdateContent = new Callback_OperationDone(this.UpdateContentCbk);

            if (this.CurrentMenu != null)
            {
                // menu equals CurrentMenu here, so ShowMenu takes its same-menu branch: it unlocks
                // and hides the loading node but plays no open animation.
                this.ShowMenu(this.CurrentMenu);

            }

            if (this.CurrentHeader != null)
            {
                // Because header equals CurrentHeader, no animation starts and the header is only
                // unlocked. The same holds for the footer below.
                this.ShowHeader(this.CurrentHeader);
            }

            if (this.CurrentFooter != null)
            {
                this.ShowFooter(this.CurrentFooter);
            }

            if (this.CurrentPopup != null)
            {
                // popup equals CurrentPopup here, so ShowPopup passes it as both the panel to open
                // and the panel to close. OpenPanelDeleyed plays its close sequence on it and then
                // reopens it.
                this.ShowPopup(this.CurrentPopup);
            }


            // AntiCheatManager watches only the menus named here. The array has exactly ten slots,
            // one for each assignment below, so adding a menu means enlarging it. Each entry is a
            // bare class name without namespace, the same form HelperGetMenuName returns.
            AntiCheatManager.Instance.detectOnlyOnDeclareMenus = true;
            AntiCheatManager.Instance.declareMenus = new string[10];

            AntiCheatManager.Instance.declareMenus[0] = typeof(ScoreAttackMain).Name;
            AntiCheatManager.Instance.declareMenus[1] = typeof(CastleBattleMenu).Name;
            AntiCheatManager.Instance.declareMenus[2] = typeof(PopupConfirmBattle).Name;
            AntiCheatManager.Instance.declareMenus[3] = typeof(PopupCastleBattleFightResult).Name;
            AntiCheatManager.Instance.declareMenus[4] = typeof(PopupCastleBattleDefeated).Name;
            AntiCheatManager.Instance.declareMenus[5] = typeof(QuestFightScreen).Name;
            AntiCheatManager.Instance.declareMenus[6] = typeof(QuestResultPageDrop).Name;
            AntiCheatManager.Instance.declareMenus[7] = typeof(AutoQuestResultPageDrop).Name;
            AntiCheatManager.Instance.declareMenus[8] = typeof(RaidBossDetails).Name;
            AntiCheatManager.Instance.declareMenus[9] = typeof(RaidBossList).Name;
        }

        /// <summary>
        /// Null is ignored. For a mapped name, panels are locked and the loading node is shown,
        /// then the scene is loaded and its menu is fetched and passed to ShowMenu(Menu). If that
        /// menu never registered, GetMenu returns null and the null branch there unlocks, hides the
        /// loading node and still runs onFinished. An unmapped name must already be registered. A
        /// miss is logged and onFinished still runs.
        /// </summary>
        public void ShowMenu(string menuName, Action onFinished = null)
        {
            if (menuName == null)
            {
                return;
            }

            if (this.menuSceneMapping.ContainsKey(menuName))
            {
                LockMenu();
                ShowLoadingSprite();

                StartCoroutine(LoadSceneAndShowMenu(this.menuSceneMapping[menuName], () => 
                {
                    this.ShowMenu(GetMenu(menuName), onFinished);
                }));
            }
            else
            {
                var menu = MenuManager.Instance.GetMenu(menuName);
                if (menu != null)
                {
                    this.ShowMenu(menu, onFinished);
                }
                else
                {
                    Utility.LogError("Menu not found " + menuName);
                    if (onFinished != null)
                    {
                        onFinished.Invoke();
					}
                }
            }
        }

        /// <summary>
        /// The unique function to show/swipe a menu. LOCK/UNLOCK are handle automatly. Play the correct animation
        /// </summary>
        /// <param name="menu">The menu to show.</param>
        public void ShowMenu(Menu menu, Action onFinished = null)
        {
			// Reapplies the frame rate cap on each navigation. A targetFPS of -1 skips this. Unity
			// ignores targetFrameRate while vSyncCount is non-zero, which is why vSync must be
			// off.
			if (GameManager.Instance.targetFPS != -1 && GameManager.Instance.vSyncCount == 0) {
				Application.targetFrameRate = GameManager.Instance.targetFPS;
			}
            // LastMenu is recorded when the switch is requested, not when the transition
            // completes.
            if (CurrentMenu != null && CurrentMenu != menu)
            {
                LastMenu = CurrentMenu.nameID;
            }

            if (menu != null && CurrentMenu != menu)
            {
                // This keeps back navigation from looping between two menus. Example: going from A
                // to B sets B.lastMenu to A. Going back from B to A finds B.lastMenu already equal
                // to A, so A keeps its earlier lastMenu instead of pointing at B.
                if (CurrentMenu != null && CurrentMenu.lastMenu != menu.nameID)
                {
                    menu.lastMenu = CurrentMenu.nameID;
                }

                LockMenu();

                // CurrentMenu is passed as the panel to close and is replaced only in the
                // completion callback, so the lock above lasts through the whole close-then-open
                // sequence. If OpenPanelDeleyed stops on its 5-second wait, this callback does not
                // run.
                this.StartCoroutine(this.OpenPanelDeleyed(menu, this.CurrentMenu, () =>
                {
                    this.CurrentMenu = menu;
                    this.UnlockMenu();

                    if (onFinished != null)
                    {
                        onFinished();
                    }
                }
                ));
            }
            else if (menu == null)
            {
                this.UnlockMenu();
                this.HideLoadingSprite();
                Utility.LogError("Cannot show null menu");
            if (onFinished != null)
            {
                onFinished();
            }
            }
            else if (menu == CurrentMenu)
            {
                this.UnlockMenu();
                this.HideLoadingSprite();
                if (onFinished != null)
                {
                    onFinished();
                }
            }
        }

        /// <summary>
        /// Shared transition for every slot. toOpen may be null to only close, waitClosed may be
        /// null to only open, or both may be the same panel to close and then reopen. State names
        /// come from layer 0 of each panel's animator and its integer TransitionIndex parameter.
        /// Example: a TransitionIndex of 2 makes the coroutine wait for the CLOSED_2 state and then
        /// the OPEN_2 state.
        /// </summary>
        private IEnumerator OpenPanelDeleyed(Menu toOpen, Menu waitClosed, Action onFinished = null)
        {
            // Needs an active GameObject named exactly EventSystem. Clearing the selection keeps a
            // button of the outgoing panel from staying selected.
            var eventSystem = GameObject.Find("EventSystem").GetComponent<EventSystem>();
            eventSystem.SetSelectedGameObject(null, new BaseEventData(eventSystem));

            bool closedStateReached = false;
            bool wantToClose = true;
            float timeElapsed = 0f;

            // Waits for toOpen to report IsClosed, counting unscaled time so a zero timeScale
            // cannot stall the timeout. After more than 5 seconds the coroutine ends without
            // calling onFinished. This wait is skipped when toOpen and waitClosed are the same
            // panel.
            if (toOpen != null && toOpen != waitClosed)
            {
                while (!toOpen.IsClosed)
                {
                    timeElapsed += Time.unscaledDeltaTime;

                    if (timeElapsed > 5)
                    {
                        Debug.LogError(" POPUP SHOULD BE ALREADY OPEN ");
                        yield break;
                    }

                    yield return null;
                }
            }

            if (waitClosed != null)
            {
                // An animator that was just enabled gets one frame before its state is read.
                if (!waitClosed.animator.enabled)
                {
                    waitClosed.animator.enabled = true;
                    yield return null;
                }

                // wantToClose is recomputed from !IsOpen on each pass, so if other code sets
                // IsOpen again during the close, the wait ends early.
                waitClosed.IsOpen = false;
                waitClosed.Focus(false);

                timeElapsed = 0f;

                while (!closedStateReached && wantToClose)
                {
                    // Each pass waits out the current state's length, or one frame for a
                    // zero-length state. The state name is checked only when no transition is
                    // running. timeElapsed grows by one Time.deltaTime per pass, not by len, and
                    // the loop quits once it passes 10.
                    float len = waitClosed.animator.GetCurrentAnimatorStateInfo(0).length;

                    if (len <= 0)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                    else
                    {
                        yield return new WaitForSeconds(len);
                    }

                    if (!waitClosed.animator.IsInTransition(0))
                    {
                        closedStateReached = waitClosed.animator.GetCurrentAnimatorStateInfo(0).IsName(k_ClosedStateName + "_" + waitClosed.animator.GetInteger("TransitionIndex"));
                    }

                    wantToClose = !waitClosed.IsOpen;
                    timeElapsed += Time.deltaTime;

                    if (timeElapsed > 10)
                    {
                        break;
                    }
                }

                // Runs after the close wait, whichever way the wait ended: CLOSED state reached,
                // panel reopened, or cutoff passed.
                waitClosed.ActiveButtons(true);

                yield return null;

                waitClosed.Leave();
                
                if (toOpen != null)
                {
                    // IsOpen is cleared here and set only after Enter, so the open loop's
                    // wantToOpen reflects this transition. The incoming panel is activated and its
                    // canvas enabled before the outgoing one is hidden, so there is no frame with
                    // neither panel shown.
                    toOpen.IsOpen = false;
                    toOpen._canvas.enabled = true;
                    if (!toOpen.gameObject.activeSelf)
                    {
                        toOpen.gameObject.SetActive(true);
                        yield return null;
                    }

                    if (waitClosed != toOpen)
                    {
                        // After closing, an AlwaysActive panel keeps its GameObject and, a few
                        // lines below, its canvas. Any other panel loses both.
                        if (waitClosed.gameObject.activeSelf != waitClosed.AlwaysActive)
                        {
                            waitClosed.gameObject.SetActive(waitClosed.AlwaysActive);
                        }
                    }
                    toOpen.Enter();

                    if (!toOpen.animator.enabled)
                    {
                        toOpen.animator.enabled = true;
                        yield return null;
                    }

                    if (waitClosed != toOpen)
                    {
                        if (!waitClosed.AlwaysActive)
                        {
                            if (waitClosed._canvas != null)
                            {
                                waitClosed._canvas.enabled = false;
                            }
                        }
                    }

                    waitClosed.IsClosed = true;

                    toOpen.IsOpen = true;
                    toOpen.Focus(true);

                    if (waitClosed != toOpen)
                    {
                        // A scene-backed menu is unloaded once it has closed. The open wait below
                        // starts only after that unload finishes.
                        if (menuSceneMapping.ContainsKey(waitClosed.nameID))
                        {
                            yield return StartCoroutine(this.UnloadMenuScene(waitClosed));
                        }
                    }
                }
                else
                {
                    // Close-only path: onFinished runs here, after the panel is closed and its
                    // scene unloaded. It does not run again below because toOpen is null.
                    if (waitClosed != null)
                    {
                        if (waitClosed.gameObject.activeSelf != waitClosed.AlwaysActive)
                        {
                            waitClosed.gameObject.SetActive(waitClosed.AlwaysActive);
                        }
                        waitClosed.IsClosed = true;

                        if (menuSceneMapping.ContainsKey(waitClosed.nameID))
                        {
                            yield return StartCoroutine(this.UnloadMenuScene(waitClosed));
                        }

                        if (onFinished != null)
                        {
                            onFinished();
                        }
                    }
                }
            }
            else if (toOpen != null)
            {
                // Open-only path, taken whenever waitClosed is null, for example a first header or
                // a popup opened over others.
                toOpen.IsOpen = false;
                toOpen._canvas.enabled = true;
                if (!toOpen.gameObject.activeSelf)
                {
                    toOpen.gameObject.SetActive(true);
                    yield return null;
                }
                
                toOpen.Enter();

                if (!toOpen.animator.enabled)
                {
                    toOpen.animator.enabled = true;
                    yield return null;
                }

                toOpen.IsOpen = true;
                toOpen.Focus(true);
            }

            if (toOpen != null)
            {
                // One extra frame passes before the open wait. It is a do-while, so at least one
                // wait happens even if the OPEN state is already current. It stops when
                // OPEN_<TransitionIndex> is reached, when IsOpen is cleared by another close, or
                // once timeElapsed passes 10. onFinished runs in each of these cases.
                yield return null;

                bool openStateReached = false;
                bool wantToOpen = true;
                timeElapsed = 0f;

                do
                {
                    float len = toOpen.animator.GetCurrentAnimatorStateInfo(0).length;

                    if (len <= 0)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                    else
                    {
                        yield return new WaitForSeconds(len);
                    }

                    if (!toOpen.animator.IsInTransition(0))
                    {
                        openStateReached = toOpen.animator.GetCurrentAnimatorStateInfo(0).IsName(k_OpenTransitionName + "_" + toOpen.animator.GetInteger("TransitionIndex"));
                    }

                    wantToOpen = toOpen.IsOpen;
                    timeElapsed += Time.deltaTime;

                    if (timeElapsed > 10)
                    {
                        break;
                    }

                } while (!openStateReached && wantToOpen);

                if (onFinished != null)
                {
                    onFinished();
                }
            }
        }

        /// <summary>
        /// Goes through the string overload, so a scene-backed previous menu gets its scene loaded
        /// again if that scene was unloaded when the menu closed.
        /// </summary>
        public void ShowLastMenu()
        {
            this.ShowMenu(this.LastMenu);
        }

        /// <summary>
        /// Only registered names are shown. Unlike ShowMenu, this overload never consults
        /// menuSceneMapping, and a miss is silent.
        /// </summary>
        public void ShowHeader(string menuName)
        {
            var menu = MenuManager.Instance.GetMenu(menuName);

            if (menu != null)
            {
                this.ShowHeader(menu);
            }
        }

        /// <summary>
        /// The swap animation starts only for a different header. CurrentHeader is set and unlocked
        /// at once, without waiting for the animation to end.
        /// </summary>
        public void ShowHeader(Menu header)
        {
            if (header != null && this.CurrentHeader != header)
            {
                StartCoroutine(this.OpenPanelDeleyed(header, this.CurrentHeader));
            }

            this.CurrentHeader = header;
            this.CurrentHeader.Unlock();
        }

        /// <summary>
        /// Only registered names are shown, with no scene lookup, and a miss is silent.
        /// </summary>
        public void ShowFooter(string menuName)
        {
            var menu = MenuManager.Instance.GetMenu(menuName);

            if ((menu != null))
            {
                this.ShowFooter(menu);
            }
        }

        /// <summary>
        /// Same pattern as ShowHeader(Menu): the animation starts only for a new footer, while the
        /// field is set and unlocked at once.
        /// </summary>
        public void ShowFooter(Menu footer)
        {
            if (footer != null && this.CurrentFooter != footer)
            {
                StartCoroutine(this.OpenPanelDeleyed(footer, this.CurrentFooter));
            }

            this.CurrentFooter = footer;
            this.CurrentFooter.Unlock();
        }


        /// <summary>
        /// Null is ignored. All panels are locked first. A registered menu that is not a Popup
        /// becomes null through the as cast, and ShowPopup(Popup) then only invokes the callback.
        /// callback_close runs after the popup has finished opening, or at once when no menu is
        /// found.
        /// </summary>
        public void ShowPopup(string menuName, bool replaceAll = true, Action callback_close = null)
        {
            if (menuName == null)
            {
                return;
            }

            this.LockMenu();

            if (this.menuSceneMapping.ContainsKey(menuName))
            {
                this.StartCoroutine(this.LoadSceneAndShowMenu(this.menuSceneMapping[menuName], () => 
                {
                    this.ShowPopup(this.GetMenu(menuName) as Popup, replaceAll, callback_close);
                }));
            }
            else
            {
                Menu menu = MenuManager.Instance.GetMenu(menuName);

                if (menu != null)
                {
                    this.ShowPopup(menu as Popup, replaceAll, callback_close);
                }
                else
                {
                    Utility.LogError("Menu missing " + menuName);
                    if (callback_close != null)
                    {
                        callback_close();
                    }
                }
            }
        }

        /// <summary>
        /// Takes focus from the menu, header and footer beneath and locks them. The popup is added
        /// to the stack only once.
        /// </summary>
        public void ShowPopup(Popup popup, bool replaceAll = true, Action cbk = null)
        {
            this.LockMenu();

            if (popup != null)
            {
                if (CurrentMenu != null)
                {
                    CurrentMenu.Focus(false);
                    CurrentMenu.Lock();
                }

                if (CurrentHeader != null)
                {
                    CurrentHeader.Focus(false);
                    CurrentHeader.Lock();
                }

                if (CurrentFooter != null)
                {
                    CurrentFooter.Focus(false);
                    CurrentFooter.Lock();
                }

                if (!this.StackPopup.Contains(popup))
                {
                    this.StackPopup.Add(popup);
                }

                // A popup that is already current is closed and reopened in place. Any other popup
                // opens over what is showing without closing anything here. OnOpenPopup decides
                // what happens to older popups after the open animation ends.
                if (this.CurrentPopup == popup)
                {
                    this.StartCoroutine(this.OpenPanelDeleyed(popup, this.CurrentPopup, () =>
                    {
                            this.OnOpenPopup(popup, replaceAll, cbk);
                    }));
                }
                else
                {
                    this.StartCoroutine(this.OpenPanelDeleyed(popup, null, () =>
                    {
                        this.OnOpenPopup(popup, replaceAll, cbk);
                    }));
                }
            }
            else if (cbk != null)
            {
                cbk();
            }
        }

        /// <summary>
        /// Walks the stack from the top down, so RemoveAt(i) never shifts an entry still to be
        /// visited. With replaceAll, every other popup is removed and closed in its own coroutine.
        /// Without it, they stay stacked but lose focus. Example: for the stack [A, B, C] with C
        /// just opened and replaceAll true, B and then A are removed and closed, leaving [C].
        /// </summary>
        private void OnOpenPopup(Popup popup, bool replaceAll, Action cbk = null)
        {
            this.CurrentPopup = popup;
            this.CurrentPopup.Unlock();
            this.CurrentPopup.IsClosed = false;

            for (int i = this.StackPopup.Count - 1; i >= 0; i--)
            {
                if (this.StackPopup[i] != popup)
                {
                    if (replaceAll)
                    {
                        var item = this.StackPopup[i];

                        this.StackPopup.RemoveAt(i);
                        this.StartCoroutine(this.OpenPanelDeleyed(null, item));
                    }
                    else
                    {
                        this.StackPopup[i].Focus(false);
                    }
                }
            }

            if (cbk != null)
            {
                cbk();
            }
        }

        /// <summary>
        /// A popup passed in must be in the stack. Otherwise the call only logs and returns, and
        /// callback does not run. With no argument, the newest stacked popup is hidden. With an
        /// empty stack, CurrentPopup is cleared and callback runs at once.
        /// </summary>
        public void HidePopup(Popup popup = null, bool all = false, Action callback = null)
        {
            if (popup != null)
            {
                if (!this.StackPopup.Contains(popup))
                {
                    Utility.LogError("POPUP NOT FOUND IN STACK " + popup.nameID);
                    return;
                }
            }
            else if (this.StackPopup.Count > 0)
            {
                popup = this.StackPopup[this.StackPopup.Count - 1];
                this.CurrentPopup = popup;
            }
            else
            {
                Utility.LogError("NO POPUP IN STACK TO HIDE");
                this.CurrentPopup = null;
            }

            if (popup == null)
            {
                if (callback != null)
                {
                    callback();
                }
                return;
            }

            // With all, every stacked popup is hidden through HideAllPopup, not only the chosen
            // one.
            if (all)
            {
                this.StartCoroutine(this.HideAllPopup(callback));
            }
            else
            {
                // The popup leaves the stack before its close animation starts, so the callback
                // sees the previous popup on top. Example: hiding B from [A, B] makes A current,
                // unlocked and focused once B has closed. Hiding A next empties the stack and
                // gives focus back to the menu, header and footer.
                popup.Lock();
                this.StackPopup.Remove(popup);

                if (popup == this.CurrentPopup)
                {
                    this.CurrentPopup = null;
                }

                this.StartCoroutine(this.OpenPanelDeleyed(null, popup, () =>
                {
                    if (this.StackPopup.Count > 0)
                    {
                        this.CurrentPopup = this.StackPopup[this.StackPopup.Count - 1];
                        CurrentPopup.Unlock();
                        CurrentPopup.Focus(true);
                    }
                    else
                    {
                        if (CurrentMenu != null)
                        {
                            CurrentMenu.Focus(true);
                            CurrentMenu.Unlock();
                        }

                        if (CurrentHeader != null)
                        {
                            CurrentHeader.Focus(true);
                            CurrentHeader.Unlock();
                        }

                        if (CurrentFooter != null)
                        {
                            CurrentFooter.Focus(true);
                            CurrentFooter.Unlock();
                        }

                        this.CurrentPopup = null;
                    }

                    // Purges popups whose objects were destroyed while the close animation ran.
                    this.StackPopup.RemoveAll(Item => Item == null);

                    if (callback != null)
                    {
                        callback();
                    }
                }));
            }
        }

        /// <summary>
        /// The stack is copied and cleared up front, so ShowPopup calls made during the closing
        /// animations start from an empty stack. Popups close one at a time, newest first, each
        /// waiting for the previous close to finish. Only the last one closed (index 0, the oldest)
        /// gives focus back to the menu, header and footer and runs callback. With no popups,
        /// callback runs at once.
        /// </summary>
        private IEnumerator HideAllPopup(Action callback = null)
        {
            this.CurrentPopup = null;
            List<Popup> popupToRemove = new List<Popup>(this.StackPopup);

            this.StackPopup.Clear();
            this.StackPopup.RemoveAll(Item => Item == null);

            if (popupToRemove.Count > 0)
            {
                for (int i = popupToRemove.Count - 1; i >= 0; i--)
                {
                    popupToRemove[i].Lock();

                    if (i > 0)
                    {

                        yield return this.StartCoroutine(this.OpenPanelDeleyed(null, popupToRemove[i]));
                    }
                    else
                    {

                        yield return this.StartCoroutine(this.OpenPanelDeleyed(null, popupToRemove[i], () =>
                        {
                            if (CurrentMenu != null)
                            {
                                CurrentMenu.Focus(true);
                                CurrentMenu.Unlock();
                            }

                            if (CurrentHeader != null)
                            {
                                CurrentHeader.Focus(true);
                                CurrentHeader.Unlock();
                            }

                            if (CurrentFooter != null)
                            {
                                CurrentFooter.Focus(true);
                                CurrentFooter.Unlock();
                            }

                            if (callback != null)
                            {
                                callback();
                            }
                        }));
                    }
                }
            }
            else
            {
                if (callback != null)
                {
                    callback();
                }
            }

            popupToRemove.Clear();
            popupToRemove.RemoveAll(Item => Item == null);
            popupToRemove = null;
        }

        /// <summary>
        /// Same lookup as ShowPopup(string), but nothing is locked, and a missing menu is only
        /// logged.
        /// </summary>
        public void ShowNotification(string menuName)
        {
            if (menuName == null)
            {
                return;
            }

            if (this.menuSceneMapping.ContainsKey(menuName))
            {
                StartCoroutine(this.LoadSceneAndShowMenu(this.menuSceneMapping[menuName], () => 
                {
                    this.ShowNotification(this.GetMenu(menuName));
                }));
            }
            else
            {
                Menu menu = MenuManager.Instance.GetMenu(menuName);

                if (menu != null)
                {
                    this.ShowNotification(menu);
                }
                else
                {
                    Utility.LogError("Menu missing " + menuName);
                }
            }
        }

        /// <summary>
        /// A different notification is swapped in with the usual close-then-open animation, and
        /// CurrentNotification is set at once. Passing the current notification, or null, just
        /// reassigns the field and unlocks it. Null leaves no notification.
        /// </summary>
        public void ShowNotification(Menu popup)
        {
            if (popup != null && CurrentNotification != popup)
            {
                StartCoroutine(this.OpenPanelDeleyed(popup, this.CurrentNotification));
                CurrentNotification = popup;
            }
            else
            {
                CurrentNotification = popup;
                if (CurrentNotification != null)
                {
                    CurrentNotification.Unlock();
                }
            }
        }

        /// <summary>
        /// The notification is locked before its close animation so it takes no input while
        /// closing. The field is cleared immediately.
        /// </summary>
        public void HideNotification()
        {
            if (CurrentNotification != null)
            {
                CurrentNotification.Lock();
                StartCoroutine(this.OpenPanelDeleyed(null, this.CurrentNotification));
            }

            CurrentNotification = null;
        }

        /// <summary>
        /// The field is cleared at once, while the close animation runs on in its own coroutine
        /// without locking the footer.
        /// </summary>
        public void HideFooter()
        {
            if (this.CurrentFooter != null)
            {
                StartCoroutine(this.OpenPanelDeleyed(null, this.CurrentFooter));
            }

            this.CurrentFooter = null;
        }


        /// <summary>
        /// Same as HideFooter: the field is cleared at once and the header is not locked while it
        /// animates closed.
        /// </summary>
        public void HideHeader()
        {
            if (this.CurrentHeader != null)
            {
                StartCoroutine(this.OpenPanelDeleyed(null, this.CurrentHeader));
            }

            this.CurrentHeader = null;
        }

        /// <summary>
        /// Locks every tracked panel, including every stacked popup. UnlockMenu does not loop over
        /// the stack: among popups it unlocks only CurrentPopup, so lower popups stay locked until
        /// they become current again.
        /// </summary>
        public void LockMenu()
        {
            if (this.CurrentMenu != null)
            {
                this.CurrentMenu.Lock();
            }

            if (this.CurrentHeader != null)
            {
                this.CurrentHeader.Lock();
            }

            if (this.CurrentFooter != null)
            {
                this.CurrentFooter.Lock();
            }

            if (this.CurrentPopup != null)
            {
                this.CurrentPopup.Lock();
            }

            foreach (var popup in this.StackPopup)
            {
                if (popup != null)
                {
                    popup.Lock();
                }
            }


            if (this.CurrentNotification != null)
            {
                this.CurrentNotification.Lock();
            }
        }

        public void UnlockMenu()
        {
            if (this.CurrentMenu != null)
            {
                this.CurrentMenu.Unlock();
            }

            if (this.CurrentHeader != null)
            {
                this.CurrentHeader.Unlock();
            }

            if (this.CurrentFooter != null)
            {
                this.CurrentFooter.Unlock();
            }

            if (this.CurrentPopup != null)
            {
                this.CurrentPopup.Unlock();
            }

            if (this.CurrentNotification != null)
            {
                this.CurrentNotification.Unlock();
            }
        }

        /// <summary>
        /// Refreshes the menu, header, footer and current popup. The notification and lower stacked
        /// popups are not refreshed.
        /// </summary>
        public void UpdateContent()
        {
            if (this.CurrentMenu != null)
            {
                this.CurrentMenu.UpdateContent();
            }

            if (this.CurrentHeader != null)
            {
                this.CurrentHeader.UpdateContent();
            }

            if (this.CurrentFooter != null)
            {
                this.CurrentFooter.UpdateContent();
            }

            if (this.CurrentPopup != null)
            {
                this.CurrentPopup.UpdateContent();
            }
        }


        /// <summary>
        /// Refreshes the visible panels only when the operation reports success.
        /// </summary>
        public void UpdateContentCbk(bool isOk)
        {
            if (isOk)
            {
                this.UpdateContent();
            }
        }

        public void ShowLoadingSprite()
        {
            if (loadingNode != null)
            {
                loadingNode.SetActive(true);
            }
        }

        public void HideLoadingSprite()
        {
            if (loadingNode != null)
            {
                loadingNode.SetActive(false);
            }
        }


        /// <summary>
        /// Escape is read with GetKey, which is true on every frame the key is held, so BackTrigger
        /// is called each frame while the chosen panel stays open and unlocked. The order is
        /// notification, then popup, then menu, and only the first non-null slot is looked at, even
        /// if that panel is closed or locked.
        /// </summary>
        public void Update()
        {
            if (Input.GetKey(KeyCode.Escape))
            {
                if (CurrentNotification != null)
                {
                    if (CurrentNotification.IsOpen && !CurrentNotification.isLocked())
                    {
                        CurrentNotification.BackTrigger();
                    }
                }
                else if (CurrentPopup != null)
                {
                    if (CurrentPopup.IsOpen && !CurrentPopup.isLocked())
                    {
                        CurrentPopup.BackTrigger();
                    }
                }
                else if (CurrentMenu != null)
                {
                    if (CurrentMenu.IsOpen && !CurrentMenu.isLocked())
                    {
                        CurrentMenu.BackTrigger();
                    }
                }
            }

            if (loadingNode != null && loadingNode.activeSelf ==true)
            {

                if (loadingSprite != null)
                {

                    // Turns the sprite about its own position at 100 degrees per second, scaled by
                    // Time.deltaTime so the speed does not depend on frame rate.
                    loadingSprite.transform.RotateAround(loadingSprite.transform.position, new Vector3(0, 0, 1), -100 * Time.deltaTime);
                }
            }
        }


        /// <summary>
        /// An empty name does nothing. Otherwise the name with "_TOP" and "_BOTTOM" appended is
        /// looked up through ResourceManager, and each image is swapped only when its sprite is
        /// found, so a missing half keeps its old sprite. Example: "Forest" loads "Forest_TOP" and
        /// "Forest_BOTTOM".
        /// </summary>
        public void SwitchBackground(string name)
        {
            if (name != string.Empty)
            {
                var elementTop = Singleton<ResourceManager>.Instance.GetSprite(name + "_TOP");

                if (elementTop != null)
                {
                    this.BgTop.sprite = null;
                    this.BgTop.sprite = elementTop;
                }

                var elementBottom = Singleton<ResourceManager>.Instance.GetSprite(name + "_BOTTOM");

                if (elementBottom != null)
                {
                    this.BgBottom.sprite = null;
                    this.BgBottom.sprite = elementBottom;
                }
            }
        }

        /// <summary>
        /// Checks every frame until the menu's GameObject is active or stopCoroutine is set, then
        /// waits one more frame before calling InactiveButtons(false).
        /// </summary>
        public IEnumerator InactiveButtonsCoroutine(Menu menu)
        {
            while (!menu.gameObject.activeSelf && !stopCoroutine)
            {
                yield return null;
            }

            yield return null;

            menu.InactiveButtons(false);
        }

        /// <summary>
        /// Same wait as InactiveButtonsCoroutine, ending in ActiveButtons(false).
        /// </summary>
        public IEnumerator ActiveButtonsCoroutine(Menu menu)
        {
            while (!menu.gameObject.activeSelf && !stopCoroutine)
            {
                yield return null;
            }

            yield return null;

            menu.ActiveButtons(false);
        }

        private bool stopCoroutine = false;

        /// <summary>
        /// Returns the class name without namespace, for example "ScoreAttackMain" for
        /// BraneBex.ScoreAttackMain.
        /// </summary>
        public static string HelperGetMenuName(Type classType)
        {
            return classType.Name;
        }

        /// <summary>
        /// OpenPanelDeleyed builds state names as prefix + "_" + TransitionIndex.
        /// </summary>
        private const string k_OpenTransitionName = "OPEN";
        private const string k_ClosedStateName = "CLOSED";
        private const string k_EnterStateName = "EMPTY";

        /// <summary>
        /// Uses the same slot order as Escape in Update, but picks the first slot whose GameObject
        /// is active and does not check IsOpen or isLocked.
        /// </summary>
        public void BackTrigger()
        {

            if (this.CurrentNotification != null && this.CurrentNotification.gameObject.activeSelf)
            {
                CurrentNotification.BackTrigger();
            }
            else if (this.CurrentPopup != null && this.CurrentPopup.gameObject.activeSelf)
            {
                CurrentPopup.BackTrigger();
            }
            else if (this.CurrentMenu != null && this.CurrentMenu.gameObject.activeSelf)
            {
                CurrentMenu.BackTrigger();
            }
        }

        void OnApplicationPause(bool isPaused)
        {
        }
    }
}
