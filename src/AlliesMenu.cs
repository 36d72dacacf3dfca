/*
 * Drives the allies hub page. On entry it sets the raid boss button, the chat, pending-request and
 * raid boss badges, and the contextual hints from state held in the AlliesManager,
 * RaidBossManager, TchatManager and PersistentDatasManager singletons. Most buttons switch page
 * through MenuManager by type name. The raid boss entry first queues a load and switches page only
 * from its completion callback.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using CotcSdk;

namespace BraneBex
{
	public class AlliesMenu : Page
	{
		public static string scene = "Page_ALLIES_MENU";

		[Header("Notif")]
		public GameObject notifFriendsMessage;
		public GameObject notifPending;
		public GameObject notifRaidBoss;

        public GameObject btnRaidBossAllies;

        public GameObject contextualTutoRBAddFriends;
        public GameObject contextualTutoSBSAddFriends;
        public GameObject contextualTutoCBAddFriends;
        public GameObject contextualTutoAddFriends;

        /// <summary>
        /// Completion handler for the raid boss allies load. On failure it does nothing, so the
        /// player stays on this page.
        /// </summary>
        private static Callback_OperationDone LoadRaidBossPersonnalLeaderboardOperationDone = (bool isSuccess) =>
        {
            // Go to next page
            if (isSuccess)
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossAllies).Name);
            }
        };

		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();
		}

		public override void Enter()
		{
			base.Enter();

            // The button is hidden when there is no raid boss event or the player's level is below
            // the event's level field. For example, player level 12 against an event level of 15
            // hides it.
            if(Singleton<RaidBossManager>.Instance.mRaidBossEvent == null ||
               Singleton<PersistentDatasManager>.Instance.mUserConfig.level < Singleton<RaidBossManager>.Instance.mRaidBossEvent["level"].AsInt())
            {
                btnRaidBossAllies.SetActive(false);
            }
            else
            {
                btnRaidBossAllies.SetActive(true);
            }

            notifFriendsMessage.SetActive(Singleton<TchatManager>.Instance.HaveUnreadMessage());

            notifPending.SetActive(false);
            // The badge lights up if at least one pending request's customId is missing from
            // mLastAlliesPending, which the pending list page refreshes through
            // saveLastAlliesPending. The loop stops at the first unseen code.
            if(Singleton<AlliesManager>.Instance.mUserAlliesPending != null)
			{
				for(int i = 0; i < Singleton<AlliesManager>.Instance.mUserAlliesPending.AsArray().Count; i++)
				{
					string code = Singleton<AlliesManager>.Instance.mUserAlliesPending[i]["customId"].AsString();

					if(!Singleton<PersistentDatasManager>.Instance.mLastAlliesPending.Contains(code))
					{
						notifPending.SetActive(true);
						break;
					}
				}
			}

			// With no allies at all, the add-friends hint shows. Its active state is reused below
			// to keep the raid boss hint hidden in that case.
			if(Singleton<AlliesManager>.Instance.mUserAllies.AsArray().Count == 0)
			{
                contextualTutoAddFriends.SetActive(true);
			}
			else
			{
                contextualTutoAddFriends.SetActive(false);
			}
				
            notifRaidBoss.SetActive(false);
            contextualTutoRBAddFriends.SetActive(false);
			// This uses the same level gate as the button above. The raid boss badge shows if any
			// raid boss ally's gamerId has unread chat messages.
			if(Singleton<RaidBossManager>.Instance.mRaidBossEvent != null && Singleton<PersistentDatasManager>.Instance.mUserConfig.level >= Singleton<RaidBossManager>.Instance.mRaidBossEvent["level"].AsInt())
			{
				int nbPlayersRB = Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().Count;
				
				for(int i = 0; i < nbPlayersRB; i++)
				{
					if(Singleton<TchatManager>.Instance.HaveUnreadMessage(Singleton<RaidBossManager>.Instance.mRaidBossAllies[i]["gamerId"].AsString()) > 0)
					{
						notifRaidBoss.SetActive(true);
						break;
					}
				}


                //--CONTEXTUAL TUTO : No players into RB AllIes + Have Normal friends
                if ((contextualTutoAddFriends.activeSelf == false &&
                    ((PlayerPrefs.GetInt("RAID_BOSS_FRIENDS", 0) < 4 && nbPlayersRB < 5) ||
                    nbPlayersRB == 0)))
                {
                    // Reached when the player has allies and either the RAID_BOSS_FRIENDS counter
                    // is below 4 with fewer than 5 raid boss allies, or there are no raid boss
                    // allies. For example, counter 3 with 2 raid boss allies shows the hint and
                    // sets the counter to 4, so later visits show it only while the raid boss list
                    // is empty.
                    contextualTutoRBAddFriends.SetActive(true);

                    if (PlayerPrefs.GetInt("RAID_BOSS_FRIENDS", 0) == 3)
                    {
                        PlayerPrefs.SetInt("RAID_BOSS_FRIENDS", 4); //Warning value +1, because we open menu just Before this code
                        PlayerPrefs.Save();
                    }
				}
			}

            
		}

		public void OpenFriendsList()
		{
			Singleton<MenuManager>.Instance.ShowMenu(typeof(FriendsMenu).Name);
		}

		public void openPendingList()
		{
			Singleton<MenuManager>.Instance.ShowMenu(typeof(AlliesPendingRequestList).Name);
		}

		public void OpenSearch()
		{
			Singleton<MenuManager>.Instance.ShowMenu(typeof(AlliesSearch).Name);
		}

		public void OpenRaidBossAllies()
		{
			{
				// The load is queued before the queue starts, and the page changes only in the
				// callback once loading succeeds.
				Singleton<ResourceManager>.Instance.AddLoadFunctionToQueue(Singleton<RaidBossManager>.Instance.LoadRaidBossAllies);
				Singleton<ResourceManager>.Instance.StartLoadFunctionQueue(LoadRaidBossPersonnalLeaderboardOperationDone);
			}
		}

		public override void BackTrigger()
		{
			if(!isReady || isLocked())
			{
				return;
			}

			Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
		}
	}
}
