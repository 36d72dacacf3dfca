/*
 * Runs the client side of the castle battle mode. Most public methods either run one server batch
 * through the CotcSdk gamer or read one cloud key, then parse the reply into the shared fields
 * mCastleBattleConfig, mCastleBattleFight, mLostLifeTimer and the reward lists, and drive menus
 * and popups through other singletons. Each batch reply carries a numeric "code" that is compared
 * with Enumerators.ServerErrorCode to pick a branch, and GameManager.CheckGameState decides
 * whether an unmatched code counts as a failure. The usual sequence is CreateCastleBattle (or the
 * WaitOpponent polling loop when opponents are lacking), then StartCastleBattleFight, then
 * TakeRewards. TakeRewards ends in ClosePopupToBattle, which checks the new score against the tier
 * rewards loaded earlier. Local notifications are scheduled when the app loses focus or quits, and
 * cancelled when it regains focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using Area730;
using Area730.Notifications;
using Area730.Notifications.IOS;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using CotcSdk;

namespace BraneBex
{
	/// <summary>
	/// Some code here writes through Singleton&lt;CastleBattleManager&gt;.Instance instead of this,
	/// so the component must be that singleton instance for teamId, opponentId and the fight state
	/// to stay consistent.
	/// </summary>
	public class CastleBattleManager : Singleton<CastleBattleManager>
	{
		#region encapsulate Class

		/// <summary>
		/// A weapon carried by one opponent character. LitJson fills it by matching property names
		/// to JSON keys, so renaming a property breaks parsing of that key.
		/// </summary>
		public class CastleBattleOpponentWeapon
		{
			/// <summary>
			/// JsonMapper.ToObject needs a public parameterless constructor to create the instance
			/// before it assigns properties. The same applies to every nested class below.
			/// </summary>
			public CastleBattleOpponentWeapon ()
			{
			}

			public int weaponID { get; set; }

			public int HP { get; set; }

			public int ATK { get; set; }

			public int procRate { get; set; }
		}

		/// <summary>
		/// One fighter in an opposing team's pool, with its stats and an optional weapon object.
		/// </summary>
		public class CastleBattleOpponent
		{
			public CastleBattleOpponent ()
			{
			}

			public int ID { get; set; }

			public int characterID { get; set; }

			public int HP { get; set; }

			public int ATK { get; set; }

			public int SPD { get; set; }

			public int level { get; set; }

			public bool isLeader { get; set; }

			public CastleBattleOpponentWeapon weapon { get; set;}
		}

		/// <summary>
		/// An opposing team listed in the battle config. The flags record this player's history
		/// against it, and the points fields hold the castle battle points tied to the team.
		/// </summary>
		public class CastleBattleTeam
		{
			public CastleBattleTeam ()
			{
			}

			public int level { get; set; }

			public string playerName { get; set; }

			public bool isDefeated { get; set; }

			public bool haveLostAgainst { get; set; }

			public bool haveFightAgainst { get; set; }

			/// <summary>
			/// The snake_case name must match the server's JSON key exactly.
			/// </summary>
			public List <CastleBattleOpponent> pool_opponents { get; set; }

			public int current_cb_points { get; set; }

			public int cb_points { get; set; }

			public string customId { get; set; }
		}

		/// <summary>
		/// The whole state of the current castle battle. It is replaced, never patched, each time
		/// SetCastleBattleConfig, CreateCastleBattle, WaitOpponent or ForceRefresh parses a new
		/// copy.
		/// </summary>
		public class CastleBattleConfig
		{
			public CastleBattleConfig ()
			{
			}

			public int ID { get; set; }

			public int consecutiveWin { get; set; }

			public int consecutiveWinWithSameTeam { get; set; }

			/// <summary>
			/// SetCastleBattleConfig copies this into the manager's own teamId.
			/// </summary>
			public int teamId { get; set; }

			// Test multiplier
			public int consecutiveWinChain { get; set; }

			public int consecutiveWinSerie { get; set; }

			public long consecutiveWinChainStartTime { get; set; }

			public long consecutiveWinSerieStartTime { get; set; }

			public int winStreakCountFightWin { get; set; }
			// end Test multiplier

			public List <CastleBattleTeam> teams { get; set; }

			public long endTime { get; set; }

			/// <summary>
			/// StartCastleBattleFight logs a "RETRY" analytics event when this is nonzero and a
			/// "START" event when it is zero.
			/// </summary>
			public int revengeFightActivateAgainst { get; set; }

			public long winStreakStartTime { get; set; }

			public bool isInvalid { get; set; }

			/// <summary>
			/// CreateCastleBattle compares currentLoop and consecutiveWin between the old and new
			/// config to decide whether to delete the stored "pvp_map" key.
			/// </summary>
			public int currentLoop { get; set; }

			public float currentLoopMultiplier { get; set; }
		}

		/// <summary>
		/// A resolved fight as sent by the server: the characters, the passive skills, a preemptive
		/// phase of attacks, the turn-by-turn principal phase and the final enemy state.
		/// </summary>
		public class CastleBattleFightDescription
		{
			public CastleBattleFightDescription ()
			{
			}

			public int nbTurns { get; set; }

			public List <QuestManager.ActualSubQuestCharacters> characters { get; set;}

			public List <QuestManager.FightDescriptionSkillsPassive> skillsPassive { get; set;}

			public List <QuestManager.ActualSubQuestAttack> preemptivePhase { get; set;}

			public List <QuestManager.FightTurnDescription> principalPhase { get; set;}

			public List <QuestManager.ActualSubQuestCharacters> resultEnemies { get; set;}
		}

		/// <summary>
		/// One reward row. Its fields are named after the JSON keys, so reward amounts can be read
		/// or written by key name through the indexer.
		/// </summary>
		public class CastleBattleFightRewards
		{
			public CastleBattleFightRewards ()
			{
			}

			/// <summary>
			/// Reads or writes a property by name through reflection; for example, rewards["gold"]
			/// returns the gold int boxed as an object. An unknown name makes GetProperty return
			/// null, so the access throws NullReferenceException. SetValue throws ArgumentException
			/// unless the value matches the property's exact type, so "gold" needs an int, not a
			/// long.
			/// </summary>
			public object this [string propertyName] {
				get { 
					return this.GetType ().GetProperty (propertyName).GetValue (this, null);
				}
				set { 
					this.GetType().GetProperty(propertyName).SetValue(this, value, null);
				}
			}

			public int cb_reward_id { get; set; }

			public string category { get; set; }

			public string name { get; set; }

			public string requirement { get; set; }

			public float parameter { get; set; }

			public long cb_points { get; set; }

			public int gold { get; set; }

			public int revive_potion { get; set; }

			public int small_potion { get; set; }

			public int big_potion { get; set; }

			public int ore_copper { get; set; }

			public int ore_bronze { get; set; }

			public int ore_silver { get; set; }

			public int ore_platinum { get; set; }

			public int diamonds { get; set; }

			public int mini_diamonds { get; set; }

			public float player_xp { get; set; }

			public int red_star { get; set; }

			public int green_star { get; set; }

			public int red_tonic { get; set; }

			public int emerald { get; set; }

			public int merc_id { get; set; }

			public int weapon_id { get; set; }
		}

		/// <summary>
		/// The outcome of one fight. StartCastleBattleFight and SetCastleBattleFightDescription
		/// fill it. ClosePopupToBattle and the TEAM_NOT_EXIST branch of StartCastleBattleFight set
		/// the field holding it back to null.
		/// </summary>
		public class CastleBattleFight
		{
			public CastleBattleFight ()
			{
			}

			public int ID { get; set; }

			/// <summary>
			/// Decides between the victory and defeat popups, and whether a local life is deducted.
			/// </summary>
			public bool haveWin { get; set; }

			public float pointBoostMultiplier { get; set; }

			public int teamId { get; set; }

			public int opponentId { get; set; }

			/// <summary>
			/// The integer sequence of mercenaries used in this fight, as the server sent it.
			/// </summary>
			public List <int> mercenariesOrder { get; set; }

			public CastleBattleFightDescription fightDescription { get; set; }

			/// <summary>
			/// The player's characters in the state the server reports after the fight.
			/// </summary>
			public List <QuestManager.ActualSubQuestCharacters> resultCharacters { get; set; }

			public List <CastleBattleFightRewards> rewards { get; set; }

			public bool isInvalid { get; set; }
		}

		#endregion
		// Bool checking buttons actions
		public bool wantToRetryFight;

		/// <summary>
		/// Sent as "allOut" with every StartCastleBattleFight request, so set it before calling
		/// that method.
		/// </summary>
		public bool wantAllOut;

		// var configurations
		public List <Bundle> mCastleBattleMatchMaking;

		/// <summary>
		/// Null means no usable battle config. The no-opponent and missing-team branches set it to
		/// null on purpose, so code that reads it needs a config to have loaded first.
		/// </summary>
		public CastleBattleConfig mCastleBattleConfig;

		/// <summary>
		/// Loop flag for the WaitOpponent coroutine. WantWaitOpponent sets it, and StopWaitOpponent
		/// or a successful poll clears it.
		/// </summary>
		bool waitOpponents;

		public CastleBattleFight mCastleBattleFight;

		/// <summary>
		/// Server timestamp of the last life loss. ScheduleNotifications subtracts it from
		/// GameManager.mServerTime and divides by 1000, so it must use the same millisecond scale
		/// as mServerTime.
		/// </summary>
		public long mLostLifeTimer;

		/// <summary>
		/// Holds the leaderboard tier from before TakeRewards overwrites
		/// LeaderboardMenu.currentTier. ClosePopupToBattle compares the two to decide whether the
		/// tier popup appears.
		/// </summary>
		int saveTier = (int)Enumerators.CastleBattleTier.BRONZE;

		/// <summary>
		/// The full reply of the last "takeRewardsEventEnded" batch, code and msg included. It is
		/// null while that request is pending or after it failed.
		/// </summary>
		public Bundle mCastleBattleEndedRewards;

		/// <summary>
		/// The reward table as raw bundles. ClosePopupToBattle reads "name", "category",
		/// "cb_reward_id" and "parameter" from each entry.
		/// </summary>
		public List <Bundle> mCastleBattleTierRewards;

		public int teamId { get; set; }

		public int opponentId { get; set; }

		/// <summary>
		/// Only defers to the Singleton base setup.
		/// </summary>
		public override void Awake ()
		{
			base.Awake();
		}

		#region load configurations

		/// <summary>
		/// Reads the player's saved config from the gamer VFS. cbk receives false on a network
		/// failure, otherwise the parse result of SetCastleBattleConfig.
		/// </summary>
		public void LoadCastleBattleConfig (Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue (CotCUserKeysStorage.USER_CASTLE_BATTLE_CONFIG).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");

				if (cbk != null)
				{
					cbk(false);
				}

				return;
			}).Done ((Bundle result) => {
				// The value sits under result, then under the storage key.
				bool res = this.SetCastleBattleConfig (result ["result"] [CotCUserKeysStorage.USER_CASTLE_BATTLE_CONFIG]);
				if (cbk != null)
				{
					cbk(res);
				}
			});
		}

		/// <summary>
		/// Expects the bundle to hold the config as a JSON string, not a nested object, because it
		/// is cast to string before parsing. Returns false on any parse error and leaves
		/// mCastleBattleConfig null.
		/// </summary>
		public bool SetCastleBattleConfig (Bundle cbConfig)
		{
			// Clearing first means a failed parse leaves null, not the previous battle's config.
			if (this.mCastleBattleConfig != null)
			{
				this.mCastleBattleConfig = null;
			}

			try
			{
				this.mCastleBattleConfig = JsonMapper.ToObject <CastleBattleConfig>((string)cbConfig);

				// Mirrors the team id into the manager field that other code reads directly.
				Singleton<CastleBattleManager>.Instance.teamId = this.mCastleBattleConfig.teamId;
			}
			catch (Exception e)
			{
				// A parse error is handled like a connectivity problem; WaitForConnection is given
				// no follow-up action.
				Singleton<GameManager>.Instance.WaitForConnection(null);

				Utility.LogError("Error :" + e.Message);

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Castle Battle Error", "Parse Error " + e.Message, e.StackTrace);
				return false;
			}

			return true;
		}

		#endregion

		#region create castle battle

		/// <summary>
		/// Asks the server to create or fetch the current battle. The menu is locked for the
		/// duration and unlocked on both success and failure. cbk is only called for NO_ERROR,
		/// ERROR_DURING_SEARCH_OPPONENT, and unmatched codes that CheckGameState flags. A network
		/// failure, the no-opponent case and the missing-team case never call it.
		/// </summary>
		public void CreateCastleBattle (Callback_OperationDone cbk)
		{
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle parameters = Bundle.CreateObject();
			// Every batch in this class carries the AntiCheatManager token in its parameters.
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("createCastleBattle", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError ("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<MenuManager>.Instance.UnlockMenu ();
				return;
			}).Done ((Bundle result) => {
				Singleton<MenuManager>.Instance.UnlockMenu ();

				// Evaluated before branching for any side effects, but its result only matters in
				// the final else branch.
				bool Error = Singleton<GameManager>.Instance.CheckGameState ((int)result ["code"]);

				// Too few opponents: this branch shows a cancellable popup, starts polling, clears
				// the config and stops the resource load queue, because the queued loaders expect
				// a battle to exist.
				if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.CREATION_CB_NOT_ENOUGH_OPPONENTS) // no opponent
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);

					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_OpeningTitle");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_Not_Enough_Opponent");

					popupScript.buttonRight.gameObject.SetActive (false);
					popupScript.buttonLeft.gameObject.SetActive (true);

					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_CANCEL");

					// SetCallbackLeft replaces earlier handlers with the hide action.
					// AddCallbackLeft then appends StopWaitOpponent, so cancelling both hides the
					// popup and ends polling. The close button is wired the same way below.
					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackLeft (StopWaitOpponent);

					popupScript.SetCallbackClose (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackClose (StopWaitOpponent);

					// Polling starts before the popup is shown. If polling succeeds first,
					// WaitOpponent hides the popup itself.
					WantWaitOpponent ();

					Singleton<MenuManager>.Instance.ShowPopup (popupScript);

					this.mCastleBattleConfig = null;

					Singleton<ResourceManager>.Instance.StopLoadFunctionQueue();
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR) // all is ok
				{
					#region test multiplier save this data

					// Keep the previous loop and win count before the config is replaced, so the
					// reset test below can compare old and new. With no previous config both
					// values stay 0.
					int currentLoop = 0;
					int consWin = 0;

					if (this.mCastleBattleConfig != null)
					{
						currentLoop = this.mCastleBattleConfig.currentLoop;
						consWin = this.mCastleBattleConfig.consecutiveWin;

						this.mCastleBattleConfig = null;
					}
					#endregion

					try
					{
						// Here "value" is a nested object, so it is serialized back to JSON before
						// mapping. SetCastleBattleConfig receives a string instead.
						this.mCastleBattleConfig = JsonMapper.ToObject <CastleBattleConfig>(result ["value"].ToJson ());

						#region Load Point Boost

						Singleton<EventManager>.Instance.mPointBoostEvent = null;
						// The point boost event arrives in the same reply as a JSON string and
						// replaces the EventManager copy.
						Singleton<EventManager>.Instance.mPointBoostEvent = Bundle.FromJson ((string)result [CotCGameKeysStorage.POINT_BOOST_EVENT]);

						#endregion
			
						// The reply's "userBalance" is handed to
						// PersistentDatasManager.SetUserBalance.
						Singleton<PersistentDatasManager>.Instance.SetUserBalance (result ["userBalance"]);

						#region test multiplier reset pvp map

						// Deletes "pvp_map" when both loop and win count changed, or when the loop
						// is the same but the win count dropped. Example: old loop 2 wins 3 and
						// new loop 2 wins 0 gives a delete. Old loop 2 wins 3 and new loop 3 wins
						// 3 keeps the key. With no previous config (0, 0), new (1, 1) deletes it
						// and new (0, 0) keeps it.
						if ((currentLoop != this.mCastleBattleConfig.currentLoop && consWin != this.mCastleBattleConfig.consecutiveWin) ||
							(currentLoop == this.mCastleBattleConfig.currentLoop && consWin > this.mCastleBattleConfig.consecutiveWin))
						{
							PlayerPrefs.DeleteKey("pvp_map");
						}
						#endregion

					}
					catch (Exception e)
					{
						Singleton<GameManager>.Instance.WaitForConnection(null);
						Utility.LogError("Error :" + e.Message);

						// Crashlytics
						Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Create Castle Battle Error ", e.Message, e.StackTrace);
					}

					// Reached whether or not the parse in the try succeeded, so true here means
					// only that the server returned NO_ERROR.
					if (cbk != null)
					{
						cbk (true);
					}
					
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.TEAM_NOT_EXIST)
				{
					#region Pop up for no opponent

					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);

					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_OpeningTitle");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_NoBattle_Body");

					popupScript.buttonRight.gameObject.SetActive (false);
					popupScript.buttonLeft.gameObject.SetActive (true);

					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_CANCEL");

					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackLeft (StopWaitOpponent);

					popupScript.SetCallbackClose (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackClose (StopWaitOpponent);

					Singleton<MenuManager>.Instance.ShowPopup (popupScript);

					this.mCastleBattleConfig = null;

					Singleton<ResourceManager>.Instance.StopLoadFunctionQueue();

					#endregion
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.ERROR_DURING_SEARCH_OPPONENT)
				{
					if (cbk != null)
					{
						cbk (false);
					}
				}
				else
				{
					// fail
					if (Error)
					{
						if (cbk != null)
						{
							cbk (false);
						}
					}

				}
			});
		}

		/// <summary>
		/// Each call starts its own coroutine. All running coroutines share the one flag, so
		/// clearing it stops every one of them at its next loop check.
		/// </summary>
		void WantWaitOpponent ()
		{
			this.waitOpponents = true;

			this.StartCoroutine (WaitOpponent());
		}

		/// <summary>
		/// Clears the polling flag and returns to the home menu. A request already sent still gets
		/// its reply, but WaitOpponent's handler checks the flag and ignores it.
		/// </summary>
		void StopWaitOpponent ()
		{
			this.waitOpponents = false;

			Singleton<MenuManager>.Instance.HidePopup (null, false);
			Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
			Singleton<MenuManager>.Instance.HideLoadingSprite();
		}

		/// <summary>
		/// Repeats "createCastleBattle" every 2 seconds until a reply with NO_ERROR arrives or the
		/// flag is cleared. The first request goes out only after the first wait. Requests are sent
		/// without waiting for the previous reply, so with a slow server several can be in flight
		/// at once. Example: a cancel at 3 seconds lets the request sent at 2 seconds return, but
		/// its result is discarded.
		/// </summary>
		IEnumerator WaitOpponent ()
		{
			float timeStep = 2.0f;

			WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);

			while (this.waitOpponents)
			{
				yield return waitForSecs;
				
				Bundle parameters = Bundle.CreateObject();
				parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;

                // A failed poll only logs and shows the support popup after the connection wait.
                // The loop keeps polling while the flag is set.
                Singleton<CotCManager>.Instance.Gamer.Batches.Run("createCastleBattle", parameters).Catch((Exception ex) =>
                {
					CotcException exception = (CotcException)ex;
					Utility.LogError("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection(() =>
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});

                    // Crashlytics
                    Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Create Castle Battle", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
				})
				.Done (aJSONResult => {
					// Both conditions are needed: the flag check drops replies that arrive after
					// the user cancelled.
					if (aJSONResult ["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR && this.waitOpponents)
					{
						try
						{

							this.mCastleBattleConfig = JsonMapper.ToObject <CastleBattleConfig>(aJSONResult ["value"].ToJson());
							// A newly created battle always clears the stored "pvp_map" key.
							PlayerPrefs.DeleteKey("pvp_map");
						}
						catch (Exception e)
						{
							Singleton<GameManager>.Instance.WaitForConnection(null);
							Utility.LogError("Error :" + e.Message);

							// Crashlytics
							Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Wait Opponent Error", " " + e.Message, e.StackTrace);
						}

						// Stop polling before queueing loads, so the next loop iteration ends the
						// coroutine.
						this.waitOpponents = false;

						Singleton<MenuManager>.Instance.HidePopup (null, false);


						// Queued in order: life check, user config, point boost event, then a
						// ping. The callback opens CastleBattleMenu without looking at its
						// argument, so it opens even if a loader reports failure.
						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CastleBattleManager>.Instance.CheckPlayerLife);

						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);

						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<EventManager>.Instance.loadCastleBattlePointBoostEvent);

						Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<CotCManager>.Instance.DoPing);

						Singleton<ResourceManager>.Instance.StartLoadFunctionQueue (result => {
							Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleMenu).Name);
						});

					}
				});
			}
		}

		#endregion

		#region load fight description for ongoing CB

		/// <summary>
		/// Reads the saved fight of an ongoing battle from the gamer VFS. Works like
		/// LoadCastleBattleConfig, but the parse goes into mCastleBattleFight.
		/// </summary>
		public void LoadCastleBattleFightDescription (Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue (CotCUserKeysStorage.USER_CASTLE_BATTLE_FIGHT).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");

				if (cbk != null)
				{
					cbk(false);
				}

				return;
			}).Done ((Bundle result) => {
				bool res = this.SetCastleBattleFightDescription (result ["result"] [CotCUserKeysStorage.USER_CASTLE_BATTLE_FIGHT]);
				if (cbk != null)
				{
					cbk(res);
				}
			});
		}

		/// <summary>
		/// Same contract as SetCastleBattleConfig. Returns false and leaves mCastleBattleFight null
		/// on a parse error, and the fight's opponent id is mirrored into opponentId.
		/// </summary>
		public bool SetCastleBattleFightDescription (Bundle _fight)
		{
			if (this.mCastleBattleFight != null)
			{
				this.mCastleBattleFight = null;
			}

			try
			{
				this.mCastleBattleFight = JsonMapper.ToObject <CastleBattleFight>((string)_fight);
				
				Singleton <CastleBattleManager>.Instance.opponentId = this.mCastleBattleFight.opponentId;
			}
			catch (Exception e)
			{
				Singleton<GameManager>.Instance.WaitForConnection(null);

				Utility.LogError("Error :" + e.Message);

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Load Castle Battle Fight", e.Message, e.StackTrace);
				return false;
			}

			return true;
		}

		#endregion

		#region start fight

		/// <summary>
		/// Runs the fight on the server. _quick picks a result popup instead of loading the full
		/// fight scene. The menu is locked at the start, and the branches below only hide the
		/// loading sprite.
		/// </summary>
		public void StartCastleBattleFight (int teamID, int opponentID, bool _wantToRetry, bool _quick = false)
		{
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle parameters = Bundle.CreateObject();
			parameters ["teamId"] = teamID;
			parameters ["opponentId"] = opponentID;
			parameters ["wantToRetry"] = _wantToRetry;
			// Taken from the wantAllOut field, not from a parameter.
			parameters ["allOut"] = this.wantAllOut;
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;
			
			Singleton<MenuManager>.Instance.ShowLoadingSprite ();

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("startCastleBattleFight", parameters).Catch ((Exception ex) => {
				Singleton<MenuManager>.Instance.HideLoadingSprite();

				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Start Castle Battle Fight", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done (result => {

				// As in CreateCastleBattle, the result is used only in the final else branch.
				bool Error = Singleton<GameManager>.Instance.CheckGameState ((int)result ["code"]);

				if (result["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR)
				{
					try
					{
						// The reply holds the whole CastleBattleFight as a JSON string under
						// "fightDescription", not only its description part.
						this.mCastleBattleFight = JsonMapper.ToObject <CastleBattleFight>((string)result ["fightDescription"]);
					}
					catch (Exception e)
					{
						Singleton<GameManager>.Instance.WaitForConnection(null);

						Utility.LogError("Error :" + e.Message);

						// Crashlytics
						Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Parse CB Fight", e.Message, e.StackTrace);

						// A parse failure returns before any popup, scene load, life change or
						// analytics.
						return;
					}

					if (!_quick)
					{
						// The non-quick path loads the "Page_FIGHT" scene. The rest of the
						// handling runs in the callback after the scene and menu are ready.
						this.StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT", () => {

							Singleton<MenuManager>.Instance.HidePopup (null, true);
							// The new life-loss time is taken from the reply only on this path. It
							// defaults to 0 when absent.
							this.mLostLifeTimer = result["lostLifeDate"].AsLong(0);
								
							FightMenu2 fightScript = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
								
							fightScript.ShowCastleBattleFight();

							if (!this.mCastleBattleFight.haveWin)
							{
								// Deducts a life locally on defeat so the UI matches the server
								// without a reload.
								Singleton<PersistentDatasManager>.Instance.mUserConfig.life --;
							}

						}));
					}
					else if (Singleton<CastleBattleManager>.Instance.mCastleBattleFight.haveWin)
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleFightResult).Name, true, ()=>
						{
							Singleton<MenuManager>.Instance.HideLoadingSprite();
						});
					}
					else
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupCastleBattleDefeated).Name, true, ()=>
						{
							Singleton<MenuManager>.Instance.HideLoadingSprite();
						});
						// Quick defeat deducts the local life right away, while the non-quick path
						// deducts it after the scene loads.
						Singleton<PersistentDatasManager>.Instance.mUserConfig.life --;
					}

					// analytics
					if (this.mCastleBattleConfig.revengeFightActivateAgainst != 0)
					{
						Singleton<GameManager>.Instance.googleAnalytics.LogEvent("CASTLE_BATTLE", "FIGHT", "RETRY", 0);
					}
					else
					{
						Singleton<GameManager>.Instance.googleAnalytics.LogEvent("CASTLE_BATTLE", "FIGHT", "START", 0);
					}
				}
				else if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.USER_NOT_ENOUGH_DIAMONDS)
				{
					Singleton<MenuManager>.Instance.HideLoadingSprite();
					
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
					
					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/Diamond_Not_Enough_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/Diamond_Not_Enough_Body");
					
					// The shared general popup keeps listeners from earlier uses, so they are
					// removed before the buy-diamonds action is added.
					popupScript.buttonRight.onClick.RemoveAllListeners ();
					popupScript.buttonRight.onClick.AddListener (() => {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name);
					});
					
					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});
					
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_NO");
					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("UI/BTN_YES");
					
					Singleton<MenuManager>.Instance.ShowPopup (popupScript);
				}
				else if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.USER_NOT_ENOUGH_LIFE3)
				{
					Singleton<MenuManager>.Instance.HideLoadingSprite();

					OpenPopupBuyLife ();
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.TEAM_NOT_EXIST)
				{
					Singleton<MenuManager>.Instance.HideLoadingSprite();

					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);

					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_OpeningTitle");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_NoBattle_Body");

					popupScript.buttonRight.gameObject.SetActive (false);
					popupScript.buttonLeft.gameObject.SetActive (true);

					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_CANCEL");

					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackLeft (StopWaitOpponent);

					popupScript.SetCallbackClose (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackClose (StopWaitOpponent);

					Singleton<MenuManager>.Instance.ShowPopup (popupScript);

					this.mCastleBattleFight = null;
					this.mCastleBattleConfig = null;
				}
				else
				{
					Singleton<MenuManager>.Instance.HideLoadingSprite();

					// fail
					if (Error)
					{
						// After the connection wait, the config is reloaded and the menu content
						// refreshed, whether or not the reload succeeded.
						Singleton<GameManager>.Instance.WaitForConnection(() => {

							this.LoadCastleBattleConfig(success => {

								Singleton<MenuManager>.Instance.UpdateContent();

							});
						});

						// Crashlytics
						Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " startCastleBattleFight", string.Empty + (string)result ["code"] + " " + (string)result ["msg"], System.Environment.StackTrace);
					}
				}
			});
		}

		#endregion

		#region Take rewards

		/// <summary>
		/// Claims the fight rewards, refreshes points, inbox and leaderboard figures, then moves on
		/// through ClosePopupToBattle. cbk is not invoked by this method.
		/// </summary>
		public void TakeRewards (Callback_OperationDone cbk = null)
		{
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle parameters = Bundle.CreateObject();
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("takeRewardCastleBattle", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError ("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Castle Battle", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done (result => {
				bool Error = Singleton<GameManager>.Instance.CheckGameState((int)result ["code"]);

				if (result["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR)
				{
					// Each optional part of the reply overwrites its local copy only when the key
					// is present.
					if (result.Has("castleBattlePoints"))
					{
						Singleton<PersistentDatasManager>.Instance.mUserProperties ["castleBattlePoints"] = result["castleBattlePoints"];
					}

					if (result.Has("inbox"))
					{
						Singleton<PersistentDatasManager>.Instance.mUserInbox = result["inbox"]["inbox"]["messages"].AsArray();
					}

					// Must run before currentTier is overwritten below, so ClosePopupToBattle can
					// compare the old and new tier.
					saveTier = LeaderboardMenu.currentTier;

					// The leaderboard figures are taken only when "userScore" has a "score". Rank,
					// tier and friend count then default to 0 if a key is missing.
					if (result.Has("userScore") && result["userScore"].Has("score"))
					{
						LeaderboardMenu.currentRank = result["userScore"]["rank"].AsInt(0);
						LeaderboardMenu.currentTier = result["tier"].AsInt(0);
						LeaderboardMenu.nbFriendsInTop = result["friendsInTop"].AsInt(0);
						LeaderboardMenu.currentScore = result["userScore"]["score"].AsLong(0);
					}
					else
					{
						// Without a score entry the player gets rank 1000000000, score 0 and the
						// bronze tier.
						LeaderboardMenu.currentRank = 1000000000;
						LeaderboardMenu.currentScore = 0;
						LeaderboardMenu.currentTier = (int)Enumerators.CastleBattleTier.BRONZE;
					}

					ClosePopupToBattle ();

				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.CB_REWARD_TIMEOUT)
				{
					ClosePopupToBattle ();
				}
				else
				{
					// fail
					if (Error)
					{
						// Unlocks the menu so the retry popup can be used. Retry calls TakeRewards
						// again without a callback, and close moves on through ClosePopupToBattle.
						Singleton<MenuManager>.Instance.UnlockMenu();

						#region pop up connexion problem title and body and retry

						PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
						popupScript.buttonRight.gameObject.SetActive (false);
						popupScript.buttonLeft.gameObject.SetActive (true);
						popupScript.SetInfos (LocalizationManager.GetTermTranslation ("PopUps/Connection_Problem_Title"), LocalizationManager.GetTermTranslation ("PopUps/Connection_Problem_Body"), LocalizationManager.GetTermTranslation ("UI/BTN_RETRY"), "NO");
						
						// Earlier listeners on the shared popup are removed first, so one retry
						// tap sends one request.
						popupScript.buttonLeft.onClick.RemoveAllListeners ();
						popupScript.buttonLeft.onClick.AddListener (() => {
							this.TakeRewards (null);
						});

						popupScript.closeButton.onClick.RemoveAllListeners ();
						popupScript.closeButton.onClick.AddListener (() => {
							Singleton <MenuManager>.Instance.HidePopup (popupScript, false, () => {
								this.ClosePopupToBattle ();
							});
						});

						Singleton<MenuManager>.Instance.ShowPopup (popupScript);

						#endregion
					}
				}
			}, rejected => {
				CotcException exception = (CotcException)rejected;
				Utility.LogError ("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Take Reward Castle Battle", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);
			});
		}

		/// <summary>
		/// Clears the fight and retry state, disables header and footer buttons, then works out
		/// whether to show the participation reward popup or go straight back to the battle screen.
		/// </summary>
		void ClosePopupToBattle ()
		{
			Singleton<CastleBattleManager>.Instance.wantToRetryFight = false;
			
			Singleton<MenuManager>.Instance.GetMenu(MenuManager.HEADER).ActiveButtons(false);
			Singleton<MenuManager>.Instance.GetMenu(MenuManager.FOOTER).ActiveButtons(false);
			
			this.mCastleBattleFight = null;

			// The participation reward level already recorded for this player, 0 when absent.
			int rewardLevel = (int)Singleton<PersistentDatasManager>.Instance.userDatas ["castle_battle_ParticipationReward"].AsInt (0);
			
			int level = 1;
			bool canReward = false;
			int i;

			// Only reward rows with this id belong to the running event.
			int rewardID = (int)Singleton<EventManager>.Instance.mCastleBattle["cb_reward_id"];

			// Walks the rows in array order and counts consecutive "Participation reward level N"
			// rows whose threshold the score reaches. Example: thresholds 100, 500 and 1000 for
			// levels 1 to 3 with score 600. Level 1 passes, level 2 passes, level 3 breaks, so
			// level ends at 3 and two levels are reached. Rows must appear in ascending level
			// order, because a level row seen before its predecessor fails the name test and is
			// not revisited.
			for (i = 0; i < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; i++)
			{
				string name = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["name"];
				string cat = (string)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["category"];
				
				if (cat == "Castle battle" && rewardID == (int)this.mCastleBattleTierRewards[i]["cb_reward_id"] && name == "Participation reward level " + level)
				{
					float parameter = 0f;

					// The threshold may be stored as a float or a long. Any other type leaves 0,
					// which passes whenever the score is zero or more.
					if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"].Type == Bundle.DataType.FLOAT)
					{
						parameter = (float)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
					}
					else if (Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"].Type == Bundle.DataType.LONG)
					{
						parameter = (long)Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards[i]["parameter"];
					}
					
					if ((long)parameter <= LeaderboardMenu.currentScore)
					{
						canReward = true;
					}
					else
					{
						break;
					}
					
					level ++;
				}
			}
			
			// The popup is shown when saveTier is above the new tier, or when at least one level
			// was reached and the reached count (level - 1) differs from the recorded level. In
			// the example above, a recorded level of 1 against 2 reached shows the popup.
			if (saveTier > LeaderboardMenu.currentTier || (canReward && level - 1 != rewardLevel))
			{
				if (saveTier > LeaderboardMenu.currentTier)
				{
					// showTier is a static flag that PopupParticipationRewards reads when it
					// opens.
					PopupParticipationRewards.showTier = true;
				}
				else
				{
					PopupParticipationRewards.showTier = false;
				}

				// The new popup is shown only after the current popups have been hidden.
				Singleton<MenuManager>.Instance.HidePopup (null, true, () => {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupParticipationRewards).Name, true);
				});
			}
			else
			{
				// With nothing to show, achievements are reloaded before navigating back to the
				// battle screen.
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserAchievements);

				Singleton<ResourceManager>.Instance.StartLoadFunctionQueue (Singleton<NavigationManager>.Instance.NaviguateToCastleBattleScreen);
			}
		}
		#endregion

		/// <summary>
		/// Reads the last life-loss time from the gamer VFS. A missing value becomes 0, and cbk
		/// then still receives true.
		/// </summary>
		public void LoadCastleBattleLifeTimer (Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue (CotCUserKeysStorage.USER_LOST_LIFE_DATE).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");

				if (cbk != null)
				{
					cbk(false);
				}

				return;
			}).Done ((Bundle result) => {
				this.mLostLifeTimer = result ["result"] [CotCUserKeysStorage.USER_LOST_LIFE_DATE].AsLong(0);

				if (cbk != null)
				{
					cbk(true);
				}
			});
		}

		/// <summary>
		/// Runs the "checkPlayerLife" batch. The reply bundle is tested only through its bool
		/// conversion, not its code. On a request failure cbk is not called, so a load queue
		/// waiting on it does not get an answer from here.
		/// </summary>
		public void CheckPlayerLife (Callback_OperationDone cbk)
		{
			Bundle parameters = Bundle.CreateObject();
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("checkPlayerLife", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				                                                   {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});
				
				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Check Player Lifes", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done(result => {

				if (!result)
				{
					if (cbk != null)
					{
						cbk(false);
					}
				}
				else
				{
					if (cbk != null)
					{
						cbk(true);
					}
				}
			});
		}

		#region take rewards if CB event is ended

		/// <summary>
		/// Claims the rewards of an ended castle battle event and keeps the full reply in
		/// mCastleBattleEndedRewards for other code to read.
		/// </summary>
		public void CheckCastleBattleEndedRewards(Callback_OperationDone cbk)
		{
			Bundle parameters = Bundle.CreateObject();
			parameters ["eventType"] = "castle_battle";
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;

			// Cleared before sending, so readers see null until a reply arrives, and still null if
			// the request fails.
			mCastleBattleEndedRewards = null;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("takeRewardsEventEnded", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError ("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				                                                  {
					Singleton<MenuManager>.Instance.ShowPopup (typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Take Rewards CB End", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done(result => {
				mCastleBattleEndedRewards = null;
				mCastleBattleEndedRewards = result;
				bool Error = Singleton<GameManager>.Instance.CheckGameState((int)mCastleBattleEndedRewards ["code"]);

				if ((int)mCastleBattleEndedRewards ["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR)
				{
					if (cbk != null)
					{
						cbk(true);
					}
				}
				else
				{
					if (Error)
					{
						// A missing team counts as success for the callback, while the server
						// message is still logged. Other flagged codes report false.
						if ((int)mCastleBattleEndedRewards ["code"] == (int)Enumerators.ServerErrorCode.TEAM_NOT_EXIST)
						{
							if (cbk != null)
							{
								cbk(true);
							}
						}
						else
						{
							if (cbk != null)
							{
								cbk (false);
							}
						}
						Utility.LogError (mCastleBattleEndedRewards ["msg"].AsString (null));
					}
				}
			});

		}
		#endregion

		/// <summary>
		/// Re-runs "createCastleBattle" with forceRefresh set. The menu is unlocked on any reply,
		/// but no callback is reported. Codes other than the four handled here do nothing more.
		/// </summary>
		public void ForceRefresh ()
		{
			Singleton<MenuManager>.Instance.LockMenu();

			Bundle parameters = Bundle.CreateObject();
			parameters ["forceRefresh"] = true;
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;

            Singleton<CotCManager>.Instance.Gamer.Batches.Run ("createCastleBattle", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Force Refresh", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done(result => {
				Singleton<MenuManager>.Instance.UnlockMenu();

				// Same no-opponent handling as CreateCastleBattle, but the load queue is not
				// stopped here.
				if (result["code"] == (int)Enumerators.ServerErrorCode.CREATION_CB_NOT_ENOUGH_OPPONENTS)
				{
					#region Pop up for no opponent
					
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
					
					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_OpeningTitle");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/CastleBattle_Not_Enough_Opponent");
					
					popupScript.buttonRight.gameObject.SetActive (false);
					popupScript.buttonLeft.gameObject.SetActive (true);
					
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_CANCEL");

					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackLeft (StopWaitOpponent);

					popupScript.SetCallbackClose (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.AddCallbackClose (StopWaitOpponent);

					#region start wait opponents

					this.WantWaitOpponent ();

					#endregion
					
					Singleton<MenuManager>.Instance.ShowPopup (popupScript);

					this.mCastleBattleConfig = null;
					
					#endregion
					
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR)
				{
					if (this.mCastleBattleConfig != null)
					{
						this.mCastleBattleConfig = null;
					}

					// A forced refresh always clears "pvp_map", before the new config is parsed.
					PlayerPrefs.DeleteKey("pvp_map");
					
					try
					{
						this.mCastleBattleConfig = JsonMapper.ToObject <CastleBattleConfig>(result ["value"].ToJson ());
					}
					catch (Exception e)
					{
						Singleton<GameManager>.Instance.WaitForConnection(null);
						Utility.LogError("Error :" + e.Message);

						// Crashlytics
						Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Refresh Castle Battle", "Parse Error " + e.Message, e.StackTrace);
					}

					// Reloads the user config, refreshes the menu content, and hides the popups
					// regardless of whether the parse above succeeded.
					Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<PersistentDatasManager>.Instance.loadUserConfig);

					Singleton<ResourceManager>.Instance.StartLoadFunctionQueue (Singleton<MenuManager>.Instance.UpdateContentCbk);

					Singleton<MenuManager>.Instance.HidePopup (null, true);
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.USER_NOT_ENOUGH_DIAMONDS)
				{
					// A refresh refused for lack of diamonds opens the navigation diamond popup.
					Singleton<NavigationManager>.Instance.ShowPopupDiamonds ();
				}
				else if (result["code"] == (int)Enumerators.ServerErrorCode.ERROR_DURING_SEARCH_OPPONENT)
				{
					Singleton<GameManager>.Instance.WaitForConnection(null);
				}
			});
		}

		/// <summary>
		/// Buys lives with diamonds, or with mini diamonds when useMini is true. The server reply
		/// is taken as the new life count and the new balances, replacing the local values instead
		/// of adding to them.
		/// </summary>
		public void BuyLife (bool useMini, Callback_OperationDone cbk = null)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			Singleton<MenuManager>.Instance.ShowLoadingSprite();

			Bundle parameters = Bundle.CreateObject();
			parameters ["useMiniDiamonds"] = useMini;
			parameters ["token"] = Singleton <AntiCheatManager>.Instance.token;

			Singleton<CotCManager>.Instance.Gamer.Batches.Run("buyLifes", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Buy Lifes", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

				Singleton<MenuManager>.Instance.HideLoadingSprite();

				if (cbk != null)
				{
					cbk(false);
				}

			}).Done(result => {
				Singleton<MenuManager>.Instance.HideLoadingSprite();

				if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.NO_ERROR)
				{
					// The menu is unlocked only on success. The other branches only hide the
					// loading sprite.
					Singleton<MenuManager>.Instance.UnlockMenu();

					int amountLifesBought = (int)result ["life"];
					
					Singleton<PersistentDatasManager>.Instance.mUserConfig.life = amountLifesBought;

					Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds = (int)result ["diamonds"];
					
					Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds = (int)result ["mini_diamonds"];

					Singleton<MenuManager>.Instance.UpdateContent ();

					if (cbk != null)
					{
						cbk(true);
					}

					// Analytics
					Singleton<GameManager>.Instance.googleAnalytics.LogEvent("CASTLE_BATTLE", "BUY", "LIFE", amountLifesBought);

				}
				else if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.USER_NOT_ENOUGH_DIAMONDS)
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
					
					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/Diamond_Not_Enough_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/Diamond_Not_Enough_Body");
					
					// Earlier listeners on the shared popup are removed first, so the buy-diamonds
					// action is not stacked.
					popupScript.buttonRight.onClick.RemoveAllListeners ();
					popupScript.buttonRight.onClick.AddListener (() => {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name);
					});
					
					popupScript.SetCallbackLeft (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});
					
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("UI/BTN_NO");
					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("UI/BTN_YES");
					
					Singleton<MenuManager>.Instance.ShowPopup (popupScript, false);

					if (cbk != null)
					{
						cbk(false);
					}
				}
				else if ((int)result ["code"] == (int)Enumerators.ServerErrorCode.LIFE_FULL)
				{
					PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
					popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Title");
					popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Full_Warning_Body");
					
					popupScript.buttonRight.onClick.RemoveAllListeners ();
					popupScript.buttonRight.onClick.AddListener (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});

					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("UI/BTN_OK");
					popupScript.buttonLeft.gameObject.SetActive (false);
					
					Singleton<MenuManager>.Instance.ShowPopup (popupScript, false);
					
					if (cbk != null)
					{
						cbk(false);
					}

				}
				else
				{
					// Unhandled codes fall back to the connection wait and report failure.
					Singleton<GameManager>.Instance.WaitForConnection(null);

					if (cbk != null)
					{
						cbk(false);
					}
				}
			});
		}

		/// <summary>
		/// Asks the server to invalidate the battle, then hides popups and goes home for any reply
		/// code. A request failure leads only to the support popup.
		/// </summary>
		public void InvalidateCastleBattle ()
		{
			Bundle parameters = Bundle.CreateObject();
			parameters ["token"] = Singleton<AntiCheatManager> .Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run ("invalidateCastleBattle", parameters).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError ("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				Singleton<GameManager>.Instance.WaitForConnection(() =>
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
				});

				// Crashlytics
				Fabric.Crashlytics.Crashlytics.RecordCustomException (CotcSettings.Instance.Environments [CotcSettings.Instance.SelectedEnvironment].Name + " Invalidate CB", string.Empty + exception.ErrorCode + " " + exception.Message, exception.StackTrace);

			}).Done (result => {

				Singleton<MenuManager>.Instance.HidePopup (null, false);
				Singleton<NavigationManager>.Instance.GotoHomeScreen();
			});
		}

		#region Load rewards

		/// <summary>
		/// Reads the reward table from the game-wide VFS rather than the player's own, and reports
		/// true once it is stored.
		/// </summary>
		public void loadCastleBattleTierRewards (Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue (CotCGameKeysStorage.CASTLE_BATTLE_REWARDS).Catch ((Exception ex) => {
				CotcException exception = (CotcException)ex;
				Utility.LogError ("Failed to login: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
				
				if (cbk != null)
				{
					cbk (false);
				}

			}).Done ((Bundle result) => {
				// The value is a JSON string that SetRewardsConfiguration parses.
				this.SetRewardsConfiguration ((string)result ["result"] [CotCGameKeysStorage.CASTLE_BATTLE_REWARDS]);
				
				if (cbk != null)
				{
					cbk (true);
				}
			});
		}

		/// <summary>
		/// Parses a JSON array into the tier reward list, replacing any earlier list.
		/// </summary>
		public void SetRewardsConfiguration (string _json)
		{
			this.mCastleBattleTierRewards = Bundle.FromJson(_json).AsArray();
		}
		#endregion

		/// <summary>
		/// Same parsing as SetRewardsConfiguration, into the matchmaking list.
		/// </summary>
		public void SetMatchMakingConfiguration (string _json)
		{
			this.mCastleBattleMatchMaking = Bundle.FromJson(_json).AsArray();
		}

		/// <summary>
		/// Offers a life refill. When life equals max_life it shows only an OK warning. Otherwise
		/// the body's "XX" and "YY" are replaced by the diamond and mini diamond balances. The
		/// right button pays with diamonds and the left with mini diamonds; each button is hidden
		/// when its balance is zero or less. Example: 5 diamonds and 0 mini diamonds shows only the
		/// right button, wired to BuyLifeDiamond.
		/// </summary>
		public void OpenPopupBuyLife()
		{
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.life == Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
			{
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Full_Warning_Body");
				
				popupScript.buttonRight.gameObject.SetActive (true);
				popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("UI/BTN_OK");
				popupScript.buttonLeft.gameObject.SetActive (false);
				
				popupScript.SetCallbackRight (() => {
					Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
				});
				
				Singleton<MenuManager>.Instance.ShowPopup (popupScript, false);
			}
			else
			{
				int diamonds = Singleton<PersistentDatasManager>.Instance.mUserConfig.diamonds;
				
				int miniDiamonds = Singleton<PersistentDatasManager>.Instance.mUserConfig.mini_diamonds;
				
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu (MenuManager.POPUP_GENERAL);
				popupScript.title.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Title");
				popupScript.content.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Body").Replace ("XX", diamonds.ToString ()).Replace ("YY", miniDiamonds.ToString ());
				
				if (diamonds <= 0)
				{
					popupScript.buttonRight.gameObject.SetActive(false);
				}
				else
				{
					popupScript.buttonRight.gameObject.SetActive(true);
				}

				if (miniDiamonds <= 0)
				{
					popupScript.buttonLeft.gameObject.SetActive(false);
				}
				else
				{
					popupScript.buttonLeft.gameObject.SetActive(true);
				}
				
				// With no currency of either kind the right button is turned into a shortcut to
				// buying diamonds, and that button is shown again before ShowPopup is
				// called.
				if (diamonds == 0 && miniDiamonds == 0)
				{
					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("UI/BTN_BUY_DIAM");
					// Forced interactable, since the shared popup may still carry a disabled state
					// from earlier use.
					popupScript.buttonRight.interactable = true;
					// Earlier listeners are removed, then two are added, so one tap opens
					// BuyDiamonds and also hides this popup.
					popupScript.buttonRight.onClick.RemoveAllListeners ();
					popupScript.buttonRight.onClick.AddListener (() => {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(BuyDiamonds).Name);
					});
					popupScript.buttonRight.onClick.AddListener (() => {
						Singleton <MenuManager>.Instance.HidePopup (popupScript, false);
					});
					
					popupScript.buttonRight.gameObject.SetActive (true);
				}
				else
				{
					popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Button_A");
					popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation ("PopUps/Refill_Hearts_Warning_Button_B");
					// The callbacks route to the private helpers, which close this popup before
					// buying.
					popupScript.SetCallbackRight (this.BuyLifeDiamond);
					popupScript.SetCallbackLeft (this.BuyLifeMini);
				}

				Singleton<MenuManager>.Instance.ShowPopup (popupScript, false);
			}
		}

		/// <summary>
		/// Hides the popup first, and only in its completion callback starts a purchase with mini
		/// diamonds.
		/// </summary>
		void BuyLifeMini ()
		{
			Singleton<MenuManager>.Instance.HidePopup (null, false, ()=> {
				this.BuyLife (true);
			});
		}
		
		/// <summary>
		/// Same as BuyLifeMini but pays with diamonds.
		/// </summary>
		void BuyLifeDiamond ()
		{
			Singleton<MenuManager>.Instance.HidePopup (null, false, ()=> {
				this.BuyLife (false);
			});
		}

		#region Notifications / Local Add 2015-04-29

		/// <summary>
		/// Schedules a "rewards out" local notification for 24 hours after the event's cb_end_date.
		/// It needs notifications enabled, a loaded castle battle event and a tutorial step of at
		/// least BADGE. It uses the REWARDS_OUT id, so CancelNotifications can remove it.
		/// </summary>
		public void ScheduleNotificationRewardsOut ()
		{
			if (Singleton<PersistentDatasManager>.Instance.userDatas != null
			    && Singleton<PersistentDatasManager>.Instance.userDatas ["NOTIFICATION"] == 1
				&& Singleton<EventManager>.Instance.mCastleBattle != null
			    && (int)TutorialManager.GetStep() >= (int)TutorialManager.eTUTO_STEP.BADGE)
			{
				string title = LocalizationManager.GetTermTranslation ("Notifications/Rewards_Out");
				string message = LocalizationManager.GetTermTranslation ("Notifications/Rewards_Out");

				// 24 × 3,600,000 = 86,400,000, which is 24 hours in milliseconds, added to the end
				// date before conversion.
				long forGMToUpdate = 24 * 3600000L;

				DateTime valueEventEnded = Utility.FromUnixTime ((long)Singleton<EventManager>.Instance.mCastleBattle ["cb_end_date"] + forGMToUpdate);
				// Example: an end date 10 hours from now gives a delay of 34 hours. An end date
				// already more than 24 hours past gives a negative delay.
				TimeSpan delayTime = valueEventEnded - DateTime.UtcNow;
				
				if (Application.platform == RuntimePlatform.Android)
				{
					NotificationBuilder notificationBuilder = new NotificationBuilder ((int)Enumerators.LocalNotify.REWARDS_OUT, title, message);
					// The Android builder also sets ticker text, all default alerts and exact
					// timing, while the iOS builder only sets the delay.
					notificationBuilder.setTicker (title).setDelay (delayTime).setDefaults ((int)Enumerators.NotifyVibLigSou.ALL).setExactTime (true);
					AndroidNotifications.scheduleNotification (notificationBuilder.build ());
				}
				else if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					IOSNotificationBuilder notificationBuilder = new IOSNotificationBuilder ((int)Enumerators.LocalNotify.REWARDS_OUT, title, message);
					notificationBuilder.setDelay (delayTime);
					IOSNotifications.scheduleNotification (notificationBuilder.build ());
				}
			}
		}

		/// <summary>
		/// Schedules a "hearts full" notification for when lives should reach max_life. It needs
		/// the tutorial step at least BADGE, notifications enabled, a loaded user config and life
		/// below max_life.
		/// </summary>
		public void ScheduleNotifications ()
		{
			if ((int)TutorialManager.GetStep() >= (int)TutorialManager.eTUTO_STEP.BADGE
			    && Singleton<PersistentDatasManager>.Instance.userDatas != null
			    && Singleton<PersistentDatasManager>.Instance.userDatas ["NOTIFICATION"] == 1 
			    && Singleton<PersistentDatasManager>.Instance.mUserConfig != null && Singleton<PersistentDatasManager>.Instance.mUserConfig.life < Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life)
			{
				string title = LocalizationManager.GetTermTranslation ("Notifications/Hearts_Full");
				string message = LocalizationManager.GetTermTranslation ("Notifications/Hearts_Full");

				// Milliseconds since the last life loss, measured on the server clock.
				long timeToReach = Singleton<GameManager>.Instance.mServerTime - this.mLostLifeTimer;
				int lifeToReach = (int)Singleton<PersistentDatasManager>.Instance.mUserConfig.max_life - (int)Singleton<PersistentDatasManager>.Instance.mUserConfig.life;
				// mTimeForBattlePoint is multiplied by 60 to get seconds per life. Example: max 5,
				// life 2 and 30 minutes per life give 3 × 30 × 60 = 5400 seconds.
				int timeInSecondToReach = lifeToReach * Singleton<GameManager>.Instance.mTimeForBattlePoint * 60;
				// Converts the elapsed milliseconds to whole seconds, rounding down. Continuing
				// the example, 600,000 ms elapsed gives 600, so the delay becomes 4800 seconds. If
				// more time has passed than the total, the result is negative.
				int diffTime = Mathf.FloorToInt((timeToReach / 1000.0f));
				timeInSecondToReach = timeInSecondToReach - diffTime;
				
				TimeSpan delayTime = new TimeSpan (0, 0, timeInSecondToReach);

				
				if (Application.platform == RuntimePlatform.Android)
				{
					NotificationBuilder notificationBuilder = new NotificationBuilder ((int)Enumerators.LocalNotify.HEARTH_FULL, title, message);
					notificationBuilder.setTicker (title).setDelay (delayTime).setExactTime(true).setDefaults ((int)Enumerators.NotifyVibLigSou.ALL);
					AndroidNotifications.scheduleNotification (notificationBuilder.build ());
				}
				else if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					IOSNotificationBuilder notificationBuilder = new IOSNotificationBuilder ((int)Enumerators.LocalNotify.HEARTH_FULL, title, message);
					notificationBuilder.setDelay (delayTime);
					IOSNotifications.scheduleNotification (notificationBuilder.build ());
				}
			}
		}

		/// <summary>
		/// Removes both pending notifications by their fixed ids on the current platform. Other
		/// platforms do nothing.
		/// </summary>
		public void CancelNotifications ()
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				AndroidNotifications.cancelNotification ((int)Enumerators.LocalNotify.HEARTH_FULL);
				AndroidNotifications.cancelNotification ((int)Enumerators.LocalNotify.REWARDS_OUT);
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				IOSNotifications.cancelNotification ((int)Enumerators.LocalNotify.HEARTH_FULL);
				IOSNotifications.cancelNotification ((int)Enumerators.LocalNotify.REWARDS_OUT);
			}
		}

		/// <summary>
		/// Losing focus schedules only the hearts-full notification. Regaining focus cancels both
		/// ids, including a rewards-out notification scheduled elsewhere.
		/// </summary>
		void OnApplicationFocus (bool focus)
		{
			if (!focus)
			{
				this.ScheduleNotifications ();
			}
			else 
			{
				this.CancelNotifications ();
			}
		}

		/// <summary>
		/// Quitting schedules the hearts-full notification too, in case no focus loss came before
		/// the quit.
		/// </summary>
		void OnApplicationQuit ()
		{
			this.ScheduleNotifications ();
		}
		#endregion
	}

}
