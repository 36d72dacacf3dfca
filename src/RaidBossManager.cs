/*
 * Keeps the client-side state of a raid boss event and wraps the server batch calls about it. Each
 * method here that contacts the server builds a Bundle with the anti-cheat token, and usually the
 * raid id from mRaidBossEvent, then runs a named CotC batch and branches on the integer "code"
 * field of the reply. A 200 reply updates the cached Bundles, several other codes show a localized
 * PopupGeneral, and maintenance states are handed to GameManager.WaitForConnection.
 * LoadRaidBossEvent has to fill mRaidBossEvent and mRaidBossConfig first, because several actions
 * return at once while the event is null and then read or patch entries of
 * mRaidBossConfig["boss_list"]. LoadRaidBossAllies feeds SetRaidBossAllies, which links each ally
 * record to its details entry for the two nested comparers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CotcSdk;
using BraneBex;
using Fabric.Crashlytics;
using LitJson;
using UnityEngine.EventSystems;
using I2.Loc;

namespace BraneBex
{
	// Player PREFS:
	// RAID_BOSS_TUTO_PART_N = 0 -> N tuto of raid boss viewed, otherwise you already joinned this raid boss
	// RAID_BOSS_SUPER_VIEWED = 0 -> false, otherwise you already seen the popup for this level
	// RAID_BOSS_EXTREME_VIEWED = 0 -> false, otherwise you already seen the popup for this level

    public class RaidBossManager : Singleton<RaidBossManager>
	{
		/// <summary>
		/// Values are stored as int in mRaidBossConfig["state"]; in this class only JOINED is
		/// written, by Join.
		/// </summary>
		public enum eRAID_BOSS_STATE
		{
			INITIAL,
			JOINED,
			ENDED,
			ERROR
		}
		
		/// <summary>
		/// Set from the "raid_boss_event" part of a LoadRaidBossEvent reply when that part carries
		/// a raid_id, and cleared on code 505; the null checks at the start of the action methods
		/// rely on this.
		/// </summary>
		public Bundle mRaidBossEvent;
		/// <summary>
		/// Loaded alongside mRaidBossEvent. Its "boss_list" array is patched in place by the
		/// accept, share, fight, collect and refresh replies, with entries matched on both "ID" and
		/// "firstGamerID".
		/// </summary>
		public Bundle mRaidBossConfig;
		/// <summary>
		/// Holds the whole takeRewardsEventEnded reply, including its "code" and "msg"; it is null
		/// while that request is pending.
		/// </summary>
		public Bundle mRaidBossEndedRewards;
		/// <summary>
		/// The four ally Bundles are replaced together by SetRaidBossAllies and cleared together by
		/// LoadRaidBossAllies when no raid is loaded.
		/// </summary>
		public Bundle mRaidBossAllies;
		public Bundle mRaidBossAlliesPending;
		public Bundle mRaidBossAlliesRequest;
		/// <summary>
		/// Array of player details; the other three ally arrays point into it through the
		/// "userDetailsID" index that SetRaidBossAllies writes.
		/// </summary>
		public Bundle mRaidBossAlliesDetails;
		/// <summary>
		/// Taken from the "sharing_points" field of the event reply and cleared on code 505.
		/// </summary>
		public Bundle mRaidBossSharingPoints;
		/// <summary>
		/// Set to true after a successful join; nothing in this class sets it back to false.
		/// </summary>
		public bool justJoinRaidBoss = false;
		/// <summary>
		/// Fight description parsed from the StartFight reply with LitJson before the fight scene
		/// is loaded.
		/// </summary>
		public CastleBattleManager.CastleBattleFight mRaidBossFight;
		/// <summary>
		/// Strength sent with the last StartFight request; the reply handler uses it for the
		/// analytics label "STRENGTH_" plus the value.
		/// </summary>
		public int lastAttackStrength;
		/// <summary>
		/// Rewards parsed from a successful CollectBonus reply just before the RaidBossRewards
		/// popup is shown.
		/// </summary>
		public List<CastleBattleManager.CastleBattleFightRewards> mBossRewards;
		/// <summary>
		/// Loot weapon id from CollectBonus; -1 is the default used when the reply has no usable
		/// "lootWeaponID".
		/// </summary>
		public int mRevengeLootWeaponID = -1;

		/// <summary>
		/// Single comparer instances held by the manager; the nested classes below define the
		/// ordering each one gives.
		/// </summary>
		public RaidBossManager.ComparerAllies myComparerAllies = new RaidBossManager.ComparerAllies();
		public RaidBossManager.ComparerAlliesName myComparerAlliesName = new RaidBossManager.ComparerAlliesName();
		
		/// <summary>
		/// Fetches the current raid and reports through cbk. On code 200 the event, config and
		/// sharing points are replaced only if the reply has raid_boss_event with a raid_id;
		/// otherwise the old values stay, yet the server time is still updated and cbk(true) fires.
		/// Code 505 clears all three and also reports true, so callers learn whether a raid exists
		/// by checking mRaidBossEvent, not from cbk. Other codes call cbk(false) only when
		/// CheckGameState returns true.
		/// </summary>
		public void LoadRaidBossEvent(bool newList = false, Callback_OperationDone cbk = null, int specificRaidID = 0)
		{

			Bundle bundle = Bundle.CreateObject();
			bundle["newBossList"] = newList;
			// The anti-cheat token is added to every request in this class.
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			bundle["raid_boss_id"] = specificRaidID;

			// Catch handles exceptions raised by the batch promise, while the second lambda given
			// to Done handles a rejected promise; both open the Support popup through
			// WaitForConnection, record a Crashlytics exception and report false.
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("getRaidBossEvent", bundle)
		        .Catch((ex) =>
		                {
							// Handle operation fault
							CotcException e = (CotcException)ex;
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							// The Support popup is opened from the callback handed to
							// WaitForConnection rather than directly.
							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							
							// The Crashlytics label is prefixed with the name of the selected CotC
							// environment, so reports from different environments carry different
							// labels.
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Score Attack Event",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);


							if (cbk != null)
								cbk(false);
						})
				.Done(result => 
					    {
							// CheckGameState sees every reply, 200 included, because it runs
							// before any branching; its result is used only in the final branch.
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							if ((int)result["code"] == 200)
							{
								// Both keys must be present; a reply without raid_id leaves the
								// previous event, config and sharing points in place.
								if (result.Has("raid_boss_event") && result["raid_boss_event"].Has("raid_id"))
								{
									//Raid is not over: retrieve raid infos
									mRaidBossEvent = result["raid_boss_event"];
									mRaidBossConfig = result["raid_boss_config"];
									mRaidBossSharingPoints = result["sharing_points"];
								}

								// Server time is refreshed on every 200 reply, whether or not a
								// raid was returned.
								Singleton<GameManager>.Instance.mServerTime = (long)result["currentTime"];

								if (cbk != null)
									cbk(true);
							}
							else if ((int)result["code"] == 505)
							{
								// After 505, Join, AcceptBoss, ShareBoss, StartFight, CollectBonus
								// and UpdateBossObject return without a request, and
								// LoadRaidBossAllies clears the ally data; cbk still gets true.
								mRaidBossConfig = null;
								mRaidBossEvent = null;
								mRaidBossSharingPoints = null;

								if (cbk != null)
									cbk(true);
							}
							else
							{
								if (isServerMaintenance)
								{
									if (cbk != null)
										cbk(false);
								}
							}
						},
				      rejected => { 
							CotcException e = (CotcException)rejected;
							// Handle operation fault
							
							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Load raid Event",
								"" + e.ErrorCode + " " + e.Message , "");
							
        					if (cbk != null)
								cbk(false);
										});
				
		}
															  
		/// <summary>
		/// Joins the loaded raid. On 200 it sets each per-raid tutorial, popup and ally-banner flag
		/// back to 0, marks the cached config as JOINED, resets the participation reward level in
		/// user data and copies the team fields if the reply has them. It then reloads user config,
		/// and only from that callback hides the popup and opens RaidBossList, whatever the reload
		/// reported. The maintenance branch just waits for a connection.
		/// </summary>
		public void Join()
		{			
			if (mRaidBossEvent == null)
				return;
			
			Singleton<MenuManager>.Instance.ShowLoadingSprite();
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle bundle = Bundle.CreateObject();
			// raid_id falls back to 0 when the event has no integer raid_id; the same fallback is
			// used by the other boss actions.
			bundle["eventID"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("joinRaidBoss", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Join Raid Boss",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
							
						})
				.Done(result => 
					    {
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
						
							if ((int)result["code"] == 200)
							{
								// Zero is the not-viewed value in the prefs legend above the
								// class, so each flag goes back to not viewed for the newly joined
								// raid.
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_1", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_2", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_3", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_4", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_5", 0);

								PlayerPrefs.SetInt("RAID_BOSS_SUPER_VIEWED", 0);
								PlayerPrefs.SetInt("RAID_BOSS_EXTREME_VIEWED", 0);
								PlayerPrefs.SetInt("RAID_BOSS_REVENGE_VIEWED", 0);

								PlayerPrefs.SetInt("RAID_BOSS_FRIENDS", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 0);
								PlayerPrefs.SetInt("RAID_BOSS_TUTO_RECRUIT_ALLIES", 0);

								// PlayerPrefs.Save writes the modified prefs to disk now instead
								// of waiting for the application to quit.
								PlayerPrefs.Save();

								// The state is written into the cached config so the client shows
								// the join without reloading the event.
								mRaidBossConfig["state"] = (int)eRAID_BOSS_STATE.JOINED;
								// ClaimSharingPoints later compares reached participation levels
								// against this value, so resetting it to 0 makes level 1 count
								// again in the new raid.
								Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_ParticipationReward"] = 0;
								Singleton<PersistentDatasManager>.Instance.SaveUserDatas();

								Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "JOIN", "JOIN", 1);
							
								justJoinRaidBoss = true;

								// favouriteRaidBossTeam is copied only together with team;
								// StartFight sends it back as favouriteTeamIndex.
								if (result.Has("team"))
								{
									mRaidBossConfig["team"] = result["team"];
									mRaidBossConfig["favouriteRaidBossTeam"] = result["favouriteRaidBossTeam"];
								}

								//Refresh User Data
								Singleton<PersistentDatasManager>.Instance.loadUserConfig((bool success) => {

									//Close current popup
									Singleton<MenuManager>.Instance.HidePopup();

									//Goto RaidBossList
									Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
									});

								
							}
							else if (isServerMaintenance)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
							}
						});
		}
		
		/// <summary>
		/// Accepts the boss identified by the pair bossID and ownerID. On 200 the matching
		/// boss_list entry is replaced by the server's "boss" object, and cbk(true) fires only if
		/// the entry was found. On 701 or 702 a popup is shown and the local entry is removed, with
		/// cbk(false) only if it existed. On maintenance it waits for a connection, reloads the
		/// whole event, hides the popup, and updates the content on success or goes to the home
		/// screen on failure.
		/// </summary>
		public void AcceptBoss(int bossID, string ownerID, Callback_OperationDone cbk)
		{
			if (mRaidBossEvent == null)
				return;
			
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle bundle = Bundle.CreateObject();
			bundle["boss_id"] = bossID;
			bundle["owner_id"] = ownerID;
			bundle["raid_id"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("acceptBoss", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Accept Boss",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							if ((int)result["code"] == 200)
							{
								//Update Menu
								Singleton<MenuManager>.Instance.UnlockMenu();

								// Entries are matched on both the boss ID and its firstGamerID,
								// the same pair that the request sent as boss_id and owner_id.
								int index = mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
								
								if (index != -1)
								{
									// The server object replaces the cached one whole; unlike
									// ShareBoss, StartFight and UpdateBossObject, this branch does
									// not copy ownerName, accepted and collected back onto it.
									mRaidBossConfig["boss_list"][index] = result["boss"];

									if (cbk != null)
										cbk(true);

									// The analytics label falls back to "private" when the boss
									// has no string bossType.
									Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "ACCEPT", result["boss"]["bossType"].AsString("private"), 1);
								}
								
							}
							else if ((int)result["code"] == 701)
							{
								//Not an error anymore
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								// The shared general popup is configured from scratch: only the
								// left button is shown, and both it and the close button only hide
								// this popup.
								popupScript.title.text = string.Empty;
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Already_Dead");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);

								// The boss is removed from the cached list; cbk(false) runs only
								// when an entry was found and removed, so a caller gets no
								// callback if the entry was already gone.
								int index = mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
							
								if (index != -1)
								{
									mRaidBossConfig["boss_list"].AsArray().RemoveAt(index);

									if (cbk != null)
										cbk(false);
								}

							}
							else if ((int)result["code"] == 702)
							{
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								// This branch differs from the 701 branch only in its title and
								// body terms; the boss is removed the same way.
								popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/CastleBattle_OpeningTitle");
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Definitively_Fled");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
								
								int index = mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
							
								if (index != -1)
								{
									mRaidBossConfig["boss_list"].AsArray().RemoveAt(index);

									if (cbk != null)
										cbk(false);
								}
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								// Recovery reloads the whole event rather than the single boss,
								// and its callback hides the popup before choosing between
								// UpdateContent and the home screen.
								Singleton<GameManager>.Instance.WaitForConnection( () =>
	                            {
									Singleton<RaidBossManager>.Instance.LoadRaidBossEvent(false, (bool success) =>
                                      	{
											Singleton<MenuManager>.Instance.HidePopup();
											
											if (success)
											{
												//Update Content
												Singleton<MenuManager>.Instance.UpdateContent();
											}
											else
											{
												Singleton<NavigationManager>.Instance.GotoHomeScreen();
											}
										});
								});
							}
						});
		}
		
		/// <summary>
		/// Shares the boss identified by bossID and ownerID with the target given in with. On 200
		/// the entry is replaced by the server's bossObject, and the ownerName, accepted and
		/// collected values of the old entry are copied back onto it before cbk(true). The 701 and
		/// 702 branches only show their popups; unlike AcceptBoss they leave the cached list as it
		/// is and call no callback.
		/// </summary>
		public void ShareBoss(int bossID, string ownerID, string with, Callback_OperationDone cbk)
		{
			if (mRaidBossEvent == null)
				return;
			
			Singleton<MenuManager>.Instance.LockMenu();


			Bundle bundle = Bundle.CreateObject();
			bundle["boss_id"] = bossID;
			bundle["owner_id"] = ownerID;
			bundle["share_with"] = with;
			bundle["raid_id"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("shareBoss", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Share Boss",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							// Only the 200 branch unlocks the menu; the popup branches rely on the
							// popup flow, and the maintenance branch on WaitForConnection.
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
						
							if ((int)result["code"] == 200)
							{
								//Update Menu
								Singleton<MenuManager>.Instance.UnlockMenu();

								//Find the position of the item in array
								int index = mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
								
								//Backup the additional fields: ownerName, accepted and collected
							  	Bundle tmp = mRaidBossConfig["boss_list"][index];
								
								//Replace object by the only one refreshed in database
								mRaidBossConfig["boss_list"][index] = result["bossObject"];
								
								//restore old fileds
							  	mRaidBossConfig["boss_list"][index]["ownerName"] = tmp["ownerName"];
							  	mRaidBossConfig["boss_list"][index]["accepted"] = tmp["accepted"];
								mRaidBossConfig["boss_list"][index]["collected"] = tmp["collected"];
								
								
								

								if (cbk != null)
									cbk(true);

								// Analytics reads bossType from the new server object, falling
								// back to "private".
								Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "SHARE", result["bossObject"]["bossType"].AsString("private"), 1);
							}
							else if ((int)result["code"] == 701)
							{
								//Not an error anymore
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = string.Empty;
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Already_Dead");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							else if ((int)result["code"] == 702)
							{
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/CastleBattle_OpeningTitle");
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Definitively_Fled");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);				
							}
						});
		}
		
		/// <summary>
		/// Starts a fight with attackStrength against the boss matched by bossID and ownerID. The
		/// cached entry is captured before the request so that its ownerName, accepted and
		/// collected values can be put back on the refreshed bossObject. On 200 the fight
		/// description is parsed; an exception while parsing or patching waits for a connection, is
		/// logged, and returns before the scene load. Otherwise the RaidBossFight scene loads and
		/// the raid leaderboard is requested without waiting for it.
		/// </summary>
		public void StartFight(int bossID, string ownerID, int attackStrength)
		{
			if (mRaidBossEvent == null)
				return;

			// bossIndex is found once, before the request, and reused in the reply handler, so the
			// boss list must not be reordered or shortened while the request is pending, or
			// another slot gets patched.
			int bossIndex = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
			Bundle bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex];

			lastAttackStrength = attackStrength;
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle bundle = Bundle.CreateObject();
			bundle["attack_strength"] = attackStrength;
			bundle["boss_id"] = bossID;
			bundle["owner_id"] = ownerID;
			// Taken from the cached config, which Join overwrites when its reply carries a team.
			bundle["favouriteTeamIndex"] = Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"];
			bundle["raid_id"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("startRaidBossFight", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Start Raid Fight",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							if ((int)result["code"] == 200)
							{
								// The try covers the parse and the list patch; a failure there
								// returns before the scene load, so no partly built fight is
								// shown.
								try
								{
									// The Bundle is turned into JSON text and mapped by LitJson
									// onto CastleBattleFight, so the field names in
									// fightDescription must match the members of that class.
									mRaidBossFight = JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["fightDescription"].ToJson());

									//Remote datetime
									Singleton<GameManager>.Instance.mServerTime = (long)result["currentTime"];

									// bossObject here is the entry captured before the request, so
									// its local fields carry over onto the replacement.
									Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex] = result["bossObject"];
							  		Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex]["ownerName"] = bossObject["ownerName"];
							  		Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex]["accepted"] = bossObject["accepted"];
							  		Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][bossIndex]["collected"] = bossObject["collected"];

									Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "FIGHT", result["bossObject"]["bossType"].AsString("private"), 1);
									Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "FIGHT", "STRENGTH_" + lastAttackStrength, 1);
								}
								catch (System.Exception e)
								{
									Singleton<GameManager>.Instance.WaitForConnection(null);
									
									Utility.LogError("Error :" + e.Message);
									Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Parse RB Fight",
										e.Message , e.StackTrace);
									return;
								}

								// The scene loads as a coroutine on this component; hiding the
								// popup, showing the fight, setting the lost-life timer and the
								// balance all happen only when it finishes.
								StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(RaidBossFight.scene, () =>
		                             {
					      					Singleton<MenuManager>.Instance.HidePopup();
											RaidBossFight menu = (RaidBossFight)Singleton<MenuManager>.Instance.GetMenu(typeof(RaidBossFight).Name);
											menu.ShowRaidBossFight();
											// The lost-life date falls back to 0 when the reply
											// lacks it.
											Singleton<CastleBattleManager>.Instance.mLostLifeTimer = result[CotCUserKeysStorage.USER_LOST_LIFE_DATE].AsLong(0);
											bool isSuccess = Singleton<PersistentDatasManager>.Instance.SetUserBalance(result["balance"]);
		                             }				                                            			
				                             ));

								// Called right after the coroutine starts, not from its callback,
								// so the leaderboard request runs while the scene loads.
								LeaderboardMenu.GetLeaderboardInfos((int)mRaidBossEvent["raid_id"], "raid_boss", null);
							}
							else if ((int)result["code"] == 602)
							{
								// On 602 both the left button and close get two handlers: hide the
								// popup, then go to the home screen.
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = string.Empty;
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_TimeExceeded");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							else if ((int)result["code"] == 701)
							{
								// For a dead boss, both buttons first refresh that single boss
								// through UpdateBossObject, which itself hides the current popup
								// and locks the menu, and then hide this popup.
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = string.Empty;
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Already_Dead");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.UpdateBossObject(bossID, ownerID);
		                        });
								popupScript.AddCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.UpdateBossObject(bossID, ownerID);
		                        });
								popupScript.AddCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							else if ((int)result["code"] == 702)
							{
								// This branch behaves like the 701 branch apart from its title and
								// body terms.
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/CastleBattle_OpeningTitle");
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Definitively_Fled");

								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.UpdateBossObject(bossID, ownerID);
		                        });
								popupScript.AddCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								popupScript.SetCallbackClose( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.UpdateBossObject(bossID, ownerID);
		                        });
								popupScript.AddCallbackClose( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							else if ((int)result["code"] == 704)
							{
								// On 704 the Team_Empty terms are shown with an OK button; nothing
								// is refreshed.
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Team_Empty_Title");
								popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Team_Empty_Body");


								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popupScript.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popupScript);
		                        });
								
								Singleton<MenuManager>.Instance.ShowPopup(popupScript);
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								// Unlike the Catch path, this branch logs the server's code and
								// msg together with the current stack trace.
								Singleton<GameManager>.Instance.WaitForConnection(null);
								
								Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " startRaidBossFight",
									"" + (string)result["code"] + " " + (string)result["msg"] , Environment.StackTrace);
							}
						},
						rejected => { 
							CotcException e = (CotcException)rejected;
							
							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							// Handle operation fault
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Start Raid Fight",
								"" + e.ErrorCode + " " + e.Message , "");
						});
		}
		
		/////////////////////////// ALLLIE
		public void InviteAlly(string allyCode, bool silent = false)
		{
			// Sends an ally invitation for allyCode. With silent set, no popup is shown for any
			// code, but a 200 still reloads the ally lists and a 500 is still logged to
			// Crashlytics. Each known code picks its own popup terms. The 405 popup offers two
			// buttons that call ChangeAllyState with "accept" or "remove" for the same code.
			Bundle bundle = Bundle.CreateObject();
			bundle["customId"] = allyCode;
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("inviteAllyForRaidBoss", bundle)
		        .Catch((ex) =>
		                {
							// Handle operation fault
							CotcException e = (CotcException)ex;
							Utility.LogError("Failed to login: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Add Raid Boss Allies ",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							//Common game server maintenance ?
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							if ((int)result["code"] == 200)
							{
								// Both the OK and close handlers reload the ally lists again, and
								// only in that reload's callback hide the popup and refresh the
								// menu content.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
			                        	LoadRaidBossAllies((bool isSuccess) => 
									                       {
															Singleton<MenuManager>.Instance.HidePopup(popup);
															Singleton<MenuManager>.Instance.UpdateContent();
									                       });
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
									popup.content.text = LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
									popup.SetCallbackClose( () => 
			                        {
			                        	LoadRaidBossAllies((bool isSuccess) => 
									                       {
															Singleton<MenuManager>.Instance.HidePopup(popup);
															Singleton<MenuManager>.Instance.UpdateContent();
						                       			});
			                        });
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}
								
								// Runs whether or not a popup is shown, so a silent invite still
								// refreshes the cached ally lists.
								LoadRaidBossAllies(null);
							}
							else if ((int)result["code"] == 502)
							{
								// On 502 the Allies_Not_Found terms are shown and OK only hides
								// the popup; no reload happens.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
										Singleton<MenuManager>.Instance.HidePopup(popup);
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Not_Found_Title");
									popup.content.text =  LocalizationManager.GetTermTranslation("PopUps/Allies_Not_Found_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}

							}
							else if ((int)result["code"] == 402)
							{
								// On 402 the lists are reloaded when OK is pressed.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
										LoadRaidBossAllies((bool isSuccess) => 
								                       {
														Singleton<MenuManager>.Instance.HidePopup(popup);
														Singleton<MenuManager>.Instance.UpdateContent();
								                       });
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Already_Sent_Title");
									popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Already_Sent_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}
							}
							else if ((int)result["code"] == 405)
							{
								// 405 is the only case in this method that shows both buttons; the
								// other popups here hide the right button.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(true);
									popup.buttonLeft.gameObject.SetActive(true);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_ACCEPT_ALL2");
									popup.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_DELETE");

									popup.SetCallbackLeft( () => 
			                        {
										Singleton<RaidBossManager>.Instance.ChangeAllyState("accept", allyCode);
			                        });
									popup.SetCallbackRight( () => 
			                        {
										Singleton<RaidBossManager>.Instance.ChangeAllyState("remove", allyCode);
			                        });
									
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Already_Invited_Title");
									popup.content.text =  LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Already_Invited_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}
							}
							else if ((int)result["code"] == 705)
							{
								// The 705 and 703 branches differ only in their terms; both reload
								// the ally lists when OK is pressed.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
										LoadRaidBossAllies((bool isSuccess) => 
								                       {
														Singleton<MenuManager>.Instance.HidePopup(popup);
														Singleton<MenuManager>.Instance.UpdateContent();
						                       			});
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Invite_Manager_Title");
									popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Invite_Manager_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}

							}
							else if ((int)result["code"] == 703)
							{
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
										LoadRaidBossAllies((bool isSuccess) => 
								                       {
														Singleton<MenuManager>.Instance.HidePopup(popup);
														Singleton<MenuManager>.Instance.UpdateContent();
						                       			});
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_InvitAcceptAnother_Title");
									popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_InvitAcceptAnother_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}

							}
							//Retry operation
							else if ((int)result["code"] == 500)
							{
								// 500 is logged in both modes; only the non-silent mode also waits
								// for a connection and opens Support.
								if (!silent)
								{
									Singleton<GameManager>.Instance.WaitForConnection(() => 
    			                                               {
										//Title
										Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
									});
									Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Add Raid Boss Allies ",
										"" + (string)result["code"] + " " + (string)result["msg"] , Environment.StackTrace);
								}
								else
								{
									Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Add Raid Boss Allies ",
										"" + (string)result["code"] + " " + (string)result["msg"] , Environment.StackTrace);
								}
							
							}
							else if ((int)result["code"] == 403)
							{
								// On 403 the Allies_Request_Max terms are shown and the lists are
								// reloaded when OK is pressed.
								if (!silent)
								{
									PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
									popup.buttonRight.gameObject.SetActive(false);
									popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
									popup.SetCallbackLeft( () => 
			                        {
										LoadRaidBossAllies((bool isSuccess) => 
								                       {
														Singleton<MenuManager>.Instance.HidePopup(popup);
														Singleton<MenuManager>.Instance.UpdateContent();
						                       			});
			                        });
									popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Max_Title");
									popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Max_Body");
									
									Singleton<MenuManager>.Instance.ShowPopup(popup);
								
								}
							
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
							}
						});
         }
		
		//Callback will be called one time after all load complete
		//if specy to null no callback any be
		public void LoadRaidBossAllies(Callback_OperationDone cbk)
		{
			// With no raid loaded, the four ally Bundles are cleared and cbk(true) is sent without
			// a request. Otherwise the player's own code and the raid id go to the server; a 200
			// reply is passed to SetRaidBossAllies, and any other code or an exception reports
			// false without a popup.
			if (mRaidBossEvent == null)
			{
				//Clear Datas
				mRaidBossAllies = null;
				mRaidBossAlliesPending = null;
				mRaidBossAlliesRequest = null;
				mRaidBossAlliesDetails = null;

				if (cbk != null)
					cbk(true);

				return;
			}

			Bundle bundle = Bundle.CreateObject();
			bundle["customId"] = Singleton<AlliesManager>.Instance.GetPlayerCode();
			// The raw raid_id Bundle is sent here, not the AsInt value that the boss actions use.
			bundle["eventID"] =  mRaidBossEvent["raid_id"];
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("loadAlliesRaidBoss", bundle)
		        .Catch((ex) =>
		                {
							// Handle operation fault
							CotcException e = (CotcException)ex;
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
							
							if (cbk != null)
									cbk(false);
						})
				.Done(result => 
					    {
							if ((int)result["code"] == 200)
							{
								
								bool isSuccess = SetRaidBossAllies(result);
								
								if (cbk != null)
									cbk(isSuccess);
							}
							else
							{
								if (cbk != null)
									cbk(false);
							}
						});
         }
		
		/// <summary>
		/// Stores the four arrays from a loadAlliesRaidBoss reply. For each ally, pending and
		/// request record it writes userDetailsID, the record's index in the details array, and
		/// customId, the other player's code. For an ally record the other player is whichever of
		/// withCustomId and ownerCustomId is not the local code; pending records use ownerCustomId
		/// and request records use withCustomId. A record with no matching detail gets neither
		/// field. It returns true on every path that reaches its end.
		/// </summary>
		public bool SetRaidBossAllies(Bundle _datas)
		{
			mRaidBossAllies = _datas["allies"];
			mRaidBossAlliesPending = _datas["allies_pending"];
			mRaidBossAlliesRequest = _datas["allies_request"];
			mRaidBossAlliesDetails = _datas["allies_details"];

			int recordsCount = Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().Count;
			string alliesCustomId;
			string tmpPlayerCode = Singleton<AlliesManager>.Instance.GetPlayerCode();

			//Test client part to disable banner recap if you have 5 allies or more
			if (recordsCount >= 5)
			{
				// Five or more allies set RAID_BOSS_FRIENDS to 3; fewer allies leave the stored
				// value as it is, and Join resets it to 0.
				PlayerPrefs.SetInt("RAID_BOSS_FRIENDS", 3);
				PlayerPrefs.Save();
			}

			for (int i = 0; i < recordsCount; i++)
			{
				// Example: with local code A, a record with withCustomId A and ownerCustomId B
				// yields B, while one owned by A with withCustomId C yields C.
				if (tmpPlayerCode == Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["withCustomId"].AsString())
					alliesCustomId = Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["ownerCustomId"].AsString();
				else
					alliesCustomId = Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["withCustomId"].AsString();
				
				//Search Index
				for (int j = 0; j < Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails.AsArray().Count; j++)
				{
					if (Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[j]["customId"].AsString() == alliesCustomId)
					{
						//Record the users details index
						Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["userDetailsID"] = j;
						//And save the customId
						Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["customId"] = alliesCustomId;
						// The first detail with the same customId wins; later duplicates are
						// ignored.
						break;
					}
				}
			}

			//Same for pendings
			recordsCount = Singleton<RaidBossManager>.Instance.mRaidBossAlliesPending.AsArray().Count;

			for (int i = 0; i < recordsCount; i++)
			{
				// Pending records are matched by ownerCustomId alone, without comparing against
				// the local code.
				alliesCustomId = Singleton<RaidBossManager>.Instance.mRaidBossAlliesPending[i]["ownerCustomId"].AsString();

				for (int j = 0; j < Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails.AsArray().Count; j++)
				{
					if (Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[j]["customId"].AsString() == alliesCustomId)
					{
						Singleton<RaidBossManager>.Instance.mRaidBossAlliesPending[i]["userDetailsID"] = j;
						Singleton<RaidBossManager>.Instance.mRaidBossAlliesPending[i]["customId"] = alliesCustomId;
						break;
					}
				}
			}

			//Same for request
			recordsCount = Singleton<RaidBossManager>.Instance.mRaidBossAlliesRequest.AsArray().Count;

			for (int i = 0; i < recordsCount; i++)
			{
				// Request records are matched by withCustomId alone.
				alliesCustomId = Singleton<RaidBossManager>.Instance.mRaidBossAlliesRequest[i]["withCustomId"].AsString();
				
				for (int j = 0; j < Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails.AsArray().Count; j++)
				{
					if (Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[j]["customId"].AsString() == alliesCustomId)
					{
						Singleton<RaidBossManager>.Instance.mRaidBossAlliesRequest[i]["userDetailsID"] = j;
						Singleton<RaidBossManager>.Instance.mRaidBossAlliesRequest[i]["customId"] = alliesCustomId;
						break;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Sends state for the ally code; InviteAlly's 405 popup passes "accept" or "remove". On
		/// 200 it hides the top popup and reloads the ally lists with UpdateContentCbk as callback.
		/// The 502 popup's OK and close reload the event and then the allies, while the 700 and 703
		/// popups reload only the allies. 500 waits for a connection, other codes only go through
		/// CheckGameState, and exceptions are only logged.
		/// </summary>
		public void ChangeAllyState(string state, string allyCode)
		{
			Bundle bundle = Bundle.CreateObject();
			bundle["state"] = state;
			bundle["customId"] =  allyCode;
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("acceptOrDeclineInvitationForRaidBoss", bundle)
		        .Catch((ex) =>
		                {
							// Handle operation fault
							CotcException e = (CotcException)ex;
							Utility.LogError("Failed : " + e.ErrorCode + " (" + e.HttpStatusCode + ")");
						})
				.Done(result => 
					    {
							if ((int)result["code"] == 200)
							{
								//Close popup
								Singleton<MenuManager>.Instance.HidePopup();

								//Allie list
								LoadRaidBossAllies(Singleton<MenuManager>.Instance.UpdateContentCbk);
							}
							else if ((int)result["code"] == 502)
							{
								PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popup.buttonRight.gameObject.SetActive(false);
								popup.buttonLeft.gameObject.SetActive(true);
								popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popup.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popup);
		                        });
								popup.title.text = LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");
								popup.content.text = LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT");

								// The OK button first hides the popup through SetCallbackLeft and
								// then chains the event reload, the ally reload and a content
								// refresh, each from the callback of the one before.
								popup.AddCallbackLeft( () => 
		                        {
									LoadRaidBossEvent(false, (bool isSuccess) => 
										{
											LoadRaidBossAllies((bool success) => 
												{
													Singleton<MenuManager>.Instance.UpdateContent();
												});
										});
		                        });
								popup.AddCallbackClose( () => 
		                        {
									LoadRaidBossEvent(false, (bool isSuccess) => 
										{
											LoadRaidBossAllies((bool success) => 
												{
													Singleton<MenuManager>.Instance.UpdateContent();
												});
										});
		                        });

								Singleton<MenuManager>.Instance.ShowPopup(popup);
							}
							else if ((int)result["code"] == 402)
							{
								PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popup.buttonRight.gameObject.SetActive(false);
								popup.buttonLeft.gameObject.SetActive(true);
								popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popup.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popup);
		                        });
								popup.title.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Already_Sent_Title");
								popup.content.text = LocalizationManager.GetTermTranslation("PopUps/Allies_Request_Already_Sent_Body");

								Singleton<MenuManager>.Instance.ShowPopup(popup);
							}

							else if ((int)result["code"] == 700)
							{
								PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popup.buttonRight.gameObject.SetActive(false);
								popup.buttonLeft.gameObject.SetActive(true);
								popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popup.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popup);
		                        });

								popup.AddCallbackLeft( () => 
		                       {
									Singleton<RaidBossManager>.Instance.LoadRaidBossAllies((bool success) => 
	                       				{
											Singleton<MenuManager>.Instance.UpdateContent();
										});
								});
								popup.AddCallbackClose( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.LoadRaidBossAllies((bool success) => 
	                       				{
											Singleton<MenuManager>.Instance.UpdateContent();
										});
		                        });

								popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_TeamFull_Title");
								popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_TeamFull_Body");
								
								Singleton<MenuManager>.Instance.ShowPopup(popup);
							
							}
							else if ((int)result["code"] == 703)
							{
								PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popup.buttonRight.gameObject.SetActive(false);
								popup.buttonLeft.gameObject.SetActive(true);
								popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popup.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popup);
		                        });

								
								popup.AddCallbackLeft( () => 
		                       {
									Singleton<RaidBossManager>.Instance.LoadRaidBossAllies((bool success) => 
	                       				{
										Singleton<MenuManager>.Instance.UpdateContent();
									});
								});
								popup.AddCallbackClose( () => 
		                        {
		                        	Singleton<RaidBossManager>.Instance.LoadRaidBossAllies((bool success) => 
	                       				{
											Singleton<MenuManager>.Instance.UpdateContent();
										});
								});
								popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_InvitAcceptAnother_Title");
								popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_InvitAcceptAnother_Body");
								
								Singleton<MenuManager>.Instance.ShowPopup(popup);
							
							}
							//Retry operation
							else if ((int)result["code"] == 500)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
							}
							else
							{
								//Common game server maintenance ?
								bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
							
							}
						});
		}
		
		/// <summary>
		/// Claims the reward for one boss. The menu is unlocked as soon as any reply arrives. On
		/// 200, cbk(true) runs before the rewards and loot weapon id are parsed, then the
		/// RaidBossRewards popup opens. 502 shows the no-score popup and reports false. 517 reports
		/// false, removes the boss from the cached list and reloads user config, updating the
		/// content only if that reload succeeds.
		/// </summary>
		public void CollectBonus(int bossID, string ownerID, Callback_OperationDone cbk = null)
		{
			if (mRaidBossEvent == null)
				return;

			Singleton<MenuManager>.Instance.LockMenu();
			
			Bundle bundle = Bundle.CreateObject();
			bundle["boss_id"] = bossID;
			bundle["owner_id"] = ownerID;
			bundle["raid_id"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("collectRaidBossBonus", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Collect Raid Boss Bonus",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							//Update Menu
							Singleton<MenuManager>.Instance.UnlockMenu();
							
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
							
							if ((int)result["code"] == 200)
							{
								// The callback runs before mBossRewards and mRevengeLootWeaponID
								// are set, so it cannot rely on the new rewards.
								if (cbk != null)
									cbk(true);

								// The rewards JSON must map onto a list of
								// CastleBattleFightRewards through LitJson.
								mBossRewards = JsonMapper.ToObject<List<CastleBattleManager.CastleBattleFightRewards>>(result["rewards"].ToJson());
								mRevengeLootWeaponID = result["lootWeaponID"].AsInt(-1);

								Singleton<MenuManager>.Instance.ShowPopup(typeof(RaidBossRewards).Name, true);

								Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "CLAIM", "BOSS", 1);
							}
							else if ((int)result["code"] == 502)
							{
								PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popup.buttonRight.gameObject.SetActive(false);
								popup.buttonLeft.gameObject.SetActive(true);
								popup.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
								popup.SetCallbackLeft( () => 
		                        {
		                        	Singleton<MenuManager>.Instance.HidePopup(popup);
		                        });
								popup.title.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Collect_NoScore_Title");
								popup.content.text = LocalizationManager.GetTermTranslation("PopUps/RaidBoss_Collect_NoScore_Body");
								
								Singleton<MenuManager>.Instance.ShowPopup(popup);

								if (cbk != null)
									cbk(false);
							}
							else if ((int)result["code"] == 517)
							{

								if (cbk != null)
									cbk(false);

                                // 517 drops the boss locally, matched by the same ID and
                                // firstGamerID pair as elsewhere.
                                int index = mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);

						    	 if (index != -1)
	                                    mRaidBossConfig["boss_list"].AsArray().RemoveAt(index);


								Singleton<PersistentDatasManager>.Instance.loadUserConfig ((bool success) => {
									if (success){
										Singleton<MenuManager>.Instance.UpdateContent();
									}
								});
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
							}
						});
			
		}
		
		/// <summary>
		/// Close this popup and start the battle menu
		/// </summary>
		private void ClosePopupToBattle()
		{
			// Queued in this order: asset bundle check, achievements, user config, ping;
			// ScoreAttackMain opens when the queue reports, whatever isSuccess is.
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<ResourceManager>.Instance.CheckAssetBundles);
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);
			Singleton<ResourceManager>.Instance.StartLoadFunctionQueue((bool isSuccess) => {
				Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
			});
		}

		/// <summary>
		/// Claims sharing points from the listed ally gamer ids for the current raid;
		/// mRaidBossEvent is read without a null check, so a raid must be loaded. On 200 the
		/// leaderboard statics are refreshed when the reply has a score, then the participation
		/// reward levels are walked to choose between the RaidBossParticipationRewards popup and a
		/// plain event reload. Exceptions show Support, and codes other than 200 and 517 wait for a
		/// connection when CheckGameState flags maintenance.
		/// </summary>
		public void ClaimSharingPoints (List<string> allyGamerID )
		{
			//Update Menu
			Singleton<MenuManager>.Instance.LockMenu();
			
			Bundle bundle = Bundle.CreateObject();
			// The raw raid_id Bundle is sent, as in LoadRaidBossAllies.
			bundle["eventID"] = mRaidBossEvent["raid_id"];
			
			// Ids are sent as a JSON array filled one at a time; an empty list sends an empty
			// array.
			bundle["allyGamerID"] = Bundle.CreateArray();
			
			foreach(string myString in allyGamerID )
			{
				bundle["allyGamerID"].Add(myString);
			}

			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("claimSharingPoints", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Claimed Raid Boss",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							//Update Menu
							Singleton<MenuManager>.Instance.UnlockMenu();
							
							if ((int)result["code"] == 200)
							{
								// The tier is captured before the reply updates it, so a change
								// can be detected below.
								int previousTier = LeaderboardMenu.currentTier;
								// Rank, tier, friend count and score are updated only when
								// userScore carries a score; otherwise they keep their earlier
								// values and the tier comparison sees no change.
								if (result["userScore"].Has("score"))
								{
									LeaderboardMenu.currentRank =  result["userScore"]["rank"].AsInt(0);
									LeaderboardMenu.currentTier = result["tier"].AsInt(0);
									LeaderboardMenu.nbFriendsInTop = result["friendsInTop"].AsInt(0);
									LeaderboardMenu.currentScore =  result["userScore"]["score"].AsLong(0);
								}


								int newTier = LeaderboardMenu.currentTier;  
								Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;

								// The highest participation level already rewarded; Join resets it
								// to 0.
								int raidBossParticipationReward = (int)Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_ParticipationReward"];
								// Levels start at 1. The loop looks for the entry named
								// "Participation reward level 1", then level 2, and so on, and
								// moves on only when the current level is found and its threshold
								// is at or below the score.
								int greaterTierScoreReachedIndex = 1;
								bool didICompleteANewScore = false;

								// Only tier rewards in the "Raid Boss" category with this event's
								// cb_reward_id count.
								int raidBossId = Singleton<RaidBossManager>.Instance.mRaidBossEvent["cb_reward_id"];
								// The scan is a single pass, so level entries must appear in
								// increasing order in mCastleBattleTierRewards; a level listed
								// before the one preceding it is passed over before it is being
								// looked for.
								for (int i = 0; i < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; i++)
							 	{
									string itemName = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["name"];
									string itemCategory = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["category"];
									if (itemCategory == "Raid Boss" 
										&& raidBossId == Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["cb_reward_id"] 
										&& itemName == "Participation reward level "+greaterTierScoreReachedIndex)
									{
										float tierRaidScore = 0;
										// The threshold may be stored as a float or an integer;
										// any other type leaves it at 0, which any score of 0 or
										// more reaches.
										if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"].Type == Bundle.DataType.Floating)
										{
											tierRaidScore = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
										}
										else if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"].Type == Bundle.DataType.Integer)
										{
											tierRaidScore = (long)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
										}

										// Example: with thresholds 100 and 300 and a score of 250,
										// level 1 passes and the index becomes 2, then level 2
										// fails and the loop stops with index 2, meaning level 1
										// was reached.
										if( (long) tierRaidScore  <= LeaderboardMenu.currentScore)
										{
											didICompleteANewScore = true;
										}
										else
										{
											break;
										}
										greaterTierScoreReachedIndex++;
									}
								}

								// The reached level is greaterTierScoreReachedIndex minus 1. The
								// popup opens when the tier number dropped, or when a level above
								// the stored reward level was reached; with a stored value of 0
								// and the example above, 1 > 0 shows it.
								if (previousTier > newTier || (didICompleteANewScore && greaterTierScoreReachedIndex-1 > raidBossParticipationReward))
								{
									if(previousTier > newTier)
									{
										// showTier is true only when the tier number dropped, even
										// if a new level was also reached.
										PopupParticipationRewards.showTier = true;
									}
									else
									{
										PopupParticipationRewards.showTier = false;
									}
				
									Singleton<MenuManager>.Instance.ShowPopup(typeof(RaidBossParticipationRewards).Name, true);
								}
								else
								{
										// Without the popup, the event is reloaded and the menu
										// content refreshed whatever the reload reports.
										Singleton<RaidBossManager>.Instance.LoadRaidBossEvent (false, (bool success) => {					                
												Singleton<MenuManager>.Instance.UpdateContent ();
										});
								}
								
								Singleton<GameManager>.Instance.googleAnalytics.LogEvent("RAID_BOSS", "CLAIM", "SHARING", 1);
							}
							else
							{
								// 517 is excluded from the maintenance wait.
								if ((int)result["code"] != 517 && isServerMaintenance)
								{
									Singleton<GameManager>.Instance.WaitForConnection(null);

								}
							}
						});
		}

		/// <summary>
		/// Refreshes one boss from the server; the menu is locked and the current popup hidden
		/// before the request is sent. On 200 the matching entry is replaced by the server's
		/// bossObject, the old ownerName, accepted and collected values are copied back onto it,
		/// and the menu content is updated. Other codes wait for a connection only when
		/// CheckGameState flags maintenance.
		/// </summary>
		public void UpdateBossObject(int bossID, string ownerID)
		{
			if (mRaidBossEvent == null)
				return;

			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<MenuManager>.Instance.HidePopup();

			Bundle bundle = Bundle.CreateObject();
			bundle["bossID"] = bossID;
			bundle["ownerID"] = ownerID;
			bundle["eventID"] = mRaidBossEvent["raid_id"].AsInt(0);
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("refreshOneRaidBoss", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Refresh One Raid Boss",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							//Update Menu
							Singleton<MenuManager>.Instance.UnlockMenu();

							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
							
							if ((int)result["code"] == 200)
							{
								//update boss object locally
								int index = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().FindIndex(Item => Item["ID"] == bossID && Item["firstGamerID"] == ownerID);
								
								//Backup the additional fields: ownerName, accepted and collected
							  	Bundle tmp = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][index];
								
								//Replace object by the only one refreshed in database
								Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][index] = result["bossObject"];
								
								//restore old fileds
							  	Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][index]["ownerName"] = tmp["ownerName"];
							  	Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][index]["accepted"] = tmp["accepted"];
								Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"][index]["collected"] = tmp["collected"];
								
								Singleton<MenuManager>.Instance.UpdateContent();
							}
							else
							{
								//Retry operation
								if (isServerMaintenance)
								{
									Singleton<GameManager>.Instance.WaitForConnection(null);

								}
							}
						});
		}
		
		/// <summary>
		/// Requests rewards for ended raid boss events and stores the whole reply in
		/// mRaidBossEndedRewards, which is cleared first so that no earlier reply can be read while
		/// this request is pending. 200 reports true. When CheckGameState flags maintenance, 505
		/// still reports true and other codes report false, and msg is logged. Codes that are
		/// neither 200 nor flagged call no callback.
		/// </summary>
		public void CheckEndedRewards(Callback_OperationDone cbk)
		{
			Bundle bundle = Bundle.CreateObject();
			bundle["eventType"] = "raid_boss";
			bundle["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			mRaidBossEndedRewards = null;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("takeRewardsEventEnded", bundle)
		        .Catch((ex) =>
		                {
							CotcException e = (CotcException)ex;
							// Handle operation fault
							Utility.LogError("Failed: " + e.ErrorCode + " (" + e.HttpStatusCode + ")");

							Singleton<GameManager>.Instance.WaitForConnection( () => 
							{
								//Title
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});

							Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Rewards RB End",
								"" + e.ErrorCode + " " + e.Message , e.StackTrace);
						})
				.Done(result => 
					    {
							
							//throw away any old datas
							mRaidBossEndedRewards  = null; 
							
							//Copy result to public variable
							mRaidBossEndedRewards = result;
							
							//Common game server maintenance ?
							bool isServerMaintenance = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
							
							//Object extraction is done
							if ((int)mRaidBossEndedRewards["code"] == 200)
							{
								if (cbk != null)
									cbk(true);
							}
							//Retry operation
							else if (isServerMaintenance)
							{
								// 505 counts as success here, as it does in LoadRaidBossEvent.
								if ((int)mRaidBossEndedRewards["code"] == 505)
								{
									if (cbk != null)
										cbk(true);
								}
								else if (cbk != null)
									cbk(false);

								Utility.LogError(mRaidBossEndedRewards["msg"].AsString());
							}
						});
		}

		/// <summary>
		/// Orders allies by the HaveUnreadMessage value for their gamerId, higher values first: if
		/// A has 2 and B has 0, Compare returns -1, so A sorts ahead. Equal values return 0, so an
		/// unstable sort such as List.Sort may leave those allies in any order.
		/// </summary>
		public class ComparerAllies : IComparer<Bundle>
		{
			//Reverse 	
			public int Compare(Bundle allyA, Bundle allyB)
			{	
				int unreadMsgA = Singleton<TchatManager>.Instance.HaveUnreadMessage(allyA["gamerId"]);
				int unreadMsgB = Singleton<TchatManager>.Instance.HaveUnreadMessage(allyB["gamerId"]);
				
				if (unreadMsgA == unreadMsgB)
					return 0;
				if (unreadMsgA < unreadMsgB)
					return 1;
				return -1;
			}
		}

		
		/// <summary>
		/// Orders ally records alphabetically, ignoring case, by the displayName found at their
		/// userDetailsID in mRaidBossAlliesDetails. A missing userDetailsID reads as 0. An index at
		/// or past the end of the details array, or a name that is not a string, falls back to
		/// "Guest"; for example, index 5 with 3 details compares as "Guest".
		/// </summary>
		public class ComparerAlliesName : IComparer<Bundle>
		{
			
			public int Compare(Bundle allyA, Bundle allyB)
			{	
				int indexA = allyA["userDetailsID"].AsInt(0);
				int indexB = allyB["userDetailsID"].AsInt(0);
				
				int detailsLenght = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails.AsArray().Count;
				string valueA = "Guest";
				string valueB = "Guest";
				
				if (detailsLenght > indexA)
					valueA = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[indexA]["displayName"].AsString("Guest");
				if (detailsLenght > indexB)
					valueB = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[indexB]["displayName"].AsString("Guest");
				
				// string.Compare with ignoreCase set to true compares using the current culture.
				return string.Compare(valueA,valueB, true);
			}
		}
	}
}
