/*
 * Runs the Tower Gates event's server-side batch scripts through the CotcSdk gamer batches and
 * keeps the returned event, config, fight, reward and ally bundles in public fields for menus and
 * popups to read. Each batch call sends the anti-cheat token and passes the reply's numeric "code"
 * to GameManager.CheckGameState before branching on it. mTowerGatesConfig is the shared state:
 * most successful replies replace it, and later steps read its "ID", "state", "loop" and "round"
 * fields, so it must be loaded before AbortTowerGates, ClosePopupToNewLoopOrHome or the analytics
 * lines run. Transport failures are logged and routed to GameManager.WaitForConnection.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;
using CotcSdk;
using System;

namespace BraneBex
{
	/// <summary>
	/// Tower Gates manager.
	/// </summary>
	public class TowerGatesManager : Singleton<TowerGatesManager>
	{
		/// <summary>
		/// Compared by integer value with the "state" field of mTowerGatesConfig, so the declared
		/// order matters: INITIAL is 0, CREATED is 2 and ENDED is 4. Only CREATED and ENDED are
		/// checked in this class.
		/// </summary>
		public enum eTOWER_GATES_STATE
		{	
			INITIAL,
			NEWLOOP,
			CREATED,
			STARTED,
			ENDED,
			DEFEATED,
			ERROR
		}

		#region Datas 
		/// <summary>
		/// Set from "tower_gates_event" by LoadTowerGatesEvent, and set to null when a successful
		/// reply has no such key or the code is 505.
		/// </summary>
		public Bundle mTowerGatesEvent;
		/// <summary>
		/// Replaced by most successful replies, under the key "tower_gates_config" or, for
		/// SelectFriend and CreateTowerGates, "config". Readers take "ID", "state", "loop" and
		/// "round" from it.
		/// </summary>
		public Bundle mTowerGatesConfig;
		/// <summary>
		/// Holds the whole reply of CheckEndedRewards, including its "code" and "msg". It is null
		/// from the moment that request starts until the reply arrives.
		/// </summary>
		public Bundle mTowerGatesEndedRewards;
		/// <summary>
		/// Null while LoadAlliesRandomList is waiting and after a failed load. It holds the
		/// "allies" array only after a reply with code 200.
		/// </summary>
		public List<Bundle> mTowerGatesRandomAllies;
		/// <summary>
		/// StartFight sets this to false before every fight request.
		/// </summary>
		public bool comeFromPopupEnded;
		/// <summary>
		/// Filled by StartFight and ShowFight by mapping the fight JSON onto CastleBattleFight with
		/// LitJson. A quick fight reads haveWin from it to choose between the victory and defeat
		/// popups.
		/// </summary>
		public CastleBattleManager.CastleBattleFight mTowerGatesFight;
		/// <summary>
		/// Array parsed from the game-wide rewards key by SetRewardsConfiguration.
		/// </summary>
		public List<Bundle> mTowerGatesTierRewards;
		/// <summary>
		/// Array parsed by SetSpecificDrop from a JSON string supplied by its caller.
		/// </summary>
		public List<Bundle> mTowerGatesSpecificDrop;

		#endregion


		/// <summary>
		/// Reports true for code 200, whether or not an event came back, and also for 505. It
		/// reports false on a transport failure, or for any other code when CheckGameState returns
		/// true. If CheckGameState returns false for such a code, the callback is never called.
		/// </summary>
		public void LoadTowerGatesEvent(Callback_OperationDone cbk)
		{

			Bundle towerGatesEventParam = Bundle.CreateObject ();
			towerGatesEventParam ["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_getEvent", towerGatesEventParam)
				.Catch((ex) => 
					{
						CotcException exception = (CotcException) ex;
						Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

						Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Tower Gates Event", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

						if(cbk != null)
							cbk(false);

					})
				.Done((result) => 
					{

						// CheckGameState runs for every code, 200 included, but its result only
						// decides the fallback branch at the end.
						bool isOk = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

						if((int)result["code"] == 200)
						{
							// Both fields are cleared when no event is sent, so an event from an
							// earlier load does not remain after the server stops sending one.
							if(result.Has("tower_gates_event"))
							{
								mTowerGatesEvent = result["tower_gates_event"];
								mTowerGatesConfig = result["tower_gates_config"];
							}
							else
							{
								mTowerGatesEvent = null;
								mTowerGatesConfig = null;
							}

							if(cbk != null)
								cbk(true);
						}
						else if((int)result["code"] == 505)
						{
							// Code 505 is handled like a reply without an event: the fields are
							// cleared and the caller still gets success.
							mTowerGatesEvent = null;
							mTowerGatesConfig = null;
							
							if(cbk != null)
								cbk(true);
						}
						else if(isOk && cbk != null)
							cbk(false);							

					});
		}

		/// <summary>
		/// Sends the chosen ally. On code 200 it stores the reply's "config" and opens the Tower
		/// Gates screen. There is no callback, so a caller learns the outcome only through
		/// navigation or WaitForConnection.
		/// </summary>
		public void SelectFriend(string allyCode,string gamerId)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			Bundle param = Bundle.CreateObject ();
			param ["customId"] = allyCode;
			param ["gamerId"] = gamerId;
			param ["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_selectFriend", param)
				.Catch((ex) => 
					{
						CotcException exception = (CotcException) ex;
						Utility.LogError("Failed to select Tower Gates friend: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(null);
					})
				.Done((result) => 
					{
						// Runs before the code is checked, so the menu is unlocked for every reply
						// that arrives.
						Singleton<MenuManager>.Instance.UnlockMenu();
						bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
						
						if((int)result["code"] == 200)
						{
							mTowerGatesConfig = result["config"];
							
							Singleton<NavigationManager>.Instance.NavigateToTowerGatesScreen();
						}
						else if(isOK)
						{	
							Singleton<GameManager>.Instance.WaitForConnection(null);
						}						
					});
		}
	
		/// <summary>
		/// On code 200 this refreshes the lives, the lost-life timer and the server time as well as
		/// the config, then redraws the header and reports true. Codes 504 and 602 open popups and
		/// do not call the callback. Other codes report false only when CheckGameState returns
		/// true.
		/// </summary>
		public void CreateTowerGates(Callback_OperationDone cbk)
		{
			Singleton<MenuManager>.Instance.LockMenu ();
			Bundle param = Bundle.CreateObject();
			param["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_create", param)
				.Catch((ex) =>
					{
						CotcException exception = (CotcException) ex;
						Utility.LogError("Failed to create Tower Gates: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<MenuManager>.Instance.UnlockMenu();

						if(cbk != null)
							cbk(false);
					})
				.Done((result) =>
					{
						Singleton<MenuManager>.Instance.UnlockMenu();

						bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

						if((int)result["code"] == 200)
						{
							mTowerGatesConfig = result["config"];

							// The life values come from the same reply, so the header updated
							// below shows the lives left after the creation.
							Singleton<PersistentDatasManager>.Instance.mUserConfig.life = (int)result["life"];
							Singleton<CastleBattleManager>.Instance.mLostLifeTimer = result["lostLifeDate"].AsLong();
							Singleton<GameManager>.Instance.mServerTime = result["server_time"].AsLong();

							if(Singleton<MenuManager>.Instance.CurrentHeader != null)
								Singleton<MenuManager>.Instance.CurrentHeader.UpdateContent();

							if(cbk != null)
								cbk(true);
						}
						else if((int)result["code"] == 504)
						{
							// Both arguments are null, so the life popup opens here with no
							// follow-up actions attached.
							Singleton<NavigationManager>.Instance.ShowPopupLife (null,null);
						}
						else if((int)result["code"] == 602)
						{
							// Only the left button stays visible. The left button and the close
							// button each receive the hide delegate first and then home
							// navigation, so dismissing the popup both hides it and returns to the
							// home screen.
							PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
							popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_Title");
							popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_NoBattle_Body");
							popupScript.buttonRight.gameObject.SetActive(false);
							popupScript.buttonLeft.gameObject.SetActive(true);
							popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
							popupScript.SetCallbackLeft(delegate(){
								Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
							});
							popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
							popupScript.SetCallbackClose(delegate(){
								Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
							});
							popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
							Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
						}
						else if(isOK)
						{
							if(cbk != null)
								cbk(false);
						}
					});
		}

		/// <summary>
		/// With quickFight true, no fight scene is loaded: the loading sprite is hidden and a
		/// victory or defeat popup is chosen from the parsed fight's haveWin. Both modes then log
		/// analytics and request leaderboard data for the event ID.
		/// </summary>
		public void StartFight(bool quickFight = false)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<MenuManager>.Instance.ShowLoadingSprite();
			Bundle param = Bundle.CreateObject ();
			param ["token"] = Singleton<AntiCheatManager>.Instance.token;
			// Cleared before the request is sent, so it stays false even if the request fails.
			Singleton<TowerGatesManager>.Instance.comeFromPopupEnded = false;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_startFight", param)
				.Catch((ex) =>
					{
						CotcException exception = (CotcException) ex;
						Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

						Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Start Tower Gates Fight", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

					})
				.Done((Bundle result) => 
					{
						bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

						if((int)result["code"] == 200)
						{
							mTowerGatesConfig = result["tower_gates_config"];
							
							try
							{
								// The fight bundle is turned back into JSON text so LitJson's
								// JsonMapper can map it onto CastleBattleFight.
								mTowerGatesFight = JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["fightDescription"].ToJson());
							}
							catch(Exception e)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
								Utility.LogError("Error :" + e.Message);

                                Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Parse TG Fight", e.Message, e.StackTrace);

                                // A parse failure leaves the handler here, so no scene, popup,
                                // analytics event or leaderboard request follows.
                                return;
							}
							
							// Rank, tier, friend count and score are copied only when the reply
							// carries "userScore" with a "score".
							if(result.Has("userScore") && result["userScore"].Has("score"))
							{
								LeaderboardMenu.currentRank = result["userScore"]["rank"].AsInt();
								LeaderboardMenu.currentTier = result["tier"].AsInt();
								LeaderboardMenu.nbFriendsInTop = result["friendsInTop"].AsInt();
								LeaderboardMenu.currentScore = result["userScore"]["score"].AsLong();
							}
							else
							{
								// Without a score the fallbacks are rank 1000000000, score 0 and
								// tier 8, and nbFriendsInTop keeps its earlier value.
								LeaderboardMenu.currentRank = 1000000000;
								LeaderboardMenu.currentScore = 0;
								LeaderboardMenu.currentTier = 8;
							}

							if(!quickFight)
							{
								// The scene load runs as a coroutine on this component. The
								// delegate looks up the TowerGatesFight menu and tells it to show
								// the fight.
								StartCoroutine (Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(TowerGatesFight.scene,delegate() {
									TowerGatesFight menu = (TowerGatesFight)Singleton<MenuManager>.Instance.GetMenu(typeof(TowerGatesFight).Name);
									menu.ShowTowerGatesFight();
								}));
							}
							else
							{
								Singleton<MenuManager>.Instance.HideLoadingSprite();

								if(Singleton<TowerGatesManager>.Instance.mTowerGatesFight.haveWin)
									Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesVictory).Name, true);
								else
									Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesDefeated).Name, true);						
							}

							// Both lines read the config stored above: "round" becomes the
							// analytics value and "ID" selects the leaderboard.
							Singleton<GameManager>.Instance.googleAnalytics.LogEvent("TOWER_GATES","FIGHT","START",mTowerGatesConfig["round"].AsLong());
							LeaderboardMenu.GetLeaderboardInfos((int)mTowerGatesConfig["ID"],"tower_gates");
						}
						else if((int)result["code"] == 602)
						{
							Singleton<MenuManager>.Instance.HideLoadingSprite();
							PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
							popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_Title");
							popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_NoBattle_Body");
							popupScript.buttonRight.gameObject.SetActive(false);
							popupScript.buttonLeft.gameObject.SetActive(true);
							popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
							popupScript.SetCallbackLeft(delegate(){
								Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
							});
							popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
							popupScript.SetCallbackClose(delegate(){
								Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
							});
							popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
							Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
						}
						else
						{
							// For every other code the loading sprite is hidden. The connection
							// wait and the Crashlytics report happen only when CheckGameState
							// returns true.
							Singleton<MenuManager>.Instance.HideLoadingSprite();

							if(isOK)
							{
								Singleton<GameManager>.Instance.WaitForConnection(null);
								Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " towerGates_startFight", string.Empty + (string)result["code"] + " " + (string)result["msg"], Environment.StackTrace);
							}
						}		
					});
		}

		/// <summary>
		/// Reads the stored fight from the gamer's key-value storage instead of a batch. For
		/// fightID 12 the key is "tower_gates_fight_12", and the value comes back nested under
		/// result → that key. It reports true only when a non-null fight was parsed.
		/// </summary>
		public void ShowFight(int fightID,Callback_OperationDone cbk)
		{
			string fightKV="tower_gates_fight_"+fightID;
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<MenuManager>.Instance.ShowLoadingSprite();
			
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue (fightKV)
				.Catch((ex) => {
					CotcException exception = (CotcException) ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });
					Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get " + fightKV, string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

					if(cbk != null)
						cbk(false);

				})
				.Done((Bundle result) =>  
				{
					Singleton<MenuManager>.Instance.UnlockMenu();	
					Singleton<MenuManager>.Instance.HideLoadingSprite();
					
					// Clearing the field first means a failed parse leaves it null rather than
					// still holding an earlier fight.
					if(mTowerGatesFight!=null)
						mTowerGatesFight=null;

					try
					{
						mTowerGatesFight = JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["result"][fightKV].ToJson()); 

						if(mTowerGatesFight!=null)
						{
							if(cbk != null)
								cbk(true);		
						}
						else
						{
							// A null mapping result is treated as a failed load, just like a parse
							// exception.
							Singleton<GameManager>.Instance.WaitForConnection(null);
							
							if(cbk != null)
								cbk(false);
						}
					}
					catch (Exception e)
					{
						Singleton<GameManager>.Instance.WaitForConnection(null);
						Utility.LogError("Error :" + e.Message);

						Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Show Fight Tower Gates", "Parse Error " + e.Message, e.StackTrace);

						if(cbk != null)
							cbk(false);
					}
				});
		}

		/// <summary>
		/// On code 200 this stores the config and all three potion counts, reports true, then logs
		/// the heal. Code 500 only starts WaitForConnection and does not call the callback. Other
		/// codes, when CheckGameState returns true, apply whichever config and potion fields the
		/// reply contains and report false.
		/// </summary>
		public void Heal(string _teamType,int _mercenaryId,int _potionType,Action<bool> AfterHealCallback)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<MenuManager>.Instance.ShowLoadingSprite();

			Bundle param = Bundle.CreateObject ();
			param ["teamType"] = _teamType;
			param ["mercenaryID"] = _mercenaryId;
			param ["potionType"] = _potionType;
			param ["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_healMercenary", param)
			.Catch((ex) =>  {
					CotcException exception = (CotcException) ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<MenuManager>.Instance.HideLoadingSprite();
					Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

					Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Heal Tower Gates", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
				})
			.Done((result) => {
					bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
					Singleton<MenuManager>.Instance.HideLoadingSprite();

					if((int)result["code"] == 200)
					{
					
						// The menu is unlocked only on code 200 and in the final fallback branch.
						Singleton<MenuManager>.Instance.UnlockMenu();	
										
						mTowerGatesConfig = result["tower_gates_config"];

						Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = result["small_potion"].AsInt();
						Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = result["big_potion"].AsInt();		
						Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = result["revive_potion"].AsInt();

						if(AfterHealCallback!=null)
							AfterHealCallback(true);

						// The analytics label joins loop and round with an underscore, so loop 3
						// and round 5 give "3_5". The potion type is the logged value.
						Singleton<GameManager>.Instance.googleAnalytics.LogEvent("TOWER_GATES","HEAL",(string)mTowerGatesConfig["loop"]+"_"+(string)mTowerGatesConfig["round"],_potionType);
				
					}
					else if(isOK)
					{
						if((int)result["code"] == 500)
						{
							Singleton<GameManager>.Instance.WaitForConnection(null);
						}
						else
						{
							Singleton<MenuManager>.Instance.UnlockMenu();	

							// Each field is copied only if the reply contains it, so counts
							// missing from a failed heal keep their current local values.
							if(result.Has("tower_gates_config"))
								mTowerGatesConfig = result["tower_gates_config"];		

							if(result.Has("small_potion"))
								Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = result["small_potion"].AsInt();
							
							if(result.Has("big_potion"))
								Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = result["big_potion"].AsInt();	

							if(result.Has("revive_potion"))
								Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = result["revive_potion"].AsInt();	

							if(AfterHealCallback!=null)
								AfterHealCallback(false);
						}
					}
				});
		}
		/// <summary>
		/// Reads "ID" from mTowerGatesConfig to build the request, so the config must already be
		/// loaded. The callback runs on code 200, after the new config is stored, and on other
		/// codes when CheckGameState returns true. It is not called on a transport failure.
		/// </summary>
		public void AbortTowerGates(Callback cbk)
		{
			Singleton<MenuManager>.Instance.LockMenu ();
			// Any open popup is hidden before the request is sent.
			Singleton<MenuManager>.Instance.HidePopup (null, false);

			Bundle towerGatesBundle = Bundle.CreateObject ();
			towerGatesBundle ["event_id"] = mTowerGatesConfig["ID"];
			towerGatesBundle ["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_abort", towerGatesBundle)
				.Catch((ex) => 
					{
						CotcException exception = (CotcException) ex;
						Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

						Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Abort Tower Gates", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

					})
				.Done((result) => 
					{
					
						bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

						if((int)result["code"] == 200)
						{
							mTowerGatesConfig = result["tower_gates_config"];
							
							if(cbk != null)
								cbk();																		
						}
						else if(isOK)
						{
							if(cbk != null)
								cbk();	
						}
					});
		}
		
		/// <summary>
		/// Queues reloads in order: asset bundles, achievements, user config, then inbox,
		/// mercenaries and weapons when refreshInbox is true, and finally a ping. The whole queue
		/// runs before any navigation happens. On a failed queue this method does nothing further.
		/// </summary>
		public void ClosePopupToNewLoopOrHome(bool newLoop,bool refreshInbox)
		{
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<ResourceManager>.Instance.CheckAssetBundles));
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<PersistentDatasManager>.Instance.loadUserAchievements));
			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<PersistentDatasManager>.Instance.loadUserConfig));

			if (refreshInbox) 
			{
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<PersistentDatasManager>.Instance.loadUserInbox));
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<PersistentDatasManager>.Instance.loadUserMercenaries));	
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<PersistentDatasManager>.Instance.loadUserWeapons));	
			}

			Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue (new Callback_load (Singleton<CotCManager>.Instance.DoPing));
			Singleton<ResourceManager>.Instance.StartLoadFunctionQueue (new Callback_OperationDone (delegate(bool isSuccess) {
				
				if (isSuccess) {
					Singleton<MenuManager>.Instance.HidePopup (null, true, null);

					if (newLoop) {
						// If TowerGatesMain is already the current menu, it is re-initialised in
						// place instead of being shown again.
						if (Singleton<MenuManager>.Instance.CurrentMenu.nameID == typeof(TowerGatesMain).Name)
							((TowerGatesMain)Singleton<MenuManager>.Instance.CurrentMenu).Init ();
						else
							Singleton<MenuManager>.Instance.ShowMenu (typeof(TowerGatesMain).Name);
					} else {

						// The board name comes from the event ID: an ID of 7 gives
						// "tower_gates_7".
						LeaderboardMenu.eventID = (int)Singleton<TowerGatesManager>.Instance.mTowerGatesConfig ["ID"];
						LeaderboardMenu.eventType = "tower_gates";
						LeaderboardMenu.boardName = "tower_gates_" + LeaderboardMenu.eventID;
						Singleton<MenuManager>.Instance.ShowMenu (typeof(LeaderboardMenu).Name);
					}
				}
			}));
		}

		/// <summary>
		/// On code 200 this stores the config, refreshes leaderboard values when a score is
		/// present, opens the ended popup when the new state is ENDED (4), and passes the config to
		/// the callback. Other codes, when CheckGameState returns true, go to WaitForConnection
		/// with a delegate that calls TakeRewards again with the same callback.
		/// </summary>
		public void TakeRewards(Action<Bundle> cbk = null)
		{

			Singleton<MenuManager>.Instance.LockMenu ();
			Bundle towerGatesRewardsParam = Bundle.CreateObject ();
			towerGatesRewardsParam ["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_takeReward", towerGatesRewardsParam)
				.Catch((ex) => 
					{
						CotcException exception = (CotcException)ex;
						Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

						Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Tower Gates", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
					})
				.Done((result) => 
					{
					
						bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

						if((int)result["code"] == 200)
						{
							mTowerGatesConfig = result["tower_gates_config"];
							
							if(result.Has("userScore") && result["userScore"].Has("score"))
							{
								LeaderboardMenu.currentRank = result["userScore"]["rank"].AsInt();
								LeaderboardMenu.currentTier = result["tier"].AsInt();
								LeaderboardMenu.nbFriendsInTop = result["friendsInTop"].AsInt();
								LeaderboardMenu.currentScore = result["userScore"]["score"].AsLong();
							}
							
							// Compares the new config's "state" with ENDED, which is 4.
							if(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.ENDED)
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupTowerGatesEnded).Name, true);
							}

							if(cbk != null)
								cbk(mTowerGatesConfig);			
						}
						else if(isOK)
						{
							Singleton<GameManager>.Instance.WaitForConnection(delegate(){ TakeRewards(cbk);}); 
						}					
					});
		}

		/// <summary>
		/// Clears mTowerGatesEndedRewards and then stores the whole reply in it. Code 200 reports
		/// true. When CheckGameState returns true, 505 also reports true and any other code reports
		/// false. If it returns false, the callback is not called.
		/// </summary>
		public void CheckEndedRewards(Callback_OperationDone cbk)
		{
			Bundle towerGatesEndedRewardsParam = Bundle.CreateObject ();
			towerGatesEndedRewardsParam ["eventType"] = "tower_gates";
			towerGatesEndedRewardsParam ["token"] = Singleton<AntiCheatManager>.Instance.token;
			mTowerGatesEndedRewards = null;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("takeRewardsEventEnded", towerGatesEndedRewardsParam)
				.Catch((ex) =>
				{
					CotcException exception = (CotcException)ex;
					Utility.LogError ("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection (delegate {
						Singleton<MenuManager>.Instance.ShowPopup (typeof(Support).Name, false);
					});

					Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Rewards TG End", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

				})
				.Done((result) =>
				{
					mTowerGatesEndedRewards = null;
					mTowerGatesEndedRewards = result;
					// CheckGameState and the branches below read the same code, once from result
					// and once from the stored field, which hold the same bundle.
					bool isOK = Singleton<GameManager>.Instance.CheckGameState ((int)result ["code"]);
					if ((int)mTowerGatesEndedRewards ["code"] == 200)
					{
						if (cbk != null)
							cbk (true);
					}
					else if (isOK)
					{
						if((int)mTowerGatesEndedRewards["code"] == 505)
						{
							if(cbk!=null)
								cbk(true);
						}
						else if (cbk != null)
							cbk (false);
						// The server "msg" is logged for every non-200 code that reaches this
						// branch, 505 included, after the callback has run.
						Utility.LogError(mTowerGatesEndedRewards ["msg"].AsString());
					}				
				});

		}

		
		/// <summary>
		/// The take flag is sent to the server and also used as refreshInbox when this method
		/// closes the popup itself. With no callback on code 200, ClosePopupToNewLoopOrHome starts
		/// a new loop when the new state is CREATED (2) and goes to the leaderboard otherwise. With
		/// a callback, the raw reply goes to it instead.
		/// </summary>
		public void TakeRewardsCompleted(bool take,Action<Bundle> cbk = null)
		{
			Singleton<MenuManager>.Instance.LockMenu ();
			Bundle towerGatesRewardsParam = Bundle.CreateObject ();
			towerGatesRewardsParam ["token"] = Singleton<AntiCheatManager>.Instance.token;
			towerGatesRewardsParam ["take"] = take;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("towerGates_takeRewardCompleted", towerGatesRewardsParam)
				.Catch((ex) => 
				       {
							CotcException exception = (CotcException)ex;
							Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
							Singleton<GameManager>.Instance.WaitForConnection(delegate{ Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false); });

					         Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Completed TG Loop", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
					})
				.Done((result) => 
				       {
					
							bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);

							if((int)result["code"] == 200)
							{
								mTowerGatesConfig = result["tower_gates_config"];
								
								// The lost-life date is read only when "life" is present, and both
								// values are assumed to come together.
								if(result.Has("life"))
								{
									Singleton<PersistentDatasManager>.Instance.mUserConfig.life = result["life"].AsInt();
									Singleton<CastleBattleManager>.Instance.mLostLifeTimer = result["lostLifeDate"].AsLong();
								}

								if(cbk == null)
									ClosePopupToNewLoopOrHome(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.CREATED,take); 
								else
									cbk(result);	
							}
							else if((int)result["code"] == 504)
							{
								mTowerGatesConfig = result["tower_gates_config"];

								// The first delegate goes to the home menu. The second creates a
								// new Tower Gates run and then closes the popup. Navigation is
								// based on the resulting state whether or not creation succeeded.
								Singleton<NavigationManager>.Instance.ShowPopupLife (delegate(){
									Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
								},delegate(){
									CreateTowerGates(delegate(bool isSuccess) {
										ClosePopupToNewLoopOrHome(Singleton<TowerGatesManager>.Instance.mTowerGatesConfig["state"] == (int)TowerGatesManager.eTOWER_GATES_STATE.CREATED,take);
									});
								});
							}
							else if((int)result["code"] == 602)
							{
								PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
								popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_Title");
								popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/TowerGates_NoBattle_Body");
								popupScript.buttonRight.gameObject.SetActive(false);
								popupScript.buttonLeft.gameObject.SetActive(true);
								popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
								popupScript.SetCallbackLeft(delegate(){
									Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
								});
								popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
								popupScript.SetCallbackClose(delegate(){
									Singleton<MenuManager>.Instance.HidePopup(popupScript,false);
								});
								popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
								Singleton<MenuManager>.Instance.ShowPopup(popupScript, true);
							}
							else if(isOK)
							{
								// The retry passes a null callback, so a retried call always ends
								// in ClosePopupToNewLoopOrHome instead of the caller's callback.
								Singleton<GameManager>.Instance.WaitForConnection(delegate(){ TakeRewardsCompleted(take,null);}); 
							}
							
						});
		}

		
		/// <summary>
		/// Reads a game-wide key, not a batch, so no token or reply code is involved. The stored
		/// value is a JSON string, which SetRewardsConfiguration parses into mTowerGatesTierRewards
		/// before the callback reports true.
		/// </summary>
		public void LoadTowerGatesTierRewards(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue (CotCGameKeysStorage.TOWER_GATES_REWARDS)
				.Catch((ex) =>
					       {
						CotcException exception = (CotcException)ex;
						Utility.LogError("Failed to get game key value: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");

						if(cbk!=null)
							cbk(false);
					})
				.Done((result) => 
					      {
						SetRewardsConfiguration((string)result["result"][CotCGameKeysStorage.TOWER_GATES_REWARDS]);		
						if(cbk!=null)
							cbk(true);
					});
		}

		public void SetRewardsConfiguration(string _json)
		{
			// The JSON text is expected to be an array of reward bundles.
			mTowerGatesTierRewards = Bundle.FromJson(_json).AsArray();
		}
		public void SetSpecificDrop(string _json)
		{
			// Parses in the same way as SetRewardsConfiguration but fills the specific-drop list.
			mTowerGatesSpecificDrop = Bundle.FromJson(_json).AsArray();
		}

		/// <summary>
		/// Clears the ally list before asking for a new one. On code 200 it stores the "allies"
		/// array and reports true. Other codes, when CheckGameState returns true, and transport
		/// failures start WaitForConnection and report false.
		/// </summary>
		public void LoadAlliesRandomList(Callback_OperationDone cbk = null)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			mTowerGatesRandomAllies = null;

			Bundle param = Bundle.CreateObject();
			param["token"] = Singleton<AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run("towerGates_getAlliesRandomList", param)
				.Catch((ex) => 
				       {
					CotcException exception = (CotcException) ex;
					Utility.LogError("Failed to select Tower Gates friend: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection(null);
					if(cbk!=null)
						cbk(false);
				})
				.Done((result) => 
				      {
					Singleton<MenuManager>.Instance.UnlockMenu();
					bool isOK = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
					
					if((int)result["code"] == 200)
					{
						mTowerGatesRandomAllies = result["allies"].AsArray();

						if(cbk!=null)
							cbk(true);
					}
					else if(isOK)
					{	
						Singleton<GameManager>.Instance.WaitForConnection(null);

					
						if(cbk!=null)
							cbk(false);

					}						
				});
		}
	}
}
