/*
 * Shows the result page of one raid boss. Callers set the static bossID and ownerID, then Enter
 * looks up that boss in the raid boss config and shows the player's rank and favourite team leader
 * with its weapon. It then draws a paged damage leaderboard. Rows are cached once in Awake, and
 * Next, Previous, ToMe and ToTop move the page index before each redraw; the index is bounded by
 * the maxPage from the last draw.
 */
using System;
using System.Collections.Generic;
using CotcSdk;
using UnityEngine.UI;
using UnityEngine;

namespace BraneBex
{
	public class RaidBossBattleLog : Page
	{
		public ButtonCharacterList iconLeader;
		public ButtonWeaponList iconWeaponLeader;
		public Text rank;
		public GameObject buttonRewardsList;

		public static int currentRank = 1000000000;
		public static int bossID = -1;
		public static string ownerID = String.Empty;
		public static string scene = "Page_RAID_BOSS_MINI_LEADERBOARD";

		public GameObject leaderboard;
		/// <summary>
		/// Rows per leaderboard page; it also sizes the row caches in Awake, so the leaderboard
		/// object needs at least aCount + 1 children.
		/// </summary>
		public int aCount = 5;
		private int aPage = 1;
		private int maxPage = 1;
		/// <summary>
		/// Per row: [0] rank text, [1] player name, [2] damage points.
		/// </summary>
		private Text[][] leaderboardLineText;
		private ButtonCharacterList[] leaderboardLineIcon;

		private CotcSdk.Bundle bossObject;

		public override void Awake()
		{
			nameID = this.GetType().Name;

			base.Awake();

			iconLeader.icon.sprite = null;
			iconWeaponLeader.icon.sprite = null;

			leaderboardLineText = new Text[aCount][];
			leaderboardLineIcon = new ButtonCharacterList[aCount];
			// Row i is child i + 1; child 0 is not read by these lookups.
			for (int i = 0; i < aCount; i++)
			{
				leaderboardLineText[i] = new Text[3];
				leaderboardLineText[i][0] = leaderboard.transform.GetChild(i + 1).Find("VALUE_RANK").GetComponent<Text>();
				leaderboardLineText[i][1] = leaderboard.transform.GetChild(i + 1).Find("BASE_NAME/TEXT").GetComponent<Text>();
				leaderboardLineText[i][2] = leaderboard.transform.GetChild(i + 1).Find("VALUE_PTS").GetComponent<Text>();

				leaderboardLineIcon[i] = leaderboard.transform.GetChild(i + 1).GetComponentInChildren<ButtonCharacterList>();
			}
		}



		public override void Leave()
		{
			base.Leave();

			iconLeader.icon.sprite = null;
			iconWeaponLeader.icon.sprite = null;
		}


		public override void Enter()
		{
			base.Enter();

			// Get favorite team
			int favoriteTeamId = Singleton<RaidBossManager>.Instance.mRaidBossConfig["favouriteRaidBossTeam"];
			// Get leader
			int merc_id = Singleton<RaidBossManager>.Instance.mRaidBossConfig["team"][favoriteTeamId][0].AsInt(0);

			// The boss must match both the static bossID and ownerID as its first gamer id; if
			// none matches, the rank text is left as it was and UpdateContent hides the
			// leaderboard.
			bossObject = Singleton<RaidBossManager>.Instance.mRaidBossConfig["boss_list"].AsArray().Find(Item => Item["ID"] == bossID && Item["firstGamerID"].AsString(null) == ownerID);

			if (bossObject != null)
			{
				var leaderboardDatas = bossObject["leaderboard"].AsArray();
				int pos = leaderboardDatas.FindIndex(Item => Item["gamerID"] == Singleton<CotCManager>.Instance.Gamer.GamerId);
				// Rank is the 1-based index of the player's entry, so a player missing from the
				// list shows 0.
				rank.text = "" + (pos + 1);
			}


			// Looks up the user's mercenary whose ID is the first member of the favourite team, or
			// 0 when that slot is missing; without a match both leader icons are hidden.
			var data = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Find(Item => Item.ID == merc_id);

			// Update Mercenary infos
			if (data != null)
			{
				iconLeader.gameObject.SetActive(true);
				iconLeader.UpdateInfos(data, false, false, true, true);
				iconLeader.zonePictoTeam.SetActive(false);

				var data2 = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Find(Item => Item.ID == data.userWeaponID);
				if (data2 != null)
				{
					iconWeaponLeader.gameObject.SetActive(true);
					iconWeaponLeader.UpdateInfos(data2, false, false, 1);
					iconWeaponLeader.pictoUsed.SetActive(false);
					iconWeaponLeader.pictoNew.gameObject.SetActive(false);
				}
				else
				{
					iconWeaponLeader.gameObject.SetActive(false);
				}

				iconLeader.oneMoreFeatureText.gameObject.SetActive(false);
			}
			else
			{
				iconLeader.gameObject.SetActive(false);
				iconWeaponLeader.gameObject.SetActive(false);
				iconLeader.oneMoreFeatureText.gameObject.SetActive(false);
			}

			// Every entry to the page starts on the first page.
			aPage = 1;

			UpdateContent();
		}


		public override void UpdateContent()
		{
			base.UpdateContent();

			if (bossObject != null)
			{
				leaderboard.SetActive(true);

				List<Bundle> datas = bossObject["leaderboard"].AsArray();

				int count = datas.Count;
				// Ceiling division with at least one page: 12 entries with aCount 5 give 16 / 5 =
				// 3 pages, and 0 entries give 1.
				maxPage = Mathf.Max(1, (count + aCount - 1) / aCount);
				CharacterManager.Character mercenaryData = null;
				// Page 2 with aCount 5 starts at offset 5, so its rows show ranks 6 to 10; slots
				// past the end of the list are hidden.
				int offset = aCount * (aPage - 1);
				for (int i = 0; i < aCount; i++)
				{
					if (offset + i < count)
					{
						leaderboard.transform.GetChild(i + 1).gameObject.SetActive(true);

						leaderboardLineText[i][0].text = (offset + i + 1).ToString("N00", Utility.GetCurrentCultureInfo());
						leaderboardLineText[i][1].text = datas[offset + i]["displayName"];
						leaderboardLineText[i][2].text = datas[offset + i]["damage"].AsLong(0).ToString("N00", Utility.GetCurrentCultureInfo());

						// Icon
						leaderboardLineIcon[i].gameObject.SetActive(true);
						// Entries store a character id, and the icon shows the matching character
						// from CharacterManager; the level shown defaults to 1 when the entry has
						// none.
						mercenaryData = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == datas[offset + i]["characterID"].AsInt(0));
						leaderboardLineIcon[i].UpdateInfos(mercenaryData, false, false, true, true, false, 10);

						leaderboardLineIcon[i].levelCentered.text = "" + datas[offset + i]["level"].AsInt(1);
					}
					else
					{
						leaderboard.transform.GetChild(i + 1).gameObject.SetActive(false);
					}
				}
			}
			else
			{
				leaderboard.SetActive(false);
			}

		}


		public void ShowHelp()
		{
			Singleton<MenuManager>.Instance.ShowPopup(typeof(HelpMenu).Name);
		}

		public void ShowRewards()
		{
			if (Singleton<RaidBossManager>.Instance.mRaidBossEvent != null)
			{
				// The raid id and type are stored on the rewards list's statics before that menu
				// opens; with no current raid event the player is sent home instead.
				CastleBattleRewardsList.eventID = Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"].AsInt(0);
				CastleBattleRewardsList.eventType = "raid_boss";
				Singleton<MenuManager>.Instance.ShowMenu(typeof(CastleBattleRewardsList).Name);
			}
			else
			{
				Singleton<NavigationManager>.Instance.GotoHomeScreen();
			}

		}

		/// <summary>
		/// The page never goes past maxPage; at the last page nothing is redrawn.
		/// </summary>
		public void Next()
		{
			aPage++;
			if (aPage > maxPage)
				aPage = maxPage;
			else
				UpdateContent();
		}

		public void Previous()
		{
			// Below the first page the index is put back to 1 and nothing is redrawn.
			aPage--;
			if (aPage <= 0)
				aPage = 1;
			else
				UpdateContent();
		}

		public void ToMe()
		{
			if (bossObject != null)
			{
				var datas = bossObject["leaderboard"].AsArray();

				int pos = datas.FindIndex(Item => Item["gamerID"] == Singleton<CotCManager>.Instance.Gamer.GamerId);

				// Integer division picks the page: index 7 with aCount 5 gives 7 / 5 = 1, so page
				// 2; when the player is absent, -1 / 5 is 0 in C#, so page 1.
				aPage = (int)Mathf.FloorToInt(pos / aCount) + 1;
				UpdateContent();
			}
		}

		public void ToTop()
		{
			aPage = 1;
			UpdateContent();
		}


		public override void BackTrigger()
		{
			// Back is ignored while the page isn't ready or is locked.
			if (!isReady || isLocked())
			{
				return;
			}

			// Check if we come back from RaidBossDetails page -> back to it. Otherwise, back to the raid list
			if (Singleton<MenuManager>.Instance.LastMenu == typeof(RaidBossDetails).Name)
			{
				Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossDetails).Name);
			}
			else
			{
				Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossList).Name);
			}
		}
	}
}
