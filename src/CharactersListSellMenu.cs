/*
 * Runs the mercenary sell screen, where the player picks mercenaries from the shared scrolling
 * list and sells them for gold and emeralds. mercenariesID holds the selection.
 * AddRemoveMercenary, RemoveMercenary and SelectAll change it, and each change recomputes the gold
 * total, the emerald total and the rare-or-better notice from the expense tables in GameManager.
 * Sell shows a confirmation popup, and its confirm button calls the private Sell(true), which
 * sends the IDs to the "sellMercenary" batch and, on success, queues reloads of the user's config,
 * mercenaries, teams and achievements. LoadAll uses the same batch pattern to accept every inbox
 * message that carries a mercenary.
 */
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System.Linq;
using System;
using Fabric.Crashlytics;
using I2.Loc;
using TMPro;

namespace BraneBex
{
	public class CharactersListSellMenu : CharactersListBaseMenu
	{
		/// <summary>
		/// Fallback gold price of one recruit pack. Enter replaces it with the "Recruit Pack x1"
		/// Gold value, and every sell price scales with it.
		/// </summary>
		int costRecruitPack = 1000;

		public Text nbSelected;
		public Text costGold;
		public GameObject containerSelectRarePlus;

		public Button sellButton;
		public TextMeshProUGUI selectAllText;

		public GameObject contextualTuto;

		/// <summary>
		/// IDs of the selected mercenaries in the order they were picked. The Contains checks
		/// before each Add keep it free of duplicates.
		/// </summary>
		List<int> mercenariesID;
		/// <summary>
		/// Emerald total for the current selection. A preview reply from the server can overwrite
		/// it in Sell(bool).
		/// </summary>
		int costEmerald;
	   
		public override void Enter()
		{
			containerSelectRarePlus.SetActive(false);

			// The selection is kept when coming back from the character details menu or when
			// LastMenu is empty. Any other previous menu clears it before base.Enter runs.
			if (Singleton<MenuManager>.Instance.LastMenu != string.Empty && Singleton<MenuManager>.Instance.LastMenu != MenuManager.CHARACTER_DETAILS_MENU)
			{
				mercenariesID.Clear();
			}
	
			base.Enter();
			
			// The contextual tutorial shows once per menu nameID and is marked as seen as soon as
			// it appears.
			if(!Singleton<TutorialManager>.Instance.HaveSeenContextualTuto(nameID))
			{
				contextualTuto.SetActive(true);
				Singleton<TutorialManager>.Instance.SetContextualTutoSeen(nameID);
			}
			else
			{
				contextualTuto.SetActive(false);
			}
			
			JsonData jd = Utility.Find(Singleton<GameManager>.Instance.mGameExpenses["ExpensesPrice"], "Item", "Recruit Pack x1");
			costRecruitPack = (int)jd["Gold"];
			UpdateSelectAllButtonText();
		}
		
		public override void Awake()
		{
			nameID =  MenuManager.CHARACTERS_LIST_SELL;
			base.Awake();
			menuState = 3;
			mercenariesID = new List<int>();
			containerSelectRarePlus.SetActive(false);
			contextualTuto.SetActive(false);
		}
		
		public override void UpdateContent()
		{
			containerSelectRarePlus.SetActive(false);
			base.UpdateContent();
		}
		
		public override IEnumerator CreateList()
		{
			// The base list is built first so its rows can be matched against the current
			// selection.
			yield return StartCoroutine(base.CreateList());

			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					CharacterScrollRectAdapter.sCharacterDatas data= scrollAdapter.adapterParams.data[i][j];

					// Locked or inactive rows are made inactive and dropped from the selection, so
					// a kept selection cannot carry over a mercenary that can no longer be sold.
					if (data.mercenary.isLocked || !data.makeItActive)
					{
						data.makeItActive = false;
						mercenariesID.Remove(data.mercenary.ID);
					}

					if (mercenariesID.Contains(data.mercenary.ID))
					{
						data.isSelected = true;
					}
				}
			}

			bool rarePlus = false;
			PersistentDatasManager.Mercenary merc = null;
			CharacterManager.Character globalCharacter = null;
			int price = 0;
			// Only the first LevelPrice entry is read. Its Level value is the gold-percentage
			// weight per mercenary level.
			double levelCoeff = (double)Singleton<GameManager>.Instance.mGameExpenses["LevelPrice"][0]["Level"];
			costEmerald = 0;
			foreach(int mercId in mercenariesID)
			{
				merc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == mercId);
				if (merc != null)
				{
					globalCharacter = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == merc.characterID);

					if (globalCharacter != null)
					{
						// Rarity and evolution prices are 1-based lookups: rarity 1 reads index 0,
						// and merc_evo is mapped through Utility.evoMapping before the 1 is
						// subtracted.
						int rarityPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["RarityPrice"][globalCharacter.merc_rarity-1]["Value"];
						int evoPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["EvoPrice"][Utility.evoMapping[globalCharacter.merc_evo]-1]["Value"];

						double mercPrice = rarityPrice + evoPrice;

						mercPrice += levelCoeff * merc.level;

						// The summed percentage is applied to the recruit pack price and floored
						// for each mercenary. For example, rarity 10 plus evo 5 plus weight 0.5
						// times level 10 gives 20, and 20 / 100 × 1000 = 200 gold.
						price += (int)Math.Floor(mercPrice / 100 * costRecruitPack);
						costEmerald += (int)Singleton<GameManager>.Instance.mGameExpenses["EmeraldGain"][globalCharacter.merc_rarity-1]["Emerald"];

						// Any selected mercenary above rarity 1 shows the rare-or-better notice.
						if (globalCharacter.merc_rarity > 1)
						{
							rarePlus = true;
						}
					}
				}
			}

			containerSelectRarePlus.SetActive(rarePlus);
			nbSelected.text = mercenariesID.Count + "/" + nbMercsFiltered;
			costGold.text = price.ToString("N00", Utility.GetCurrentCultureInfo());

			if (mercenariesID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
		}
		
		public override void Leave()
		{
			base.Leave();
			containerSelectRarePlus.SetActive(false);
		}


		
		/// <summary>
		/// Toggles one mercenary and returns whether it is now selected. The leader of a team, the
		/// ID in slot 0, cannot be selected: a popup explains this and false is returned before the
		/// totals or the count change.
		/// </summary>
		public bool AddRemoveMercenary(int mercID)
		{
			bool selected = false;
		
			if (mercenariesID.Contains(mercID))
			{
				mercenariesID.Remove(mercID);
			}
			else
			{
				PersistentDatasManager.Team team = Singleton<PersistentDatasManager>.Instance.mUserTeams.Find(Item => Item.slots.Contains(mercID));
				
				if (team != null && team.slots[0] == mercID)
				{
				   PopupGeneral popupScript = (PopupGeneral)(Popup)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Sell_Leader_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Sell_Leader_Body");
					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.buttonLeft.gameObject.SetActive(true);

					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Sell_Leader_Button");
					popupScript.SetCallbackLeft(
					delegate() 
					{
						Singleton<MenuManager>.Instance.HidePopup(popupScript);
					});
					
					Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
					
					return false;
				}
				
				selected = true;
				mercenariesID.Add(mercID);
			}
			
			UpdateSellTotals();
			nbSelected.text = mercenariesID.Count + "/" + nbMercsFiltered;

			if (mercenariesID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
			
			// Only the first row with a matching ID gets its isSelected flag updated, and the
			// method returns right away.
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					CharacterScrollRectAdapter.sCharacterDatas data= scrollAdapter.adapterParams.data[i][j];

					if (data.mercenary.ID == mercID)
					{
						data.isSelected = selected;
						return selected;
					}
				}
			}
			
			return selected;
		}
		
		
		/// <summary>
		/// Drops the ID without touching any row's isSelected flag. Removing an ID that is not
		/// selected leaves the list as it was.
		/// </summary>
		public void RemoveMercenary(int mercID)
		{
			mercenariesID.Remove(mercID);
			
			nbSelected.text = mercenariesID.Count + "/" + nbMercsFiltered;
			// The totals are recomputed from the IDs that remain selected.
			UpdateSellTotals();

			if (mercenariesID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}

		}

		/// <summary>
		/// Recomputes the gold and emerald totals and the rare notice from the selected IDs.
		/// </summary>
		void UpdateSellTotals()
		{
			bool rarePlus = false;
			PersistentDatasManager.Mercenary merc = null;
			CharacterManager.Character globalCharacter = null;
			int price = 0;
			double levelCoeff = (double)Singleton<GameManager>.Instance.mGameExpenses["LevelPrice"][0]["Level"];
			costEmerald = 0;
			foreach(int mercId in mercenariesID)
			{
				merc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == mercId);
				if (merc != null)
				{
					globalCharacter = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == merc.characterID);

					if (globalCharacter != null)
					{
						int rarityPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["RarityPrice"][globalCharacter.merc_rarity-1]["Value"];
						int evoPrice = (int)Singleton<GameManager>.Instance.mGameExpenses["EvoPrice"][Utility.evoMapping[globalCharacter.merc_evo]-1]["Value"];

						double mercPrice = rarityPrice + evoPrice;

						mercPrice += levelCoeff * merc.level;

						price += (int)Math.Floor(mercPrice / 100 * costRecruitPack);
						costEmerald += (int)Singleton<GameManager>.Instance.mGameExpenses["EmeraldGain"][globalCharacter.merc_rarity-1]["Emerald"];

						if (globalCharacter.merc_rarity > 1)
						{
							rarePlus = true;
						}
					}
				}
			}
			
			costGold.text = price.ToString("N00", Utility.GetCurrentCultureInfo());
			containerSelectRarePlus.SetActive(rarePlus);
		}

		void UpdateSelectAllButtonText()
		{
			// A negative rarity filter shows the BTN_ALL_CR label and any other value shows
			// BTN_ALL. ApplyFilter calls this again so the label follows the filter.
			if (mRarityFilter < 0)
			{
				selectAllText.text = LocalizationManager.GetTermTranslation("UI/BTN_ALL_CR");
			}
			else
			{
				selectAllText.text = LocalizationManager.GetTermTranslation("UI/BTN_ALL");
			}
		}

		public override void ApplyFilter(int rarityFilter)
		{
			base.ApplyFilter(rarityFilter);
			UpdateSelectAllButtonText();
		}

		
		public void Sell()
		{
			PopupGeneral popupScript = (PopupGeneral)(Popup)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			
			// The body text has two placeholders: "xX" is replaced by the displayed gold total and
			// "XX" by the formatted emerald total.
			popupScript.SetInfos(LocalizationManager.GetTermTranslation("PopUps/Sell_Mercenary_Title"),
			LocalizationManager.GetTermTranslation("PopUps/Sell_Mercenary_Body").Replace("xX", costGold.text).Replace("XX", costEmerald.ToString("N00", Utility.GetCurrentCultureInfo())),
			LocalizationManager.GetTermTranslation("PopUps/Sell_Mercenary_Button_A"),
			LocalizationManager.GetTermTranslation("PopUps/Sell_Mercenary_Button_B"));
			
			popupScript.buttonRight.gameObject.SetActive(true);
			popupScript.buttonLeft.gameObject.SetActive(true);
			
			// Old listeners are removed first so that opening the popup again does not stack extra
			// Sell(true) calls on the left button.
			popupScript.buttonLeft.onClick.RemoveAllListeners();
			popupScript.buttonLeft.onClick.AddListener(() => { Sell(true); });
			popupScript.SetCallbackRight(delegate() 
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
		
			Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
		}
		
		/// <summary>
		/// With sellIt false the same batch is sent without locking the menu, and a 200 reply only
		/// refreshes the gold text and costEmerald. With sellIt true the menu is locked and a reply
		/// whose isSold is true clears the selection and reloads the player data.
		/// </summary>
		void Sell(bool sellIt=false)
		{
			if(sellIt)
			{
				Singleton<MenuManager>.Instance.LockMenu();
			}
			
			Bundle bundle = Bundle.CreateObject();
			bundle["sellIt"] = sellIt;
			bundle["mercenariesIDs"] = Bundle.CreateArray();
			foreach(int merc in mercenariesID)
			{
				bundle["mercenariesIDs"].Add((int)merc);
			}
			
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("sellMercenary", bundle)
			.Catch(ex=> {
				var e=(CotcException)ex;
				Utility.LogError("Failed : "+e.ErrorCode+" ("+e.HttpStatusCode+")");

				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(nameof(Support));
				});
				
				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Sell Mercs", ""+e.ErrorCode+" "+e.Message, e.StackTrace);
			})
			.Done(result => {
				// CheckGameState runs on every reply code. Its result is used only when the code
				// is not 200, to wait for the connection.
				bool connectionError = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
				
				if (result["code"] == 200)
				{
					if (sellIt && (bool)result["isSold"])
					{
						Singleton<MenuManager>.Instance.HidePopup();
						Clear();
						
						// The four loaders run in queue order, and UpdateContentCbk is called once
						// the queue finishes.
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserMercenaries);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserTeams);
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);

						Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);

						int sellPrice = (int)result["price"];
						Singleton<GameManager>.Instance.googleAnalytics.LogEvent("MERCENARIES", "SELL", "GAIN", sellPrice);

						// The list is scrolled back to the top because the sold rows vanish once
						// the mercenaries reload.
						scrollList.contentPanel.localPosition = new Vector3(0,0,0);
						sellButton.interactable = false;
					}
					else
					{
						costGold.text = result["price"].AsString();
						costEmerald = (int)result["emerald"];
					}
				}
				else if(connectionError)
				{
					Singleton<GameManager>.Instance.WaitForConnection();
				}
			});
		}
		
		/// <summary>
		/// Resets the selection, the notice, the count and the gold text, then rebuilds the list
		/// through UpdateContent.
		/// </summary>
		public void Clear()
		{
			mercenariesID.Clear();
			containerSelectRarePlus.SetActive(false);
			
			nbSelected.text = mercenariesID.Count + "/" + nbMercsFiltered;
			costGold.text = "0";
			
			UpdateContent();
			sellButton.interactable = false;
		}
		

		public void HideContextualTuto()
		{
			contextualTuto.SetActive(false);
		}
		
		public void SelectAll()
		{
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
				{
					CharacterScrollRectAdapter.sCharacterDatas data= scrollAdapter.adapterParams.data[i][j];
					// Rows that are locked, inactive or in a team (teamID not -1) are never
					// auto-selected, so a team leader is never picked here either.
					if (data.mercenary.isLocked || !data.makeItActive || data.teamID != -1)
					{
						continue;
					}
					
					// With a rarity filter above zero every remaining row is added. Otherwise only
					// rarity 1 and 2 are added, so higher rarities must be picked one at a time.
					if (!mercenariesID.Contains(data.mercenary.ID) && (mRarityFilter > 0 || data.globalCharacter.merc_rarity <= 2))
					{
						data.isSelected = true;
						mercenariesID.Add(data.mercenary.ID);
					}
				}
			}

			// The refresh waits for the end of the frame through ForceRefresh, while the totals
			// below are updated at once.
			StartCoroutine(ForceRefresh());

			UpdateSellTotals();
			nbSelected.text = mercenariesID.Count + "/" + nbMercsFiltered;

			if (mercenariesID.Count > 0)
			{
				sellButton.interactable = true;
			}
			else
			{
				sellButton.interactable = false;
			}
		}

		
		public void LoadAll()
		{
			int nbInbox = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;

			Bundle bundle = Bundle.CreateObject();
			
			bundle["messageIDs"] = Bundle.CreateArray();
			for (int i = 0; i < nbInbox; i++)
			{
				// Only inbox messages whose mercenary_id is not -1 are sent. An empty inbox still
				// sends an empty messageIDs array.
				if (Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["mercenary_id"].AsInt() != -1)
				{
					bundle["messageIDs"].Add((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"]);
					
				}
			}
			
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("acceptInboxMessage", bundle)
			.Catch(ex=> {
				var e=(CotcException)ex;
				Utility.LogError("Failed : "+e.ErrorCode+" ("+e.HttpStatusCode+")");

				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(nameof(Support));
				});
				
				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Accept Inbox Message merc", ""+e.ErrorCode+" "+e.Message, e.StackTrace);
			})
			.Done(result => {
				// After the batch completes, the inbox and the mercenaries are reloaded in that
				// order before the menu content is updated.
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserInbox);
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserMercenaries);

				Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(Singleton<MenuManager>.Instance.UpdateContentCbk);
			});
		}

		protected IEnumerator ForceRefresh()
		{
			yield return new WaitForEndOfFrame();
			scrollAdapter.ForceRefresh();
		}

	}
}
