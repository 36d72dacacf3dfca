/*
 * Shows the player's standing in an event leaderboard (rank, tier, friends in the top) and a paged
 * table of best scores with character icons. Enter fills the favourite team's leader and weapon
 * icons, hides the table, and calls UpdateContent, which both requests a score page through
 * OpenPage and asks the server for the player's infos through GetLeaderboardInfos. Results of the
 * infos request live in static fields, with rank 1000000000 and tier 8 standing for "no score".
 * Next, Previous, ToTop and ToMe move through pages, and BackTrigger picks the return menu from
 * eventType.
 */
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using System;
using System.Collections.Generic;


namespace BraneBex
{
public class LeaderboardMenu : Page
{
	/// <summary>
	/// OpenPage returns at once while this is empty, so no score page is requested until a caller
	/// sets it.
	/// </summary>
	public static string boardName = string.Empty;
	/// <summary>
	/// Overwritten by GetLeaderboardInfos and read by BackTrigger and ShowRewards to route the
	/// player.
	/// </summary>
	public static string eventType = "event_type";

	public ButtonCharacterList iconLeader;
	public ButtonWeaponList iconWeaponLeader;
	public Text rank;
	public Text tier;
	public Text friendsInTop;
	public GameObject buttonRewardsList;

	private CotcSdk.PagedList<CotcSdk.Score> datas = null;
	public static int eventID = 0;

	/// <summary>
	/// 1000000000 is the "no score" value; UpdateContent compares against it to show dashes instead
	/// of numbers.
	/// </summary>
	public static int currentRank = 1000000000;
	public static int currentTier = 8;
	public static int nbFriendsInTop;
	public static long currentScore = 0;

	public GameObject leaderboard;
	/// <summary>
	/// Row count; Awake reads children 1 to aCount of leaderboard, so that object needs at least
	/// aCount+1 children and child 0 is not a row.
	/// </summary>
	public int aCount = 5;
	/// <summary>
	/// Per row: [0] rank text, [1] player name, [2] points.
	/// </summary>
	private Text[][] leaderboardLineText;
	private ButtonCharacterList[] leaderboardLineIcon;

	/// <summary>
	/// Pages are 1-based; maxPage comes from the server data of the last page received.
	/// </summary>
	private int aPage = 1;
	private int maxPage = 1;
	public static string scene = "Page_LEADERBOARD";
	
	public ContextualTutorial contextualTuto;

	public override void Awake()
	{
		nameID = this.GetType().Name;
		base.Awake();

		iconLeader.icon.sprite = null;
		iconWeaponLeader.icon.sprite = null;
		// Caches the row widgets once so UpdateScores can fill them without repeated Find calls.
		leaderboardLineText = new Text[aCount][];
		leaderboardLineIcon = new ButtonCharacterList[aCount];
		for(int i = 0; i < aCount; i ++)
		{
			leaderboardLineText[i] = new Text[3];
			leaderboardLineText[i][0] = leaderboard.transform.GetChild(i+1).Find("VALUE_RANK").GetComponent<Text>();
			leaderboardLineText[i][1] = leaderboard.transform.GetChild(i+1).Find("BASE_NAME/TEXT").GetComponent<Text>();
			leaderboardLineText[i][2] = leaderboard.transform.GetChild(i+1).Find("VALUE_PTS").GetComponent<Text>();
			leaderboardLineIcon[i] = leaderboard.transform.GetChild(i + 1).GetComponentInChildren<ButtonCharacterList>();
		}
	}

	public override void Leave()
	{
		base.Leave();

		iconLeader.icon.sprite = null;
		iconWeaponLeader.icon.sprite = null;
	}

	public override void Enter()
	{
		base.Enter();
		// Each visit starts again from the first page.
		aPage = 1;

		PersistentDatasManager.Team favoriteTeam = PersistentDatasManager.Instance.mUserTeams.Find((PersistentDatasManager.Team Item) => { return Item.isFavourite == true; });
		PersistentDatasManager.Mercenary mercenary = null;
		if (favoriteTeam != null)
		{
			// A favourite team whose first slot is -1 falls back to the first team; the leader is
			// the mercenary whose ID matches slot 0.
			if (favoriteTeam.slots[0] == -1)
				favoriteTeam = PersistentDatasManager.Instance.mUserTeams[0];

			mercenary = PersistentDatasManager.Instance.mUserMercenaries.Find((PersistentDatasManager.Mercenary Item) => { return Item.ID == favoriteTeam.slots[0]; });
		}

		if (mercenary != null)
		{
			iconLeader.gameObject.SetActive(true);
			iconLeader.UpdateInfos(mercenary, false, false, true, true, false, 0);
			iconLeader.zonePictoTeam.SetActive(false);

			PersistentDatasManager.Weapon weapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon w) => { return w.ID == mercenary.userWeaponID; });
			if (weapon != null)
			{
				iconWeaponLeader.gameObject.SetActive(true);
				iconWeaponLeader.UpdateInfos(weapon, false, false, 1);
				iconWeaponLeader.pictoUsed.SetActive(false);
				iconWeaponLeader.pictoNew.gameObject.SetActive(false);
			}
			else
				iconWeaponLeader.gameObject.SetActive(false);
			iconLeader.oneMoreFeatureText.gameObject.SetActive(false);
		}
		else
		{
			iconLeader.gameObject.SetActive(false);
			iconWeaponLeader.gameObject.SetActive(false);
			iconLeader.oneMoreFeatureText.gameObject.SetActive(false);
		}

		// Hidden until a score page arrives; UpdateScores turns it back on when data exists.
		leaderboard.SetActive(false);

		UpdateContent();
		
		
		// contextual tutorial
		if(!TutorialManager.Instance.HaveSeenContextualTuto(nameID)) {
			contextualTuto.gameObject.SetActive(true);
			contextualTuto.InstantiatePrefab();
			TutorialManager.Instance.SetContextualTutoSeen(nameID);
		} else {
			contextualTuto.gameObject.SetActive(false);
		}
	}

	public override void UpdateContent()
	{
		base.UpdateContent();
		
		OpenPage();
		
		// The menu stays locked until the infos callback runs, which unlocks it before writing the
		// texts.
		MenuManager.Instance.LockMenu();
		GetLeaderboardInfos(eventID, eventType, () => {
			MenuManager.Instance.UnlockMenu();
			if(currentRank != 1000000000) {
				// "N00" is number format with no decimals, so 12345 shows as "12,345" under an
				// English culture.
				rank.text = currentRank.ToString("N00", Utility.GetCurrentCultureInfo());
				tier.text = currentTier.ToString();
				friendsInTop.text = nbFriendsInTop.ToString();
			} else {
				rank.text = " - ";
				tier.text = " - ";
				friendsInTop.text = "0";
			}
		});
	}

	/// <summary>
	/// Stores the event in the statics, then runs the server batch "getLeaderboardInfos" with the
	/// anti-cheat token. On code 200 with a user score it copies rank, tier, friend count and
	/// score; otherwise rank, score and tier go back to the "no score" values while nbFriendsInTop
	/// is left as it was. The callback runs from the Done handler after the statics are updated.
	/// </summary>
	public static void GetLeaderboardInfos(int _eventID, string _eventType, Callback cbk = null)
	{
		eventID = _eventID;
		eventType = _eventType;
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["eventID"] = eventID;
		param["eventType"] = eventType;
		param["token"] = AntiCheatManager.Instance.token;
		CotCManager.Instance.Gamer.Batches.Run("getLeaderboardInfos", param).Catch((Exception ex) => {
			CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
			Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
				
			// Once the connection is back, the Support popup is shown; the failure is also
			// recorded to Crashlytics under the selected environment's name.
			GameManager.Instance.WaitForConnection(() => {
				MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
			});


			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Get Leaderboad Infos", "" + e.ErrorCode + " " + e.Message, e.StackTrace);
		}).Done((CotcSdk.Bundle result) => {
			if(result["code"].AsInt(0) == 200)
			{
				if(result["userScore"].Has("score"))
				{
					currentRank = result["userScore"]["rank"].AsInt(0);
					currentTier = result["tier"].AsInt(0);
					nbFriendsInTop = result["friendsInTop"].AsInt(0);
					currentScore = result["userScore"]["score"].AsLong(0);
				}
				else {
					currentRank = 1000000000;
					currentScore = 0;
					currentTier = 8;
				}
			}
			else {
				currentRank = 1000000000;
				currentScore = 0;
				currentTier = 8;
			}

			if(cbk != null) cbk();
		});
	}
	
	/// <summary>
	/// Rows with an index below datas.Count are filled and shown, the rest are hidden; with no data
	/// every row is hidden. Child i+1 matches the indexing used in Awake.
	/// </summary>
	private void UpdateScores()
	{
		if(datas != null)
		{
			leaderboard.SetActive(true);

			JsonData info;

			int total = datas.Count;
			CharacterManager.Character character = null;

			for(int i = 0; i < aCount; i ++)
			{
				if(i < total)
				{
					leaderboard.transform.GetChild(i+1).gameObject.SetActive(true);
					leaderboardLineText[i][0].text = datas[i].Rank.ToString("N00", Utility.GetCurrentCultureInfo());
					leaderboardLineText[i][1].text = (string)datas[i].GamerInfo["profile"]["displayName"];
					leaderboardLineText[i][2].text = datas[i].Value.ToString("N00", Utility.GetCurrentCultureInfo());
					leaderboardLineIcon[i].gameObject.SetActive(true);
					
					// Each score carries a JSON Info string with characterID and level, used for
					// the icon and the centred level text.
					info = JsonMapper.ToObject(datas[i].Info);
					
					// Find character to display
					character = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { 
						return Item.merc_id == (int)info["characterID"]; 
					});

					// update UI
					leaderboardLineIcon[i].UpdateInfos(character, false, false, true, true, false, 10);
					leaderboardLineIcon[i].levelCentered.text = "" + (int)info["level"];
				}
				else
					leaderboard.transform.GetChild(i+1).gameObject.SetActive(false);
			}
		}
		else
		{
			for(int i = 0; i < aCount; i ++)
			{
				leaderboard.transform.GetChild(i+1).gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Requests page aPage of aCount best scores on boardName, unlocking the menu in every handler.
	/// </summary>
	private void OpenPage(int offset = 0)
	{
		if(boardName == string.Empty) return;
		MenuManager.Instance.LockMenu();
		if(offset != -1) {
			offset = aCount * aPage;
		}
		CotCManager.Instance.Gamer.Scores.BestHighScores(boardName, aCount, aPage)
			.Catch((Exception ex) => {
				CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
				MenuManager.Instance.UnlockMenu();

				// HTTP 400 is taken as an empty board: nothing is logged and the table is hidden
				// through datas = null.
				if(e.HttpStatusCode == 400) {
					// no score is the board
				} else {
					Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
						
					GameManager.Instance.WaitForConnection(() => {
						MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
					});
	
					Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Scores List", "" + e.ErrorCode + " " + e.Message, e.StackTrace);
				}
				datas = null;
				UpdateScores();
			})
			.Done(datasScore =>
			{
				MenuManager.Instance.UnlockMenu();
				datas = datasScore;
				// maxpage is cast directly here, while ToMe reads it with a default of 1.
				maxPage = (int)datas.ServerData[boardName]["maxpage"];
				UpdateScores();
			}, (Exception onRejected) =>
			{
				CotcSdk.CotcException e = (CotcSdk.CotcException)onRejected;
				MenuManager.Instance.UnlockMenu();
				if(e.HttpStatusCode == 400) {
					// no score is the board
				}
				datas = null;
				UpdateScores();
			});
	}

	/// <summary>
	/// Goes back to page 1 and reloads it.
	/// </summary>
	public void ToTop()
	{
		aPage = 1;
		OpenPage();
	}

	/// <summary>
	/// Asks for the page centred on the player; aPage is taken from the server's reply so Next and
	/// Previous continue from there.
	/// </summary>
	public void ToMe()
	{
		CotCManager.Instance.Gamer.Scores.PagedCenteredScore(boardName, aCount)
			.Catch((Exception ex) => {
				CotcSdk.CotcException e = (CotcSdk.CotcException)ex;
				MenuManager.Instance.UnlockMenu();
				
				if(e.HttpStatusCode == 400) {
					// no score is the board
				} else {
					Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
						
					GameManager.Instance.WaitForConnection(() => {
						MenuManager.Instance.ShowPopup(typeof(Support).Name, false);
					});
	
					Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Scores List", "" + e.ErrorCode + " " + e.Message, e.StackTrace);
				}
				datas = null;
				UpdateScores();
			})
			.Done(datasScore => {
				MenuManager.Instance.UnlockMenu();
				datas = datasScore;
				maxPage = datas.ServerData[boardName]["maxpage"].AsInt(1);
				aPage = datas.ServerData[boardName]["page"].AsInt(1);
				UpdateScores();
			});
	}

	/// <summary>
	/// Clamped to maxPage: with aPage 3 and maxPage 3 it goes to 4, is set back to 3, and nothing
	/// is fetched. Otherwise the paged list fetches the next page and the page numbers are taken
	/// from its server data.
	/// </summary>
	public void Next()
	{
		aPage++;
		if(aPage > maxPage) aPage = maxPage;
		else if(datas != null && datas.HasNext) {
			datas.FetchNext().Done(datasScore => {
				MenuManager.Instance.UnlockMenu();
				datas = datasScore;
				maxPage = (int)datas.ServerData[boardName]["maxpage"];
				aPage = datas.ServerData[boardName]["page"].AsInt(1);
				UpdateScores();
			});
		}
	}

	/// <summary>
	/// From page 1 it drops to 0, is reset to 1, and nothing is fetched.
	/// </summary>
	public void Previous()
	{
		aPage--;
		if(aPage <= 0) aPage = 1;
		else if(datas != null && datas.HasPrevious) {
			datas.FetchPrevious().Done(datasScore => {
				MenuManager.Instance.UnlockMenu();
				datas = datasScore;
				maxPage = (int)datas.ServerData[boardName]["maxpage"];
				aPage = datas.ServerData[boardName]["page"].AsInt(1);
				UpdateScores();
			});
		}
	}

	/// <summary>
	/// Ignored while the page is not ready or is locked. Tower gates and score attack return to
	/// their main page only when the config state is STARTED or ENDED and the config ID matches the
	/// current event; otherwise they go home, and with no config loaded nothing happens.
	/// </summary>
	public override void BackTrigger()
	{
		if (!isReady || isLocked())
			return;

		if(eventType == "castle_battle") {
			MenuManager.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
		} else if(eventType == "tower_gates") {
			if(TowerGatesManager.Instance.mTowerGatesConfig != null) {
				if(TowerGatesManager.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.STARTED ||
					TowerGatesManager.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.ENDED) {
					if(TowerGatesManager.Instance.mTowerGatesConfig["ID"].AsInt(0) == TowerGatesManager.Instance.mTowerGatesEvent["event_id"].AsInt(0)) {
						MenuManager.Instance.ShowMenu(typeof(TowerGatesMain).Name);
					} else {
						MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
					}
				}
				else {
					MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
				}
			}
		} else if(eventType == "score_attack") {
			if(ScoreAttackManager.Instance.mScoreAttackConfig != null) {
				if(ScoreAttackManager.Instance.mScoreAttackConfig["state"] == (int)ScoreAttackManager.eSCORE_ATTACK_STATE.STARTED ||
					ScoreAttackManager.Instance.mScoreAttackConfig["state"] == (int)ScoreAttackManager.eSCORE_ATTACK_STATE.ENDED) {
					if(ScoreAttackManager.Instance.mScoreAttackConfig["ID"].AsInt(0) == ScoreAttackManager.Instance.mScoreAttackEvent["score_id"].AsInt(0)) {
						MenuManager.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
					} else {
						MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
					}
				}
				else {
					MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
				}
			}
		} else if(eventType == "raid_boss") {
			MenuManager.Instance.ShowMenu(typeof(RaidBossList).Name);
		} else {
			MenuManager.Instance.ShowMenu(typeof(HomeMenu).Name);
		}
	}

	public void ShowRewards()
	{
		// The rewards list reads the event through its own statics, so they are set before the
		// menu is shown.
		CastleBattleRewardsList.eventID = eventID;
		CastleBattleRewardsList.eventType = eventType;
		MenuManager.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
	}

	public void ShowHelp()
	{
		MenuManager.Instance.ShowPopup(typeof(HelpMenu).Name, true);
	}
	
	
	// tuto management
	public void HideContextualTuto() {
		// Destroys the tutorial prefab that Enter created with InstantiatePrefab before hiding its
		// holder.
		contextualTuto.DestroyPrefab();
		contextualTuto.gameObject.SetActive(false);
	}
}
}
