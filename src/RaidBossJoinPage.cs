/*
 * Raid boss intro popup. Enter fills the popup from RaidBossManager's current event: it records
 * the event as viewed, shows the first configured tier mercenary as the boss, starts the time
 * left, lists the join rewards and sets the event name. After the open animation, UpdateTimer
 * counts down on a local clock until the page stops being ready. ShowRewards, Join and ShowHelp
 * are button actions. BackTrigger sends the player home when the previous menu is one of the
 * listed raid or detail screens; otherwise it returns to the previous menu.
 */
using System;
using System.Collections;
using CotcSdk;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
	public class RaidBossJoinPage : Page
	{
		public static string scene = "Popup_RAID_BOSS_INTRO";

		public TMP_Text timeLeft;

		public TMP_Text eventName;

		public Image bossFull;

		public ButtonCharacterList bossIcon;

		public TMP_Text bossName;

		public TMP_Text freeRewardRedStar;

		public TMP_Text freeRewardEmerald;

		public TMP_Text freeRewardMiniDiamonds;

		public TMP_Text freeRewardGold;

		private DateTime end_date;

		private DateTime current;

		private TimeSpan tDelta;

		public override void Awake()
		{
			nameID = GetType().Name;
			base.Awake();
		}

		public override void Enter()
		{
			// Any open popup is hidden before this page's own entry.
			Singleton<MenuManager>.Instance.HidePopup();
			base.Enter();
			timeLeft.text = string.Empty;
			if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// Persistent data is saved only when the stored viewed ID differs from the event's
				// raid_id.
				if (Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"].AsInt() != Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"].AsInt())
				{
					Singleton<PersistentDatasManager>.Instance.userDatas["raid_boss_Viewed_ID"] = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"].AsInt();
					Singleton<PersistentDatasManager>.Instance.SaveUserDatas();
				}
				int num = -1;
				// Checks tiers 0 to 7 in order and stops at the first one whose key gives
				// something other than -1; num stays -1 if all eight give -1.
				for (int i = 0; i <= 7; i++)
				{
					num = Singleton<RaidBossManager>.Instance.mRaidBossEvent["merc_id_tier" + i].AsInt(-1);
					if (num != -1)
					{
						break;
					}
				}
				CharacterManager.Character character = Singleton<CharacterManager>.Instance.GetCharacterMaxEvo(num);
				if (character != null)
				{
					bossIcon.UpdateInfos(character);
					bossIcon.zoneLevelCentered.SetActive(value: false);
					// The sprite name pads the id to five digits, so id 42 becomes
					// "character_00042", while the name term uses merc_id padded to two digits.
					bossFull.sprite = Singleton<ResourceManager>.Instance.GetSprite("character_" + num.ToString("D5"));
					bossName.text = LocalizationManager.GetTermTranslation("Mercenaries/merc_name_" + character.merc_id.ToString("D2"));
				}
				else
				{
					bossIcon.gameObject.SetActive(value: false);
					bossFull.gameObject.SetActive(value: false);
				}
				long dateSecondsTime = Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_end_date"].AsLong();
				end_date = Utility.FromUnixTime(dateSecondsTime);
				current = DateTime.UtcNow;
				tDelta = end_date - current;
				// If end_date has already passed, every TimeSpan component is negative.
				timeLeft.text = $"{tDelta.Days}d, {tDelta.Hours}h, {tDelta.Minutes}m, {tDelta.Seconds}s";
				int num2 = Singleton<RaidBossManager>.Instance.mRaidBossEvent["join_rewards"]["emerald"];
				// Amounts of 1000 or more are shown in whole thousands using integer division, so
				// 2500 gives "x2k" and 999 gives "x999".
				if (num2 >= 1000)
				{
					freeRewardEmerald.text = "x" + (num2 / 1000).ToString("N00", Utility.GetCurrentCultureInfo()) + "k";
				}
				else
				{
					freeRewardEmerald.text = "x" + num2.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				int num3 = Singleton<RaidBossManager>.Instance.mRaidBossEvent["join_rewards"]["gold"];
				if (num3 >= 1000)
				{
					freeRewardGold.text = "x" + (num3 / 1000).ToString("N00", Utility.GetCurrentCultureInfo()) + "k";
				}
				else
				{
					freeRewardGold.text = "x" + num3.ToString("N00", Utility.GetCurrentCultureInfo());
				}
				int num4 = Singleton<RaidBossManager>.Instance.mRaidBossEvent["join_rewards"]["mini_diamonds"];
				int num5 = Singleton<RaidBossManager>.Instance.mRaidBossEvent["join_rewards"]["red_star"];
				// Mini diamonds and red stars are never shortened; the culture's group separator
				// is used, for example "x1,500".
				freeRewardMiniDiamonds.text = "x" + num4.ToString("N00", Utility.GetCurrentCultureInfo());
				freeRewardRedStar.text = "x" + num5.ToString("N00", Utility.GetCurrentCultureInfo());
				eventName.text = LocalizationManager.GetTermTranslation(string.Empty + (string)Singleton<RaidBossManager>.Instance.mRaidBossEvent["rb_event_name"]);
			}
		}

		public override void AnimationOpenEnded()
		{
			base.AnimationOpenEnded();
			StartCoroutine(UpdateTimer());
		}

		private IEnumerator UpdateTimer()
		{
			// The clock moves forward by a fixed 0.8 s per tick instead of being read again.
			// Because the step is under a second, the seconds field changes by at most one per
			// tick, and the text is rewritten only when it changes.
			float timeStep = 0.8f;
			WaitForSeconds waitForSecs = new WaitForSeconds(timeStep);
			// The loop, and the countdown, end once isReady becomes false.
			while (isReady)
			{
				current = current.AddSeconds(timeStep);
				int second = tDelta.Seconds;
				tDelta = end_date - current;
				if (tDelta.Seconds != second)
				{
					timeLeft.text = $"{tDelta.Days}d, {tDelta.Hours}h, {tDelta.Minutes}m, {tDelta.Seconds}s";
				}
				yield return waitForSecs;
			}
		}

		public void ShowRewards()
		{
			if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// The static eventID and eventType are set on CastleBattleRewardsList before its
				// menu is shown.
				CastleBattleRewardsList.eventID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"];
				CastleBattleRewardsList.eventType = "raid_boss";
				Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
				Singleton<MenuManager>.Instance.HidePopup();
			}
		}

		public void Join()
		{
			Singleton<RaidBossManager>.Instance.Join();
		}

		public void ShowHelp()
		{
			Singleton<MenuManager>.Instance.ShowPopup(typeof(HelpMenu).Name);
		}

		public override void BackTrigger()
		{
			if (isReady && !isLocked())
			{
				// Coming back from any of these menus leads to the home screen rather than back to
				// them.
				if (Singleton<MenuManager>.Instance.LastMenu == typeof(RaidBossList).Name || Singleton<MenuManager>.Instance.LastMenu == typeof(RaidBossAllies).Name || Singleton<MenuManager>.Instance.LastMenu == typeof(CastleBattleRewardsList).Name || Singleton<MenuManager>.Instance.LastMenu == typeof(CharacterDetailsMenu).Name || Singleton<MenuManager>.Instance.LastMenu == typeof(HelpMenu).Name || Singleton<MenuManager>.Instance.LastMenu == MenuManager.CHARACTER_DETAILS_MENU)
				{
					Singleton<NavigationManager>.Instance.GotoHomeScreen();
				}
				else
				{
					Singleton<MenuManager>.Instance.ShowLastMenu();
				}
			}
		}
	}
}
