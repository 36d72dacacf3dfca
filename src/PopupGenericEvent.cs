using System;
using CotcSdk;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	/// <summary>
	/// Entry popup of one event, chosen by the static eventType set just before it opens:
	/// castle_battle, tower_gates, score_attack, raid_boss (ranked events with a leaderboard and a
	/// reward list), weapon_xp_boost, quest_drop, emerald_drop, gold_gacha, power_warps. It shows
	/// the event's time left, marks it as seen, and Start goes to the screen where it is played.
	/// </summary>
	public class PopupGenericEvent : Popup
	{
		public static string eventType = "castle_battle";

		public Text textTitle;
		public Text textDescription;
		public Text textRemainingTime;
		public GameObject rankedButtons;

		public static string scene = "Popup_GENERIC_EVENT";

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		/// <summary>
		/// The event's data, and the names of its id and end date (ms) keys.
		/// </summary>
		private static Bundle GetEvent(out string idKey, out string endKey)
		{
			idKey = "event_id";
			endKey = "end_date";
			switch (eventType)
			{
				case "castle_battle": idKey = "cb_id"; endKey = "cb_end_date"; return Singleton<EventManager>.Instance.mCastleBattle;
				case "tower_gates": return Singleton<TowerGatesManager>.Instance.mTowerGatesEvent;
				case "score_attack": idKey = "score_id"; endKey = "sa_end_date"; return Singleton<ScoreAttackManager>.Instance.mScoreAttackEvent;
				case "raid_boss": idKey = "raid_id"; endKey = "rb_end_date"; return Singleton<RaidBossManager>.Instance.mRaidBossEvent;
				case "weapon_xp_boost": return Singleton<EventManager>.Instance.mWeaponXpBoostEvent;
				case "quest_drop": return Singleton<EventManager>.Instance.mQuestDropEvent;
				case "emerald_drop": return Singleton<EventManager>.Instance.mEmeraldDropEvent;
				case "gold_gacha": return Singleton<EventManager>.Instance.mGoldGachaEvent;
				case "power_warps": return Singleton<EventManager>.Instance.mPowerWarpsEvent;
			}
			return null;
		}

		private static bool IsRanked()
		{
			return eventType == "castle_battle" || eventType == "tower_gates" || eventType == "score_attack" || eventType == "raid_boss";
		}

		public override void Enter()
		{
			base.Enter();
			string idKey, endKey;
			Bundle ev = GetEvent(out idKey, out endKey);

			textTitle.text = LocalizationManager.GetTermTranslation("UI/TITLE_EVENT_" + eventType.ToUpper());
			textDescription.text = LocalizationManager.GetTermTranslation("UI/TEXT_EVENT_" + eventType.ToUpper());
			rankedButtons.SetActive(IsRanked());

			if (ev == null || ev[idKey].AsInt(0) == 0)
			{
				textRemainingTime.text = LocalizationManager.GetTermTranslation("UI/TEXT_NO_EVENT");
				return;
			}

			// Seen: the home and event badges and the automatic announcement stop for this event.
			if (Singleton<PersistentDatasManager>.Instance.userDatas[eventType + "_Viewed_ID"].AsInt(0) != ev[idKey].AsInt(0))
			{
				Singleton<PersistentDatasManager>.Instance.userDatas[eventType + "_Viewed_ID"] = ev[idKey].AsInt(0);
				// The castle battle participation reward is tracked per event.
				if (eventType == "castle_battle")
				{
					Singleton<PersistentDatasManager>.Instance.userDatas["castle_battle_ParticipationReward"] = 0;
				}
				Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
			}

			TimeSpan tDelta = Utility.FromUnixTime(ev[endKey].AsLong(0)) - DateTime.UtcNow;
			textRemainingTime.text = string.Format("{0}d, {1}h, {2}m, {3}s", tDelta.Days, tDelta.Hours, tDelta.Minutes, tDelta.Seconds);
		}

		/// <summary>
		/// [UI Callback] Goes to where the event is played; the navigation checks the level.
		/// </summary>
		public void WantToStart()
		{
			string idKey, endKey;
			Bundle ev = GetEvent(out idKey, out endKey);
			if (ev == null)
			{
				Singleton<MenuManager>.Instance.HidePopup(this);
				return;
			}

			switch (eventType)
			{
				case "castle_battle":
					Singleton<NavigationManager>.Instance.GotoCastleBattleScreen();
					break;
				case "tower_gates":
					Singleton<NavigationManager>.Instance.NavigateToTowerGatesScreen();
					break;
				case "score_attack":
					StartScoreAttack(ev);
					break;
				case "raid_boss":
					StartRaidBoss(ev);
					break;
				case "weapon_xp_boost":
					Singleton<MenuManager>.Instance.HidePopup(this);
					Singleton<MenuManager>.Instance.ShowMenu(typeof(WeaponBoxMenu).Name);
					break;
				case "gold_gacha":
					Singleton<MenuManager>.Instance.HidePopup(this);
					Singleton<MenuManager>.Instance.ShowMenu(MenuManager.BUY_MENU);
					break;
				default:
					// Drops and power warps apply to the quests.
					Singleton<MenuManager>.Instance.HidePopup(this);
					Singleton<NavigationManager>.Instance.GotoQuestListingScreen();
					break;
			}
		}

		private void ShowLevelTooLow(string titleKey, string bodyKey, int level)
		{
			PopupGeneral popup = (PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL);
			popup.SetInfos(LocalizationManager.GetTermTranslation(titleKey), LocalizationManager.GetTermTranslation(bodyKey).Replace("XX", string.Empty + level), "YES", "NO");
			popup.buttonRight.gameObject.SetActive(false);
			popup.buttonLeft.gameObject.SetActive(false);
			popup.closeButton.gameObject.SetActive(true);
			Singleton<MenuManager>.Instance.ShowPopup(popup, false);
		}

		/// <summary>
		/// A run of this event that is under way is continued; otherwise a team is picked first.
		/// </summary>
		private void StartScoreAttack(Bundle ev)
		{
			int level = ev["level"].AsInt(20);
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < level)
			{
				ShowLevelTooLow("PopUps/ScoreAttack_Level_Title", "PopUps/ScoreAttack_Min_Level_Body", level);
				return;
			}

			Bundle config = Singleton<ScoreAttackManager>.Instance.mScoreAttackConfig;
			Singleton<MenuManager>.Instance.HidePopup(this);
			if (config != null && config["ID"].AsInt(0) == ev["score_id"].AsInt(0) && config["state"].AsInt(0) > 1)
			{
				Singleton<MenuManager>.Instance.ShowMenu(typeof(ScoreAttackMain).Name);
			}
			else
			{
				Singleton<MenuManager>.Instance.ShowPopup(typeof(ScoreAttackSelectTeam).Name);
			}
		}

		/// <summary>
		/// Not joined yet: the join page; joined: the boss list.
		/// </summary>
		private void StartRaidBoss(Bundle ev)
		{
			int level = ev["level"].AsInt(20);
			if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < level)
			{
				ShowLevelTooLow("PopUps/RaidBoss_Level_Title", "PopUps/RaidBoss_Min_Level_Body", level);
				return;
			}

			Bundle config = Singleton<RaidBossManager>.Instance.mRaidBossConfig;
			Singleton<MenuManager>.Instance.HidePopup(this);
			if (config != null && config["state"].AsInt(0) == 1)
			{
				Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
			}
			else
			{
				Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
			}
		}

		private static string BoardName(int eventID)
		{
			return (eventType == "castle_battle" ? "castleBattle" : eventType) + "_" + eventID;
		}

		/// <summary>
		/// [UI Callback] Leaderboard of a ranked event.
		/// </summary>
		public void GotoLeaderboard()
		{
			string idKey, endKey;
			Bundle ev = GetEvent(out idKey, out endKey);
			if (ev == null || !IsRanked())
				return;

			Singleton<MenuManager>.Instance.HidePopup(this);
			LeaderboardMenu.eventID = ev[idKey].AsInt(0);
			LeaderboardMenu.eventType = eventType;
			LeaderboardMenu.boardName = BoardName(LeaderboardMenu.eventID);
			Singleton<MenuManager>.Instance.ShowMenu(typeof(LeaderboardMenu).Name);
		}

		/// <summary>
		/// [UI Callback] Reward tiers of a ranked event.
		/// </summary>
		public void GotoRewardList()
		{
			string idKey, endKey;
			Bundle ev = GetEvent(out idKey, out endKey);
			if (ev == null || !IsRanked())
				return;

			Singleton<MenuManager>.Instance.HidePopup(this);
			CastleBattleRewardsList.eventID = ev[idKey].AsInt(0);
			CastleBattleRewardsList.eventType = eventType;
			Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
		}
	}
}
