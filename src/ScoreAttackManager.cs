using UnityEngine;
using System;
using CotcSdk;

namespace BraneBex{
/// <summary>
/// Singleton wrapper around the score attack server calls. Each public method sends the anti-cheat
/// token through a named batch, then stores what the reply returns in the fields below, so other
/// screens read the shared state from here and not from the replies.
/// </summary>
public class ScoreAttackManager : Singleton<ScoreAttackManager>{
	public enum eSCORE_ATTACK_STATE{
		INITIAL,
		CREATED,
		STARTED,
		ENDED,
		ERROR
	}

	/// <summary>
	/// Set by LoadScoreAttackEvent from the reply's "score_attack_event" entry. It is null when the
	/// reply has no such entry or returns code 505.
	/// </summary>
	public CotcSdk.Bundle mScoreAttackEvent;
	/// <summary>
	/// Replaced by almost every successful reply. AbortScoreAttack reads its "ID" and TakeRewards
	/// reads its "round" and "state", so it must be loaded before either is called.
	/// </summary>
	public CotcSdk.Bundle mScoreAttackConfig;
	/// <summary>
	/// Holds the whole reply of CheckEndedRewards, whatever its code. It is null while that request
	/// is pending and after a transport failure.
	/// </summary>
	public CotcSdk.Bundle mScoreAttackEndedRewards;
	/// <summary>
	/// Sent as "teamId" by CreateScoreAttack and StartFight, so it has to be set before either
	/// call.
	/// </summary>
	public int teamID;
	/// <summary>
	/// Filled by StartFight from the fight description or by ShowFight from the stored value. The
	/// fight screen reads it after either call.
	/// </summary>
	public CastleBattleManager.CastleBattleFight mScoreAttackFight = null;
	
	public void LoadScoreAttackEvent (Callback_OperationDone cbk)
	{
		// The token is the only parameter. The server decides from the gamer's own data whether an
		// event is running.
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["token"] = Singleton<AntiCheatManager>.Instance.token;


		Singleton<CotCManager>.Instance.Gamer.Batches.Run("getScoreAttackEvent", param)
		.Catch((ex) => {
			// A failure in the batch reaches this handler, not Done. The exception is cast to read
			// ErrorCode and HttpStatusCode for the log and the crash report.
			CotcException exception = (CotcSdk.CotcException)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			// The report name is prefixed with the selected environment's name, so failures in
			// different environments are reported under separate names.
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Get Score Attack Event"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
			if(cbk!=null){
				cbk(false);
			}
		})
		.Done((result) =>
		{
			// CheckGameState runs on every reply, including 200, before the branches. Its result
			// decides only whether a code other than those handled below gets the failure
			// callback.
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			// A 200 reply counts as success whether or not an event is running. With no
			// "score_attack_event" entry, both fields are cleared rather than kept from an earlier
			// call.
			if(result["code"]==200){
				if(result.Has("score_attack_event")){
					mScoreAttackEvent = result["score_attack_event"];
					mScoreAttackConfig = result["score_attack_config"];
				}else{
					mScoreAttackEvent = null;
					mScoreAttackConfig = null;
				}
				if(cbk!=null){
					cbk(true);
				}
			}else if(result["code"]==505){//To Many Fights Today
				// Both fields are cleared here too, and the callback still reports true. Callers
				// then see "no event" rather than an error.
				mScoreAttackEvent = null;
				mScoreAttackConfig = null;
				if(cbk!=null){
					cbk(true);
				}
			}else if(state){
				if(cbk!=null){
					cbk(false);
				}
			}
		});
	}

	public void CreateScoreAttack (Callback_OperationDone cbk)
	{
		// The menu stays locked until a reply or failure arrives. Both handlers unlock it first,
		// before any branching.
		Singleton<MenuManager>.Instance.LockMenu();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["teamId"] = teamID;
		param["token"] = Singleton<AntiCheatManager>.Instance.token;


		Singleton<CotCManager>.Instance.Gamer.Batches.Run("createScoreAttack", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed to login: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<MenuManager>.Instance.UnlockMenu();
			if(cbk!=null){
				cbk(false);
			}
		})
		.Done((result) =>
		{
			Singleton<MenuManager>.Instance.UnlockMenu();
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			if(result["code"]==200){
				// On success the reply also carries the player's updated life count, lost-life
				// timer and server time. They are copied into the other managers so the header
				// shows the cost of entering.
				mScoreAttackConfig = result["score_attack_config"];
				Singleton<PersistentDatasManager>.Instance.mUserConfig.life = (int)result["life"];
				// AsLong(0) yields 0 when the field is missing, so a reply without "lostLifeDate"
				// resets the timer to 0 rather than throwing.
				Singleton<CastleBattleManager>.Instance.mLostLifeTimer = result["lostLifeDate"].AsLong(0);
				Singleton<GameManager>.Instance.mServerTime = result["server_time"].AsLong(0);
				// The header is refreshed only when one is shown. Otherwise the new life value
				// appears the next time a header is built.
				if(Singleton<MenuManager>.Instance.CurrentHeader!=null){
					Singleton<MenuManager>.Instance.CurrentHeader.UpdateContent();
				}
				if(cbk!=null){
					cbk(true);
				}
			}else if(result["code"]==501){//No Gold
				Singleton<NavigationManager>.Instance.ShowPopupGold();
			}else if(result["code"]==504){//Not Enough lifes
				Singleton<NavigationManager>.Instance.ShowPopupLife();
			}else if(result["code"]==602){
				// The general popup is reused with a single cancel button. The hide handler is
				// installed by SetCallbackLeft and SetCallbackClose, then GotoHomeScreen is added
				// to both, so either path leaves the popup and returns home.
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance .GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Title");
				popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_NoBattle_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
				popupScript.SetCallbackLeft(delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
				popupScript.SetCallbackClose(delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
				Singleton<MenuManager>.Instance.ShowPopup(popupScript);
			}else if(state){
				if(cbk!=null){
					cbk(false);
				}
			}
		});
	}

	public void StartFight ()
	{
		// This locks the menu before the request. Only the error branches below call
		// WaitForConnection, and no branch here calls UnlockMenu.
		Singleton<MenuManager>.Instance.LockMenu();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["teamId"] = teamID;
		param["token"] = Singleton<AntiCheatManager>.Instance.token;


		Singleton<CotCManager>.Instance.Gamer.Batches.Run("startScoreAttackFight", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Start Score Attack Fight"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{						
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			if(result["code"]==200){
				// The fight description arrives as a nested bundle. It is turned back into JSON
				// text and mapped onto CastleBattleFight. A mapping exception returns early,
				// before the scene load, so a fight with bad data is never shown.
				try{
					mScoreAttackConfig = result["score_attack_config"];
					mScoreAttackFight = LitJson.JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["fightDescription"].ToJson());
				}
				catch(Exception parseData){
					Singleton<GameManager>.Instance.WaitForConnection();
					Utility.LogError("Error :"+parseData.Message);
					Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Parse SA Fight"
					                                                    ,string.Empty+parseData.Message ,
					                                                    parseData.StackTrace);
					return;
				}
				// The scene is loaded in a coroutine. The fight menu can only be fetched and
				// started once the load calls back, which is why ShowScoreAttackFight sits inside
				// the delegate.
				StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu("Page_FIGHT",delegate(){
					FightMenu2 fightMenu = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
					fightMenu.ShowScoreAttackFight();
				}));
				// These lines run right after the coroutine is started, not after the scene
				// finishes loading. They use the config stored just above, so the round logged is
				// the new one.
				Singleton<GameManager>.Instance.googleAnalytics.LogEvent("SCORE_ATTACK","FIGHT","START",mScoreAttackConfig["round"].AsLong(0));
				LeaderboardMenu.GetLeaderboardInfos(mScoreAttackConfig["ID"],"score_attack");
			}else if(result["code"]==602){
				PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance .GetMenu(MenuManager.POPUP_GENERAL);
				popupScript.title.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Title");
				popupScript.content.text = I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_NoBattle_Body");
				popupScript.buttonRight.gameObject.SetActive(false);
				popupScript.buttonLeft.gameObject.SetActive(true);
				popupScript.textButtonLeft.text = I2.Loc.LocalizationManager.GetTermTranslation("UI/BTN_CANCEL");
				popupScript.SetCallbackLeft(delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				popupScript.AddCallbackLeft(Singleton<NavigationManager>.Instance.GotoHomeScreen);
				popupScript.SetCallbackClose(delegate() {
					Singleton<MenuManager>.Instance.HidePopup(popupScript);
				});
				popupScript.AddCallbackClose(Singleton<NavigationManager>.Instance.GotoHomeScreen);
				Singleton<MenuManager>.Instance.ShowPopup(popupScript);
			}else if(state){
				Singleton<GameManager>.Instance.WaitForConnection();
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" startScoreAttackFight"
				                                                    ,string.Empty+(string)result["code"]+" "+(string)result["msg"] ,
				                                                    Environment.StackTrace);
			}
		});
	}

	public void ShowFight (int fightID,Callback_OperationDone cbk)
	{
		// Each fight is stored in the gamer key-value store under its own key. For example,
		// fightID 7 reads "score_attack_fight_7", and the value is found at
		// result["result"]["score_attack_fight_7"].
		string fightKV = "score_attack_fight_"+fightID;
		Singleton<MenuManager>.Instance.LockMenu();
		Singleton<MenuManager>.Instance.ShowLoadingSprite();

		Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(fightKV)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Get "+fightKV
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
			// The failure path invokes the callback but does not unlock the menu or hide the
			// loading sprite. Only the Done path does both.
			if(cbk!=null){
				cbk(false);
			}
		})
		.Done((result) =>
		{
			Singleton<MenuManager>.Instance.UnlockMenu();
			Singleton<MenuManager>.Instance.HideLoadingSprite();
			// The previous fight is dropped before parsing. A mapping exception thrown during the
			// assignment then leaves the field null rather than holding an older fight.
			if(mScoreAttackFight != null){
				mScoreAttackFight = null;
			}

			try
			{
				mScoreAttackFight = LitJson.JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["result"][fightKV].ToJson());
				// A mapping that yields null is treated like a failure: WaitForConnection runs and
				// the callback gets false.
				if(mScoreAttackFight!=null){
					if(cbk!=null){
						cbk(true);
					}
				}else
				{
					Singleton<GameManager>.Instance.WaitForConnection();
					if(cbk!=null){
						cbk(false);
					}
				}
			}
			catch(Exception parseData){
				Singleton<GameManager>.Instance.WaitForConnection();
				Utility.LogError("Error :"+parseData.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Show Fighty Score Attack"
				                                                    ,"Parse Error "+parseData.Message ,
				                                                    parseData.StackTrace);
				if(cbk!=null){
					cbk(false);
				}
				return;
			}
		});
	}

	/// <summary>
	/// Claims the reward for the round just played. Both 200 and 517 ("already taken") lead to the
	/// same navigation, so a repeated claim ends where the first one did.
	/// </summary>
	public void TakeRewards ()
	{
		Singleton<MenuManager>.Instance.LockMenu();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["token"] = Singleton<AntiCheatManager>.Instance.token;


		Singleton<CotCManager>.Instance.Gamer.Batches.Run("takeRewardScoreAttack", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
				delegate () {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
				}
			);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Take Reward Score Attack"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			if(result["code"]==200){
				mScoreAttackConfig = result["score_attack_config"];
				// Only round 10 with state 3 shows the final result popup. For example, round 10
				// with state 3 opens ScoreAttackFinalResult, while round 9, or round 10 with
				// another state, goes back to the score attack menu through ClosePopupToBattle.
				if(mScoreAttackConfig["round"]==10 && mScoreAttackConfig["state"]==3){
					Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackFinalResult).Name);
				}else{
					ClosePopupToBattle();
				}
			}else if(result["code"]==517){//Already taken
				mScoreAttackConfig = result["score_attack_config"];
				if(mScoreAttackConfig["round"]==10 && mScoreAttackConfig["state"]==3){
					Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackFinalResult).Name);
				}else{
					ClosePopupToBattle();
				}
			}else if(state){
				// TakeRewards itself is passed as the callback, so running it sends the whole
				// request again, including a fresh LockMenu and a new token read.
				Singleton<GameManager>.Instance.WaitForConnection(TakeRewards);
			}
		});
	}

	/// <summary>
	/// Queues four loaders in this order: asset bundle check, achievements, user config, ping. The
	/// queue then starts, and its callback handles the menu change.
	/// </summary>
	void ClosePopupToBattle()
	{
		Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<ResourceManager>.Instance.CheckAssetBundles));
		Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserAchievements));
		Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<PersistentDatasManager>.Instance.loadUserConfig));
		Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(new Callback_load(Singleton<CotCManager>.Instance.DoPing));
		Singleton<ResourceManager>.Instance.StartLoadFunctionQueue( delegate(bool isSuccess) {
			// On a failed load nothing is hidden or shown, so the current popup stays up.
			if(isSuccess){
				Singleton<MenuManager>.Instance.HidePopup();
				// When ScoreAttackMain is already the current menu it is refreshed in place.
				// Otherwise it is opened, so the two cases do not both happen.
				if((Singleton<MenuManager>.Instance.CurrentMenu!=null) && (Singleton<MenuManager>.Instance.CurrentMenu.nameID==typeof(ScoreAttackMain).Name)){
					Singleton<MenuManager>.Instance.CurrentMenu.UpdateContent();
				}else{
					Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
				}
			}
		});
	}

	/// <summary>
	/// _retry chooses where the player goes after the event's final reward is claimed. False opens
	/// the leaderboard and true opens the team selection popup for a new run. The flag is kept
	/// through the reconnect retry below.
	/// </summary>
	public void TakeRewardsCompleted (bool _retry=false)
	{
		Singleton<MenuManager>.Instance.LockMenu();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["token"] = Singleton<AntiCheatManager>.Instance.token;


		Singleton<CotCManager>.Instance.Gamer.Batches.Run("takeRewardScoreAttackCompleted", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
				delegate () {
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
				}
			);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Take Reward Completed Score Attack"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			// Code 517 counts as success here too, because the config and the leaderboard still
			// need setting when the reward was already claimed.
			if(result["code"]==200 || result["code"]==517){
				mScoreAttackConfig = result["score_attack_config"];
				// The static leaderboard fields are set before the menu opens, so LeaderboardMenu
				// reads this event. The board name is "score_attack_" followed by the event ID.
				LeaderboardMenu.eventID = mScoreAttackConfig["ID"];
				LeaderboardMenu.eventType = "score_attack";
				LeaderboardMenu.boardName = "score_attack_"+LeaderboardMenu.eventID;
				if(!_retry){
					Singleton<MenuManager>.Instance.HidePopup(null, true);
					Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
				}else{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
				}				
			}else if(state){
				Singleton<GameManager>.Instance.WaitForConnection(
					delegate(){
						// The retry closure captures _retry, so the retried call navigates the
						// same way as the first one.
						TakeRewardsCompleted(_retry);
					});
			}
		});
	}

	public void Heal (int _mercenaryId,int _potionType)
	{
		Singleton<MenuManager>.Instance.LockMenu();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		// The request names the mercenary and potion type. The server returns the potion counts
		// that remain, and those replace the local counts rather than the client subtracting them.
		param["mercenaryID"] = _mercenaryId;
		param["potionType"] = _potionType;
		param["token"] = Singleton<AntiCheatManager>.Instance.token;
		
		Singleton<CotCManager>.Instance.Gamer.Batches.Run("healMercenaryInScoreAttack", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Heal Score Attack"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{			
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			// The menu is looked up before branching because both the success and refusal paths
			// call UpdateAfterHeal. The cast assumes the menu registered under that name is a
			// ScoreAttackMain.
			ScoreAttackMain menu = (ScoreAttackMain)Singleton<MenuManager>.Instance.GetMenu(typeof(ScoreAttackMain).Name);
			if((int)result["code"]==200){
				Singleton<MenuManager>.Instance.UnlockMenu();
				mScoreAttackConfig = result["score_attack_config"];
				Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = (int)result["small_potion"];
				Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = (int)result["big_potion"];
				Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = (int)result["revive_potion"];
				menu.UpdateAfterHeal(true);
				Singleton<GameManager>.Instance.googleAnalytics.LogEvent("SCORE_ATTACK","HEAL",mScoreAttackConfig["round"],_potionType);
			}else if(state){
				// Code 500 only waits for the connection and keeps the menu locked. Other refused
				// codes unlock it and still apply the returned potion counts before
				// UpdateAfterHeal(false), so the local stock matches the server even when no heal
				// happened.
				if((int)result["code"]==500){
					Singleton<GameManager>.Instance.WaitForConnection();
				}else{
					Singleton<MenuManager>.Instance.UnlockMenu();
					Singleton<PersistentDatasManager>.Instance.mUserConfig.small_potion = (int)result["small_potion"];
					Singleton<PersistentDatasManager>.Instance.mUserConfig.big_potion = (int)result["big_potion"];
					Singleton<PersistentDatasManager>.Instance.mUserConfig.revive_potion = (int)result["revive_potion"];
					menu.UpdateAfterHeal(false);
				}
			}
		});
	}

	/// <summary>
	/// Confirmation popup before quitting. Only the left button is wired, and it calls
	/// AbortScoreAttack, which then hides this popup and passes cbk on.
	/// </summary>
	public void WarningQuitScoreAttack (Callback cbk)
	{
		PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
		// The button labels "YES" and "NO" are passed as raw text, while the title and body go
		// through localization.
		popupScript.SetInfos(I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Quit_Title"),I2.Loc.LocalizationManager.GetTermTranslation("PopUps/ScoreAttack_Quit_Body"),"YES","NO");
		popupScript.buttonLeft.gameObject.SetActive(true);
		popupScript.SetCallbackLeft(delegate() {
			AbortScoreAttack(cbk);
		});
		popupScript.buttonRight.gameObject.SetActive(false);
		Singleton<MenuManager>.Instance.ShowPopup(popupScript); 
	}


	public void AbortScoreAttack (Callback cbk)
	{
		// The popup is hidden before the request, so the confirmation closes even while the reply
		// is pending.
		Singleton<MenuManager>.Instance.LockMenu();
		Singleton<MenuManager>.Instance.HidePopup();
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		// This reads the stored config's ID. mScoreAttackConfig must be non-null here, so a run
		// has to have been loaded or created first.
		param["score_attack_id"] = mScoreAttackConfig["ID"];
		param["token"] = Singleton<AntiCheatManager>.Instance.token;
		
		Singleton<CotCManager>.Instance.Gamer.Batches.Run("abortScoreAttack", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Abort Score Attack"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			// The callback runs both on 200 and on a refused code with a true state. Only 200
			// stores the new config, so the caller cannot tell the two outcomes apart.
			if(result["code"]==200){
				mScoreAttackConfig = result["score_attack_config"];
				if(cbk!=null){
					cbk();
				}
			}else if(state){
				if(cbk!=null){
					cbk();
				}
			}
		});
		

	}

	/// <summary>
	/// Asks the server for rewards of a score attack event that has ended. The full reply is kept
	/// in mScoreAttackEndedRewards for the caller to read after a true callback.
	/// </summary>
	public void CheckEndedRewards (Callback_OperationDone cbk)
	{
		CotcSdk.Bundle param = CotcSdk.Bundle.CreateObject();
		param["eventType"] = "score_attack";
		param["token"] = Singleton<AntiCheatManager>.Instance.token;

		// The field is cleared before sending, so a caller that reads it after a transport failure
		// sees null and not a reply from an earlier check.
		mScoreAttackEndedRewards = null;
		Singleton<CotCManager>.Instance.Gamer.Batches.Run("takeRewardsEventEnded", param)
		.Catch((ex) => {
			CotcException exception = (CotcSdk.CotcException)(object)ex;
			Utility.LogError("Failed: "+exception.ErrorCode+" ("+exception.HttpStatusCode+")");
			Singleton<GameManager>.Instance.WaitForConnection(
					delegate () {
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name, false);
					}
				);
			Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSdk.CotcSettings.Instance.Environments[CotcSdk.CotcSettings.Instance.SelectedEnvironment].Name+" Take Rewards CB End"
			                                                    ,string.Empty+exception.ErrorCode+" "+exception.Message ,
			                                                    exception.StackTrace);
		})
		.Done((result) =>
		{

			mScoreAttackEndedRewards = null;
			mScoreAttackEndedRewards = result;
			bool state = Singleton<GameManager>.Instance.CheckGameState(result["code"]);
			// Success is read from the stored reply, not from result. Both are the same bundle
			// here.
			if((int)mScoreAttackEndedRewards["code"]==200){
				if(cbk!=null){
					cbk(true);
				}
			}else if(state){
				// Code 505 still reports true, so callers continue as if nothing is owed. Any code
				// other than 505 reports false. The server's msg is logged in both cases.
				if((int)mScoreAttackEndedRewards["code"]==505){//Event is not Taken In Account
					if(cbk != null){
						cbk(true);
					}
				}else{
					if(cbk != null){
						cbk(false);
					}
				}
				Utility.LogError(mScoreAttackEndedRewards["msg"].AsString(null));
			}
		});
	}
}
}
