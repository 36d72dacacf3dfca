/*
 * Drives the page that confirms a mercenary's evolution. It fills in the current mercenary's stats
 * and the next evolution's portrait and power stars, asks the server for the cost and gain, and on
 * confirmation asks the server to carry out the evolution. Enter calls ShowContent, which ends
 * with EvolvedMercenary(false); that reply stores costEvo, and WantEvolve checks costEvo against
 * gold before offering the confirm popup. A confirmed evolution reloads the mercenaries and starts
 * the FOCUS animator trigger. AnimFocusEnded and AnimRevealEnded then advance it through REVEAL
 * and REVEAL_ENDED, and AnimIsEnded sets the flag that Update waits on before leaving for the
 * details page.
 */
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using System;
using System.Collections.Generic;
using I2.Loc;

namespace BraneBex
{

	public class CharacterEvolveConfirm : Page
	{
		public static string scene = "Page_EVOLVE_CONFIRM_2";
		public bool mIsInEvolvedAnim { get; set; }

		public Text baseName;
		public Image baseFullscreen;
		public Transform basePowerStars;
		public Text baseLevel;
		public Text baseEvo;
		public Text evoMax;

		public Text baseATK;
		public Text baseHP;
		public Text baseSPD;
		public Text skillProc;

		public Text baseCost;
		public Image basePrimaryFaction;
		public Image baseJob;

		public Image evoFullscreen;
		public Transform evoPowerStars;

		public Text gain;
		public Text goldCost;
		public Text nextCost;
		public Button buttonEvolve;

		/// <summary>
		/// Maps a character's merc_evo value to the stage number shown to the player. Any evo value
		/// missing from this table throws in ShowContent.
		/// </summary>
		private Dictionary<string, string> mMappingEvo = new Dictionary<string, string>();
		/// <summary>
		/// Set by AnimIsEnded once the reveal sequence has finished. While it is true, Update
		/// treats any click or touch as the request to close the page.
		/// </summary>
		private bool mIsEvolved;

		/// <summary>
		/// Three rarity labels. AnimRevealEnded turns on at most one of them, chosen by rarity
		/// minus 2.
		/// </summary>
		public GameObject[] rarityText;

		public Animator levitationAnimator;
		public GameObject contextualTuto;

		/// <summary>
		/// Gold cost from the most recent info reply. It stays 0 until that reply arrives, so
		/// WantEvolve's gold check passes until then.
		/// </summary>
		private int costEvo;

		public override void Awake()
		{
			// nameID is also the key for the contextual tutorial's seen flag in Enter.
			nameID = base.GetType().Name;
			base.Awake();
			mIsInEvolvedAnim = false;
			// Portraits start empty so that a sprite from an earlier mercenary never shows before
			// ShowContent assigns new ones.
			baseFullscreen.sprite = null;
			evoFullscreen.sprite = null;

			// For example, a character whose merc_evo is "evo1" shows stage "2", and a max evo of
			// "evo3" shows "/4".
			mMappingEvo.Add("base", "1");
			mMappingEvo.Add("evo1", "2");
			mMappingEvo.Add("evo2", "3");
			mMappingEvo.Add("evo3", "4");
			levitationAnimator.enabled = false;
		}

		public override void Leave()
		{
			base.Leave();
			baseFullscreen.sprite = null;
			evoFullscreen.sprite = null;
			mIsInEvolvedAnim = false;
		}

		public override void Enter()
		{
			base.Enter();
			mIsInEvolvedAnim = false;

			// ShowContent runs before the flags below are reset. Its server reply arrives later,
			// so the resets here do not undo anything that reply sets.
			ShowContent();

			mIsEvolved = false;
			// The rarity labels stay hidden until the reveal animation picks one.
			rarityText[0].SetActive(false);
			rarityText[1].SetActive(false);
			rarityText[2].SetActive(false);

			// The tutorial overlay is shown only on the first visit. It is marked as seen at once,
			// so later visits hide it.
			if (!TutorialManager.Instance.HaveSeenContextualTuto(nameID) && contextualTuto != null)
			{
				contextualTuto.SetActive(true);
				TutorialManager.Instance.SetContextualTutoSeen(nameID);
			}
			else if (contextualTuto != null)
			{
				contextualTuto.SetActive(false);
			}
		}

		public void ShowContent()
		{
			if (mIsInEvolvedAnim)
			{
				return;
			}

			// The mercenary is looked up by the id that GameManager holds for evolution. If none
			// matches, nothing is filled in and no info request is sent, but isReady is still set
			// below.
			PersistentDatasManager.Mercenary userMercenary = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return Item.ID == GameManager.Instance.userMercenaryIdToEvolve; });

			if (userMercenary != null)
			{
				CharacterManager.Character baseCharacter = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == userMercenary.characterID; });

				// The name key pads the id to two digits, for example 7 becomes "merc_name_07".
				baseName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + baseCharacter.merc_id.ToString("D2"));
				baseLevel.text = userMercenary.level.ToString();
				baseEvo.text = mMappingEvo[baseCharacter.merc_evo.ToString()];
				// The max evo comes from CharacterManager as a key into the same table. For
				// example, "evo2" gives "/3".
				evoMax.text = "/" + mMappingEvo[CharacterManager.Instance.GetMaxEvo(userMercenary.characterID)];

				// "N00" with the current culture adds group separators and no decimals, so 12345
				// shows as "12,345" under an English culture.
				baseATK.text = userMercenary.ATK.ToString("N00", Utility.GetCurrentCultureInfo());
				baseHP.text = userMercenary.HP.ToString("N00", Utility.GetCurrentCultureInfo());
				baseSPD.text = userMercenary.SPD.ToString();

				// The sprite key pads the character id to five digits, for example 42 becomes
				// "character_00042".
				baseFullscreen.sprite = ResourceManager.Instance.GetSprite("character_" + userMercenary.characterID.ToString("D5"));
				// A proc value of 0.15 is shown as "15%".
				skillProc.text = (baseCharacter.merc_base_proc_value * 100).ToString() + "%";

				basePrimaryFaction.sprite = ResourceManager.Instance.GetSprite("PICTO_FACTION_" + baseCharacter.faction);
				baseCost.text = "" + baseCharacter.merc_cost;
				baseJob.sprite = ResourceManager.Instance.GetSprite("PICTO_JOB_" + baseCharacter.class_id);

				// The stars use 1-based counting against merc_power. With 5 child stars and
				// merc_power 3, children 0 to 2 are shown and 3 to 4 are hidden.
				for (int index = 1, length = basePowerStars.childCount; index <= length; index++)
				{
					if (baseCharacter.merc_power >= index)
					{
						basePowerStars.GetChild(index - 1).gameObject.SetActive(true);
					}
					else
					{
						basePowerStars.GetChild(index - 1).gameObject.SetActive(false);
					}
				}

				// The levitation animation runs only when merc_levitation is exactly 1.
				if(baseCharacter.merc_levitation == 1)
				{
					levitationAnimator.enabled = true;
				}
				else
				{
					levitationAnimator.enabled = false;
				}

				// The next evolution is found through next_evo. If no character matches, the
				// evolved side keeps its cleared sprite and the old stars and cost.
				CharacterManager.Character evoCharacter = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == baseCharacter.next_evo; });

				if (evoCharacter != null)
				{
					for (int index = 1, length = evoPowerStars.childCount; index <= length; index++)
					{
						if (evoCharacter.merc_power >= index)
						{
							evoPowerStars.GetChild(index - 1).gameObject.SetActive(true);
						}
						else
						{
							evoPowerStars.GetChild(index - 1).gameObject.SetActive(false);
						}
					}

					evoFullscreen.sprite = ResourceManager.Instance.GetSprite("character_" + evoCharacter.merc_id.ToString("D5"));
					nextCost.text = "" + evoCharacter.merc_cost;
				}
				// This is the info request only (wantInfos true). Its reply fills goldCost, gain
				// and costEvo, and sets whether the evolve button can be pressed.
				EvolvedMercenary(false);
			}
			// Update does nothing until this flag is set.
			isReady = true;
		}

		public void WantEvolve()
		{
			PopupGeneral popup;
			// The check uses the cost cached from the last info reply. A shortage shows an OK-only
			// popup and stops here.
			if (costEvo > PersistentDatasManager.Instance.mUserConfig.gold)
			{
				popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

				popup.buttonRight.gameObject.SetActive(false);
				popup.buttonLeft.gameObject.SetActive(true);
				popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Title");
				popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Body");
				popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popup.SetCallbackLeft(() => {
					MenuManager.Instance.HidePopup(popup);
				});
				MenuManager.Instance.ShowPopup(popup);
				return;
			}

			PersistentDatasManager.Mercenary userMercenary = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return Item.ID == GameManager.Instance.userMercenaryIdToEvolve; });
			int index = 0;
			PersistentDatasManager.Team team = null;
			// Finds the first team whose slots contain this mercenary. Only that team's
			// isUsedForQuest flag is checked below.
			for (index = 0; index < PersistentDatasManager.Instance.mUserTeams.Count; ++index)
			{
				if (PersistentDatasManager.Instance.mUserTeams[index].slots.Contains(userMercenary.ID))
				{
					team = PersistentDatasManager.Instance.mUserTeams[index];
					break;
				}
			}

			// Evolution is refused below level 10, or while the mercenary's team is in use for a
			// quest. Both cases show the same "cannot evolve" popup.
			if (userMercenary.level < 10 || (team != null && team.isUsedForQuest))
			{
				popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

				popup.buttonRight.gameObject.SetActive(false);
				popup.buttonLeft.gameObject.SetActive(true);
				popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Title");
				popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Cannot_Body");
				popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
				popup.SetCallbackLeft(() => {
					MenuManager.Instance.HidePopup(popup);
				});
				MenuManager.Instance.ShowPopup(popup);
				return;
			}

			popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

			// The "XX" placeholder in the body text is replaced with the displayed mercenary name.
			popup.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Title"),
				LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Body").Replace("XX", baseName.text),
				LocalizationManager.GetTermTranslation("UI/BTN_OK"), LocalizationManager.GetTermTranslation("UI/BTN_CANCEL"));
			// The left button (OK) sends the real evolve request. The right button (Cancel) only
			// closes the popup.
			popup.SetCallbackLeft(() => {
				EvolvedMercenary(true);
			});
			popup.SetCallbackRight(() => {
				MenuManager.Instance.HidePopup(popup);
			});
			MenuManager.Instance.ShowPopup(popup);
		}

		/// <summary>
		/// Sends the "evolvedMercenary" batch to the server. With evolveIt false it only asks for
		/// the cost and gain. With true it asks the server to perform the evolution.
		/// </summary>
		public void EvolvedMercenary(bool evolveIt = false)
		{
			// The menu stays locked until a reply branch unlocks it. On a successful evolve, that
			// happens only in Update after the animation finishes.
			MenuManager.Instance.LockMenu();

			Bundle inputs = Bundle.CreateObject();
			inputs["mercenaryId"] = GameManager.Instance.userMercenaryIdToEvolve;
			inputs["wantInfos"] = !evolveIt;
			inputs["token"] = AntiCheatManager.Instance.token;

			// When the batch fails, the error is logged, the support popup is shown once a
			// connection is back, and a custom exception is recorded under the selected
			// environment's name.
			CotCManager.Instance.Gamer.Batches.Run("evolvedMercenary", inputs).Catch((Exception ex) =>
			{
				CotcSdk.CotcException exThrown = ex as CotcSdk.CotcException;
				Utility.LogError("Failed : " + exThrown.ErrorCode + " (" + exThrown.HttpStatusCode + ")");
				GameManager.Instance.WaitForConnection(() =>
				{
                    MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Evolve" , exThrown.ErrorCode + " " + ex.Message,ex.StackTrace);
			}).Done((CotcSdk.Bundle result) =>
			{
				// The game-state check runs for every reply code. Its result is used only for
				// codes other than 200, 501 and 503.
				bool goBackToMenu = GameManager.Instance.CheckGameState((int)result["code"]);

				if ((int)result["code"] == 200)
				{
					if (evolveIt)
					{
						MenuManager.Instance.LockMenu();
						// Mercenaries are reloaded before the animation starts. LaunchEvoAnimation
						// receives whether the load succeeded.
						PersistentDatasManager.Instance.loadUserMercenaries(LaunchEvoAnimation);
						PersistentDatasManager.Instance.loadUserAchievements(null);
						int cost = (int)result["costEvo"];
						// The cost from the server reply is taken from the local gold, so the
						// header can show the new amount without another load.
						PersistentDatasManager.Instance.mUserConfig.gold -= cost;

						GameManager.Instance.googleAnalytics.LogEvent("MERCENARIES", "EVOLVE", "COST", cost);
					}
					else
					{
						MenuManager.Instance.UnlockMenu();

						costEvo = result["costEvo"].AsInt();
						goldCost.text = (result["costEvo"].AsInt()).ToString("N00", Utility.GetCurrentCultureInfo());
						gain.text = result["gain"].AsString() + "%";

						// The evolve button is disabled when the server's cost is more than the
						// local gold.
						if ((int)result["costEvo"] > PersistentDatasManager.Instance.mUserConfig.gold)
						{
							buttonEvolve.interactable = false;
						}
						else
						{
							buttonEvolve.interactable = true;
						}
					}
				}
				else if ((int)result["code"] == 501)
				{
					// Code 501 shows the same "not enough gold" popup as WantEvolve.
					PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

					popup.buttonRight.gameObject.SetActive(false);
					popup.buttonLeft.gameObject.SetActive(true);
					popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Title");
					popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Gold_Not_Enough_Body");
					popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
					popup.SetCallbackLeft(() => {
						MenuManager.Instance.HidePopup(popup);
					});
					MenuManager.Instance.ShowPopup(popup);
				}
				else if ((int)result["code"] == 503)
				{
					// Code 503 unlocks the menu in both modes. Only a real evolve attempt shows
					// the "cannot evolve" popup.
					MenuManager.Instance.UnlockMenu();

					if (evolveIt)
					{
						PopupGeneral popup = (PopupGeneral)MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL);

						popup.buttonRight.gameObject.SetActive(false);
						popup.buttonLeft.gameObject.SetActive(true);
						popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Title");
						popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Evolve_Merc_Cannot_Body");
						popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
						popup.SetCallbackLeft(() => {
							MenuManager.Instance.HidePopup(popup);
						});
						MenuManager.Instance.ShowPopup(popup);
					}
				}
				else if (goBackToMenu)
				{
					// Used when the game-state check asks to return to the menu. The code and
					// message are also recorded as a custom exception.
					GameManager.Instance.WaitForConnection(null);

					if ((int)result["code"] != 503)
					{
						Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " evolve Merc", "" + (string)result["code"] + " " + (string)result["msg"], Environment.StackTrace);
					}
				}
			});
		}

		/// <summary>
		/// Runs after the mercenaries reload. On success it closes the popup, hides the header and
		/// starts the FOCUS trigger. On failure it waits for the connection instead.
		/// </summary>
		void LaunchEvoAnimation(bool success)
		{
			if(success)
			{
				MenuManager.Instance.HidePopup();
				mIsEvolved = false;
				MenuManager.Instance.HideHeader();
				animator.SetTrigger("FOCUS");
			}
			else
			{
				GameManager.Instance.WaitForConnection();
			}
		}

		/// <summary>
		/// Opens the details menu on the evolved mercenary and refreshes the header, which shows
		/// the lowered gold.
		/// </summary>
		private void GotoResultEvolve(bool isSuccess)
		{
			if (isSuccess)
			{
				CharacterDetailsMenu characterDetailsMenu = (CharacterDetailsMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTER_DETAILS_MENU);
				characterDetailsMenu.ShowUserMercenary(GameManager.Instance.userMercenaryIdToEvolve);

				MenuManager.Instance.GetMenu(MenuManager.HEADER).UpdateContent();
			}
		}

		public void AnimFocusEnded()
		{
			// Moves the animator from the focus stage to the reveal stage.
			animator.SetTrigger("REVEAL");
		}

		public void AnimRevealEnded()
		{
			PersistentDatasManager.Mercenary userMercenary = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return Item.ID == GameManager.Instance.userMercenaryIdToEvolve; });

			if (userMercenary != null)
			{
				CharacterManager.Character baseCharacter = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == userMercenary.characterID; });

				rarityText[0].SetActive(false);
				rarityText[1].SetActive(false);
				rarityText[2].SetActive(false);

				// Rarity 2 lights rarityText[0], rarity 3 lights rarityText[1], and rarity 4
				// lights rarityText[2]. Rarity 1 or lower shows no label.
				if(baseCharacter.merc_rarity > 1)
				{
					 rarityText[baseCharacter.merc_rarity - 2].SetActive(true);
				}
			}

			animator.SetTrigger("REVEAL_ENDED");
		}

		public void AnimIsEnded()
		{
			// From now on Update accepts a click or touch to leave the result screen.
			mIsEvolved = true;
		}

		public override void Update()
		{
			if (!isReady)
			{
				return;
			}

			if (mIsEvolved)
			{
				// Any mouse press or active touch closes the result. It clears both flags, unlocks
				// the menu that was locked since the evolve request, and opens the details page.
				if (Input.GetMouseButtonDown(0) || Input.touchCount > 0)
				{
                    animator.SetTrigger("QUIT");
					mIsEvolved = false;
					mIsInEvolvedAnim = false;
					MenuManager.Instance.UnlockMenu();
					GotoResultEvolve(true);
				}
			}
		}

		public void HideContextualTuto()
		{
			if (contextualTuto != null)
			{
				contextualTuto.SetActive(false);
			}
		}
	}
}
