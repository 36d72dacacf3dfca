using System;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;
using LitJson;
using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// The player's allies: allies, requests received (pending), requests sent, blacklist, and the
	/// details of every player named in them, as the server sends them ("allies_friendship"):
	/// {customId: own player code, allies: [{customId, userDetailsID}], allies_pending: [...],
	/// allies_request: [{customId, withCustomId, userDetailsID}], blacklist: [...],
	/// allies_details: [{customId, gamerId, displayName, level, leaderLevel, character_icon_id,
	/// date}]}, userDetailsID being an index into allies_details. Also the daily friend fight.
	/// </summary>
	public class AlliesManager : Singleton<AlliesManager>
	{
		public Bundle mUserAllies = Bundle.CreateArray();
		public Bundle mUserAlliesPending = Bundle.CreateArray();
		public Bundle mUserAlliesRequest = Bundle.CreateArray();
		public Bundle mUserBlacklist = Bundle.CreateArray();
		public Bundle mUserAlliesDetails = Bundle.CreateArray();

		/// <summary>
		/// User key FRIENDS_DAILY_FIGHT: {fought: [player codes of the allies fought today]}.
		/// </summary>
		public Bundle mFriendsDailyFight = Bundle.CreateObject();

		public CastleBattleManager.CastleBattleFight mFriendFight;

		/// <summary>
		/// Set while a friend fight's gold is still to be taken (FriendsMenu takes it).
		/// </summary>
		public bool startFriendFight = false;

		public IComparer<Bundle> myComparerAllies = new AlliesComparer();
		public IComparer<Bundle> myComparerAlliesName = new AlliesNameComparer();

		private string mPlayerCode = string.Empty;

		/// <summary>
		/// Most recently logged-in first.
		/// </summary>
		class AlliesComparer : IComparer<Bundle>
		{
			public int Compare(Bundle a, Bundle b)
			{
				return Instance.GetDetails(b)["date"].AsLong(0).CompareTo(Instance.GetDetails(a)["date"].AsLong(0));
			}
		}

		class AlliesNameComparer : IComparer<Bundle>
		{
			public int Compare(Bundle a, Bundle b)
			{
				return string.Compare(Instance.GetDetails(a)["displayName"].AsString(string.Empty), Instance.GetDetails(b)["displayName"].AsString(string.Empty), StringComparison.OrdinalIgnoreCase);
			}
		}

		private Bundle GetDetails(Bundle ally)
		{
			return mUserAlliesDetails[ally["userDetailsID"].AsInt(-1)];
		}

		public string GetPlayerCode()
		{
			return mPlayerCode;
		}

		private static Bundle ArrayOf(Bundle value)
		{
			return value.Type == Bundle.DataType.Array ? value : Bundle.CreateArray();
		}

		public bool SetAlliesFriendship(Bundle friendship)
		{
			if (friendship.Type != Bundle.DataType.Object)
			{
				Utility.LogError("Allies friendship is not an object");
				return false;
			}
			mPlayerCode = friendship["customId"].AsString(mPlayerCode);
			mUserAllies = ArrayOf(friendship["allies"]);
			mUserAlliesPending = ArrayOf(friendship["allies_pending"]);
			mUserAlliesRequest = ArrayOf(friendship["allies_request"]);
			mUserBlacklist = ArrayOf(friendship["blacklist"]);
			mUserAlliesDetails = ArrayOf(friendship["allies_details"]);
			return true;
		}

		/// <summary>
		/// A missing value means no fight yet: it is kept as an empty record.
		/// </summary>
		public bool SetFriendsDailyFight(Bundle dailyFight)
		{
			try
			{
				// Accepted as an object or as a string holding one.
				if (dailyFight.Type == Bundle.DataType.String)
				{
					dailyFight = Bundle.FromJson(dailyFight);
				}
				mFriendsDailyFight = dailyFight.Type == Bundle.DataType.Object ? dailyFight : Bundle.CreateObject();
				return true;
			}
			catch (Exception e)
			{
				Utility.LogError("Error :" + e.Message);
				return false;
			}
		}

		private Bundle FindDetails(Bundle list, string gamerId)
		{
			foreach (Bundle ally in list.AsArray())
			{
				Bundle details = GetDetails(ally);
				if (details["gamerId"].AsString(string.Empty) == gamerId)
				{
					return details;
				}
			}
			return Bundle.Empty;
		}

		/// <summary>
		/// The details of an ally, or an empty bundle when that player is not an ally.
		/// </summary>
		public Bundle GetAllyDetailsByGamerId(string gamerId)
		{
			return FindDetails(mUserAllies, gamerId);
		}

		public Bundle GetAllyBlacklistDetailsByGamerId(string gamerId)
		{
			return FindDetails(mUserBlacklist, gamerId);
		}

		/// <summary>
		/// Runs a gamer batch with the anti-cheat token. A 200 reply goes to onSuccess; any other
		/// code the game state accepts goes to onRefused; errors wait for the connection.
		/// </summary>
		private void RunBatch(string name, Bundle param, Action<Bundle> onSuccess, Action<int> onRefused, Callback_OperationDone cbk = null)
		{
			param["token"] = Singleton<AntiCheatManager>.Instance.token;
			Singleton<CotCManager>.Instance.Gamer.Batches.Run(name, param)
				.Catch(ex =>
				{
					CotcException exception = (CotcException)ex;
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					Singleton<MenuManager>.Instance.UnlockMenu();
					Singleton<GameManager>.Instance.WaitForConnection(null);
					if (cbk != null) cbk(false);
				})
				.Done(result =>
				{
					Singleton<MenuManager>.Instance.UnlockMenu();
					int code = result["code"].AsInt(0);
					if (!Singleton<GameManager>.Instance.CheckGameState(code))
					{
						if (cbk != null) cbk(false);
					}
					else if (code == 200)
					{
						onSuccess(result);
						if (cbk != null) cbk(true);
					}
					else
					{
						if (onRefused != null) onRefused(code);
						if (cbk != null) cbk(false);
					}
				});
		}

		private void ShowInfo(string title, string body)
		{
			PopupGeneral popupScript = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popupScript.title.text = LocalizationManager.GetTermTranslation(title);
			popupScript.content.text = body;
			popupScript.buttonRight.gameObject.SetActive(false);
			popupScript.buttonLeft.gameObject.SetActive(true);
			popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
			popupScript.SetCallbackLeft(() =>
			{
				Singleton<MenuManager>.Instance.HidePopup(popupScript);
			});
			Singleton<MenuManager>.Instance.ShowPopup(popupScript, false);
		}

		/// <summary>
		/// Reloads the ally lists ("loadAllyFriendship").
		/// </summary>
		public void loadAllyFriendship(Callback_OperationDone cbk)
		{
			RunBatch("loadAllyFriendship", Bundle.CreateObject(), result =>
			{
				SetAlliesFriendship(result["allies_friendship"]);
			}, null, cbk);
		}

		/// <summary>
		/// Reads today's friend fights from the user key FRIENDS_DAILY_FIGHT.
		/// </summary>
		public void loadFriendsDailyFightConfig(Callback_OperationDone cbk)
		{
			Singleton<CotCManager>.Instance.Gamer.GamerVfs.GetValue(CotCUserKeysStorage.FRIENDS_DAILY_FIGHT)
				.Catch(ex =>
				{
					CotcException exception = (CotcException)ex;
					// A player who never fought has no key yet.
					if (exception.HttpStatusCode == 404)
					{
						SetFriendsDailyFight(Bundle.Empty);
						if (cbk != null) cbk(true);
						return;
					}
					Utility.LogError("Failed: " + exception.ErrorCode + " (" + exception.HttpStatusCode + ")");
					if (cbk != null) cbk(false);
				})
				.Done(result =>
				{
					bool ok = SetFriendsDailyFight(result["result"][CotCUserKeysStorage.FRIENDS_DAILY_FIGHT]);
					if (cbk != null) cbk(ok);
				});
		}

		/// <summary>
		/// Sends an ally request to the player with that code ("searchAlly"). The search screen
		/// (silent false) says the request went; the other callers show it themselves.
		/// </summary>
		public void SearchAlly(string allyCode, bool silent)
		{
			Bundle param = Bundle.CreateObject();
			param["customId"] = allyCode;
			Singleton<MenuManager>.Instance.LockMenu();
			RunBatch("searchAlly", param, result =>
			{
				SetAlliesFriendship(result["allies_friendship"]);
				if (!silent)
				{
					ShowInfo("PopUps/Allies_Search_Title", LocalizationManager.GetTermTranslation("UI/TEXT_NOTIF_REQYEST_SENT"));
				}
				Singleton<MenuManager>.Instance.UpdateContent();
			}, code =>
			{
				// 409 unknown code, 405 own code, 406 already ally or requested, 407 list full,
				// 408 blacklisted.
				ShowInfo("PopUps/Allies_Search_Title", LocalizationManager.GetTermTranslation("PopUps/Allies_Search_Error_" + code));
			});
		}

		/// <summary>
		/// state: "accept" or "refuse" a request received, "remove" an ally or a request sent,
		/// "blacklist" a player ("changeAllyFriendship").
		/// </summary>
		public void ChangeAllyFriendship(string state, string allyCode)
		{
			Bundle param = Bundle.CreateObject();
			param["state"] = state;
			param["customId"] = allyCode;
			Singleton<MenuManager>.Instance.LockMenu();
			RunBatch("changeAllyFriendship", param, result =>
			{
				SetAlliesFriendship(result["allies_friendship"]);
				Singleton<MenuManager>.Instance.UpdateContent();
			}, code =>
			{
				// 409 not in the lists, 407 allies list full.
				ShowInfo("PopUps/Allies_Title", LocalizationManager.GetTermTranslation("PopUps/Allies_Error_" + code));
			});
		}

		/// <summary>
		/// Fights an ally's favourite team once a day ("startFriendFight"), then plays the fight.
		/// A won fight leaves gold to take (AcceptGoldReward).
		/// </summary>
		public void StartFriendFight(string allyCode)
		{
			foreach (Bundle fought in mFriendsDailyFight["fought"].AsArray())
			{
				if (fought.AsString(string.Empty) == allyCode)
				{
					ShowInfo("PopUps/Friend_Fight_Title", LocalizationManager.GetTermTranslation("PopUps/Friend_Fight_Already_Body"));
					return;
				}
			}

			Bundle param = Bundle.CreateObject();
			param["customId"] = allyCode;
			Singleton<MenuManager>.Instance.LockMenu();
			RunBatch("startFriendFight", param, result =>
			{
				mFriendFight = JsonMapper.ToObject<CastleBattleManager.CastleBattleFight>(result["fightDescription"].ToJson());
				SetFriendsDailyFight(result[CotCUserKeysStorage.FRIENDS_DAILY_FIGHT]);
				startFriendFight = true;
				StartCoroutine(Singleton<MenuManager>.Instance.LoadSceneAndShowMenu(FightMenu2.scene, () =>
				{
					if (Singleton<MenuManager>.Instance.CurrentPopup != null)
					{
						Singleton<MenuManager>.Instance.HidePopup(null, true);
					}
					FightMenu2 fightScript = (FightMenu2)Singleton<MenuManager>.Instance.GetMenu(typeof(FightMenu2).Name);
					fightScript.ShowFriendFight();
				}));
			}, code =>
			{
				// 409 not an ally, 406 already fought today, 500 a team is empty.
				ShowInfo("PopUps/Friend_Fight_Title", LocalizationManager.GetTermTranslation("PopUps/Friend_Fight_Error_" + code));
			});
		}

		/// <summary>
		/// Takes the gold of the last friend fight ("takeFriendFightReward"); a lost fight gives 0.
		/// </summary>
		public void AcceptGoldReward()
		{
			startFriendFight = false;
			RunBatch("takeFriendFightReward", Bundle.CreateObject(), result =>
			{
				int gold = result["gold"].AsInt(0);
				if (gold > 0)
				{
					ShowInfo("PopUps/Friend_Fight_Title", LocalizationManager.GetTermTranslation("PopUps/Friend_Fight_Reward_Body").Replace("XX", gold.ToString("N00", Utility.GetCurrentCultureInfo())));
				}
				Singleton<PersistentDatasManager>.Instance.loadUserConfig(Singleton<MenuManager>.Instance.UpdateContentCbk);
			}, null);
		}
	}
}
