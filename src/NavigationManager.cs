/*
 * Drives the first menu load and later moves between game screens, handing nearly all display work
 * to the MenuManager singleton. Once MenuManager exists, Update starts the RegisterMenus
 * coroutine. That coroutine gives each menu canvas the menu camera, sets which menus are active,
 * waits three frames, and then either auto-logs in through CotCManager or shows the Login menu;
 * mustFisrtLoad stays true until one of those outcomes clears it. The other public methods are
 * thin forwards for UI events, plus flows that fill the shared general popup for currency and life
 * purchases. Castle Battle, Tower Gates and Score Attack are gated behind a minimum player level,
 * after which their managers create the mode and its menu is shown.
 */
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CotcSdk;
using BraneBex;

namespace BraneBex {
	/// <summary>
	/// Reached through Singleton&lt;NavigationManager&gt;.Instance; Awake calls the base first,
	/// then arms mustFisrtLoad so the next Update can begin the first load.
	/// </summary>
	public class NavigationManager : Singleton<NavigationManager> {

		#region Members

		/// <summary>
		/// RegisterMenus scans only the direct children of these parents, so a Canvas or Menu
		/// nested deeper is neither given the camera nor toggled.
		/// </summary>
		public Transform[] menusContainer;
		public Image BgTop;
		public Image BgBottom;

		[HideInInspector]
		public bool mIsShowingSpecialShop;

		private float timerOutCotcStart = 10f;
		private bool timeOutDone;
		private bool popupCBFightIsOpen = false;

		/// <summary>
		/// Keeps Update from starting RegisterMenus more than once per instance; nothing in this
		/// class sets it back to false.
		/// </summary>
		private bool haveStarted = false;

		#endregion
		public GameObject loadingObject;
		public GameObject loadingSprite;
		public GameObject refSpriteManager;

		/// <summary>
		/// Becomes true only after RegisterMenus has walked every container and waited three
		/// frames; read from outside through registerMenusEnded.
		/// </summary>
		private bool _registerMenusEnded = false;

		#region Singleton Methods

		public bool popupCBFightIsOpenAccessor {
			get { return popupCBFightIsOpen; }
			set { popupCBFightIsOpen = value; }
		}

		public override void Awake() {
			base.Awake();
			this.mustFisrtLoad = true;
		}

		private bool waitRedirectionMenu = true;

		/// <summary>
		/// Start runs after Awake and before the first Update, so the flag is false whenever the
		/// startup coroutine can first be launched.
		/// </summary>
		void Start() {
			_registerMenusEnded = false;
		}

		public bool mustFisrtLoad { get; set; }

		/// <summary>
		/// Polls each frame until the MenuManager singleton is non-null, because RegisterMenus
		/// needs its camera and menu lookup; the loading sprite is shown in the same frame the
		/// coroutine starts.
		/// </summary>
		void Update() {
			if(this.mustFisrtLoad) {
				if(!haveStarted) {
					if(Singleton<MenuManager>.Instance != null){
						Singleton<MenuManager>.Instance.ShowLoadingSprite();
						this.waitRedirectionMenu = true;
						haveStarted = true;
						this.StartCoroutine(this.RegisterMenus());
					}
				} else {
                    if (_registerMenusEnded) {
                        this.timerOutCotcStart -= Time.deltaTime;
                    }
				}
			}
		}

		/// <summary>
		/// Rearms the first-load state with a 5 second timer instead of the initial 10 and closes
		/// the current popup; haveStarted is already true, so Update takes its countdown branch and
		/// does not relaunch RegisterMenus.
		/// </summary>
		public void RetryConnexion() {
			this.timeOutDone = false;
			this.timerOutCotcStart = 5f;
			this.mustFisrtLoad = true;
			Singleton<MenuManager>.Instance.HidePopup();
		}

		public bool registerMenusEnded {
			get {
				return _registerMenusEnded;
			}
		}

		public IEnumerator RegisterMenus() {
			if(!Singleton<ResourceManager>.Instance.bootstrapLoading) {
				Singleton<ResourceManager>.Instance.InstantiateRefSpriteManager(this.refSpriteManager);
			}
			Canvas child = null;
			// Looks for a child named exactly "Main Camera" under MenuManager; if none exists,
			// Find returns null and GetComponent throws, ending the coroutine before any menu is
			// set up.
			Camera camera = Singleton<MenuManager>.Instance.transform.Find("Main Camera").GetComponent<Camera>();
			Menu menu = null;
			for(int j = 0; j < this.menusContainer.Length; j++) {
				foreach(Transform transform in this.menusContainer[j]) {
					child = transform.GetComponent<Canvas>();
					// Only canvases that have no camera yet are assigned, so a camera already set
					// in the scene is kept.
					if(child != null && child.worldCamera == null) {
						child.worldCamera = camera;
					}
					menu = transform.GetComponent<Menu>();
					if(menu != null) {
						// A menu whose nameID MenuManager already returns stays active only if
						// AlwaysActive is set; unknown menus are activated, and CheckFileMenu is
						// always activated. Example: a known menu with AlwaysActive false is
						// switched off, while CheckFileMenu stays on even when known.
						if(Singleton<MenuManager>.Instance.GetMenu(menu.nameID) != null && menu.nameID != typeof(CheckFileMenu).Name ){
							menu.gameObject.SetActive(menu.AlwaysActive);
						} else {
							menu.gameObject.SetActive(true);
						}
					}
				}
			}
			// Three end-of-frame waits let the menus activated above pass through their Unity
			// startup callbacks before any menu is shown.
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			_registerMenusEnded = true;
			// Auto-login is tried when a user id is stored, or when the network is Play Game
			// Services even with an empty id, and then only if user_secret differs from
			// user_password. Otherwise the Login menu is shown and the first-load flags are
			// cleared here. The yield break leaves those flags for AutoLogin's callback to clear.
			if(Singleton<PersistentDatasManager>.Instance.user_id != string.Empty || Singleton<PersistentDatasManager>.Instance.user_login_network == LoginNetwork.PLAY_GAME_SERVICES) {
				if(Singleton<PersistentDatasManager>.Instance.user_secret != Singleton<PersistentDatasManager>.Instance.user_password) {
					AutoLogin();
					yield break;
				}
			}

			Singleton<MenuManager>.Instance.ShowMenu(typeof(Login).Name);
			this.waitRedirectionMenu = false;
			this.mustFisrtLoad = false;
		}
		/// <summary>
		/// On success it moves to CheckFileMenu and clears the first-load flags. On failure it
		/// unlocks menus, hides the loading sprite, plays the error sound and fills the shared
		/// general popup with a connection-problem message. The left callback is set to AutoLogin
		/// itself, so retrying re-enters this same callback path.
		/// </summary>
		void AutoLogin() {
			Singleton<CotCManager>.Instance.DoLogin(delegate(bool success) {
				if(!success) {
					Singleton<MenuManager>.Instance.UnlockMenu();
					Singleton<MenuManager>.Instance.HideLoadingSprite();
					Singleton<SoundManager>.Instance.PlaySingle(Singleton<GameManager>.Instance.SFXError);

					PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Title"), LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Body"), "YES", "NO");
					popup.buttonRight.gameObject.SetActive(false);
					popup.buttonLeft.gameObject.SetActive(false);
					popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Connection_Problem_Button");
					popup.SetCallbackLeft(new Callback(AutoLogin));
					// Closing the popup falls back to the Login menu and ends the first load; for
					// Facebook logins it also empties user_id, so the stored-id check in
					// RegisterMenus no longer passes for that user.
					popup.SetCallbackClose(delegate {
						if(Singleton<PersistentDatasManager>.Instance.user_login_network == LoginNetwork.FACEBOOK) {
							Singleton<PersistentDatasManager>.Instance.user_id = string.Empty;
						}
						Singleton<MenuManager>.Instance.HidePopup(popup,false);
						Singleton<MenuManager>.Instance.ShowMenu(typeof(Login).Name);
						this.waitRedirectionMenu = false;
						this.mustFisrtLoad = false;
					});
					popup.closeButton.gameObject.SetActive(true);
					Singleton<MenuManager>.Instance.ShowPopup(popup);
				} else {
					Singleton<MenuManager>.Instance.ShowMenu(typeof(CheckFileMenu).Name);
					this.waitRedirectionMenu = false;
					this.mustFisrtLoad = false;
				}
				return;
			});
		}

		#endregion

		#region Quest Methods
		/// <summary>
		/// Thin forwards to MenuManager for UI events; ShowPopup converts with as, so a Menu that
		/// is not a Popup is passed on as null.
		/// </summary>
		public void ShowMenu(Menu menu) {
			Singleton<MenuManager>.Instance.ShowMenu(menu);
		}

		public void ShowLastMenu() {
			Singleton<MenuManager>.Instance.ShowLastMenu();
		}

		public void ShowHeader(Menu menu) {
			Singleton<MenuManager>.Instance.ShowHeader(menu);
		}

		public void ShowFooter(Menu menu) {
			Singleton<MenuManager>.Instance.ShowFooter(menu);
		}

		public void ShowPopup(Menu menu) {
			Singleton<MenuManager>.Instance.ShowPopup(menu as Popup);
		}

		public void HidePopup() {
			Singleton<MenuManager>.Instance.HidePopup();
		}

		public void UpdateContent() {
			Singleton<MenuManager>.Instance.UpdateContent();
		}

		#endregion
		/// <summary>
		/// The parameterless entry points pass true, so the success-guarded navigation below always
		/// proceeds.
		/// </summary>
		public void GotoCastleBattleScreen() {
			this.NaviguateToCastleBattleScreen(true);
		}
        public void GotoQuestListingScreen()
        {
            this.NaviguateToQuestListing(true);
        }
        private void NaviguateToQuestListing(bool status){
            if (status) {
                    Singleton<MenuManager>.Instance.ShowMenu (MenuManager.QUEST_LIST_MENU);
            } else {
                Utility.LogError("cannot enter Quest Listing");
            }
        }
        public void GotoHomeScreen() {
            this.NavToHome(true);
		}
        private void NavToHome(bool success){

            Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
        }
		/// <summary>
		/// Empties Unity's downloaded asset cache for the app.
		/// </summary>
		public void CleanCache() {
			Caching.ClearCache();
		}

		/// <summary>
		/// Reuses the shared general popup, so the text, button visibility and callback are all
		/// overwritten here; only the left button is shown, and it just closes the popup.
		/// </summary>
		public void ShowPopupGold() {
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Title");
			popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Content");
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.buttonRight.gameObject.SetActive(false);
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Button_A");
			popupScript.SetCallbackLeft(delegate {
				Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
			});
			Singleton<MenuManager>.Instance.ShowPopup(popupScript,false);
		}

		/// <summary>
		/// The left button's listeners are cleared and then given two, run in order on one click:
		/// close this popup, then open BuyDiamonds. The right button only closes.
		/// </summary>
		public void ShowPopupDiamonds() {
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Title");
			popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Button_A");
			popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Button_B");
			popupScript.buttonLeft.onClick.RemoveAllListeners();
			popupScript.buttonLeft.onClick.AddListener(delegate {
				Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
			});
			popupScript.buttonLeft.onClick.AddListener(delegate {
				Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name,false);
			});
			popupScript.SetCallbackRight(delegate {
				Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
			});
			Singleton<MenuManager>.Instance.ShowPopup(popupScript,false);
		}

		/// <summary>
		/// With full life, only an OK button is shown, which closes the popup and then runs cancel
		/// if given. Otherwise the body shows both balances and the buttons depend on them.
		/// Example: diamonds 3 and mini diamonds 0 show only the right button; diamonds 0 and mini
		/// diamonds 2 show the left button and a non-interactable right one.
		/// </summary>
		public void ShowPopupLife(Callback cancel = null,Callback accept = null) {
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

			// An exact equality check: life above max_life does not take this branch.
			if(Singleton<PersistentDatasManager>.Instance.mUserConfig.life == Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life) {
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Full_Warning_Body");

				popupScript.buttonRight.onClick.RemoveAllListeners();
				popupScript.buttonRight.onClick.AddListener(delegate {
					Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
				});
				if(cancel != null) {
					popupScript.buttonRight.onClick.AddListener(delegate {
						cancel();
					});
				}

				popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popupScript.buttonRight.gameObject.SetActive(true);
				popupScript.buttonLeft.gameObject.SetActive(false);
				Singleton<MenuManager>.Instance.ShowPopup(popupScript,false);
				return;
			}

			popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");

			int numDiamonds = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
			int numMiniDiamond = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds;

			// XX in the translated body becomes the diamond count and YY the mini-diamond count,
			// e.g. 5 and 12.
			popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Body").Replace("XX",numDiamonds.ToString()).Replace("YY",numMiniDiamond.ToString());
			if(numDiamonds <= 0) {
				popupScript.buttonRight.interactable = false;
			} else {
				popupScript.buttonRight.gameObject.SetActive(true);
			}

			if(numMiniDiamond <= 0) {
				popupScript.buttonLeft.gameObject.SetActive(false);
			} else {
				popupScript.buttonLeft.gameObject.SetActive(true);
			}

			// With no currency at all, the right button becomes a link that opens BuyDiamonds and
			// closes this popup, and the left button is hidden.
			if(numDiamonds == 0 && numMiniDiamond == 0) {
				popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");
				popupScript.buttonRight.interactable = true;
				popupScript.buttonRight.gameObject.SetActive(true);
				popupScript.buttonRight.onClick.RemoveAllListeners();
				popupScript.buttonRight.onClick.AddListener(delegate {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name,false);
				});
				popupScript.buttonRight.onClick.AddListener(delegate {
					Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
				});
				popupScript.buttonLeft.gameObject.SetActive(false);
			} else {
				popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_A");
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_B");
				// Each purchase starts only inside HidePopup's completion callback. The right
				// button calls BuyLife(false) and the left calls BuyLife(true); success runs
				// accept, failure runs cancel, and both callbacks are optional.
				popupScript.SetCallbackRight(delegate {
					Singleton<MenuManager>.Instance.HidePopup(popupScript,false,delegate {
						Singleton<CastleBattleManager>.Instance.BuyLife(false, delegate (bool isSuccess) {
							if(isSuccess) {
								if(accept != null) {
									accept();
								}
							} else if(cancel != null) {
								cancel();
							}
						});
					});
				});
				popupScript.SetCallbackLeft(delegate {
					Singleton<MenuManager>.Instance.HidePopup(popupScript,false,delegate {
						Singleton<CastleBattleManager>.Instance.BuyLife(true, delegate (bool isSuccess) {
							if(isSuccess) {
								if(accept != null) {
									accept();
								}
							} else if(cancel != null) {
								cancel();
							}
						});
					});
				});
			}
			Singleton<MenuManager>.Instance.ShowPopup(popupScript,false);
		}

		#region Navigation Methods
		/// <summary>
		/// The minimum level is 10 unless mCastleBattle supplies "level", with AsInt(10) also
		/// falling back to 10. Example: with an event level of 15, a level 12 player gets a popup
		/// with XX replaced by 15, while a level 15 player passes because the check is strictly
		/// less-than. Passing players lock the menus and queue CreateCastleBattle then DoPing; the
		/// queue's result goes to NaviguateToCastleBattle.
		/// </summary>
		public void NaviguateToCastleBattleScreen(bool success) {
			if(success) {
				int minLevel = 10;
				if(Singleton<EventManager>.Instance.mCastleBattle != null) {
					minLevel = Singleton<EventManager>.Instance.mCastleBattle["level"].AsInt(10);
				}
				if(Singleton<PersistentDatasManager>.Instance.mUserConfig.level < minLevel) {
					PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Level_Title"),
						LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Min_Level_Body").Replace("XX",string.Empty + minLevel),"YES","NO");
					popup.buttonRight.gameObject.SetActive(false);
					popup.buttonLeft.gameObject.SetActive(false);
					Singleton<MenuManager>.Instance.ShowPopup(popup,false);
				} else {
					Singleton<MenuManager>.Instance.LockMenu();
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<CastleBattleManager>.Instance.CreateCastleBattle));
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<CotCManager>.Instance.DoPing));
					Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(new Callback_OperationDone(this.NaviguateToCastleBattle));
				}
			}
		}


		/// <summary>
		/// On success the popup is hidden first, and the menu choice waits for its completion: an
		/// already current CastleBattleMenu is refreshed, otherwise it is shown. On failure the
		/// error is logged and control passes to GameManager.WaitForConnection.
		/// </summary>
		private void NaviguateToCastleBattle(bool status) {
			if(status) {

				Singleton<MenuManager>.Instance.HidePopup(null,false,delegate {
					if(Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(CastleBattleMenu).Name) {
						Singleton<MenuManager>.Instance.UpdateContent();
					} else {
						Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
					}
				});
			} else {
				Utility.LogError("Castle Battle error");
				Singleton<GameManager>.Instance.WaitForConnection(null);
			}
		}

		/// <summary>
		/// Same level gate as Castle Battle but keyed on "min_level" with a default of 10, and with
		/// no success flag; creation goes straight to TowerGatesManager with NavigateToTowerGates
		/// as its callback.
		/// </summary>
		public void NavigateToTowerGatesScreen() {
			int minLevel = 10;
			if(Singleton<TowerGatesManager>.Instance.mTowerGatesEvent != null) {
				minLevel = Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["min_level"].AsInt(10);
			}
			if(Singleton<PersistentDatasManager>.Instance.mUserConfig.level < minLevel) {
				PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/TowerGates_Level_Title"),LocalizationManager.GetTermTranslation("PopUps/TowerGates_Min_Level_Body").Replace("XX",string.Empty + minLevel),"YES","NO");
				popup.buttonLeft.gameObject.SetActive(false);
				popup.buttonRight.gameObject.SetActive(false);
				Singleton<MenuManager>.Instance.ShowPopup(popup,false);
			} else {
				Singleton<TowerGatesManager>.Instance.CreateTowerGates(new Callback_OperationDone(NavigateToTowerGates));
			}
		}


		/// <summary>
		/// Here the popup is hidden without a completion callback, so the menu choice runs right
		/// away: an already current TowerGatesMain is refreshed, otherwise it is shown.
		/// </summary>
		private void NavigateToTowerGates(bool status) {
			if(status) {
				Singleton<MenuManager>.Instance.HidePopup();
				if(Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(TowerGatesMain).Name) {
					Singleton<MenuManager>.Instance.UpdateContent();
				} else {
					Singleton<MenuManager>.Instance.ShowMenu(typeof(TowerGatesMain).Name);
				}
			} else {
				Utility.LogError("Tower Gates Error");
				Singleton<GameManager>.Instance.WaitForConnection(null);
			}
		}
		/// <summary>
		/// Level gate keyed on "level" with a default of 20. Example: with no event loaded, a level
		/// 19 player sees the popup with XX replaced by 20.
		/// </summary>
		public void NaviguateToScoreAttackScreen(bool success) {
			if(success) {
				int minLevel = 20;
				if(Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent != null) {
					minLevel = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["level"].AsInt(20);
				}
				if(Singleton<PersistentDatasManager>.Instance.mUserConfig.level < minLevel) {
					PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Level_Title"),
						LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Min_Level_Body").Replace("XX",string.Empty + minLevel),"YES","NO");
					popup.buttonRight.gameObject.SetActive(false);
					popup.buttonLeft.gameObject.SetActive(false);
					Singleton<MenuManager>.Instance.ShowPopup(popup,false);
				} else {
					Singleton<ScoreAttackManager>.Instance.CreateScoreAttack(new Callback_OperationDone(NaviguateToScoreAttack));
				}
			}
		}

		/// <summary>
		/// Mirrors NavigateToTowerGates for ScoreAttackMain: hide the popup, then refresh or show
		/// the menu; failure logs and waits for a connection.
		/// </summary>
		private void NaviguateToScoreAttack(bool status) {
			if(status) {
				Singleton<MenuManager>.Instance.HidePopup();
				if(Singleton<MenuManager>.Instance.CurrentMenu != null && Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(ScoreAttackMain).Name) {
					Singleton<MenuManager>.Instance.UpdateContent();
				} else {
					Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
				}
			} else {
				Utility.LogError("Score Attack Error");
				Singleton<GameManager>.Instance.WaitForConnection(null);
			}
		}

		#endregion
	}
}
