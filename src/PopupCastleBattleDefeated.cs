/*
 * Shows the screen after a lost castle battle. Enter reads the opponent's team from
 * CastleBattleManager to fill in the name, points, level and icon, and checks the ally and
 * ally-request lists to decide whether an invite can still be sent. The buttons lead to replay,
 * retry, all-out, invite or quit. Retry and all-out set CastleBattleManager's wantToRetryFight and
 * wantAllOut flags before switching to CastleBattleMenu; if the player has no lives, they open the
 * shared general popup with heart-refill choices that end in BuyLife. Quit clears both flags and
 * calls TakeRewards.
 */
using System;
using LitJson;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class PopupCastleBattleDefeated : Popup
	{
		public static string scene = "Page_BATTLE_DEFEATED";

		public Text opponentName;
		public Text opponentLevel;
		public Text opponentPoints;
		public ButtonCharacterList opponentIcon;
		public Text requestSent;
		public Button buttonRequestAlly;
		/// <summary>
		/// WantQuit and CancelQuit swap these two panels, so only one of them is active at a time.
		/// </summary>
		public GameObject PopupReplay;
		public GameObject PopupConfirm;

		public Animator controlPopup;
		/// <summary>
		/// The opponent's customId, captured in Enter; it is compared against the ally lists and
		/// passed to SearchAlly by Invit.
		/// </summary>
		private string allyCode = string.Empty;

		public override void Awake()
		{				
			// The name is set before base.Awake, so it is already assigned when the base code
			// runs.
			this.nameID = base.GetType().Name;
			base.Awake();

			// The sprite is cleared so no earlier icon shows before Enter calls UpdateInfos.
			opponentIcon.icon.sprite = null;
		}

		public override void Start()
		{
			base.Start();	
		}	

		public override void Leave()
		{
			base.Leave();
		}

		public override void Enter()
		{
			base.Enter();

			// Every entry starts on the replay panel, even if the last visit left the quit
			// confirmation open.
			PopupConfirm.SetActive(false);
			PopupReplay.SetActive(true);
				
			// Arriving from FightMenu2, or with no previous menu, uses the slide transition; any
			// other previous menu uses pop-out. The inner empty check repeats the outer one.
			if (lastMenu != string.Empty)
			{
				if ((lastMenu != string.Empty) && (lastMenu == typeof(FightMenu2).Name))
				{
					animator.SetInteger("TransitionIndex", (int)POPUP_BEHAVIOUR.SLIDE_UP_OUT_DOWN);					
				}
				else
				{
					animator.SetInteger("TransitionIndex", (int)POPUP_BEHAVIOUR.POP_OUT);
				}
			}							
			else
			{				
				animator.SetInteger("TransitionIndex", (int)POPUP_BEHAVIOUR.SLIDE_UP_OUT_DOWN);				
			}

			// opponentId indexes the team list, and pool_opponents[0] supplies the icon, so the
			// team must have at least one entry.
			CastleBattleManager.CastleBattleTeam opponentTeam = Singleton<CastleBattleManager>.Instance.mCastleBattleConfig.teams[Singleton<CastleBattleManager>.Instance.opponentId];
			opponentName.text = opponentTeam.playerName;
			// The "N00" format means N with zero decimals and the current culture's grouping; for
			// example 12345 becomes "12,345" under an English culture.
			opponentPoints.text = opponentTeam.cb_points.ToString("N00", Utility.GetCurrentCultureInfo());
			opponentLevel.text = opponentTeam.level.ToString();
			opponentIcon.UpdateInfos(opponentTeam.pool_opponents[0], Singleton<CastleBattleManager>.Instance.opponentId, false, false, true, true);
			opponentIcon.canPress = false;

			allyCode = opponentTeam.customId;

			// The label and button are reset first, so a previous opponent's ally state does not
			// carry over.
			requestSent.gameObject.SetActive(false);
			buttonRequestAlly.interactable = true;

			// Linear scan of the user's allies. On a customId match the label shows the friends
			// text and inviting is disabled.
			int count = Singleton<AlliesManager>.Instance.mUserAllies.AsArray().Count;
			string _allyCode = string.Empty;
			for (int i = 0; i < count; i++)
			{
				_allyCode = Singleton<AlliesManager>.Instance.mUserAllies[i]["customId"].AsString();
				if (_allyCode == allyCode)
				{
					requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_FRIENDS");
					requestSent.gameObject.SetActive(true);
					buttonRequestAlly.interactable = false;
					break;
				}
			}

			// The pending requests are checked second. If an id is in both lists, the request-sent
			// text replaces the friends text.
			count = Singleton<AlliesManager>.Instance.mUserAlliesRequest.AsArray().Count;
			_allyCode = string.Empty;
			for (int i = 0; i < count; i++)
			{
				_allyCode = Singleton<AlliesManager>.Instance.mUserAlliesRequest[i]["customId"].AsString();
				if (_allyCode == allyCode)
				{
					requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
					requestSent.gameObject.SetActive(true);
					buttonRequestAlly.interactable = false;
					break;
				}
			}
		}

		#region Refresh
		public void AllOut()
		{
			// Finds the expense row whose Item is "all_out". Quantity replaces XX and Diamond
			// replaces YY; for example, Quantity 3 and Diamond 2 put 3 and 2 into the body text.
			JsonData option = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "all_out");

			int price_D = (int)option["Diamond"];
			int all_out_quantity = (int)option["Quantity"];

			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

			popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Castle_Defeated_AllOut_Title");
			popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Castle_Defeated_AllOut_Body").Replace("XX", all_out_quantity.ToString()).Replace("YY", price_D.ToString());
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_NO");
			popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_YES");
			// "No" on the right only closes the dialog; "Yes" on the left continues to
			// ConfirmAllOut.
			popupScript.SetCallbackRight(new Callback(() => { Singleton<MenuManager>.Instance.HidePopup(popupScript); }));
			popupScript.SetCallbackLeft(new Callback(ConfirmAllOut));		

			Singleton<MenuManager>.Instance.ShowPopup(popupScript);
		}

		private void ConfirmAllOut()
		{
			// With zero or fewer lives, the heart-refill dialog opens and the all-out does not
			// start.
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life <= 0)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

				popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");

				int quantity_D = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
				int quantity_MD = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds;

				popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Body").Replace("XX", quantity_D.ToString()).Replace("YY", quantity_MD.ToString());

				// With no diamonds, the right (diamond) button stays visible but is disabled; with
				// no mini diamonds, the left button is hidden.
				if (quantity_D <= 0)
					popupScript.buttonRight.interactable = false;
				else
					popupScript.buttonRight.gameObject.SetActive(true);

				if (quantity_MD <= 0)
					popupScript.buttonLeft.gameObject.SetActive(false);
				else
					popupScript.buttonLeft.gameObject.SetActive(true);

				// When both balances are zero, the right button is enabled again and its listeners
				// are replaced, so it opens BuyDiamonds and then hides this dialog. The left
				// button becomes give up, which here only closes the dialog.
				if (quantity_D == 0 && quantity_MD == 0)
				{
					popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");
					popupScript.buttonRight.interactable = true;
					popupScript.buttonRight.gameObject.SetActive(true);

					popupScript.buttonRight.onClick.RemoveAllListeners();
					popupScript.buttonRight.onClick.AddListener(() => { Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name); });
					popupScript.buttonRight.onClick.AddListener(() => { Singleton<MenuManager>.Instance.HidePopup(popupScript); });

					popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Button_GiveUp");
					popupScript.buttonLeft.gameObject.SetActive(true);
					popupScript.SetCallbackLeft(new Callback(() => { Singleton<MenuManager>.Instance.HidePopup(popupScript); }));
				}
				else
				{
					popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_A");
					popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_B");

					// With some currency, right buys a life with diamonds and left buys one with
					// mini diamonds.
					popupScript.SetCallbackRight(new Callback(BuyLifeDiamond));
					popupScript.SetCallbackLeft(new Callback(BuyLifeMini));
				}

				Singleton<MenuManager>.Instance.ShowPopup(popupScript);
			}
			else
			{
				int quantity_D = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;

				// At least 2 diamonds are needed; with 0 or 1 the diamond popup opens and the
				// flags stay unchanged.
				if (quantity_D < 2)
					Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
				else
				{
					// Both flags are set before the menu switch, so they are already in place when
					// CastleBattleMenu is shown and updated.
					Singleton<CastleBattleManager>.Instance.wantToRetryFight = true;
					Singleton<CastleBattleManager>.Instance.wantAllOut = true;

					// The order is: hide this popup, then show CastleBattleMenu, then call
					// UpdateContent in that show's callback. If the menu cannot be found yet, the
					// error is logged and the menu is shown again without the update.
					Singleton<MenuManager>.Instance.HidePopup(this, true, () => { //from defeat screen

						Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name, () => {

							CastleBattleMenu castleBattleMenu = (CastleBattleMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(CastleBattleMenu).Name);
							if (castleBattleMenu == null)
							{
								Utility.LogError("Menu CastleBattleMenu not loaded yet");
								Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
								return;
							}

							castleBattleMenu.UpdateContent();
						});
					});
				}
			}
		}

		private void BuyLifeMini()
		{
			// The refill popup is hidden first; BuyLife then runs with true for mini diamonds,
			// while BuyLifeDiamond passes false.
			Singleton<MenuManager>.Instance.HidePopup(callback: () => { Singleton<CastleBattleManager>.Instance.BuyLife(true); });
		}

		private void BuyLifeDiamond()
		{
			Singleton<MenuManager>.Instance.HidePopup(callback: () => { Singleton<CastleBattleManager>.Instance.BuyLife(false); });
		}

		#endregion

		public void Retry()
		{
			// Presses are ignored while the popup is locked.
			if (isLocked())
				return;

			// This is a plain retry: the retry flag is on and the all-out flag is cleared.
			Singleton<CastleBattleManager>.Instance.wantToRetryFight = true;
			Singleton<CastleBattleManager>.Instance.wantAllOut = false;

			Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name, () => {

				CastleBattleMenu castleBattleMenu = (CastleBattleMenu)Singleton<MenuManager>.Instance.GetMenu(typeof(CastleBattleMenu).Name);
				if (castleBattleMenu == null)
				{
					Utility.LogError("Menu CastleBattleMenu not loaded yet");
					Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
					return;
				}

				castleBattleMenu.UpdateContent();

				// After the content update, this popup closes if the player has a life; otherwise
				// the refill dialog opens over the menu.
				if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life > 0)
				{
					Singleton<MenuManager>.Instance.HidePopup(this);
				}
				else
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);

					popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Title");

					int quantity_D = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
					int quantity_MD = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds;

					popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Body").Replace("XX", quantity_D.ToString()).Replace("YY", quantity_MD.ToString());

					if (quantity_D <= 0)
						popupScript.buttonRight.interactable = false;
					else
						popupScript.buttonRight.gameObject.SetActive(true);

					if (quantity_MD <= 0)
						popupScript.buttonLeft.gameObject.SetActive(false);
					else
						popupScript.buttonLeft.gameObject.SetActive(true);

					if (quantity_D == 0 && quantity_MD == 0)
					{
						popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Diamond_Not_Enough_Content");
						popupScript.buttonRight.interactable = true;
						popupScript.buttonRight.gameObject.SetActive(true);

						popupScript.buttonRight.onClick.RemoveAllListeners();
						popupScript.buttonRight.onClick.AddListener(() => { Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name); });
						popupScript.buttonRight.onClick.AddListener(() => { Singleton<MenuManager>.Instance.HidePopup(popupScript); });

						// wantToRetryFight was set at the top of Retry, so unless something clears
						// it first, give up is wired to Quit.
						if (Singleton<CastleBattleManager>.Instance.wantToRetryFight) // from defeat screen
						{
							popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/CastleBattle_Button_GiveUp");
							popupScript.buttonLeft.gameObject.SetActive(true);
							popupScript.SetCallbackLeft(new Callback(Quit));
						}
						else
						{
							popupScript.buttonLeft.gameObject.SetActive(false);
						}
					}
					else
					{
						popupScript.textButtonRight.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_A");
						popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/Refill_Hearts_Warning_Button_B");

						popupScript.SetCallbackRight(new Callback(BuyLifeDiamond));
						popupScript.SetCallbackLeft(new Callback(BuyLifeMini));
					}

					Singleton<MenuManager>.Instance.ShowPopup(popupScript);
				}
			});
		}

		public void Replay()
		{
			// Presses are ignored until the popup is ready and unlocked.
			if (!isReady || isLocked())
				return;
					
			animator.SetInteger("TransitionIndex", (int)POPUP_BEHAVIOUR.SLIDE_UP_OUT_DOWN);

			// If FightMenu2 is already loaded, the popup hides and calls Replay on it, with no
			// scene load.
			FightMenu2 menu = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);

			if (menu != null) {
				Singleton<MenuManager>.Instance.HidePopup(this, true, () => {
					menu.Replay();
				});

				return;
			}

			// Otherwise Page_FIGHT is loaded first. After hiding, lastMenu is set to FightMenu2,
			// so the next Enter picks the slide transition, and the castle battle fight starts.
			StartCoroutine( Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", new Callback( () => {
				Singleton<MenuManager>.Instance.HidePopup(this, true, ()=> {
					FightMenu2 _menu = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
					lastMenu = typeof(FightMenu2).Name;
					_menu.ShowCastleBattleFight();
				});
			})));
		}

		public void WantQuit()
		{
			PopupReplay.SetActive(false);
			PopupConfirm.SetActive(true);
		}

		#region BUTTON METHODS
		public void Quit()
		{
			if (!isReady || isLocked())
				return;

			// The buttons are deactivated before the rewards request, so repeated presses cannot
			// trigger it again.
			InactiveButtons(false);

			// Both flags are cleared, so TakeRewards runs with no retry or all-out pending.
			Singleton<CastleBattleManager>.Instance.wantAllOut = false;
			Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;

			Singleton<CastleBattleManager>.Instance.TakeRewards();
		}

		public void CancelQuit()
		{
			PopupReplay.SetActive(true);
			PopupConfirm.SetActive(false);
		}

		public void Invit()
		{
			// The invite is sent by customId. The label and button update at once, without waiting
			// for a result.
			Singleton<AlliesManager>.Instance.SearchAlly(allyCode, true);
			requestSent.gameObject.SetActive(true);
			requestSent.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
			buttonRequestAlly.interactable = false;
		}
		#endregion

		#region INPUT TRIGGERS
		/// <summary>
		/// The override is empty, so back input does nothing on this popup.
		/// </summary>
		public override void BackTrigger()
		{
		}
		#endregion
	}
}
