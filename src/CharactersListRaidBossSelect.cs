/*
 * Edits three raid boss teams of ten mercenary slots each. The teams and the selected team index
 * are static, so they persist between openings of the menu. Enter loads the teams from
 * RaidBossManager's config unless the player is returning from character details, and the slider
 * switches teams through ChangeTeamIndex. Adding or removing a mercenary changes the current team,
 * refreshes its slot buttons, and disables unselected roster entries once the team is full.
 * ConfirmTeam sends all three teams and the favourite index to a server batch; on a 200 code it
 * writes them back to the config and opens the raid boss list.
 */
namespace BraneBex
{
	using CotcSdk;
	using Fabric.Crashlytics;
	using I2.Loc;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using System;

	public class CharactersListRaidBossSelect : CharactersListBaseMenu
	{
		public List<GameObject> favoriteStar = new List<GameObject>();
		public GameObject buttonFavorite;
		public Transform teamSlots_ContentRoot;

		public List<List<ButtonCharacterList>> myTeamMercenaries = new List<List<ButtonCharacterList>>();

		public ClampSlider clampSlider;

		public static string scene = "Page_RAID_BOSS_CHARSELECT";

		/// <summary>
		/// A fixed-length team: teamSize slots, each holding a mercenary ID or -1 for empty, all -1
		/// at construction.
		/// </summary>
		private class TeamFromIndexes : List<int>
		{
			public static int teamSize = 10;
			public TeamFromIndexes() : base(teamSize)
			{
				for (int i = 0; i < teamSize; i++)
				{
					Add(-1);
				}
			}
			/// <summary>
			/// Any value of 0 or above counts as filled; only negative values count as empty.
			/// </summary>
			public int GetMercenariesCount()
			{
				int nbMercenary = 0;
				for(int i = 0; i < Count; ++i)
				{
					if (this[i] >= 0)
					{
						++nbMercenary;
					}
				}
				return nbMercenary;
			}
			public new int Length { get {return Count;} }
		}

		/// <summary>
		/// The number of entries sets the slider maximum and how many teams ConfirmTeam sends.
		/// </summary>
		private static List<TeamFromIndexes> avalaibleTeams = new List<TeamFromIndexes>
		{
			new TeamFromIndexes(),
			new TeamFromIndexes(),
			new TeamFromIndexes()
		};


		/// <summary>
		/// -1 means no team has been chosen yet, and Start then takes the favourite index from the
		/// config; after that, the last team viewed is kept.
		/// </summary>
		private static int currentTeamIndex = -1 ;

		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();

			// The same value is copied to CharBoxMenu in Enter and matches the literal passed to
			// UpdateInfos for the slot buttons.
			menuState = 18;
		}

		public override void Start()
		{
			base.Start();

			if(currentTeamIndex == -1)
			{
				currentTeamIndex = Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"]; 
			}

			for (int i = 0; i < teamSlots_ContentRoot.childCount; ++i)
			{
				// One button list per child group. UpdateMercenariesInfos indexes these lists by
				// team index, so group i shows team i.
				myTeamMercenaries.Add(new List<ButtonCharacterList>(TeamFromIndexes.teamSize));
				Transform group = teamSlots_ContentRoot.GetChild(i);
				// base.Start has registered the menu, which switched it off: the slots are inactive.
				myTeamMercenaries[i].AddRange(group.GetComponentsInChildren<ButtonCharacterList>(true));
			}
		}

		public override void Enter()
		{
			base.Enter();

			CharBoxMenu.menuStateCharactersList = menuState;

			clampSlider.enabled = true;

			clampSlider.max = avalaibleTeams.Count;
			clampSlider.sliderClamped = new Callback(ChangeTeamIndex);

			clampSlider.Select(currentTeamIndex);


			// When returning from character details, the edited teams in memory are kept.
			// Otherwise each team is overwritten slot by slot from the config's team arrays:
			// non-integer entries become -1, and slots past the end of a shorter array keep their
			// old values.
			if ((Singleton<MenuManager>.Instance.LastMenu != MenuManager.CHARACTER_DETAILS_MENU) && (Singleton<RaidBossManager>.Instance.mRaidBossConfig != null))
			{
				List<Bundle> teams = Singleton<RaidBossManager>.Instance.mRaidBossConfig["team"].AsArray();
				for (int i = 0; i < avalaibleTeams.Count; ++i)
				{
					int k = 0;
					List<Bundle> team = teams[i].AsArray();
					for (int j = 0; j < team.Count; j++)
					{
						int mercID = team[j].AsInt(-1);
						avalaibleTeams[i][k++] = mercID;
					}
				}
			}

			// On lance un recalcul de tous les indexes d'equipe.
			for (int i = 0; i < avalaibleTeams.Count; ++i)
			{
				// Stepping the index once per team refreshes every slot group and ends back at the
				// start: with 3 teams and index 1, it visits 2, then 0, then 1.
				currentTeamIndex++;
				currentTeamIndex %= avalaibleTeams.Count;
				UpdateMercenariesInfos();
			}
		}

		/// <summary>
		/// A team with slot 0 empty cannot become the favourite; a popup with only a dismiss button
		/// explains why, and this method does not unlock the menu on that path. Otherwise the index
		/// goes into the config, where ConfirmTeam later reads it.
		/// </summary>
		public void SaveCurrentTeamAsFavourite()
		{
			Singleton<MenuManager>.Instance.LockMenu();

			if (avalaibleTeams[currentTeamIndex][0] == -1)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");

				popupScript.SetCallbackLeft(delegate ()
				{
					Singleton<MenuManager>.Instance.HidePopup(popupScript, false, null);
				});

				Singleton<MenuManager>.Instance.ShowPopup(popupScript, true, null);
			}
			else
			{
				Singleton<MenuManager>.Instance.UnlockMenu();
				Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"] = currentTeamIndex;
				SetFavoriteButton();
			}
		}

		/// <summary>
		/// The save button shows only while the current team is not the favourite; star i is lit
		/// only when i equals the favourite index.
		/// </summary>
		private void SetFavoriteButton()
		{
			buttonFavorite.SetActive(currentTeamIndex != Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"]);

			for (int i=0; i<favoriteStar.Count; ++i)
            {
				favoriteStar[i].SetActive(i == Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"]);
			}
		}

		private void ResetTeamsInfos()
		{
			for (int i = 0; i < myTeamMercenaries.Count; ++i)
			{
				for(int j = 0; j < myTeamMercenaries[i].Count; ++j)
				{
					myTeamMercenaries[i][j].ResetInfos();
				}
			}
		}

		public override void Leave()
		{
			base.Leave();

			// Clean the icon

			ResetTeamsInfos();
		}

		/// <summary>
		/// After the base list is built, two frames pass before the selection marks are applied.
		/// </summary>
		public override IEnumerator CreateList()
		{
			yield return StartCoroutine(base.CreateList());

			yield return null;

			yield return null;

			RefreshCreatedList();
		}

		/// <summary>
		/// A full team of ten leaves only its own members active in the roster; any smaller count
		/// makes every entry active.
		/// </summary>
		private void RefreshCreatedList()
		{
			int nbMercenary = avalaibleTeams[currentTeamIndex].GetMercenariesCount();

			if (nbMercenary == TeamFromIndexes.teamSize)
			{
				SetActiveAllButSelected(false);
			}
			else
			{
				SetActiveAllButSelected(true);
			}
		}

		/// <summary>
		/// Each roster entry first takes doActive and loses its selection. Entries whose mercenary
		/// is in the current team are then forced active and selected, so members stay usable even
		/// when doActive is false.
		/// </summary>
		public void SetActiveAllButSelected(bool doActive)
		{
			for (int i = 0; i < scrollAdapter.adapterParams.data.Count; ++i)
			{
				for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; ++j)
				{
					CharacterScrollRectAdapter.sCharacterDatas data = scrollAdapter.adapterParams.data[i][j];
					data.makeItActive = doActive;
					data.isSelected = false;
					for(int k = 0; k < avalaibleTeams[currentTeamIndex].Length; ++k)
					{
						if((avalaibleTeams[currentTeamIndex][k] == data.mercenary.ID) && (data.mercenary.ID != -1))
						{
							data.makeItActive = true;
							data.isSelected = true;
							break;
						}
					}
				}

			}
			scrollAdapter.ForceRefresh();

		}

		/// <summary>
		/// Works as a toggle. An ID already in the team is removed and false is returned. Otherwise
		/// the ID goes into the first empty slot, for example [5, 8, -1, ...] plus 12 gives [5, 8,
		/// 12, ...], and true is returned, even when no slot was empty and nothing was placed.
		/// </summary>
		public bool AddRemoveMercenaryToTeam(int mercenaryID)
		{
			for (int i = 0; i < avalaibleTeams[currentTeamIndex].Length; ++i)
			{
				if (avalaibleTeams[currentTeamIndex][i] == mercenaryID)
				{
					RemoveMercenaryToTeam(mercenaryID);
					return false;
				}
			}

			for (int i = 0; i < avalaibleTeams[currentTeamIndex].Length; ++i)
			{
				if (avalaibleTeams[currentTeamIndex][i] == -1)
				{
					avalaibleTeams[currentTeamIndex][i] = mercenaryID;
					break;
				}
			}
			int nbMercenary = avalaibleTeams[currentTeamIndex].GetMercenariesCount();
			// Filling the tenth slot disables every roster entry outside the team.
			if (nbMercenary == TeamFromIndexes.teamSize)
			{
				SetActiveAllButSelected(false);
			}
			else if (nbMercenary > TeamFromIndexes.teamSize)
			{
				return false;
			}

			UpdateMercenariesInfos();

			return true;
		}

		/// <summary>
		/// Clears only the first slot that matches.
		/// </summary>
		public void RemoveMercenaryToTeam(int mercenaryID)
		{
			for (int i = 0; i < avalaibleTeams[currentTeamIndex].Length; ++i)
			{
				if (avalaibleTeams[currentTeamIndex][i] == mercenaryID)
				{
					avalaibleTeams[currentTeamIndex][i] = -1;
					break;
				}
			}

			// A count of nine means the team was full before this removal; the scroll position is
			// stored before RefreshCreatedList reactivates the whole roster.
			if (avalaibleTeams[currentTeamIndex].GetMercenariesCount() == TeamFromIndexes.teamSize - 1)
			{
				Singleton<CharacterManager>.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
			}

			RefreshCreatedList();

			UpdateMercenariesInfos();
		}

		public override void Update()
		{
			base.Update();

			// The A key runs the same confirmation as ConfirmTeam.
			if (Input.GetKeyDown(KeyCode.A))
			{
				ConfirmTeam();
			}
		}

		/// <summary>
		/// Redraws only the current team's slot group, so the index must already point at the team
		/// to show.
		/// </summary>
		private void UpdateMercenariesInfos()
		{
			for (int i = 0; i < avalaibleTeams[currentTeamIndex].Length; ++i)
			{
				if (avalaibleTeams[currentTeamIndex][i] == -1)
				{
					myTeamMercenaries[currentTeamIndex][i].gameObject.SetActive(false);
				}
				else
				{
					PersistentDatasManager.Mercenary userMerc = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == avalaibleTeams[currentTeamIndex][i]);
					if (userMerc != null)
					{
						myTeamMercenaries[currentTeamIndex][i].gameObject.SetActive(true);
						myTeamMercenaries[currentTeamIndex][i].UpdateInfos(userMerc, false, false, true, true, false, 18);

						if (userMerc.userWeaponID != -1)
						{
							PersistentDatasManager.Weapon userWeapon = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == userMerc.userWeaponID);
							if (userWeapon != null)
							{
								// The badge shows the sum of both capped bonuses: oneMoreATK 3 and
								// oneMoreHP 2, both under their caps, give "+5", and two zeros
								// hide it. When the weapon ID is not found, the badge keeps its
								// previous state.
								int oneMoreATK = Mathf.Min(userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
								int oneMoreHP = Mathf.Min(userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);
								if (oneMoreATK > 0 || oneMoreHP > 0)
								{
									myTeamMercenaries[currentTeamIndex][i].oneMoreFeatureText.gameObject.SetActive(true);
									myTeamMercenaries[currentTeamIndex][i].oneMoreFeatureText.text = "+" + (oneMoreATK + oneMoreHP).ToString();
								}
								else
								{
									myTeamMercenaries[currentTeamIndex][i].oneMoreFeatureText.gameObject.SetActive(false);
								}
							}
						}
						else
						{
							myTeamMercenaries[currentTeamIndex][i].oneMoreFeatureText.gameObject.SetActive(false);
						}
					}
					else
					{
						// The mercenary has been sold or something like this.
						avalaibleTeams[currentTeamIndex][i] = -1;
						// Clearing the ID also changes the team data, so the missing mercenary is
						// not sent the next time the teams are confirmed.
						myTeamMercenaries[currentTeamIndex][i].gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Slider callback. The index is set first because all three refreshes read
		/// currentTeamIndex.
		/// </summary>
		public void ChangeTeamIndex()
		{
			currentTeamIndex = clampSlider.currentIndex;
			SetFavoriteButton();
			UpdateMercenariesInfos();
			RefreshCreatedList();
		}

		/// <summary>
		/// Slot 0 of the current team must be filled, as in SaveCurrentTeamAsFavourite. The request
		/// carries all three teams as arrays of ten IDs with empty slots sent as -1, plus the
		/// anti-cheat token and the favourite index from the config.
		/// </summary>
		public void ConfirmTeam()
		{
			Singleton<MenuManager>.Instance.LockMenu();

			if (avalaibleTeams[currentTeamIndex][0] == -1)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Team_Edit_Leader_Button");

				popupScript.SetCallbackLeft(delegate ()
				{
					Singleton<MenuManager>.Instance.HidePopup(popupScript, false, null);
				});

				Singleton<MenuManager>.Instance.ShowPopup(popupScript, true, null);

				return;
			}

			Bundle parameters = Bundle.CreateObject();


			parameters["mercenariesIDs"] = Bundle.CreateArray();
			for (int i = 0; i < avalaibleTeams.Count; ++i)
			{
				parameters["mercenariesIDs"].Add(Bundle.CreateArray());
				foreach (var mercID in avalaibleTeams[i])
				{
					parameters["mercenariesIDs"][i].Add(mercID);
				}
			}
			parameters["token"] = Singleton<AntiCheatManager>.Instance.token;
			parameters["favouriteTeamIndex"] = Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"];

			// A thrown error is logged and reported to Crashlytics; the support popup appears only
			// once the connection is back.
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("selectMercenariesForRaidBoss" , parameters).Catch((ex) =>
			{
				CotcException cotc_ex = ex as CotcException;

				Utility.LogError("Failed : " + cotc_ex.ErrorCode + " (" + cotc_ex.HttpStatusCode + ")");

				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(nameof(Support), false, null);
				});

				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " select Mercs For Team", "" + cotc_ex.ErrorCode + " " + cotc_ex.Message, cotc_ex.StackTrace);
			}).Done(delegate (Bundle result)
			{
				// CheckGameState sees every reply code. On 200, the sent arrays become the
				// config's team data, so the next Enter reloads what the server accepted; the
				// event is then reloaded, and the list opens whatever the reload reports. Any
				// other code waits for the connection only when CheckGameState returned true.
				bool wait = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

				if (result["code"] == 200)
				{
					Singleton<RaidBossManager>.Instance.mRaidBossConfig["team"] = parameters["mercenariesIDs"]; 
					Singleton<RaidBossManager>.Instance.LoadRaidBossEvent(false,(bool success)=>
					{
						Singleton<MenuManager>.Instance.ShowMenu(nameof(RaidBossList), null);
					});
				}
				else if (wait == true)
				{
					Singleton<GameManager>.Instance.WaitForConnection(null);
				}
			},
			delegate (System.Exception rejected)
			{
				// A rejected request waits for the connection and reports to Crashlytics without
				// showing the support popup.
				CotcException cotc_ex = rejected as CotcException;

				Utility.LogError("Failed : " + cotc_ex.ErrorCode + " (" + cotc_ex.HttpStatusCode + ")");

				Singleton<GameManager>.Instance.WaitForConnection(null);

				Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " rejected select Mercs For Team", "" + cotc_ex.ErrorCode + " " + cotc_ex.Message, string.Empty);
			});
		}

		/// <summary>
		/// Empties every slot of the current team and leaves the other teams untouched; the scroll
		/// position is stored before UpdateContent runs.
		/// </summary>
		public void ClearTeam()
		{
			for (int i = 0; i < avalaibleTeams[currentTeamIndex].Length; ++i)
			{
				avalaibleTeams[currentTeamIndex][i] = -1;
			}

			UpdateMercenariesInfos();

			Singleton<CharacterManager>.Instance.yScrollListPosition = this.scrollList.contentPanel.localPosition.y;

			this.UpdateContent();
		}

		/// <summary>
		/// Ignored until the menu is ready and while it is locked. Returns to the details menu if
		/// that is where the player came from, otherwise to the raid boss list.
		/// </summary>
		public override void BackTrigger()
		{
			if (isReady == false || isLocked())
			{
				return;
			}

			if (this.lastMenu == nameof(RaidBossDetails))
			{
				Singleton<MenuManager>.Instance.ShowMenu(lastMenu, null);
			}
			else
			{
				Singleton<MenuManager>.Instance.ShowMenu(nameof(RaidBossList), null);

			}
		}
	}
}
