/*
 * Shows the rewards for the seven rank tiers of one timed event. Callers pick the event through
 * the static eventType and eventID before the page is entered. Enter toggles the
 * participation-rewards button and calls UpdateContent, which starts one of four coroutines. Each
 * coroutine uses its manager's cached event record when the stored id matches eventID; otherwise
 * it asks the server and polls each frame for up to 30 seconds. It then requests leaderboard info,
 * and its Done callback finds a tier-rewards table entry for each tier and fills one row of list
 * with a mercenary icon, a weapon icon and one reward icon with a quantity. Tower Gates reads its
 * own table from TowerGatesManager, while the other three share CastleBattleManager's table and
 * tell entries apart by category.
 */
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace BraneBex
{
	/// <summary>
	/// Page whose input comes from two places: static fields set by other screens (eventID,
	/// eventType) and fields wired in the scene (list, buttonParticipationRewards). The statics
	/// keep their last value between visits.
	/// </summary>
	public class CastleBattleRewardsList : Page
	{
		/// <summary>
		/// Compared against the id field of each manager's cached record (cb_id, event_id, score_id
		/// or raid_id) to decide whether the cache can be reused, and sent as eventID in every
		/// server request.
		/// </summary>
		public static int eventID {get; set;}

		/// <summary>
		/// Picks the coroutine in UpdateContent: castle_battle, tower_gates, score_attack,
		/// raid_boss or raid_boss_hidden. Any other value, null included, starts none and leaves
		/// the rows as they were. It is also sent to getLeaderboardInfos and copied to
		/// PopupToNextLevel.
		/// </summary>
		public static string eventType {get; set;}

		public static string scene = "Page_REWARDS_LIST";

		/// <summary>
		/// Parent of the tier rows. Tier k (0 to 6) is written into child k + 1, so child 0 is
		/// never touched by the loops. Each row needs GameObject/ICON_REWARD,
		/// GameObject/ICON_WEAPON and GameObject/ICON_CHARACTER_2, because Find returns null for a
		/// missing path and the following GetComponent or gameObject call then fails.
		/// </summary>
		public GameObject list;

		/// <summary>
		/// Its active state is recomputed on every Enter.
		/// </summary>
		public GameObject buttonParticipationRewards;

		public override void Awake ()
		{
			// nameID is assigned before base.Awake runs, so the base setup already sees the
			// runtime type name as this page's id.
			nameID =  this.GetType ().Name;

			base.Awake ();
		}

		public override void Leave ()
		{
			base.Leave ();
		}

		public override void Enter ()
		{
			base.Enter ();

			// Only these two types offer participation rewards here. raid_boss_hidden reuses the
			// raid boss display but keeps the button hidden.
			if(eventType == "castle_battle" || eventType == "raid_boss"){
				buttonParticipationRewards.SetActive(true);
			}else{
				buttonParticipationRewards.SetActive(false);
			}

			// Runs after the button toggle, so every entry to the page starts a fresh load for the
			// current eventType.
			UpdateContent ();
		}

		public override void UpdateContent ()
		{
			base.UpdateContent ();

			// The list is activated before any data arrives, so each row keeps what it last showed
			// until a Done callback below refills it.
			list.SetActive (true);

			// The coroutine handles are not kept. raid_boss and raid_boss_hidden share one
			// coroutine.
			if(eventType == "castle_battle"){
				StartCoroutine(DisplayCastleBattleRewards());
			}else if(eventType == "tower_gates"){
				StartCoroutine(DisplayTowerGatesRewards());
			}else if(eventType == "score_attack"){
				StartCoroutine(DisplayScoreAttackRewards());
			}else if(eventType == "raid_boss" || eventType == "raid_boss_hidden"){
				StartCoroutine(DisplayRaidBossRewards());
			}
		}

		/// <summary>
		/// Loads the castle battle record, then leaderboard info, and fills the rows from
		/// CastleBattleManager's table using entries in category "Castle battle". Unlike the other
		/// three displays, it keeps the whole batch result as the record and reads its tier ids and
		/// reward id without fallback values.
		/// </summary>
		IEnumerator DisplayCastleBattleRewards(){

			// Prevent server call in Rewards
			if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards != null) {
				// Filled either from the EventManager cache or by the batch's Done callback. The
				// wait loop below polls this local once per frame.
				CotcSdk.Bundle CastleBattle = null;
				CotcSdk.Bundle parameters = Bundle.CreateObject ();
				// Seconds left to wait for the record. The Catch callback sets it to 0, so a
				// failed request ends the wait on the next frame instead of after 30 seconds. The
				// lambda captures this local, which the iterator keeps alive across yields.
				float timeOut = 30f;

				// The cache is reused only when mCastleBattle exists and its cb_id equals eventID.
				// For example, with cb_id 12 cached and eventID 13, a new getCastleBattle request
				// is sent.
				if(Singleton<EventManager>.Instance.mCastleBattle == null || 
					(Singleton<EventManager>.Instance.mCastleBattle != null && Singleton<EventManager>.Instance.mCastleBattle["cb_id"]!= eventID)) {

					parameters ["eventID"] = eventID;

					parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;

					// The request runs asynchronously. The coroutine does not wait on the promise
					// itself but on the CastleBattle local that Done assigns.
					Singleton<CotCManager>.Instance.Gamer.Batches.Run("getCastleBattle", parameters).Catch((ex) => 
						{
							CotcException ex2 = ex as CotcException;
							Utility.LogError("Failed: " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
							timeOut = 0f;
						}).Done((result) => 
							{
								// If this step throws, the error is logged and reported to
								// Crashlytics under the selected environment's name. CastleBattle
								// then stays null and the loop waits out the full timeout.
								try
								{
									CastleBattle = result;
								}
								catch(Exception ex)
								{
									Utility.LogError("Error "+ex.Message);
									Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Load Castle Battle Rewards", "Parse Error "+ex.Message, ex.StackTrace);
								}
							});
					}else{
					CastleBattle = Singleton<EventManager>.Instance.mCastleBattle;
				}

				// Time.deltaTime is subtracted once per frame, so the limit is 30 seconds of
				// scaled game time; at 60 fps that is about 1800 frames.
				while(CastleBattle==null && timeOut > 0) 
					{
						timeOut -= Time.deltaTime;
						// Resumes on the next frame, giving the batch callbacks a chance to run.
						yield return null;
					}

				// Reached when no record arrived before the timeout or after a failure. Connection
				// handling takes over and the rows are left untouched.
				if(CastleBattle == null){
					Singleton<GameManager>.Instance.WaitForConnection();
					yield break;
				}

				CharacterManager.Character character = null;
				WeaponsManager.Weapon weapon = null;

				// Slots 0 to 6 hold the mercenary and weapon ids for tiers 1 to 7, read from
				// merc_id_tierN and weapon_id_tierN. A value of -1 means that tier shows no such
				// icon. These values are converted straight to int, with no AsInt(-1) fallback.
				int[] id_merc = new int[7]; 
				int[] id_weapon = new int[7]; 
				for (int i = 0; i < 7; i++)
				{
					id_merc [i] = CastleBattle ["merc_id_tier" + (i + 1)];
					id_weapon [i] = CastleBattle ["weapon_id_tier" + (i + 1)];
				}

				ButtonCharacterList mercIcon = null;
				ButtonWeaponList weapIcon = null;
				Transform iconReward = null;

				// The same parameters bundle is reused and eventType is added here. When the cache
				// was hit, eventID and token are set for the first time here.
				parameters ["eventID"] = eventID;				
				parameters ["eventType"] = eventType;
				parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;
				// The rows are filled inside this request's Done callback, which runs after this
				// coroutine has already returned. Nothing in the coroutine waits for this
				// response.
				Singleton<CotCManager>.Instance.Gamer.Batches.Run("getLeaderboardInfos", parameters).Catch((ex) => 
					{
						CotcException ex2 = ex as CotcException;
						Utility.LogError("Failed : " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
						// On failure, connection handling runs with a callback that opens the
						// Support popup, and the error code and message are sent to Crashlytics.
						Singleton<GameManager>.Instance.WaitForConnection(()=>
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
						Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Get Leaderboard Infos", string.Empty+ex2.ErrorCode+" "+ex2.Message, ex2.StackTrace);
					}).Done((datasScore) => 
						{
							// The menu is unlocked for any response, before the code is checked.
							Singleton<MenuManager>.Instance.UnlockMenu ();
							// Codes 200 and 509 both fill the rows, and 505 hands over to
							// connection handling. Any other code leaves the rows as they were.
							if((int)datasScore ["code"]==200 || (int)datasScore["code"] == 509)
							{
								int totalScore = datasScore ["nbPlayersTotal"];
								int lengthReward = 0;

								int count = 0;
								// Chooses which reward set of the shared table applies to this
								// event; only entries carrying this cb_reward_id can match.
								int cb_reward_id = CastleBattle ["cb_reward_id"];
								// For each tier k, the inner loop stops at the first entry whose
								// category is "Castle battle", whose cb_reward_id matches and
								// whose requirement contains "rank tier #" followed by k + 1. The
								// index of that entry is left in count. The requirement is matched
								// as a substring, so the first entry containing the text wins.
								for (int k = 0; k < 7; k++) {
									for (count = 0; count < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; count++) {
										string requirement = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["requirement"];
										string category = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["category"];
										if (category == "Castle battle" && cb_reward_id == Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["cb_reward_id"]
										   && requirement.Contains ("rank tier #" + (k + 1))) {
											break;
										}
									}

									// The parameter is read as a float or an int, whichever type
									// the bundle holds. Any other type leaves it at 0.
									float parameter = 0f;
									if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Float)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}else if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Int)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}

									lengthReward = Mathf.CeilToInt (totalScore * (parameter / 100));

									// The reward and weapon icons are hidden before they are
									// re-evaluated, so values left from an earlier event do not
									// stay visible.
									iconReward = list.transform.GetChild (k + 1).Find ("GameObject/ICON_REWARD");
									iconReward.gameObject.SetActive (false);

									weapIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_WEAPON").GetComponent<ButtonWeaponList>();
									weapIcon.gameObject.SetActive (false);

									mercIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_CHARACTER_2").GetComponent<ButtonCharacterList>();
									// Any mercenary id other than -1 shows the icon. If
									// GetCharacterMaxEvo returns null, the icon stays active with
									// whatever it last displayed.
									if(id_merc[k] == -1)
									{
										mercIcon.gameObject.SetActive(false);
									}else{
										mercIcon.gameObject.SetActive(true);
										// The icon shows the mercenary in its max-evolution form,
										// with the centered level zone hidden afterwards.
										character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(id_merc[k]);
										if(character != null)
										{
											mercIcon.UpdateInfos(character, false, false, true, true);
											mercIcon.zoneLevelCentered.SetActive(false);
										}
									}

									if(id_weapon[k] == -1)
									{
										weapIcon.gameObject.SetActive(false);
									}else{
										weapIcon.gameObject.SetActive(true);
										// Weapons are matched by weapon_id with List.Find, which
										// yields null when none matches. In that case the icon
										// stays active but is not refreshed.
										weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == id_weapon[k]);
										if(weapon != null){
											weapIcon.UpdateInfos(weapon,false, false);
											weapIcon.levelCentered.SetActive(false);
										}
									}

									// Every key of the tier entry except the listed metadata keys
									// is taken as a reward amount. The row has one reward icon, so
									// each positive amount overwrites the sprite and text, and the
									// last positive key in enumeration order is what remains.
									foreach (var reward in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count].AsDictionary ()) {
										if (reward.Key != "cb_reward_id" &&
											reward.Key != "name" &&
											reward.Key != "category" &&
											reward.Key != "requirement" &&
											reward.Key != "parameter" &&
											reward.Key != "cb_points" && 
											reward.Key != "merc_id" && 
											reward.Key != "weapon_id") 
										{
											int amount = reward.Value;
											if (amount > 0) {
												iconReward.gameObject.SetActive (true);
												// The sprite is looked up through
												// Utility.iconSpriteMapping by the reward key, so
												// each amount key used in the table must appear in
												// that mapping.
												iconReward.Find ("REWARD/ICON").GetComponent<Image> ().sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping [reward.Key]);
												// Amounts from 1000 up are shown in thousands with
												// up to two decimals in the current culture. For
												// example, 1500 gives "x1.5k" and 1234 gives
												// "x1.23k", while 250 is shown plainly as "x250".
												if (amount > 999) {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + (amount / 1000f).ToString ("0.##", Utility.GetCurrentCultureInfo ()) + "k";
												} else {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + amount;
												}
											}
										}
									}
								}

								list.SetActive (true);
							}else if((int)datasScore["code"] == 505)
							{
								Singleton<GameManager>.Instance.WaitForConnection();
							}
						});
			}else{
				// Without the shared tier-rewards table nothing is requested, and connection
				// handling takes over.
				Singleton<GameManager>.Instance.WaitForConnection();
				yield break;
			}
		}

		/// <summary>
		/// Same flow as the castle battle display, but the record comes from TowerGatesManager:
		/// cached when its event_id equals eventID, otherwise fetched with towerGates_getEvent. The
		/// tiers come from TowerGatesManager's own table, category "Tower Gates", matched on
		/// reward_id.
		/// </summary>
		IEnumerator DisplayTowerGatesRewards(){

			// Prevent server call in Rewards
			if(Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards != null) {
				CotcSdk.Bundle towerGatesEvent = null;
				CotcSdk.Bundle parameters = Bundle.CreateObject ();
				float timeOut = 30f;

				if(Singleton<TowerGatesManager>.Instance.mTowerGatesEvent == null || 
					(Singleton<TowerGatesManager>.Instance.mTowerGatesEvent != null && Singleton<TowerGatesManager>.Instance.mTowerGatesEvent["event_id"]!= eventID)) {

					parameters ["eventID"] = eventID;

					parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;

					Singleton<CotCManager>.Instance.Gamer.Batches.Run("towerGates_getEvent", parameters).Catch((ex) => 
					{
						CotcException ex2 = ex as CotcException;
						Utility.LogError("Failed: " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
						timeOut = 0f;
					}).Done((result) => 
							{
								try
								{
									// Only the tower_gates_event member of the result is kept, not
									// the whole result. If reading it throws, the record stays
									// null until timeOut runs out.
									towerGatesEvent = result ["tower_gates_event"];
								}
								catch(Exception ex)
								{
									Utility.LogError("Error "+ex.Message);
									Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Load Tower Gates Rewards", "Parse Error "+ex.Message, ex.StackTrace);
								}
							});
				}else{
					towerGatesEvent = Singleton<TowerGatesManager>.Instance.mTowerGatesEvent;
				}

				while(towerGatesEvent==null && timeOut>0) 
				{
					timeOut -= Time.deltaTime;
					yield return null;
				}

				if(towerGatesEvent == null){
					Singleton<GameManager>.Instance.WaitForConnection();
					yield break;
				}

				CharacterManager.Character character = null;
				WeaponsManager.Weapon weapon = null;

				ButtonCharacterList mercIcon = null;
				ButtonWeaponList weapIcon = null;
				Transform iconReward = null;

				int[] id_merc = new int[7]; 
				int[] id_weapon = new int[7]; 
				// AsInt(-1) turns a missing tier id into -1, which hides that icon. For example, a
				// record without weapon_id_tier7 shows no weapon on the seventh row.
				id_merc [0] = towerGatesEvent ["merc_id_tier1"].AsInt(-1);
				id_merc [1] = towerGatesEvent ["merc_id_tier2"].AsInt(-1);
				id_merc [2] = towerGatesEvent ["merc_id_tier3"].AsInt(-1);
				id_merc [3] = towerGatesEvent ["merc_id_tier4"].AsInt(-1);
				id_merc [4] = towerGatesEvent ["merc_id_tier5"].AsInt(-1);
				id_merc [5] = towerGatesEvent ["merc_id_tier6"].AsInt(-1);
				id_merc [6] = towerGatesEvent ["merc_id_tier7"].AsInt(-1);
				id_weapon [0] = towerGatesEvent ["weapon_id_tier1"].AsInt(-1);
				id_weapon [1] = towerGatesEvent ["weapon_id_tier2"].AsInt(-1);
				id_weapon [2] = towerGatesEvent ["weapon_id_tier3"].AsInt(-1);
				id_weapon [3] = towerGatesEvent ["weapon_id_tier4"].AsInt(-1);
				id_weapon [4] = towerGatesEvent ["weapon_id_tier5"].AsInt(-1);
				id_weapon [5] = towerGatesEvent ["weapon_id_tier6"].AsInt(-1);
				id_weapon [6] = towerGatesEvent ["weapon_id_tier7"].AsInt(-1);

				parameters ["eventID"] = eventID;			
				parameters ["eventType"] = eventType;
				parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;
				Singleton<CotCManager>.Instance.Gamer.Batches.Run("getLeaderboardInfos", parameters).Catch((ex) => 
					{
						CotcException ex2 = ex as CotcException;
						Utility.LogError("Failed : " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(()=>
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
						Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Get Leaderboard Infos", string.Empty+ex2.ErrorCode+" "+ex2.Message, ex2.StackTrace);
					}).Done((datasScore) =>
						{
							Singleton<MenuManager>.Instance.UnlockMenu ();
							if((int)datasScore ["code"]==200 || (int)datasScore["code"] == 509)
							{
								int totalScore = datasScore ["nbPlayersTotal"];
								int lengthReward = 0;

								int count = 0;
								// A record without reward_id falls back to 0, so only table
								// entries whose reward_id is 0 can then match.
								int reward_id = towerGatesEvent ["reward_id"].AsInt(0);
								for (int k = 0; k < 7; k++) {
									for (count = 0; count < Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards.Count; count++) {
										string requirement = Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["requirement"];
										string category = Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["category"];
										// This table stores the reward set id under reward_id
										// instead of the cb_reward_id used by the shared table.
										int r_id = Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["reward_id"];
										if (r_id == reward_id && category == "Tower Gates" && requirement.Contains ("rank tier #" + (k + 1))) {
											break;
										}
									}

									float parameter = 0f;
									if(Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Float)
									{
										parameter = Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["parameter"];
									}else if(Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Int)
									{
										parameter = Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count] ["parameter"];
									}
									lengthReward = Mathf.CeilToInt (totalScore * (parameter / 100));

									iconReward = list.transform.GetChild (k + 1).Find ("GameObject/ICON_REWARD");
									iconReward.gameObject.SetActive (false);

									weapIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_WEAPON").GetComponent<ButtonWeaponList>();
									weapIcon.gameObject.SetActive (false);

									mercIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_CHARACTER_2").GetComponent<ButtonCharacterList>();
									if(id_merc[k] == -1)
									{
										mercIcon.gameObject.SetActive(false);
									}else{
										mercIcon.gameObject.SetActive(true);
										character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(id_merc[k]);
										if(character != null)
										{
											mercIcon.UpdateInfos(character, false, false, true, true);
											mercIcon.zoneLevelCentered.SetActive(false);
										}
									}

									if(id_weapon[k] == -1)
									{
										weapIcon.gameObject.SetActive(false);
									}else{
										weapIcon.gameObject.SetActive(true);
										weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == id_weapon[k]);
										if(weapon != null){
											weapIcon.UpdateInfos(weapon,false, false);
											weapIcon.levelCentered.SetActive(false);
										}
									}

									foreach (var reward in Singleton<TowerGatesManager>.Instance.mTowerGatesTierRewards [count].AsDictionary ()) {
										// reward_id takes the place of cb_reward_id among the
										// skipped metadata keys, following this table's layout.
										if (reward.Key != "reward_id" &&
											reward.Key != "name" &&
											reward.Key != "category" &&
											reward.Key != "requirement" &&
											reward.Key != "parameter" &&
											reward.Key != "cb_points" && 
											reward.Key != "merc_id" && 
											reward.Key != "weapon_id") 
										{
											int amount = reward.Value;
											if (amount > 0) {
												iconReward.gameObject.SetActive (true);
												iconReward.Find ("REWARD/ICON").GetComponent<Image> ().sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping [reward.Key]);
												if (amount > 999) {
													// Integer division drops the remainder before
													// formatting, and N00 means no decimals with group
													// separators. So 1500 gives "x1k", 999 gives "x999",
													// and 1500000 gives "x1,500k" in a culture that
													// groups with commas.
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + (amount / 1000).ToString ("N00", Utility.GetCurrentCultureInfo ()) + "k";
												} else {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + amount.ToString ("N00", Utility.GetCurrentCultureInfo ());
												}
											}
										}
									}
								}

								list.SetActive (true);
							}else if((int)datasScore["code"] == 505)
							{
								Singleton<GameManager>.Instance.WaitForConnection();
							}
						});
			}else{
				Singleton<GameManager>.Instance.WaitForConnection();
				yield break;
			}
		}

		/// <summary>
		/// The record comes from ScoreAttackManager when its score_id equals eventID; otherwise it
		/// is the score_attack_event member of getScoreAttackEvent. The tiers use
		/// CastleBattleManager's table with category "Score Attack", which is why the check at the
		/// top tests that manager's table.
		/// </summary>
		IEnumerator DisplayScoreAttackRewards(){

			// Prevent server call in Rewards
			if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards != null) {
				CotcSdk.Bundle ScoreAttackEvent = null;
				CotcSdk.Bundle parameters = Bundle.CreateObject ();
				float timeOut = 30f;

				if(Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent == null || 
					(Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent != null && Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent["score_id"]!= eventID)) {

					parameters ["eventID"] = eventID;

					parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;

					Singleton<CotCManager>.Instance.Gamer.Batches.Run("getScoreAttackEvent", parameters).Catch((ex) => 
					{
						CotcException ex2 = ex as CotcException;
						Utility.LogError("Failed: " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
						timeOut = 0f;
					}).Done((result) => 
							{
								try
								{
									ScoreAttackEvent = result ["score_attack_event"];
								}
								catch(Exception ex)
								{
									Utility.LogError("Error "+ex.Message);
									Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Load Score Attack Rewards", "Parse Error "+ex.Message, ex.StackTrace);
								}
							});
				}else{
					// Reusing the cached record skips the event request entirely; the leaderboard
					// request below is still sent.
					ScoreAttackEvent = Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent;
				}

				while(ScoreAttackEvent==null && timeOut>0) 
				{
					timeOut -= Time.deltaTime;
					yield return null;
				}

				if(ScoreAttackEvent == null){
					Singleton<GameManager>.Instance.WaitForConnection();
					yield break;
				}

				CharacterManager.Character character = null;
				WeaponsManager.Weapon weapon = null;

				int[] id_merc = new int[7]; 
				int[] id_weapon = new int[7]; 
				id_merc [0] = ScoreAttackEvent ["merc_id_tier1"].AsInt(-1);
				id_merc [1] = ScoreAttackEvent ["merc_id_tier2"].AsInt(-1);
				id_merc [2] = ScoreAttackEvent ["merc_id_tier3"].AsInt(-1);
				id_merc [3] = ScoreAttackEvent ["merc_id_tier4"].AsInt(-1);
				id_merc [4] = ScoreAttackEvent ["merc_id_tier5"].AsInt(-1);
				id_merc [5] = ScoreAttackEvent ["merc_id_tier6"].AsInt(-1);
				id_merc [6] = ScoreAttackEvent ["merc_id_tier7"].AsInt(-1);
				id_weapon [0] = ScoreAttackEvent ["weapon_id_tier1"].AsInt(-1);
				id_weapon [1] = ScoreAttackEvent ["weapon_id_tier2"].AsInt(-1);
				id_weapon [2] = ScoreAttackEvent ["weapon_id_tier3"].AsInt(-1);
				id_weapon [3] = ScoreAttackEvent ["weapon_id_tier4"].AsInt(-1);
				id_weapon [4] = ScoreAttackEvent ["weapon_id_tier5"].AsInt(-1);
				id_weapon [5] = ScoreAttackEvent ["weapon_id_tier6"].AsInt(-1);
				id_weapon [6] = ScoreAttackEvent ["weapon_id_tier7"].AsInt(-1);

				ButtonCharacterList mercIcon = null;
				ButtonWeaponList weapIcon = null;
				Transform iconReward = null;

				parameters ["eventID"] = eventID;
				parameters ["eventType"] = eventType;
				parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;
				Singleton<CotCManager>.Instance.Gamer.Batches.Run("getLeaderboardInfos", parameters).Catch((ex) => 
					{
						CotcException ex2 = ex as CotcException;
						Utility.LogError("Failed : " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
						Singleton<GameManager>.Instance.WaitForConnection(()=>
							{
								Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
							});
						Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Get Leaderboard Infos", string.Empty+ex2.ErrorCode+" "+ex2.Message, ex2.StackTrace);
					}).Done((datasScore) => 
						{
							Singleton<MenuManager>.Instance.UnlockMenu ();
							if((int)datasScore ["code"]==200 || (int)datasScore["code"] == 509)
							{
								int totalScore = datasScore ["nbPlayersTotal"];
								int lengthReward = 0;

								int count = 0;
								// A missing cb_reward_id becomes 0, so only table entries with
								// cb_reward_id 0 can match.
								int cb_reward_id = ScoreAttackEvent ["cb_reward_id"].AsInt(0);

								for (int k = 0; k < 7; k++) {
									for (count = 0; count < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; count++) {
										string requirement = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["requirement"];
										string category = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["category"];
										int r_id = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["cb_reward_id"];
										if (r_id == cb_reward_id  && category == "Score Attack" && requirement.Contains ("rank tier #" + (k + 1))) {
											break;
										}
									}

									float parameter = 0f;
									if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Float)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}else if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Int)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}
									lengthReward = Mathf.CeilToInt (totalScore * (parameter / 100));

									iconReward = list.transform.GetChild (k + 1).Find ("GameObject/ICON_REWARD");
									iconReward.gameObject.SetActive (false);

									weapIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_WEAPON").GetComponent<ButtonWeaponList>();
									weapIcon.gameObject.SetActive (false);

									mercIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_CHARACTER_2").GetComponent<ButtonCharacterList>();
									if(id_merc[k] == -1)
									{
										mercIcon.gameObject.SetActive(false);
									}else{
										mercIcon.gameObject.SetActive(true);
										character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(id_merc[k]);
										if(character != null)
										{
											mercIcon.UpdateInfos(character, false, false, true, true);
											mercIcon.zoneLevelCentered.SetActive(false);
										}
									}

									if(id_weapon[k] == -1)	//not visible on the tier
									{
										weapIcon.gameObject.SetActive(false);
									}else{
										weapIcon.gameObject.SetActive(true);
										weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == id_weapon[k]);
										if(weapon != null){
											weapIcon.UpdateInfos(weapon, false, false);
											weapIcon.levelCentered.SetActive(false);
										}
									}

									foreach (var reward in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count].AsDictionary ()) {
										if (reward.Key != "cb_reward_id" &&
											reward.Key != "name" &&
											reward.Key != "category" &&
											reward.Key != "requirement" &&
											reward.Key != "parameter" &&
											reward.Key != "cb_points" && 
											reward.Key != "merc_id" && 
											reward.Key != "weapon_id") 
										{
											int amount = reward.Value;
											if (amount > 0) {
												iconReward.gameObject.SetActive (true);
												iconReward.Find ("REWARD/ICON").GetComponent<Image> ().sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping [reward.Key]);
												if (amount > 999) {
													// Same truncating thousands format as the tower
													// gates display, so 2999 shows "x2k".
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + (amount / 1000).ToString ("N00", Utility.GetCurrentCultureInfo ()) + "k";
												} else {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + amount.ToString ("N00", Utility.GetCurrentCultureInfo ());
												}
											}
										}
									}
								}

								list.SetActive (true);
							}else if((int)datasScore["code"] == 505)
							{
								Singleton<GameManager>.Instance.WaitForConnection();
							}
						});
			}else{
				Singleton<GameManager>.Instance.WaitForConnection();
				yield break;
			}
		}

		/// <summary>
		/// Serves both raid_boss and raid_boss_hidden. The record comes from RaidBossManager when
		/// its raid_id equals eventID; otherwise it is the raid_boss_event member of
		/// getRaidBossEvent. The tiers use CastleBattleManager's table with category "Raid Boss".
		/// </summary>
		IEnumerator DisplayRaidBossRewards(){

			// Prevent server call in Rewards
			if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards != null) {
				CotcSdk.Bundle RaidBossEvent = null;
				CotcSdk.Bundle parameters = Bundle.CreateObject ();
				float timeOut = 30f;

				if(Singleton<RaidBossManager>.Instance.mRaidBossEvent == null || 
					(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"]!= eventID)) {

					parameters ["eventID"] = eventID;

					parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;

					Singleton<CotCManager>.Instance.Gamer.Batches.Run("getRaidBossEvent", parameters).Catch((ex) => 
						{
							CotcException ex2 = ex as CotcException;
							Utility.LogError("Failed: " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
							timeOut = 0f;
						}).Done((result) => 
							{
								try
								{
									// Only the raid_boss_event member is kept. A throw here leaves
									// the record null, and the wait then ends at the timeout.
									RaidBossEvent = result ["raid_boss_event"];
								}
								catch(Exception ex)
								{
									Utility.LogError("Error "+ex.Message);
									Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Load Raid Boss Rewards", "Parse Error "+ex.Message, ex.StackTrace);
								}
							});
				}else{
					RaidBossEvent = Singleton<RaidBossManager>.Instance.mRaidBossEvent;
				}

				while(RaidBossEvent==null && timeOut>0) 
				{
					timeOut -= Time.deltaTime;
					yield return null;
				}

				if(RaidBossEvent == null){
					Singleton<GameManager>.Instance.WaitForConnection();
					yield break;
				}

				CharacterManager.Character character = null;
				WeaponsManager.Weapon weapon = null;

				int[] id_merc = new int[7]; 
				int[] id_weapon = new int[7]; 
				id_merc [0] = RaidBossEvent ["merc_id_tier1"].AsInt(-1);
				id_merc [1] = RaidBossEvent ["merc_id_tier2"].AsInt(-1);
				id_merc [2] = RaidBossEvent ["merc_id_tier3"].AsInt(-1);
				id_merc [3] = RaidBossEvent ["merc_id_tier4"].AsInt(-1);
				id_merc [4] = RaidBossEvent ["merc_id_tier5"].AsInt(-1);
				id_merc [5] = RaidBossEvent ["merc_id_tier6"].AsInt(-1);
				id_merc [6] = RaidBossEvent ["merc_id_tier7"].AsInt(-1);
				id_weapon [0] = RaidBossEvent ["weapon_id_tier1"].AsInt(-1);
				id_weapon [1] = RaidBossEvent ["weapon_id_tier2"].AsInt(-1);
				id_weapon [2] = RaidBossEvent ["weapon_id_tier3"].AsInt(-1);
				id_weapon [3] = RaidBossEvent ["weapon_id_tier4"].AsInt(-1);
				id_weapon [4] = RaidBossEvent ["weapon_id_tier5"].AsInt(-1);
				id_weapon [5] = RaidBossEvent ["weapon_id_tier6"].AsInt(-1);
				id_weapon [6] = RaidBossEvent ["weapon_id_tier7"].AsInt(-1);

				ButtonCharacterList mercIcon = null;
				ButtonWeaponList weapIcon = null;
				Transform iconReward = null;

				parameters ["eventID"] = eventID;
				// eventType is sent as given, so raid_boss and raid_boss_hidden send different
				// values to the server for the same display.
				parameters ["eventType"] = eventType;
				parameters ["token"] = Singleton<AntiCheatManager>.Instance.token;
				Singleton<CotCManager>.Instance.Gamer.Batches.Run("getLeaderboardInfos", parameters).Catch((ex) => 
				{
					CotcException ex2 = ex as CotcException;
					Utility.LogError("Failed : " + ex2.ErrorCode + " (" + ex2.HttpStatusCode + ")");
					Singleton<GameManager>.Instance.WaitForConnection(()=>
					{
						Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name);
					});
					Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name+" Get Leaderboard Infos", string.Empty+ex2.ErrorCode+" "+ex2.Message, ex2.StackTrace);
				}).Done((datasScore) => 
						{
							Singleton<MenuManager>.Instance.UnlockMenu ();
							if((int)datasScore ["code"]==200 || (int)datasScore["code"] == 509)
							{
								int totalScore = datasScore ["nbPlayersTotal"];
								int lengthReward = 0;

								int count = 0;
								int cb_reward_id = RaidBossEvent ["cb_reward_id"].AsInt(0);
								// Each of the seven tiers takes the first "Raid Boss" entry with
								// the matching cb_reward_id whose requirement contains its tier
								// text.
								for (int k = 0; k < 7; k++) {
									for (count = 0; count < Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards.Count; count++) {
										string requirement = 				Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["requirement"];
										string category = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["category"];
										int r_id = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["cb_reward_id"];
										if (r_id == cb_reward_id && category == "Raid Boss" && requirement.Contains ("rank tier #" + (k + 1)))
											break;
									}

									float parameter = 0f;
									if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Float)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}else if(Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"].Type == CotcSdk.Bundle.DataType.Int)
									{
										parameter = Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count] ["parameter"];
									}

									lengthReward = Mathf.CeilToInt (totalScore * (parameter / 100));

									iconReward = list.transform.GetChild (k + 1).Find ("GameObject/ICON_REWARD");
									iconReward.gameObject.SetActive (false);

									weapIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_WEAPON").GetComponent<ButtonWeaponList>();
									weapIcon.gameObject.SetActive (false);

									mercIcon = list.transform.GetChild (k + 1).Find ("GameObject/ICON_CHARACTER_2").GetComponent<ButtonCharacterList>();
									if(id_merc[k] == -1)
									{
										mercIcon.gameObject.SetActive(false);
									}else{
										mercIcon.gameObject.SetActive(true);
										character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(id_merc[k]);
										if(character != null)
										{
											mercIcon.UpdateInfos(character, false, false, true, true);
											mercIcon.zoneLevelCentered.SetActive(false);
										}
									}

									if(id_weapon[k] == -1)
									{
										weapIcon.gameObject.SetActive(false);
									}else{
										weapIcon.gameObject.SetActive(true);
										weapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == id_weapon[k]);
										if(weapon != null){
											weapIcon.UpdateInfos(weapon,false, false);
											weapIcon.levelCentered.SetActive(false);
										}
									}

									foreach (var reward in Singleton<CastleBattleManager>.Instance.mCastleBattleTierRewards [count].AsDictionary ()) {
										if (reward.Key != "cb_reward_id" &&
											reward.Key != "name" &&
											reward.Key != "category" &&
											reward.Key != "requirement" &&
											reward.Key != "parameter" &&
											reward.Key != "cb_points" && 
											reward.Key != "merc_id" && 
											reward.Key != "weapon_id") 
										{
											int amount = reward.Value;
											if (amount > 0) {
												iconReward.gameObject.SetActive (true);
												iconReward.Find ("REWARD/ICON").GetComponent<Image> ().sprite = Singleton<ResourceManager>.Instance.GetSprite(Utility.iconSpriteMapping [reward.Key]);
												if (amount > 999) {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + (amount / 1000).ToString ("N00", Utility.GetCurrentCultureInfo ()) + "k";
												} else {
													iconReward.Find ("TEXT_QTY").GetComponent<Text> ().text = "x" + amount.ToString ("N00", Utility.GetCurrentCultureInfo ());
												}
											}
										}
									}
								}

								list.SetActive (true);
							}else if((int)datasScore["code"] == 505)
							{
								Singleton<GameManager>.Instance.WaitForConnection();
							}
						});
			}else{
				Singleton<GameManager>.Instance.WaitForConnection();
				yield break;
			}
		}

		/// <summary>
		/// eventType is copied into PopupToNextLevel's static field before the popup is shown, so
		/// the popup sees the current event type when it opens.
		/// </summary>
		public void ShowParticipationRewards(){
			PopupToNextLevel.eventType = eventType;

			Singleton<MenuManager>.Instance.ShowPopup (typeof(PopupToNextLevel).Name, true);
		}
	}
}
