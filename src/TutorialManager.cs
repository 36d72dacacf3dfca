/*
 * Tracks a player's progress through a fixed first-run tutorial and resumes it at the stored step.
 * The step number lives in PlayerPrefs. When SetStep is asked to synch, it is also written to the
 * player's CotC properties. ContinueTutorial reads the step back and branches to the menu, scene
 * or quest action for it. The quest step chains a load queue into OnQuestCreated, which starts a
 * quest and later hands off to WaitSpeedQuest, and that coroutine advances the step and calls
 * ContinueTutorial again. A separate instance list of contextual tutorial names is loaded from and
 * saved to the player's CotC storage.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using I2.Loc;
using CotcSdk;

namespace BraneBex
{
	class TutorialManager : Singleton<TutorialManager>
	{
		/// <summary>
		/// One key name serves both stores: the PlayerPrefs int and the CotC gamer property.
		/// </summary>
		public const string stepKey = "tuto_step";

		/// <summary>
		/// Steps are stored as ints, so these numbers must stay stable. Their order also matters,
		/// because OnApplicationPause compares steps with less-than.
		/// </summary>
		public enum eTUTO_STEP
		{
			FIRST_TUTO_INIT 		= 0,
			SHOW_DEFEAT_BIG_FIGHT 	= 1,
			SHOW_PICK_STARTER 		= 2,
			SHOW_TEAM 				= 3,
			SHOW_PREMIUM_RECRUIT	= 4,
			SHOW_ANIM_TIRAGE 		= 5,
			SHOW_TEAM_BUTTON 		= 6,
			SHOW_POPUP_SEEK_CROWN	= 7,
			FIRST_FIGHT_WON 		= 8,
			SHOW_FIRST_FIGHT_RESULT = 9,
			SHOW_FAST_FORWARD_QUEST_2= 10,
			BACK_FROM_REPLAY 		= 11,
			LAST_STEP 				= 12,
			TUTO_ENDED 				= 13,
			// Names other code uses for the same steps (aliases: no new stored value).
			GIVE_MINIS = SHOW_PICK_STARTER, BUY_MENU_PAGE = SHOW_PREMIUM_RECRUIT, GOTO_SHOP = SHOW_PREMIUM_RECRUIT, GET_FIRST_RECRUIT = SHOW_ANIM_TIRAGE,
			INTRODUCTION_DONE = SHOW_TEAM_BUTTON, LAUNCH_QUEST_1 = SHOW_POPUP_SEEK_CROWN, Quest_FIRST_QUEST = FIRST_FIGHT_WON,
			SHOW_DIAGONALE_FAST_FORWARD = SHOW_FAST_FORWARD_QUEST_2, SHOW_QUEST_POPUP_NORMAL = LAST_STEP,
			/// <summary>
			/// Every alias here equals 13, so storing any of them reads back as TUTO_ENDED, and
			/// ContinueTutorial then takes its default branch.
			/// </summary>
			END_TUTO = TUTO_ENDED, TUTO_STEP_13 = TUTO_ENDED, AUTO_PLAY = TUTO_ENDED, DISCOVERY_QUEST_MODES_STEP = TUTO_ENDED, ENERGY_QUEST_RESULT = TUTO_ENDED, PERSONALIZE_TEAM = TUTO_ENDED,
			CREATION_TEAM_3 = TUTO_ENDED, Captain_character = TUTO_ENDED, pet_temple_conversion = TUTO_ENDED, TutorialShopSpecials = TUTO_ENDED, BADGE = TUTO_ENDED
		}

		/// <summary>
		/// Stays null until SetContextualTutoSeen(Bundle) parses the server list, so
		/// LoadContextualTutosSeen has to complete before HaveSeenContextualTuto or the string
		/// overload is used.
		/// </summary>
		private List<string> contextualTutosSeen = null;

		/// <summary>
		/// Static cache filled by LoadBigFight; once set, later LoadBigFight calls skip the request
		/// and run their callback at once.
		/// </summary>
		public static QuestManager.ActualQuest firstBigFightDescription = null;

		/// <summary>
		/// The device copy is written and saved first, so the step persists even when the server
		/// write fails, and that failure is only logged. With synch false, only PlayerPrefs
		/// changes.
		/// </summary>
		public static void SetStep ( eTUTO_STEP step, bool synch = true )
		{
			PlayerPrefs.SetInt( stepKey, (int)step );
			PlayerPrefs.Save();

			if ( synch )
			{
				CotCManager.Instance.Gamer.Properties.SetKey( stepKey, (Bundle)((int) step ) )
					.Catch( ( ex ) =>
				{
					CotcSdk.CotcException exception = (CotcSdk.CotcException) ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				} )
					.Done();

				// Only a synched TUTO_ENDED posts the "tutorial" transaction with value 1 and logs
				// the end event.
				if ( step == eTUTO_STEP.TUTO_ENDED )
				{
					CotCManager.Instance.Gamer.Transactions.Post( Bundle.CreateObject( "tutorial", new Bundle( 1 ) ) )
						.Done( ( result ) =>
					{
						
					});
					GameManager.Instance.googleAnalytics.LogEvent ("TUTORIAL", "DOING", "ENDED", 1);
				}
			}
		}

		public static eTUTO_STEP GetStep ()
		{
			// A fresh install with no stored key yields FIRST_TUTO_INIT (0).
			eTUTO_STEP _tuto_step = (eTUTO_STEP)PlayerPrefs.GetInt( stepKey, (int)eTUTO_STEP.FIRST_TUTO_INIT );

			return _tuto_step;
		}

		public static void LoadNextAB()
		{
			ResourceManager.Instance.loadNextAssetBundles( OnLoadNextAB );
		}

		/// <summary>
		/// Each failure calls LoadNextAB again, so loading repeats until loadNextAssetBundles
		/// reports success; there is no retry count.
		/// </summary>
		static void OnLoadNextAB( bool success )
		{
			if ( success == false )
			{
				LoadNextAB();
			}
		}

		/// <summary>
		/// Fetches the first big fight description from game storage only when it is not cached,
		/// locking the menu first, then runs cbk. If the request fails or the value does not parse,
		/// cbk is not called and WaitForConnection is called instead.
		/// </summary>
		static void LoadBigFight( Callback cbk )
		{
			if ( firstBigFightDescription == null )
			{
				MenuManager.Instance.LockMenu();
				CotCManager.Instance.Cloud.Game.GameVfs.GetValue( CotCGameKeysStorage.FIRST_BIG_FIGHT )
					.Catch( ( ex ) =>
				{
					GameManager.Instance.WaitForConnection();
					CotcSdk.CotcException exception = (CotcSdk.CotcException) ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				} )
					.Done( ( result ) =>
					{
						try
						{
							// The bundle load starts before parsing, so it is already under way
							// even if the parse below throws.
							TutorialManager.LoadNextAB();
							// The stored value is a JSON string under result and then the key.
							// LitJson maps it to ActualQuest, and it is cached before cbk runs.
							String _result = (String) result["result"][ CotCGameKeysStorage.FIRST_BIG_FIGHT ];
							TutorialManager.firstBigFightDescription = LitJson.JsonMapper.ToObject<QuestManager.ActualQuest>( _result );

							cbk();
						}
						catch ( Exception e )
						{
							GameManager.Instance.WaitForConnection();
							Utility.LogError("Error :" + e.Message);
							Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " First Big Fight",
																				  "Parse Error ",
																				  e.Message);
						}
					} );
			}
			else
			{
				cbk();
			}
		}

		/// <summary>
		/// Dispatches on the stored step and returns false only when no case matches: TUTO_ENDED or
		/// any stored int outside 0–12.
		/// </summary>
		public static bool ContinueTutorial ()
		{
			eTUTO_STEP _tuto_step = (eTUTO_STEP)PlayerPrefs.GetInt( stepKey, (int)eTUTO_STEP.FIRST_TUTO_INIT );
			bool _success = true;

			switch ( _tuto_step )
			{
				case eTUTO_STEP.FIRST_TUTO_INIT : 
					GameManager.Instance.googleAnalytics.LogEvent ("TUTORIAL", "DOING", "START", 1);
				LoadBigFight(
					() =>
					{
						MenuManager.Instance.ShowMenu( typeof(Page_02_Pick_Starter).Name, null );
					}
				);
				break;
				
				case eTUTO_STEP.SHOW_DEFEAT_BIG_FIGHT : 
					// The big fight is loaded first, then Page_FIGHT, with a callback that fetches
					// FightMenu2 and shows the tutorial fight.
					LoadBigFight(
						() =>
						{
							TutorialManager.Instance.StartCoroutine( MenuManager.Instance.LoadSceneAndShowMenu( "Page_FIGHT", 
							                                                                                       () =>
							                                                                                       {
								((FightMenu2)MenuManager.Instance.GetMenu( typeof(FightMenu2).Name )).ShowTutoFight();
							}
							                                                                                     ) );
						}
					);
				break;
				
				case eTUTO_STEP.SHOW_PICK_STARTER :
					MenuManager.Instance.ShowMenu( typeof(Page_02_Pick_Starter).Name, null );
				break;
				
				case eTUTO_STEP.SHOW_TEAM :
					MenuManager.Instance.ShowMenu( MenuManager.TEAMS_MENU, null );
				break;
				
				case eTUTO_STEP.SHOW_PREMIUM_RECRUIT :
					MenuManager.Instance.ShowMenu( MenuManager.BUY_MENU, null );
				break;
				
				// The recruit-animation step reopens the same buy menu as the premium recruit
				// step.
				case eTUTO_STEP.SHOW_ANIM_TIRAGE :
					MenuManager.Instance.ShowMenu( MenuManager.BUY_MENU, null );
				break;
				
				case eTUTO_STEP.SHOW_TEAM_BUTTON :
					MenuManager.Instance.ShowMenu( typeof(CharBoxMenu).Name, null );
				break;

				case eTUTO_STEP.SHOW_POPUP_SEEK_CROWN :
					// Four load functions are queued, and the queue starts with OnQuestCreated as
					// its completion callback, which receives the success flag.
					ResourceManager.Instance.AddLoadFunctionToQueue( PersistentDatasManager.Instance.loadUserMercenaries );
					ResourceManager.Instance.AddLoadFunctionToQueue( PersistentDatasManager.Instance.loadUserTeams );
					ResourceManager.Instance.AddLoadFunctionToQueue( QuestManager.Instance.CreateQuest );
					ResourceManager.Instance.AddLoadFunctionToQueue( CotCManager.Instance.DoPing );
					
					ResourceManager.Instance.StartLoadFunctionQueue( OnQuestCreated );
				break;
				
				case eTUTO_STEP.FIRST_FIGHT_WON :
					TutorialManager.Instance.StartCoroutine( MenuManager.Instance.LoadSceneAndShowMenu( "Page_FIGHT", 
					                                                                                       () =>
					                                                                                       {
						// Count-1 picks the last questDescription entry; with 3 entries it shows
						// fight index 2.
						QuestManager.Instance.SetChapterQuest( 0, 0);
						((FightMenu2)MenuManager.Instance.GetMenu( typeof(FightMenu2).Name )).ShowQuestFight( QuestManager.Instance.mActualQuest.questDescription.Count-1 );
					}
					                                                                                     ) );
				break;
				
				case eTUTO_STEP.SHOW_FIRST_FIGHT_RESULT :
					// The result steps reselect the quest just fought, (0,0) here and (0,1) for
					// BACK_FROM_REPLAY, and invalidate it.
					QuestManager.Instance.SetChapterQuest( 0, 0);
					QuestManager.Instance.InvalidateQuest();
				break;

				case eTUTO_STEP.SHOW_FAST_FORWARD_QUEST_2 :
					// The evaluation popup is turned off before navigating to quest (0,1);
					// LAST_STEP does the same for quest (0,2).
					GameManager.Instance.willShowPopupEval = false;
					QuestManager.Instance.SetChapterQuest( 0, 1);
					QuestManager.Instance.NaviguateToQuestFightScreen();
				break;
				
				case eTUTO_STEP.BACK_FROM_REPLAY :
					QuestManager.Instance.SetChapterQuest( 0, 1);
					QuestManager.Instance.InvalidateQuest();
				break;
				
				case eTUTO_STEP.LAST_STEP :
					GameManager.Instance.willShowPopupEval = false;
					QuestManager.Instance.SetChapterQuest( 0, 2);
					QuestManager.Instance.NaviguateToQuestFightScreen();
				break;

				default :
					_success = false;
				break;
			}

			return _success;
		}

		/// <summary>
		/// Runs in two phases, polling once per frame. First it waits until quest (0,0) reports
		/// STARTED and calls SpeedQuest once. Then it waits until realEndTime is at or before
		/// mServerTime; with realEndTime 1000 and server time 998 it keeps looping, and at 1000 it
		/// exits. Finally it stores FIRST_FIGHT_WON with synch and resumes the tutorial, which
		/// loads Page_FIGHT.
		/// </summary>
		static System.Collections.IEnumerator WaitSpeedQuest ()
		{
			bool wait				= false;
			bool haveSpeedQuest		= false;

			while ( haveSpeedQuest == false )
			{
				if ( QuestManager.Instance.GetQuestState(0,0) == QuestManager.eQuestState.STARTED )
				{
					haveSpeedQuest = true;
					QuestManager.Instance.SpeedQuest();
				}

				yield return null;
			}

			while ( wait == false )
			{
				wait = QuestManager.Instance.mActualQuest.realEndTime <= GameManager.Instance.mServerTime ? true : false;

				yield return null;
			}

			SetStep( eTUTO_STEP.FIRST_FIGHT_WON, true );
			ContinueTutorial();
		}

		/// <summary>
		/// On success it selects chapter 0, quest 0 with team 0, starts the quest and shows a popup
		/// with a single right button. WaitSpeedQuest starts only when that button is pressed,
		/// hosted on QuestManager's coroutines. On failure it only logs.
		/// </summary>
		static void OnQuestCreated( bool success )
		{
			if ( success == true )
			{
				QuestManager.Instance.SetChapterQuest( 0, 0);
				int teamId = 0;
				QuestManager.Instance.teamId = teamId;
				QuestManager.Instance.StartQuest();

				PopupGeneral popupGeneral = (PopupGeneral) MenuManager.Instance.GetMenu( MenuManager.POPUP_GENERAL );
				popupGeneral.title.text				= LocalizationManager.GetTermTranslation("Tutorial/StartQuestWithNewTeam_Title");
				popupGeneral.content.text 			= LocalizationManager.GetTermTranslation("Tutorial/StartQuestWithNewTeam_Body");
				popupGeneral.buttonRight.gameObject.SetActive( true );
				popupGeneral.buttonLeft.gameObject.SetActive( false );
				popupGeneral.closeButton.gameObject.SetActive( false );
				popupGeneral.textButtonRight.text		= LocalizationManager.GetTermTranslation("UI/BTN_OK");

				popupGeneral.SetCallbackRight(() =>
				{
					QuestManager.Instance.StartCoroutine( WaitSpeedQuest() );
				} );

				MenuManager.Instance.ShowPopup( popupGeneral );
			}
			else
			{
				Utility.LogError("Error");
			}
		}

		/// <summary>
		/// The header and footer are always switched; the current menu is switched only when one
		/// exists. ActiveAllButtons mirrors this.
		/// </summary>
		public static void InactiveAllButtons ()
		{
			if ( MenuManager.Instance.CurrentMenu != null )
			{
				MenuManager.Instance.CurrentMenu.InactiveButtons();
			}


			Header header = (Header) MenuManager.Instance.GetMenu ( MenuManager.HEADER);
			header.InactiveButtons();

			Footer footer = (Footer) MenuManager.Instance.GetMenu ( MenuManager.FOOTER);
			footer.InactiveButtons();
		}

		public static void ActiveAllButtons ()
		{
			if ( MenuManager.Instance.CurrentMenu != null )
			{
				MenuManager.Instance.CurrentMenu.ActiveButtons();
			}

			Header header = (Header) MenuManager.Instance.GetMenu ( MenuManager.HEADER);
			header.ActiveButtons();

			Footer footer = (Footer) MenuManager.Instance.GetMenu ( MenuManager.FOOTER);
			footer.ActiveButtons();
		}

		/// <summary>
		/// The popup is shown only when daily login data exists and both its ids are nonzero;
		/// isSuccess is not read.
		/// </summary>
		static void ShowDailyLogin( bool isSuccess )
		{
			if ( EventManager.Instance.mDailyLogin != null
			    && EventManager.Instance.mDailyLogin["daily_login_id"] != 0
			    && EventManager.Instance.mDailyLogin["day_id"] != 0)
			{
				MenuManager.Instance.ShowPopup (typeof(PopupDailyLogin).Name);
			}
		}

		/// <summary>
		/// cbk, which may be null, receives false when the request fails, otherwise the parse
		/// result of SetContextualTutoSeen.
		/// </summary>
		public void LoadContextualTutosSeen ( Callback_OperationDone cbk )
		{
			CotCManager.Instance.Gamer.GamerVfs.GetValue( CotCUserKeysStorage.CONTEXTUAL_TUTOS_SEEN )
				.Catch( ( ex ) =>
				{
					CotcSdk.CotcException exception = (CotcSdk.CotcException) ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					if ( cbk != null )
					{
						cbk( false );
					}
				} )
				.Done(
				( result) =>
				{
					// Clearing first means a failed parse leaves the list null rather than holding
					// the previous contents.
					if ( contextualTutosSeen != null )
					{
						contextualTutosSeen = null;
					}

					bool success = false;
					success = SetContextualTutoSeen( result["result"][CotCUserKeysStorage.CONTEXTUAL_TUTOS_SEEN] );
					if ( cbk != null )
					{
						cbk( success );
					}
				}
				);
		}

		/// <summary>
		/// Converts the Bundle to JSON and maps it to a string list. It returns false on a parse
		/// error and leaves the field unchanged.
		/// </summary>
		public bool SetContextualTutoSeen ( Bundle _tutoSeen )
		{
			try
			{
				contextualTutosSeen = LitJson.JsonMapper.ToObject<List<string>>( _tutoSeen.ToJson() );
			}
			catch( Exception e )
			{
				GameManager.Instance.WaitForConnection();
				Utility.LogError("Error :" + e.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException( CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name + " Contextual Tutos Seen",
																	  "Parse Error " + e.Message,
																	  e.StackTrace );
				return false;
			}

			return true;
		}

		public bool HaveSeenContextualTuto ( string name )
		{
			return contextualTutosSeen.Contains( name );
		}

		/// <summary>
		/// Duplicates are ignored, so nothing is uploaded for them. A new name is added locally,
		/// then the whole list is rebuilt as an array and written over the server value. The local
		/// list keeps the name even if the upload fails.
		/// </summary>
		public void SetContextualTutoSeen ( string name )
		{
			if ( HaveSeenContextualTuto( name ) == false )
			{
				contextualTutosSeen.Add( name );
				Bundle bundle = Bundle.CreateArray();
				foreach(string _s in contextualTutosSeen)
				{
					bundle.Add( _s );
				}
				CotCManager.Instance.Gamer.GamerVfs.SetValue( CotCUserKeysStorage.CONTEXTUAL_TUTOS_SEEN, bundle )
					.Catch( ( ex ) =>
				       {
						CotcSdk.CotcException exception = (CotcSdk.CotcException) ex;
						Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					} )
						.Done();
			}
		}

		/// <summary>
		/// Unity calls this on pause and resume. It logs only while the step is below TUTO_ENDED,
		/// labelled with the step name, for example STEP_SHOW_TEAM.
		/// </summary>
		private void OnApplicationPause(bool isPaused)
		{
			eTUTO_STEP _tuto_step = (eTUTO_STEP)PlayerPrefs.GetInt( stepKey, (int)eTUTO_STEP.FIRST_TUTO_INIT );

			if (_tuto_step < TutorialManager.eTUTO_STEP.TUTO_ENDED) {
				if (isPaused) {
					GameManager.Instance.googleAnalytics.LogEvent ("TUTORIAL", "PAUSE", "STEP_"+_tuto_step, 1);
				} else {
					GameManager.Instance.googleAnalytics.LogEvent ("TUTORIAL", "UNPAUSE", "STEP_"+_tuto_step, 1);
				}
			}
		}
	}
}
