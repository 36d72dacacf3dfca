using System;
using System.Collections.Generic;
using System.Linq;

using CotcSdk;
using I2.Loc;
using Fabric.Crashlytics;

#if UNITY_EDITOR
using UnityEditor;
#endif

using UnityEngine;
using UnityEngine.UI;


namespace BraneBex
{
	public class CharactersListMenu : CharactersListBaseMenu
	{
		public class MyCharacterComparerMatch : IComparer<int>
		{
			public WeaponsManager.Weapon weaponAssigned;

			public int Compare(int characterIdA, int characterIdB)
			{
				CharacterManager.Character characterA = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return (Item.merc_id == characterIdA); });
				CharacterManager.Character characterB = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return (Item.merc_id == characterIdB); });

				int matchSkillsNumberA = 0;
				int matchSkillsNumberB = 0;

				//check match attackType
				if (characterA.class_id == weaponAssigned.class_id)
				{
					//check match skill1
					if ((characterA.m_weapon_family1 == weaponAssigned.m_weapon_family1) && (characterA.m_weapon_family1 != 0))
						matchSkillsNumberA++;

					//check match skill2
					if ((characterA.m_weapon_family2 == weaponAssigned.m_weapon_family2) && (characterA.m_weapon_family2 != 0))
						matchSkillsNumberA++;
				}

				//check match attackType
				if (characterB.class_id == weaponAssigned.class_id)
				{
					//check match skill1
					if ((characterB.m_weapon_family1 == weaponAssigned.m_weapon_family1) && (characterB.m_weapon_family1 != 0))
						matchSkillsNumberB++;

					//check match skill2
					if ((characterB.m_weapon_family2 == weaponAssigned.m_weapon_family2) && (characterB.m_weapon_family2 != 0))
						matchSkillsNumberB++;
				}

				if (matchSkillsNumberA == matchSkillsNumberB)
					return 0;
				else if (matchSkillsNumberA > matchSkillsNumberB)
					return 1;
				else
					return -1;
			}


		}
		private MyCharacterComparerMatch comparerMatch = new MyCharacterComparerMatch();
		WeaponsManager.Weapon weaponAssignMerc = null;
		int _userMercenaryId = -1;

		public CharactersListMenu() : base() { }

		public override void Awake()
		{
			nameID = MenuManager.CHARACTERS_LIST_MENU;

			base.Awake();
			menuState = 0;
		}

		public int userMercenaryId
		{
			get { return _userMercenaryId; }
			set { _userMercenaryId = value; }
		}

		public override void Leave()
		{
			base.Leave();
		}

		public override void Enter()
		{
			base.Enter();
		}
		protected override IOrderedEnumerable<PersistentDatasManager.Mercenary> PreSorting(List<PersistentDatasManager.Mercenary> orderMerc)
		{
			if (CharBoxMenu.menuStateCharactersList == 2)
			{
				return base.PreSorting(orderMerc.OrderByDescending(Item => Item.characterID, comparerMatch));
			}
			else
			{
				return base.PreSorting(orderMerc);
			}
		}
		public override System.Collections.IEnumerator CreateList()
		{
			comparerMatch.weaponAssigned = weaponAssignMerc;
			yield return StartCoroutine(base.CreateList());

			//calc teamCost with all merc when selecting mercenary for team
			int teamCost = 0;
			if (CharBoxMenu.menuStateCharactersList == 1)
			{
				PersistentDatasManager.Mercenary mercInList = null;
				for (int iMerc = 0; iMerc < 5; ++iMerc)
				{
					if (PersistentDatasManager.Instance.mUserTeams[TeamsMenu._currentTeamIndex].slots[iMerc] != -1)
					{
						mercInList = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return (Item.ID == PersistentDatasManager.Instance.mUserTeams[TeamsMenu._currentTeamIndex].slots[iMerc]); });
						if (mercInList != null)
						{
							CharacterManager.Character currentCharacter = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return (Item.merc_id == mercInList.characterID); });
							if (currentCharacter != null)
							{
								//only if the merc is not in the edit slot
								if (mercInList.ID != _userMercenaryId)
								{
									teamCost += currentCharacter.merc_cost;
								}
							}
						}
					}
				}
			}

			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j)
				{
					CharacterScrollRectAdapter.sCharacterDatas currentMerc = scrollAdapter.adapterParams.data[i][j];
					if (currentMerc.mercenary.ID == -1)
						continue;

					//make userMercenaryId selected
					if (currentMerc.mercenary.ID == _userMercenaryId)
						currentMerc.isSelected = true;

					//for merc selection regarding weapon class
					if (CharBoxMenu.menuStateCharactersList == 2)
					{
						//check match attackType
						if (currentMerc.globalCharacter.class_id == weaponAssignMerc.class_id)
						{
							int mathSkillsnumber = 0;
							//check match skill1
							if ((currentMerc.globalCharacter.m_weapon_family1 == weaponAssignMerc.m_weapon_family1) && (currentMerc.globalCharacter.m_weapon_family1 != 0))
								mathSkillsnumber++;
							//check match skill2
							if ((currentMerc.globalCharacter.m_weapon_family2 == weaponAssignMerc.m_weapon_family2) && (currentMerc.globalCharacter.m_weapon_family2 != 0))
								mathSkillsnumber++;

							currentMerc.matchSkillsNumber = mathSkillsnumber;
						}
						else
						{
							//make it disable for selection
							currentMerc.makeItActive = false;
						}
					}
					//for merc selection to edit team
					else if (CharBoxMenu.menuStateCharactersList == 1)
					{
						if ((currentMerc.globalCharacter.merc_cost + teamCost) > PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20))
							currentMerc.makeItActive = false;
					}
				}
			}
		}

		public void RemoveMercenary()
		{
			PersistentDatasManager.Team currentteam = PersistentDatasManager.Instance.mUserTeams.Find(delegate (PersistentDatasManager.Team Item) { return Item.slots.Contains(_userMercenaryId); });
			if ((currentteam != null) && currentteam.isUsedForQuest)
			{
				PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_In_Quest_Button");
				popupScript.SetCallbackLeft(new Callback(() =>
				{
					MenuManager.Instance.HidePopup(popupScript, false);
				}));
				MenuManager.Instance.ShowPopup(popupScript);
				return;
			}


			if (CharBoxMenu.menuStateCharactersList == 1)
			{
				TeamsMenu teamScript = MenuManager.Instance.GetMenu(MenuManager.TEAMS_MENU) as TeamsMenu;
				teamScript.SetMercenary(-1);
			}
			else if (CharBoxMenu.menuStateCharactersList == 2)
			{
				WeaponDetailsMenu weaponScript = MenuManager.Instance.GetMenu(MenuManager.WEAPONS_DETAILS_MENU) as WeaponDetailsMenu;
				weaponScript.SetOwnerMercenary(-1);
			}
		}

		public override void BackTrigger()
		{
			if ((!isReady) || isLocked())
				return;

			if (CharBoxMenu.menuStateCharactersList == 1)
			{
				MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
			}
			else if (CharBoxMenu.menuStateCharactersList == 6)
			{
				MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
			}
			else if (CharBoxMenu.menuStateCharactersList == 2)
			{
				MenuManager.Instance.ShowMenu(MenuManager.WEAPONS_DETAILS_MENU);
			}
			else
				base.BackTrigger();
		}

		public void PrepareSelectMercenaryForWeapon(int userWeaponId)
		{
			PersistentDatasManager.Weapon userWeapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return Item.ID == userWeaponId; });
			if (userWeapon != null)
				weaponAssignMerc = WeaponsManager.Instance.weapons.Find((Item) => { return Item.weapon_id == userWeapon.weaponID; });
		}
	}


	#region CharactersListSelect
	public class CharactersListSelect : CharactersListBaseMenu
	{
		int index;

		public ButtonCharacterList[] teamMercenaries;
		public TMPro.TMP_Text teamCost;
		public TMPro.TMP_Text teamCostMax;

		private int[] mercenaryID = { -1, -1, -1, -1, -1 };
		public GameObject animMaxTeamCost;
		private int _teamID = -1;

		public int teamID
		{
			set
			{
				_teamID = value;
				index = 0;
				if (_teamID >= 0)
				{
					PersistentDatasManager.Team currentTeam = PersistentDatasManager.Instance.mUserTeams[_teamID];
					for (int i = 0; i < 5; ++i)
					{
						if (currentTeam.slots[i] != -1)
							index++;
						mercenaryID[i] = currentTeam.slots[i];
					}
				}
			}

		}


		public CharactersListSelect() : base() { }

		public override void Awake()
		{
			nameID = MenuManager.CHARACTERS_LIST_SELECT;

			base.Awake();
			menuState = 6;
		}

		public override void Enter()
		{
			base.Enter();
			teamCostMax.text = ("" + PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20));
			animMaxTeamCost.SetActive(false);

			UpdateMercenariesInfos();
		}

		public override void Leave()
		{
			base.Leave();
			for (int i = 0; i < 5; ++i)
			{
				teamMercenaries[i].ResetInfos();
			}
		}
		public override System.Collections.IEnumerator CreateList()
		{
			yield return StartCoroutine(base.CreateList());

			int teamCostTotal = 0;
			int nbMercInTeam = 0;
			//merc count in team
			for (int i = 0; i < 5; i++)
			{
				if (mercenaryID[i] != -1)
				{
					nbMercInTeam++;
				}
			}

			//team is full inactive all btn
			if (nbMercInTeam == 5)
			{

				//wait to be sure all buttons have been charged
				yield return null;
				yield return null;

				InactiveAllUnSelected();

			}
			else
			{
				//refreshButton else
				RefreshTeamCost();
			}
		}

		public void InactiveAllUnSelected()
		{
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j)
				{
					CharacterScrollRectAdapter.sCharacterDatas currentMerc = scrollAdapter.adapterParams.data[i][j];
					currentMerc.makeItActive = false;
					currentMerc.isSelected = false;
					//make current merc active ans selected
					for (int k = 0; k < 5; k++)
					{
						if ((mercenaryID[k] == currentMerc.mercenary.ID) && (currentMerc.mercenary.ID != -1))
						{
							currentMerc.makeItActive = true;
							currentMerc.isSelected = true;
						}
					}
				}
			}
			RefreshTeamCost();
		}

		public bool AddRemoveMercenaryToTeam(int mercenaryID)
		{
			for (int i = 0; i < 5; i++)
			{
				//remove if already in team
				if (this.mercenaryID[i] == mercenaryID)
				{
					RemoveMercenaryToTeam(mercenaryID);
					return false;
				}

			}

			for (int i = 0; i < PersistentDatasManager.Instance.mUserConfig.team_slot; ++i)
			{
				//remove if already a leader  on another team
				if (i != _teamID && PersistentDatasManager.Instance.mUserTeams[i].slots[0] == mercenaryID)
				{
					PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
					popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
					popupScript.buttonRight.gameObject.SetActive(false);
					popupScript.buttonLeft.gameObject.SetActive(true);
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");
					popupScript.SetCallbackLeft(new Callback(() =>
					{
						MenuManager.Instance.HidePopup(popupScript, false);
					}));
					MenuManager.Instance.ShowPopup(popupScript);

					return false;
				}
			}

			for (int i = 0; i < 5; i++)
			{
				//add in first free space
				if (this.mercenaryID[i] == -1)
				{
					index++;
					this.mercenaryID[i] = mercenaryID;
					break;
				}
			}

			//refreshbutton if team is full
			if (index == 5)
			{
				InactiveAllUnSelected();
				UpdateMercenariesInfos();
			}
			//dont proceed further
			else if (index > 5)
			{
				return false;
			}
			else
			{
				UpdateMercenariesInfos();
				RefreshTeamCost();
			}

			return true;
		}

		public void RemoveMercenaryToTeam(int mercenaryID)
		{
			for (int i = 0; i < 5; i++)
			{
				if (this.mercenaryID[i] == mercenaryID)
				{
					this.mercenaryID[i] = -1;
					index--;
					break;
				}
			}

			//save position
			CharacterManager.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;

			//refresh data
			UpdateContent();
			UpdateMercenariesInfos();
		}

		void UpdateMercenariesInfos()
		{
			for (int i = 0; i < 5; ++i)
			{
				if (mercenaryID[i] == -1)
				{
					teamMercenaries[i].gameObject.SetActive(false);
				}
				else
				{
					teamMercenaries[i].gameObject.SetActive(true);
					PersistentDatasManager.Mercenary mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return (Item.ID == mercenaryID[i]); });
					teamMercenaries[i].UpdateInfos(mercenary);
					teamMercenaries[i].animZoneCentered.enabled = true;

					if (mercenary.userWeaponID != -1)
					{
						PersistentDatasManager.Weapon weapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => { return Item.ID == mercenary.userWeaponID; });
						if (weapon != null)
						{
							int oneMoreAtk = Mathf.Min(weapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
							int oneMoreHp = Mathf.Min(weapon.oneMoreHP, WeaponsManager.oneMoreHPMax);
							if (oneMoreAtk > 0 || oneMoreHp > 0)
							{
								teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(true);
								teamMercenaries[i].oneMoreFeatureText.text = "+" + (oneMoreAtk + oneMoreHp);
							}
							else
							{
								teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
							}
						}
					}
					else
					{
						teamMercenaries[i].oneMoreFeatureText.gameObject.SetActive(false);
					}
				}
			}
		}

		public void RefreshTeamCost()
		{
			int teamCostTotal = 0;

			//find merc in team to count cost
			for (int iMerc = 0; iMerc < 5; ++iMerc)
			{
				if ((mercenaryID[iMerc] != -1) && (teamMercenaries[iMerc].globalCharacter != null))
				{
					teamCostTotal += teamMercenaries[iMerc].globalCharacter.merc_cost;
				}
			}

			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j)
				{
					CharacterScrollRectAdapter.sCharacterDatas currentMerc = scrollAdapter.adapterParams.data[i][j];

					//team cost limit
					if ((currentMerc.globalCharacter.merc_cost + teamCostTotal) > PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20))
					{
						currentMerc.makeItActive = false;
						currentMerc.isSelected = false;
					}

					//make current merc active ans selected
					for (int k = 0; k < 5; k++)
					{
						if ((mercenaryID[k] == currentMerc.mercenary.ID) && (currentMerc.mercenary.ID != -1))
						{
							currentMerc.makeItActive = true;
							currentMerc.isSelected = true;
						}
					}
				}
			}

			scrollAdapter.ForceRefresh();

			//UI
			teamCost.text = "" + teamCostTotal;
			//max cost
			if (teamCostTotal > PersistentDatasManager.Instance.mUserProperties["max_team_cost"].AsInt(20))
			{
				teamCost.color = new Color(1.0f, 0.0f, 0.0f);
				animMaxTeamCost.SetActive(true);
			}
			else
			{
				teamCost.color = new Color(1.0f, 1.0f, 1.0f);
				animMaxTeamCost.SetActive(false);
			}
		}

		public void ConfirmTeam()
		{
			MenuManager.Instance.LockMenu();

			if (mercenaryID[0] == -1)
			{
				PopupGeneral popupScript = MenuManager.Instance.GetMenu(MenuManager.POPUP_GENERAL) as PopupGeneral;
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");
				popupScript.SetCallbackLeft(new Callback(() =>
				{
					MenuManager.Instance.HidePopup(popupScript, false);
				}));
				MenuManager.Instance.ShowPopup(popupScript);
				return;
			}

			Bundle bundledaDatas = Bundle.CreateObject();
			bundledaDatas["teamID"] = _teamID;
			bundledaDatas["mercenariesIDs"] = Bundle.CreateArray();
			foreach (int merId in mercenaryID)
			{
				bundledaDatas["mercenariesIDs"].Add(merId);
			}
			bundledaDatas["token"] = AntiCheatManager.Instance.token;

			CotCManager.Instance.Gamer.Batches.Run("selectMercenariesForTeam", bundledaDatas).Catch((Exception ex) =>
			{
				var cotcException = ex as CotcSdk.CotcException;
				Utility.LogError("Failed : " + cotcException.ErrorCode + " (" + cotcException.HttpStatusCode + ")");
				GameManager.Instance.WaitForConnection(() =>
				{
					MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
				});
				Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " select Mercs For Team", string.Empty + cotcException.ErrorCode + " " + cotcException.Message, cotcException.StackTrace);
			}).Done(delegate (Bundle result)
			{
				bool checkServerError = GameManager.Instance.CheckGameState((int)result["code"]);
				if (result["code"] == 200)
				{
					ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserMercenaries);
					ResourceManager.Instance.AddLoadFunctionToQueue(PersistentDatasManager.Instance.loadUserTeams);
					ResourceManager.Instance.StartLoadFunctionQueue(NaviguateToTeamsMenu);
				}
				else
				{
					if (checkServerError)
						GameManager.Instance.WaitForConnection(null);
				}

			});
		}

		void NaviguateToTeamsMenu(bool isSuccess)
		{
			if (isSuccess)
			{
				MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
			}
			else
			{
			}
		}

		public void ClearTeam()
		{
			for (int i = 0; i < 5; i++)
			{
				mercenaryID[i] = -1;
			}
			index = 0;
			UpdateMercenariesInfos();

			//save position
			CharacterManager.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;

			UpdateContent();
		}

		public override void BackTrigger()
		{
			if ((!isReady) || isLocked())
				return;

			if (CharBoxMenu.menuStateCharactersList == 6)
			{
				ConfirmTeam();
			}
			else
			{
				MenuManager.Instance.ShowMenu(MenuManager.TEAMS_MENU);
			}
		}

	}
	#endregion
}
