/*
 * Keeps the signed-in player's account data in memory and syncs it with the CotC backend. Login
 * identity is kept locally in PlayerPrefs through save, load and delete. Each load method asks the
 * backend for one piece of data and passes the answer to a matching Set method, which parses it
 * with LitJson into the nested classes or keeps the raw Bundle. It then reports success through
 * the callback. The userDatas bundle holds per-player lists such as seen inbox messages or weapons
 * no longer new, mirrored in the m* lists, and the save* methods copy a list back into its array
 * before SaveUserDatas writes the bundle to the gamer VFS. SetUserDatas must run before
 * SetUserMercenaries, SetUserWeapons and the save* methods, because they read those lists and
 * arrays.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using CotcSdk;
using LitJson;

namespace BraneBex
{
	#region PersistentDatasManager
	/// <summary>
	/// Reached as Singleton&lt;PersistentDatasManager&gt;.Instance; several methods below also go
	/// through that instance instead of this, so they act on the same object.
	/// </summary>
	public class PersistentDatasManager : Singleton<PersistentDatasManager>
	{
		#region Variables
		/// <summary>
		/// Only ever set to empty here: save does not write it and load does not read it.
		/// </summary>
		public string user_password;
		public string user_secret;
		public string user_id;
		public string user_name;
		public string user_network_id;
		/// <summary>
		/// Bundle stored under the USER_DATAS key of the gamer VFS; SetUserDatas makes sure it
		/// holds the six tracked arrays that the save* methods index.
		/// </summary>
		public Bundle userDatas;
		/// <summary>
		/// Mirrors the "achievementSeen" array of userDatas; saveActiveAchievement writes it back.
		/// </summary>
		public List<int> mActiveAchievementIds;
		/// <summary>
		/// Mirrors the "achievementUnlocked" array; rebuilt by saveLastAchievementUnlocked from
		/// achievements at full progress.
		/// </summary>
		public List<int> mLastAchievementIds;
		/// <summary>
		/// IDs of user weapons already seen, mirrored in "weaponsNotNew"; SetUserWeapons and
		/// SetWeaponForMercenary both add to it.
		/// </summary>
		public List<int> mWeaponsNotNew;
		/// <summary>
		/// IDs of user mercenaries already seen, mirrored in "mercenariesNotNew";
		/// SetUserMercenaries reads and extends it.
		/// </summary>
		public List<int> mMercenariesNotNew;
		public Bundle mQuestEmeraldCap;
		public Bundle mAchvtsUnlocked;
		public LoginNetwork user_login_network;
		public List<Team> mUserTeams;
		public List<Mercenary> mUserMercenaries;
		public List<Weapon> mUserWeapons;
		public UserConfig mUserConfig;
		public Bundle mUserProperties;
		/// <summary>
		/// Player achievement state keyed by achievement name; saveLastAchievementUnlocked looks
		/// entries up with the "achiev_name" field of mAchievements.
		/// </summary>
		public Dictionary<string,AchievementDefinition> mUserAchievements;
		/// <summary>
		/// Game-wide achievement definitions; each entry is read for "achiev_name" and "achiev_id".
		/// </summary>
		public List<Bundle> mAchievements;
		/// <summary>
		/// Inbox messages from the server; each entry is read for "ID" and "type".
		/// </summary>
		public List<Bundle> mUserInbox;
		/// <summary>
		/// Indexed by player level minus one; GetUserAutoLoopMaxValue reads "nb_auto_quest" from
		/// the entry.
		/// </summary>
		public Bundle mPlayerXpLevelUpConfig;
		public Bundle mMercenaryXpLevelUpConfig;
		public Bundle mWeaponXpLevelUpConfig;
		/// <summary>
		/// Custom IDs of pending allies, mirrored in "lastAlliesPending".
		/// </summary>
		public List<string> mLastAlliesPending;
		/// <summary>
		/// Message IDs already seen, mirrored in "inboxSeen".
		/// </summary>
		public List<int> mLastInboxMessageIds;

		
		/// <summary>
		/// Filled by JsonMapper from the server's mercenary array, so property names must match the
		/// JSON keys exactly. isNew is an int; SetUserMercenaries treats 0 as already seen.
		/// </summary>
		public class Mercenary
		{
			#pragma warning disable 0414
			/// <summary>
			/// JsonMapper builds each element through this parameterless constructor before setting
			/// properties.
			/// </summary>
			public Mercenary(){}
			public int ID { get; set; }
			public int characterID { get; set; }
			public long HP { get; set; }
			public int ATK { get; set; }
			public int SPD { get; set; }
			public float XP { get; set; }
			public int level { get; set; }
			public int userWeaponID { get; set; }
			public bool isLeader { get; set; }
			public int XPPreviousLevelUp { get; set; }
			public int XPNextLevelUp { get; set; }
			public int isNew { get; set; }
			public bool isLocked { get; set; }
			public bool isActivated { get; set; }
			public string baseDrop { get ; set; }
			public List<int> evoLevelHisto { get ; set; }
			#pragma warning restore 0414
		}
		
		/// <summary>
		/// Parsed straight from the TEAMS value by SetUserTeams; slots holds the entries of one
		/// team.
		/// </summary>
		public class Team
		{
			#pragma warning disable 0414
			public Team(){}
			public int ID { get; set; }
			public List<int> slots { get; set; }
			public bool isUsedForQuest { get; set; }
			public bool isFavourite { get; set; }
			public int chapterId { get; set; }
			public int questId { get; set; }		
			#pragma warning restore 0414
		}
		
		/// <summary>
		/// Filled by JsonMapper from the "weapons" array; as with Mercenary, isNew 0 means already
		/// seen and property names must match the JSON keys.
		/// </summary>
		public class Weapon
		{		
			#pragma warning disable 0414
			public Weapon(){}
			public int ID { get; set; }
			public int weaponID { get; set; }
			public int HP { get; set; }
			public int ATK { get; set; }
			public float XP { get; set; }
			public int XPPreviousLevelUp { get; set; }
			public int XPForNextLevelUp { get; set; }
			public int level { get; set; }
			public float procRate { get; set; }
			public int skillLevel { get; set; }
			public float skillXP { get; set; }
			public int cptIdenticalWeaponFusion { get; set; }
			public int isNew { get; set; }
			public bool isLocked { get; set; }
			public int skillXPPreviousLevelUp { get; set; }
			public int skillXPNextLevelUp { get; set; }	
			public bool isActivated { get; set; }
			public int oneMoreHP { get; set; }
			public int oneMoreATK { get; set; }
			#pragma warning restore 0414
		}

		/// <summary>
		/// SetUserBalance fills this by reflection, matching each property name against a key of
		/// the balance bundle, so a renamed property stops receiving its value.
		/// </summary>
		public class UserConfig
		{
			#pragma warning disable 0414
			public UserConfig(){}
			public long player_xp { get; set; }
			public int level { get; set; }
			public int max_friends { get; set; }
			public int gold { get; set; }
			public int emerald { get; set; }
			public int diamonds { get; set; }
			public int mini_diamonds { get; set; }
			public int big_potion { get; set; }
			public int small_potion { get; set; }
			public int revive_potion { get; set; }
			public int red_tonic { get; set; }
			public int magic_find { get; set; }
			public int quest_speedup { get; set; }
			public int life { get; set; }
			public int max_life { get; set; }
			public int arkydia_crown { get; set; }
			public int ore_platinum { get; set; }
			public int ore_silver { get; set; }
			public int ore_bronze { get; set; }
			public int ore_copper { get; set; }
			public int team_slot { get; set; }
			public int max_mercenaries { get; set; }
			public int max_weapons { get; set; }
			public int green_star { get; set; }
			public int red_star { get; set; }
			public int auto_quest { get; set; }
			public int auto_heal { get; set; }
			public int unlock_gacha_gold_100 { get; set; }
			public int allies_tg_slots { get; set; }
			public int gold_collected { get; set; }
			
			public int OpenWoodChests { get; set; }
			public int OpenSilverChests { get; set; }
			public int OpenGoldChests { get; set; }
			public int ClearQuest { get; set; }
			public int ClearQuestExpert { get; set; }
			public int TotalLoginDays { get; set; }
			public int ConsecutiveLoginDays { get; set; }
			public int TotalMercenariesEvolution { get; set; }
			public int TotalLoopsCompleted { get; set; }
			public int CBFightWin { get; set; }
			public int quick_fight { get; set; }
			public int purchase_diamonds { get; set; }
			
					
			
			/// <summary>
			/// String indexer over the properties, used by SetUserBalance. A name with no matching
			/// property makes GetProperty return null, and the next call then throws
			/// NullReferenceException.
			/// </summary>
			public object this[string propertyName]
			{
				get
				{
					Type myType = typeof(UserConfig);
					PropertyInfo myPropInfo = myType.GetProperty(propertyName);
					return myPropInfo.GetValue(this, null);
				}
				set
				{
					Type myType = typeof(UserConfig);
					PropertyInfo myPropInfo = myType.GetProperty(propertyName);
					// SetValue does not convert numbers: the value must already have the
					// property's type, which is why SetUserBalance casts to long for player_xp and
					// to int for the rest.
					myPropInfo.SetValue(this, value, null);
				}
			}
			#pragma warning restore 0414
		}
		#endregion

		#region Main Methods

		/// <summary>
		/// Protected so instances come through the Singleton base; identity fields start empty so
		/// load and delete have a known baseline.
		/// </summary>
		protected PersistentDatasManager()
		{
			this.user_password = String.Empty;
			this.user_secret = String.Empty;
			this.user_id = String.Empty;
			this.user_name = String.Empty;
			this.user_network_id = String.Empty;
			this.user_login_network = LoginNetwork.None;
		}

		public override void Awake()
		{
			base.Awake();
		}

		/// <summary>
		/// Writes the login identity to PlayerPrefs; note user_network_id goes under the key
		/// "user_network". PlayerPrefs.Save flushes to disk at once rather than waiting for the
		/// application to quit.
		/// </summary>
		public void save()
		{
			PlayerPrefs.SetString("user_secret", this.user_secret);
			PlayerPrefs.SetString("user_id", this.user_id);
			PlayerPrefs.SetString("user_name", this.user_name);
			PlayerPrefs.SetString("user_network", this.user_network_id);
			PlayerPrefs.SetInt("user_login_network", (int)this.user_login_network);
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Reverse of save: missing keys give empty strings and a network value of 0 cast to
		/// LoginNetwork.
		/// </summary>
		public void load()
		{
			this.user_secret = PlayerPrefs.GetString("user_secret", String.Empty);
			this.user_id = PlayerPrefs.GetString("user_id", String.Empty);
			this.user_name = PlayerPrefs.GetString("user_name", String.Empty);
			this.user_network_id = PlayerPrefs.GetString("user_network", String.Empty);
			this.user_login_network = (LoginNetwork)PlayerPrefs.GetInt("user_login_network", 0);
		}

		/// <summary>
		/// DeleteAll wipes every PlayerPrefs key of the application, not only the ones save writes.
		/// </summary>
		public void delete()
		{
			PlayerPrefs.DeleteAll();
			this.user_password = String.Empty;
			this.user_secret = String.Empty;
			this.user_id = String.Empty;
			this.user_name = String.Empty;
			this.user_network_id = String.Empty;
			this.user_login_network = LoginNetwork.None;
		
			this.userDatas = null;
			
			// The seen and unlocked lists are cleared and not nulled. SetUserDatas then keeps
			// them, and still creates the bundle arrays for missing keys.
			if(mLastAchievementIds != null)
				mLastAchievementIds.Clear();
			if(mLastAlliesPending != null)
				mLastAlliesPending.Clear();
			if(mLastInboxMessageIds != null)
				mLastInboxMessageIds.Clear();
			if(mMercenariesNotNew != null)
				mMercenariesNotNew.Clear();
			if(mWeaponsNotNew != null)
				mWeaponsNotNew.Clear();
			if(mActiveAchievementIds != null)
				mActiveAchievementIds.Clear();
	
			// Nulled so that the matching load methods rebuild them for the next account.
			this.mUserTeams = null;		
			this.mUserMercenaries = null;
			this.mUserWeapons = null;
			this.mUserInbox = null;

			this.mUserConfig = null;
			this.mUserAchievements = null;
			this.mUserProperties = null;
		}
		#endregion
		#region USER
		#region datas
		/// <summary>
		/// Fetches USER_DATAS from the gamer VFS and hands result["result"][USER_DATAS] to
		/// SetUserDatas; the callback gets SetUserDatas's result, or false when the request fails.
		/// </summary>
		public void LoadUserDatas(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.USER_DATAS)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				
				if (userDatas != null)
				{
					userDatas = null;
				}
				
				if (SetUserDatas(result["result"][CotCUserKeysStorage.USER_DATAS])==true)
				{
					if (cbk != null) cbk(true);
				}
				else
				{
					if (cbk != null) cbk(false);
				}
			});
		}
		
		/// <summary>
		/// Installs the bundle as userDatas and syncs each tracked list with it. Returns false
		/// after any exception, which also puts GameManager into its waiting-for-connection state
		/// and records the error in Crashlytics.
		/// </summary>
		public bool SetUserDatas(Bundle _userDatas)
		{
			try
			{
				userDatas = _userDatas;
				DateTime PST = DateTime.UtcNow;
				
				TimeSpan offset = new TimeSpan(-8,0,0);
				
				PST.Subtract(offset);

				// Only the day of the month is compared and stored, so values run from 1 to 31 and
				// the same day number in another month counts as equal.
				if (PST.Day != (int)userDatas["last_day"])
				{
					userDatas["last_day"] = PST.Day;
				}
				
				// The same pattern repeats for each tracked list. When the key is missing, the
				// bundle array is created, and the list too if it is still null. When the key
				// exists, the list is rebuilt from the stored JSON, which replaces any earlier
				// instance.
				if (userDatas.Has("inboxSeen") == false)
				{
					// The list may already exist, cleared, from an earlier login; the array is
					// still added, because saveLastInboxMessageIds indexes it.
					userDatas["inboxSeen"] = Bundle.CreateArray();
					if(mLastInboxMessageIds==null)
					{
						mLastInboxMessageIds = new List<int>();
					}
				}
				else
				{
					if(mLastInboxMessageIds!=null)
						mLastInboxMessageIds.Clear();
	
					// The array's string form is parsed by JsonMapper; a parse failure jumps to
					// the catch below.
					mLastInboxMessageIds = JsonMapper.ToObject<List<int>>(userDatas["inboxSeen"].ToString());
				}

				if (userDatas.Has("achievementSeen") == false)
				{
					userDatas["achievementSeen"] = Bundle.CreateArray();
					if(mActiveAchievementIds==null)
					{
						mActiveAchievementIds = new List<int>();
					}
				}
				else
				{
					if(mActiveAchievementIds!=null)
						mActiveAchievementIds.Clear();

					mActiveAchievementIds = JsonMapper.ToObject<List<int>>(userDatas["achievementSeen"].ToString());
				}

				if (userDatas.Has("achievementUnlocked") == false)
				{
					userDatas["achievementUnlocked"] = Bundle.CreateArray();
					if(mLastAchievementIds==null)
					{
						mLastAchievementIds = new List<int>();
					}
				}
				else
				{
					if(mLastAchievementIds!=null)
						mLastAchievementIds.Clear();
	
					mLastAchievementIds = JsonMapper.ToObject<List<int>>(userDatas["achievementUnlocked"].ToString());
				}

				if (userDatas.Has("mercenariesNotNew") == false)
				{
					userDatas["mercenariesNotNew"] = Bundle.CreateArray();
					if(mMercenariesNotNew==null)
					{
						mMercenariesNotNew = new List<int>();
					}
				}
				else
				{
					if(mMercenariesNotNew!=null)
						mMercenariesNotNew.Clear();

					mMercenariesNotNew = JsonMapper.ToObject<List<int>>(userDatas["mercenariesNotNew"].ToString());
				}

				if (userDatas.Has("weaponsNotNew") == false)
				{		
					userDatas["weaponsNotNew"] = Bundle.CreateArray();
					if(mWeaponsNotNew==null)
					{
						mWeaponsNotNew = new List<int>();
					}
				}
				else
				{
					if(mWeaponsNotNew!=null)
						mWeaponsNotNew.Clear();

					mWeaponsNotNew = JsonMapper.ToObject<List<int>>(userDatas["weaponsNotNew"].ToString());

				}
				if (userDatas.Has("lastAlliesPending") == false)
				{
					userDatas["lastAlliesPending"] = Bundle.CreateArray();
					if(this.mLastAlliesPending==null)
					{
						mLastAlliesPending = new List<string>();
					}
				}
				else
				{
					if(this.mLastAlliesPending!=null)
						this.mLastAlliesPending.Clear();

					// Same rebuild as above, but with string elements for ally custom IDs.
					mLastAlliesPending = JsonMapper.ToObject<List<string>>(userDatas["lastAlliesPending"].ToString());
				}
				
			}
			catch(Exception e)
			{
				Singleton<GameManager>.Instance.WaitForConnection();
				Utility.LogError("Error :" + e.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " userDatas", "Parse Error " + e.Message, e.StackTrace);
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Writes the whole userDatas bundle back to USER_DATAS. Does nothing when there is no
		/// gamer yet or no bundle; there is no callback, and errors are only logged.
		/// </summary>
		public void SaveUserDatas()
		{
			if(Singleton<CotCManager>.Instance.Gamer != null && userDatas != null)
			{
				Singleton<CotCManager>.Instance.Gamer.GamerVfs.SetValue(CotCUserKeysStorage.USER_DATAS, userDatas)
				.Catch(ex => {
					CotcException tmp = (CotcException)ex; 
					Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
					// Show an error
				})
						.Done(ok => {			
				});
			}
		}
		#endregion
		#region mercenaries
		/// <summary>
		/// Loads the MERCENARIES value. An empty result gives an empty mercenary list but leaves ok
		/// false, so the callback reports false in that case too.
		/// </summary>
		public void loadUserMercenaries(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.MERCENARIES)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed to login: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				bool ok = false;
				if (result.IsEmpty == false)
					ok = SetUserMercenaries(result["result"][CotCUserKeysStorage.MERCENARIES]);
				else
				{
					mUserMercenaries = JsonMapper.ToObject<List<Mercenary>>("[]");
				}
				
				if (cbk != null) cbk(ok);
			});
		}
		
		/// <summary>
		/// The value is JSON text: it is parsed into a Bundle, and its "mercenaries" array is
		/// serialized again for JsonMapper. The previous list is cleared first, so on a parse error
		/// mUserMercenaries stays null.
		/// </summary>
		public bool SetUserMercenaries(Bundle mercs)
		{
			try
			{
				if (mUserMercenaries != null)
				{
					mUserMercenaries.Clear();
					mUserMercenaries = null;
				}		
				Bundle info = Bundle.FromJson(mercs);
				mUserMercenaries = JsonMapper.ToObject<List<Mercenary>>(info["mercenaries"].ToJson());
			}
			catch(Exception e)
			{
				Singleton<GameManager>.Instance.WaitForConnection();
				Utility.LogError("Error :" + e.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " User Mercenaries", "Parse Error " + e.Message, e.StackTrace);
				return false;
			}

			// Runs outside the try, so mMercenariesNotNew must already exist. Example: with seen
			// list [5], mercenary 5 arriving with isNew 1 is forced to 0, mercenary 7 arriving
			// with isNew 0 is added, and mercenary 9 with isNew 1 stays new. Additions are not
			// saved here; saveMercenariesNotNew does that.
			foreach (Mercenary merc in mUserMercenaries)
			{
				if (this.mMercenariesNotNew.Contains(merc.ID))
				{
					merc.isNew = 0;
				}
				else if (merc.isNew == 0)
				{
					this.mMercenariesNotNew.Add(merc.ID);
				}
			}
			return true;
		}
		#endregion
		#region teams
		/// <summary>
		/// Drops the old team list before asking for TEAMS; an empty result leaves mUserTeams null
		/// and the callback gets false.
		/// </summary>
		public void loadUserTeams(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.TEAMS)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed to login: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				if (mUserTeams != null)
				{
					mUserTeams.Clear();
					mUserTeams = null;
				}
				bool ok = false;
				if (result.IsEmpty == false)
					ok = SetUserTeams(result["result"][CotCUserKeysStorage.TEAMS]);
				if (cbk != null) cbk(ok);
			});
		}

		public bool SetUserTeams(Bundle _teams)
		{
			try
			{
				// Unlike mercenaries and weapons, the value itself is the team array, with no
				// wrapping key.
				mUserTeams = JsonMapper.ToObject<List<Team>>(_teams);
			}
			catch(Exception e)
			{
				Singleton<GameManager>.Instance.WaitForConnection();
				Utility.LogError("Error :" + e.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " User Teams", "Parse Error " + e.Message, e.StackTrace);
				return false;
			}
			return true;
		}
		#endregion
		#region weapons
		/// <summary>
		/// Same flow as loadUserMercenaries: an empty result gives an empty list but reports false.
		/// </summary>
		public void loadUserWeapons(Callback_OperationDone cbk)
		{			
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.WEAPONS)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed to login: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				if (mUserWeapons != null)
				{
					mUserWeapons.Clear();
					mUserWeapons = null;
				}
				
				bool ok = false;
				
				if (result.IsEmpty == false)
					ok = SetUserWeapons(result["result"][CotCUserKeysStorage.WEAPONS]);
				else
				{
					mUserWeapons = JsonMapper.ToObject<List<Weapon>>("[]");
				}
				
				if (cbk != null) cbk(ok);
			});
		}

		/// <summary>
		/// Does not clear the previous list first, so when called directly and parsing fails, the
		/// old mUserWeapons stays in place.
		/// </summary>
		public bool SetUserWeapons(Bundle userWeapons)
		{
			try
			{
				Bundle info = Bundle.FromJson(userWeapons);
				mUserWeapons = JsonMapper.ToObject<List<Weapon>>(info["weapons"].ToJson());
			}
			catch (Exception e)
			{
				Singleton<GameManager>.Instance.WaitForConnection();
				Utility.LogError("Error :" + e.Message);
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " User Weapons", "Parse Error " + e.Message, e.StackTrace);
				return false;
			}


			// Same reconciliation as for mercenaries, driven by mWeaponsNotNew, which must be
			// non-null.
			foreach (Weapon weap in mUserWeapons)
			{
				if (this.mWeaponsNotNew.Contains(weap.ID))
				{
					weap.isNew = 0;
				}
				else if (weap.isNew == 0)
				{
					this.mWeaponsNotNew.Add(weap.ID);
				}
			}
			return true;
		}
		#endregion
		/// <summary>
		/// A weapon ID of -1 detaches the current weapon through the "detachWeaponOfMercenary"
		/// batch; any other value attaches that user weapon. The menu is locked before the request
		/// is sent.
		/// </summary>
		public void SetWeaponForMercenary(Callback_OperationDone cbk, int user_mercenary_id, int user_weapon_id)
		{
			Singleton<MenuManager>.Instance.LockMenu();
			string batchConfig;
			Bundle parameters = Bundle.CreateObject();
			if (user_weapon_id == -1)
			{
				batchConfig = "detachWeaponOfMercenary";
				parameters["mercenaryId"] = user_mercenary_id;
			}
			else
			{
				batchConfig = "attachWeaponToMercenary";
				parameters["mercenaryId"] = user_mercenary_id;
				parameters["userWeaponId"] = user_weapon_id;
			}
			
			// Every batch call in this class sends the AntiCheatManager token with its parameters.
			parameters["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run(batchConfig, parameters)
				.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name ,callback_close:null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " " + batchConfig, "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				
				// CheckGameState is given every response code; its result decides whether the
				// callback is called for codes other than 200.
				bool waitingForConnection = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
				
				if ((int)result["code"] == 200)
				{
					// The mercenary must be in mUserMercenaries, since Find returns null
					// otherwise. On detach it receives -1 as its weapon ID.
					Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(delegate(PersistentDatasManager.Mercenary Item) {return Item.ID == user_mercenary_id;}).userWeaponID = user_weapon_id;
					
					// On detach no weapon has ID -1, so w is null and the seen list is left as is.
					PersistentDatasManager.Weapon w = mUserWeapons.Find(delegate(PersistentDatasManager.Weapon Item) {return Item.ID == user_weapon_id;});
					if (w != null)
					{
						w.isNew = 0;
						if (!mWeaponsNotNew.Contains(user_weapon_id))
						{
							mWeaponsNotNew.Add(user_weapon_id);
							// Saved only when the ID is newly added, to avoid writing userDatas
							// for no change.
							saveWeaponsNotNew();
						}
					}
					
					if (cbk != null) cbk(true);
				}
				else if (waitingForConnection)
				{
					if (cbk != null) cbk(false);
				}

			});
		}
		#endregion

		#region config
		/// <summary>
		/// Level L reads entry L-1, so level 3 uses entry 2; level 0 or a level past the end of the
		/// table indexes outside it.
		/// </summary>
		public int GetUserAutoLoopMaxValue()
		{
			return (int)Singleton<PersistentDatasManager>.Instance.mPlayerXpLevelUpConfig[Singleton<PersistentDatasManager>.Instance.mUserConfig.level - 1]["nb_auto_quest"]; //nb auto quest max
		}

		/// <summary>
		/// Reads the currency balance and hands it to SetUserBalance, which always returns true, so
		/// the callback gets false only when the request itself fails.
		/// </summary>
		public void loadUserConfig(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.Transactions.Balance()
				.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Balance", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				bool ok = SetUserBalance(result);
				if (cbk != null) cbk(ok);
			});
		}

		/// <summary>
		/// Walks every public property of UserConfig and copies the balance key of the same name,
		/// choosing the cast from the runtime type of the property's current value. Example: for
		/// {"gold": 120, "player_xp": 5000}, gold is set as int 120, player_xp as long 5000, and
		/// properties with no key are reset.
		/// </summary>
		public bool SetUserBalance(Bundle balance)
		{
			if (mUserConfig == null)
			{
				mUserConfig = new UserConfig();
			}

			PropertyInfo[] properties = typeof(UserConfig).GetProperties();
			foreach (PropertyInfo property in properties)
			{
				if (balance.Has(property.Name))
				{
					// A key whose Bundle type does not match, such as gold sent as a string, is
					// skipped and keeps its old value.
					Type type = mUserConfig[property.Name].GetType();
					
					if(type == typeof(long))
					{
						if(balance[property.Name].Type == Bundle.DataType.Integer)
							mUserConfig[property.Name] = (long) balance[property.Name].AsLong();
					}
					else if (type == typeof(int))
					{
						if(balance[property.Name].Type == Bundle.DataType.Integer)
							mUserConfig[property.Name] = (int) balance[property.Name];
					}
					else if(type == typeof(bool))
					{
						if(balance[property.Name].Type == Bundle.DataType.Boolean)
							mUserConfig[property.Name] = (bool) balance[property.Name];
					}
					else if(type == typeof(double))
					{
						if (balance[property.Name].Type == Bundle.DataType.Double)
						{
							mUserConfig[property.Name] = (double)balance[property.Name];
						}
						else
						{
							mUserConfig[property.Name] = (Double)((int)balance[property.Name]);
						}
					}
				}
				else if (property.Name != "Item")
				{
					if (mUserConfig[property.Name].GetType() == typeof(bool))
					{
						mUserConfig[property.Name] = false;
					}
					else if (mUserConfig[property.Name].GetType() == typeof(Double))
					{
						mUserConfig[property.Name] = (Double)(0.0);
					}
					else
					{
						// Properties whose current value is not bool or Double are given a boxed
						// int 0.
						mUserConfig[property.Name] = 0;
					}
				}
			}
			

			return true;
		}
		#endregion
		#region properties
		/// <summary>
		/// When the device is offline it waits for a connection and then calls itself again with
		/// the same callback, instead of failing.
		/// </summary>
		public void loadUserProperties(Callback_OperationDone cbk)
		{
			if (Application.internetReachability == NetworkReachability.NotReachable)
			{
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					loadUserProperties(cbk);
				});
				
				return;
			}
			Singleton<CotCManager>.Instance.Gamer.Properties.GetAll()
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Properties", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				bool ok = SetUserProperties(result);
				if (cbk != null) cbk(ok);
			});
		}

		/// <summary>
		/// Replaces the properties bundle and sets the tutorial step from "tuto_step"; always
		/// returns true.
		/// </summary>
		public bool SetUserProperties(Bundle _datas)
		{
			bool ok = true;

			mUserProperties = null;
			mUserProperties = _datas;
			
			int step = 0;
			// The step may come as text or as a number. Text goes through int.Parse, which throws
			// on a non-numeric string, and AsInt falls back to 0. Example: "3" and 3 both give
			// step 3.
			if (mUserProperties["tuto_step"].Type == Bundle.DataType.String)
			{
				step = int.Parse(mUserProperties["tuto_step"]);
			}
			else
			{
				step = mUserProperties["tuto_step"].AsInt(0);
			}
			TutorialManager.SetStep((TutorialManager.eTUTO_STEP)(step), false);
			
			return ok;
		}

		/// <summary>
		/// Sends the new display name through ModifyProfile and sets the local name at once,
		/// without waiting for a result from that call.
		/// </summary>
		public void SetPlayerName(InputField nameField)
		{
			string name = nameField.text ;
			Singleton<CotCManager>.Instance.ModifyProfile("displayName", name);
			Singleton<PersistentDatasManager>.Instance.user_name = name;
		}
		#endregion
		#region achievements
		/// <summary>
		/// Replaces mUserAchievements on success. AcceptInboxMessage also calls this to refresh
		/// achievements and forward its own callback.
		/// </summary>
		public void loadUserAchievements(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.Achievements.List()
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Achvt List", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				mUserAchievements = result;
				if (cbk != null) cbk(true);
			});
		}
		
		/// <summary>
		/// Game-wide definitions from the game VFS; the stored value is parsed as JSON and read as
		/// an array.
		/// </summary>
		public void loadAchievements(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.ACHIEVEMENTS)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed to login: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				mAchievements = null;
				mAchievements = Bundle.FromJson(result["result"][CotCGameKeysStorage.ACHIEVEMENTS]).AsArray();
				if (cbk != null) cbk(true);
			});
		}
		#endregion
		#region inbox
		/// <summary>
		/// Runs the "checkNews" batch; only code 200 replaces mUserInbox, and any other code leaves
		/// it as it was and reports false.
		/// </summary>
		public void loadUserInbox(Callback_OperationDone cbk)
		{
			Bundle properties = Bundle.CreateObject();
			properties["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("checkNews", properties)
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Check News", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				if ((int)result["code"] == 200)
				{
					mUserInbox = result["inbox"]["messages"].AsArray();
					if (cbk != null) cbk(true);
				}
				else
				{
					if (cbk != null) cbk(false);
				}
			});
		}
		#endregion

		#region reward
		/// <summary>
		/// Buys more weapon slots. On 200 the diamond count and max_weapons are taken from the
		/// server reply, and the callback runs before the analytics event. On 507 the diamonds
		/// popup opens and the callback is not called.
		/// </summary>
		public void IncreaseChest(Callback_OperationDone cbk)
		{
			Bundle properties = Bundle.CreateObject();
			properties["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("increaseChest", properties)
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Increase Chest", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				
				if ((int)result["code"] == 200)
				{
					mUserConfig.diamonds = result["diamonds"];
					mUserConfig.max_weapons = result["max_weapons"];
					if (cbk != null) cbk(true);
					Singleton<GameManager>.Instance.googleAnalytics.LogEvent("WEAPONS", "CHEST", "INCREASE", 1);
				}
				else if ((int)result["code"] == 507)
				{
					// pas assez de diams
					Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
				}
				else
				{
					// erreur server
					if (cbk != null) cbk(false);
				}
			});
		}
		
		/// <summary>
		/// Same as IncreaseChest but for max_mercenaries, and codes other than 200 and 507 call
		/// back false only when CheckGameState returns true.
		/// </summary>
		public void IncreaseBarrack(Callback_OperationDone cbk)
		{
			Bundle properties = Bundle.CreateObject();
			properties["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("increaseBarrack", properties)
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed : " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Increase Barrack", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				bool waitingForConnection = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
				
				if ((int)result["code"] == 200)
				{
					mUserConfig.diamonds = result["diamonds"];
					mUserConfig.max_mercenaries = result["max_mercenaries"];
					if (cbk != null) cbk(true);
					Singleton<GameManager>.Instance.googleAnalytics.LogEvent("MERCENARIES", "INCREASE", "BARRACK", 1);
				}
				else if ((int)result["code"] == 507)
				{
					// pas assez de diams
					Singleton<NavigationManager>.Instance.ShowPopupDiamonds();
				}
				else if (waitingForConnection)
				{
					// erreur server
					if (cbk != null) cbk(false);
				}
			});
		}
		#endregion
		#region Config
		/// <summary>
		/// Replaces the player level table on success; on failure the previous table stays.
		/// </summary>
		public void loadPlayerXpLevelUpConfig(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.PLAYER_XP_LEVEL_UP)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed : " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get PLAYER_XP_LVEL_UP", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				mPlayerXpLevelUpConfig = null;
				mPlayerXpLevelUpConfig = Bundle.FromJson(result["result"][CotCGameKeysStorage.PLAYER_XP_LEVEL_UP]);
				if (cbk != null) cbk(true);
			});
		}
		
		/// <summary>
		/// Same flow as the player table, for mercenary levels.
		/// </summary>
		public void loadMercenaryXpLevelUpConfig(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.MERCENARY_XP_LEVEL_UP)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Merc XP Level Up", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				mMercenaryXpLevelUpConfig = null;
				mMercenaryXpLevelUpConfig = Bundle.FromJson(result["result"][CotCGameKeysStorage.MERCENARY_XP_LEVEL_UP]);
				if (cbk != null) cbk(true);
			});
		}
		
		/// <summary>
		/// Same flow again, for weapon levels.
		/// </summary>
		public void loadWeaponXpLevelUpConfig(Callback_OperationDone cbk)
		{			
			Singleton<CotCManager>.Instance.Cloud.Game.GameVfs.GetValue(CotCGameKeysStorage.WEAPON_XP_LEVEL_UP)
			.Catch(ex => {
				CotcException tmp = (CotcException)ex; 
				Utility.LogError("Failed: " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Get Weapon Xp Level Up", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				mWeaponXpLevelUpConfig = null;
				mWeaponXpLevelUpConfig = Bundle.FromJson(result["result"][CotCGameKeysStorage.WEAPON_XP_LEVEL_UP]);
				if (cbk != null) cbk(true);
			});
		}
		#endregion
		#region save
		/// <summary>
		/// Empties the stored array, refills it from mWeaponsNotNew and writes the bundle;
		/// userDatas must already hold the "weaponsNotNew" key, which SetUserDatas creates.
		/// </summary>
		public void saveWeaponsNotNew()
		{
			userDatas["weaponsNotNew"].AsArray().Clear();
			
			foreach (int weap in mWeaponsNotNew)
			{
				userDatas["weaponsNotNew"].Add(weap);
			}
			
			SaveUserDatas();
		}
		
		/// <summary>
		/// Same as saveWeaponsNotNew, for mercenaries.
		/// </summary>
		public void saveMercenariesNotNew()
		{
			userDatas["mercenariesNotNew"].AsArray().Clear();
			
			foreach (int merc in mMercenariesNotNew)
			{
				userDatas["mercenariesNotNew"].Add(merc);
			}
			
			SaveUserDatas();
		}
		
		/// <summary>
		/// Rebuilds both the list and the "lastAlliesPending" array from AlliesManager's pending
		/// allies. It does not call SaveUserDatas, so the array is written to the server by the
		/// next SaveUserDatas call.
		/// </summary>
		public void saveLastAlliesPending()
		{
			userDatas["lastAlliesPending"].AsArray().Clear();

			this.mLastAlliesPending.Clear();
			Bundle tmp = Singleton<AlliesManager>.Instance.mUserAlliesPending;
			{
				string ally_customId;
				for (int i = 0; i < tmp.AsArray().Count; i++)
				{
					// A pending ally with no "customId" adds null to both the list and the array.
					ally_customId = tmp[i]["customId"].AsString(null);
					mLastAlliesPending.Add(ally_customId);
					userDatas["lastAlliesPending"].Add(ally_customId);
				}
			}
		}
		
		/// <summary>
		/// Marks every current inbox message as seen, in inbox order; mUserInbox must already be
		/// loaded.
		/// </summary>
		public void saveLastInboxMessageIds()
		{
			mLastInboxMessageIds.Clear();
			userDatas["inboxSeen"].AsArray().Clear();
			
			for (int i = 0; i < mUserInbox.Count; i++)
			{
				mLastInboxMessageIds.Add(mUserInbox[i]["ID"]);
				userDatas["inboxSeen"].Add(mUserInbox[i]["ID"]);
			}
			
			SaveUserDatas();
		}

		/// <summary>
		/// Collects the IDs of achievements at full progress. Definitions the player has no entry
		/// for are skipped.
		/// </summary>
		public void saveLastAchievementUnlocked()
		{
			this.mLastAchievementIds.Clear();
			this.userDatas["achievementUnlocked"].AsArray().Clear();
	
			Bundle achv;
			int count = Singleton<PersistentDatasManager>.Instance.mAchievements.Count;
			for (int i = 0; i < count; i++)
			{							
				achv = Singleton<PersistentDatasManager>.Instance.mAchievements[i];

				if (Singleton<PersistentDatasManager>.Instance.mUserAchievements.ContainsKey(achv["achiev_name"]) == false)
					continue;

				AchievementDefinition a = Singleton<PersistentDatasManager>.Instance.mUserAchievements[achv["achiev_name"]];
				
				// Progress is truncated to a whole percent: 0.999 gives 99 and is not counted, 1.0
				// gives 100 and is counted.
				int percentUnlock = (int)(a.Progress * 100f);
				
				
				if (percentUnlock == 100)
				{
					this.mLastAchievementIds.Add(achv["achiev_id"]);
					this.userDatas["achievementUnlocked"].Add(achv["achiev_id"]);
				}
			}
			
			SaveUserDatas();
		}
		
		/// <summary>
		/// Writes mActiveAchievementIds into "achievementSeen" unchanged, then saves.
		/// </summary>
		public void saveActiveAchievement()
		{
			userDatas["achievementSeen"].AsArray().Clear();
			
			foreach (int id in mActiveAchievementIds)
			{
				userDatas["achievementSeen"].Add(id);
			}
			
			SaveUserDatas();
		}
		#endregion

		#region performance
		/// <summary>
		/// Runs the "indexPlayerAccountInES" batch and passes the result, cast to bool, to the
		/// callback.
		/// </summary>
		public void IndexPlayerAccount(Callback_OperationDone cbk)
		{
			Bundle properties = Bundle.CreateObject();
			properties["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("indexPlayerAccountInES", properties)
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed : " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Index Player Account IN ES", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
				if (cbk != null) cbk(false);
			})
				.Done(result => {
				if (cbk != null) cbk((bool)result);
			});
		}
		#endregion
		#region accept
		/// <summary>
		/// With an ID, accepts that one message; with the default -1, accepts every inbox message
		/// whose "type" equals PopupInboxFilter.sortActif, or all of them when the filter is "ALL".
		/// Example: with three messages and only one of the filtered type, only that message's ID
		/// is sent.
		/// </summary>
		public void AcceptInboxMessage(int messageID = -1, Callback_OperationDone cbk = null)
		{
			Bundle parameters = Bundle.CreateObject();
			if(messageID != -1)
			{
				// A single ID is sent as a plain number, while the all-messages path sends an
				// array under the same key.
				parameters["messageIDs"] = messageID;
			}
			else
			{
				int inboxCount = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;
				
				parameters["messageIDs"] = Bundle.CreateArray();
				
				for (int i = 0; i < inboxCount; i++)
				{
					if (PopupInboxFilter.sortActif != "ALL")
					{
						if(PopupInboxFilter.sortActif == Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["type"].AsString(null))
						{
							parameters["messageIDs"].Add((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"]);
						}
					}
					else
					{
						parameters["messageIDs"].Add((int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"]);
					}
				}
			}


			
			parameters["token"] = Singleton<AntiCheatManager>.Instance.token;
			
			Singleton<CotCManager>.Instance.Gamer.Batches.Run("acceptInboxMessage",parameters)
			.Catch(ex => {
				// ex contains tha actual exception
				CotcException tmp = (CotcException)ex;
				Utility.LogError("Failed : " + tmp.ErrorCode + " (" + tmp.HttpStatusCode + ")");
				// Show an error
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name , callback_close: null);
				});
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Accept Inbox Message", "" + tmp.ErrorCode + " " + tmp.Message, tmp.StackTrace);
			})
				.Done(result => {
				bool waitingForConnection = Singleton<GameManager>.Instance.CheckGameState((int)result["code"]);
				
				// On 200 the reply replaces the inbox, mercenaries, weapons and balance in one go,
				// then the achievement reload carries cbk, so the caller is told only after
				// achievements are refreshed.
				if ((int)result["code"] == 200)
				{
					Singleton<PersistentDatasManager>.Instance.mUserInbox = result["inbox"]["messages"].AsArray();
					
					Singleton<PersistentDatasManager>.Instance.SetUserMercenaries(result[CotCUserKeysStorage.MERCENARIES]);
					Singleton<PersistentDatasManager>.Instance.SetUserWeapons(result[CotCUserKeysStorage.WEAPONS]);
					Singleton<PersistentDatasManager>.Instance.SetUserBalance(result["balance"]);
					Singleton<PersistentDatasManager>.Instance.loadUserAchievements(cbk);
				}
				else if (waitingForConnection)
				{
					// On other codes cbk is not called; when CheckGameState returns true the game
					// waits for a connection with no follow-up action.
					Singleton<GameManager>.Instance.WaitForConnection(null);
				}
			} ,
			    onRejected : rejected => {
				CotcException tmp = (CotcException)rejected;
				Singleton<GameManager>.Instance.WaitForConnection(delegate
				{
					Singleton<MenuManager>.Instance.ShowPopup(typeof(Support).Name ,callback_close:null);
				});
				
				Fabric.Crashlytics.Crashlytics.RecordCustomException(CotcSettings.Instance.Environments[CotcSettings.Instance.SelectedEnvironment].Name + " Rejected Accept Inbox Message",
				                                                     "" + tmp.ErrorCode + " " + tmp.Message,string.Empty);
				                                                     
				if(cbk != null) cbk(false);
				
			} );
		}
	}
	#endregion
	#endregion
}
