/*
 * Drives the raid boss allies page, which lists the player's allies in one of four modes held in
 * the static menuState. Enter checks that a raid event exists, that the player's level meets it
 * and that the raid config state is 1, then calls UpdateContent. UpdateContent fills the
 * leaderboard labels and loads the raid allies under a menu lock. Its callback adjusts menuState,
 * sets the header and starts the CreateList coroutine. CreateList picks a source bundle, sorts it,
 * matches each entry to its details record and hands the rows to the scroll adapter.
 * SwitchPendingToRequest cycles the mode and ClaimSharingPoints sends the listed allies' gamer ids
 * to the raid manager.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using TMPro;

namespace BraneBex {
	public class RaidBossAllies : Page {

        //---------------------------------------------
        // Enums
        //---------------------------------------------

        public enum eRaidBossAlliesMenuState
        {
            /// <summary>
            /// The numeric order matters: SwitchPendingToRequest cycles modes with (value + 1) % 4,
            /// so adding a value or reordering these changes the cycle and breaks the modulo.
            /// </summary>
            ACCEPT = 0,
            INVITATION,
            PENDING,
            REQUEST
        };

        //---------------------------------------------
        // Static Variables
        //---------------------------------------------

        public static string scene = "Page_RAID_BOSS_ALLIES";

		/// <summary>
		/// Static, so the chosen mode survives leaving and re-entering the page and is shared by
		/// every instance; it starts in INVITATION.
		/// </summary>
		public static eRaidBossAlliesMenuState menuState = eRaidBossAlliesMenuState.INVITATION;

		//---------------------------------------------
		// Public Variables
		//---------------------------------------------

        public RaidBossAlliesScrollRectAdapter scrollRectAdapter;

        public TMP_Text title;
        public Text toggleText;
        public GameObject alliesCountContainer;
        public Text alliesCount;
        /// <summary>
        /// Shows the player's max_friends config value beside the allies count.
        /// </summary>
        public Text nbTotalFriends;
        public GameObject toggleButton;
        public GameObject buttonClaimedAll;
        public TMP_Text teamRank;
        public TMP_Text tierText;
        public TMP_Text currentScore;
        public TMP_Text totalAllyPointsClaimed;

        public GameObject helpLeaderText;
        public GameObject leaderWhoContainer;
        public TMP_Text leaderLabel;
        public TMP_Text leaderName;

        public GameObject contextualTutoInviteAllies;
        public GameObject contextualTutoRecruitAllies;

        /// <summary>
        /// Optional; when assigned, CreateList wires its OpenPlayerInfos as the icon click handler
        /// of the list rows.
        /// </summary>
        public PlayerInfosSlot popupInfosPlayer;

        //---------------------------------------------
        // Unity Callbacks
        //---------------------------------------------

        override public void Awake()
		{
			// Sets nameID before base.Awake so the base class sees the page's type name.
			nameID = GetType().Name;

			base.Awake();

            /* Destroy items of the scroller */
            Transform[] childs = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
            int i = 0;
            foreach (Transform child_transform in scrollRectAdapter.adapterParams.content.transform)
            {
                childs[i++] = child_transform;
            }

            // Destroy only takes effect at the end of the frame, so detaching removes the items
            // from the content right away and the adapter starts from an empty container.
            scrollRectAdapter.adapterParams.content.transform.DetachChildren();

            for (int i2 = 0; i2 < i;i2++)
            {
                // Each item is destroyed and its array slot cleared; i holds how many children
                // were copied, so the loop touches only filled slots.
                GameObject.Destroy(childs[i2].gameObject);
                childs[i2] = null;				
			}
        }	

        public override void Enter()
		{
			base.Enter();

            // Guards run in a fixed order: no raid event sends the player home, then a player
            // level below the event's "level" opens HomeMenu, then a raid config state other than
            // 1 opens RaidBossJoinPage. Only when all three pass is the content built.
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent is null)
            {
                Singleton<NavigationManager>.Instance.GotoHomeScreen();
                return;
            }
            else
            if (Singleton<PersistentDatasManager>.Instance.mUserConfig.level < Singleton<RaidBossManager>.Instance.mRaidBossEvent["level"].AsInt())
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(HomeMenu).Name);
                return;
            };

            if (Singleton<RaidBossManager>.Instance.mRaidBossConfig["state"] != 1)
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(RaidBossJoinPage).Name);
                return;
            }

            UpdateContent();			
		}

		public override void UpdateContent()
		{
			base.UpdateContent();

            // UpdateContent can also be called directly by SwitchPendingToRequest, so the event
            // check is repeated here.
            if (Singleton<RaidBossManager>.Instance.mRaidBossEvent is null)
            {
                Singleton<NavigationManager>.Instance.GotoHomeScreen();
                return;
            }

            // When the leaderboard already holds raid_boss data its cached rank, score and tier
            // are used at once; otherwise they are fetched for the event's raid_id and the labels
            // are filled in the callback.
            if (LeaderboardMenu.eventType == "raid_boss") {
                // "N00" is the N format with zero decimals, so a rank of 12345 shows as "12,345"
                // in an English culture.
                teamRank.text = LeaderboardMenu.currentRank.ToString("N00",Utility.GetCurrentCultureInfo());
                currentScore.text = LeaderboardMenu.currentScore.ToString("N00",Utility.GetCurrentCultureInfo());
                tierText.text = LeaderboardMenu.currentTier.ToString();
                // A score of 0 shows "-" for both tier and rank, while the score label still reads
                // "0".
                if (LeaderboardMenu.currentScore == 0L)
                {
                    tierText.text = "-";
                    teamRank.text = "-";
                }
            } else {
                LeaderboardMenu.GetLeaderboardInfos((int)Singleton<RaidBossManager>.Instance.mRaidBossEvent["raid_id"], "raid_boss", () => {
                     teamRank.text = LeaderboardMenu.currentRank.ToString("N00",Utility.GetCurrentCultureInfo());
                     currentScore.text = LeaderboardMenu.currentScore.ToString("N00",Utility.GetCurrentCultureInfo());
                     tierText.text = LeaderboardMenu.currentTier.ToString();
                     if (LeaderboardMenu.currentScore == 0L)
                     {
                         tierText.text = "-";
                         teamRank.text = "-";
                     }
                });
            }

			// The menu stays locked while the allies load; BackTrigger returns early while locked,
			// and the callback below unlocks it and hides the loading sprite.
			Singleton<MenuManager>.Instance.LockMenu();
            Singleton<RaidBossManager>.Instance.LoadRaidBossAllies((bool isSuccess) =>
				{
					// The callback does not read isSuccess; it builds the page from whatever the
					// raid manager holds after the load.
					Singleton<MenuManager>.Instance.UnlockMenu();
					Singleton<MenuManager>.Instance.HideLoadingSprite();

                    // A non-empty raid allies bundle means the player is in a team; the leader
                    // block and the claim-all button are shown only then.
                    if (Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().Count > 0)
                    {
                        leaderWhoContainer.SetActive(true);
                        // A member who is not the team owner is forced into ACCEPT mode and loses
                        // the toggle, so they can only view the accepted team.
                        if (Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"] != Singleton<CotCManager>.Instance.Gamer.GamerId)
                        {
                            menuState = eRaidBossAlliesMenuState.ACCEPT;
                            toggleButton.SetActive(false);
                            leaderName.gameObject.SetActive(true);

                            CotcSdk.Bundle friend_details = Singleton<AlliesManager>.Instance.GetAllyDetailsByGamerId((string)Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"]);
                            // The leader's name is filled only when their details are found among
                            // the player's allies; if the bundle is empty, leaderName keeps
                            // whatever text it already had.
                            if (!friend_details.IsEmpty)
                            {
                                leaderName.text = friend_details["displayName"].AsString("Guest");
                            }

                            leaderLabel.text = LocalizationManager.GetTermTranslation("UI/TEXT_RB_LABEL_LEADER");
                        }
                        else
                        {
                            leaderName.gameObject.SetActive(false);
                            leaderLabel.text = LocalizationManager.GetTermTranslation("UI/TEXT_RB_LABEL_YOU_LEADER");

                            // The team owner cannot stay in PENDING once the team has allies;
                            // SwitchPendingToRequest skips PENDING for the same case.
                            if (menuState == eRaidBossAlliesMenuState.PENDING)
                            {
                                menuState = eRaidBossAlliesMenuState.ACCEPT;
                            }
                        }
                        buttonClaimedAll.SetActive(true);
                    }
                    else
                    {
                        toggleButton.SetActive(true);
                        buttonClaimedAll.SetActive(false);
                        leaderWhoContainer.SetActive(false);
                    }


                    // The header depends on the final mode. Only ACCEPT shows the allies count
                    // container, and ACCEPT is the only mode that leaves buttonClaimedAll as set
                    // above. INVITATION is the fallback branch.
                    if (menuState == eRaidBossAlliesMenuState.PENDING)
                    {
                        title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_PENDING");
                        toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_PENDING");
                        alliesCountContainer.SetActive(false);
                        buttonClaimedAll.SetActive(false);
                    }
                    else
                    if (menuState == eRaidBossAlliesMenuState.REQUEST)
                    {
                        title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_REQ");
                        toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_REQ");
                        alliesCountContainer.SetActive(false);
                        buttonClaimedAll.SetActive(false);
                    }
                    else
                    if (menuState == eRaidBossAlliesMenuState.ACCEPT)
                    {
                        title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_RAID_BOSS_ALLIES");
                        toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_RAID_BOSS_ALLIES");
                        alliesCountContainer.SetActive(true);
                    }
                    else
                    {
                        title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_RAID_BOSS_INVITE");
                        toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_RAID_BOSS_INVITE");
                        alliesCountContainer.SetActive(false);
                        buttonClaimedAll.SetActive(false);
                    }



                    // The list is built in a coroutine so it can wait frames before the adapter is
                    // initialized.
                    StartCoroutine(CreateList());
				});
		}

        public IEnumerator CreateList()
        {

            // Captured once, so every row's last-login gap is measured from the same instant.
            DateTime current = DateTime.UtcNow;

            string ownerCustomId = Singleton<AlliesManager>.Instance.GetPlayerCode();

            List<RaidBossAlliesScrollRectAdapter.sFriendsDatas> datas = new List<RaidBossAlliesScrollRectAdapter.sFriendsDatas>();
            RaidBossAlliesScrollRectAdapter.sFriendsDatas data = null;

            long allyPointsClaimed = 0;


            // Row spacing defaults to 30 and is raised to 80 only for the ACCEPT list.
            scrollRectAdapter.adapterParams.contentSpacing = 30;

            CotcSdk.Bundle friends;
            IComparer<CotcSdk.Bundle> comparer;
            IComparer<CotcSdk.Bundle> comparerName;

            // PENDING, REQUEST and ACCEPT read raid manager bundles and comparers. INVITATION
            // falls to the else branch and uses the player's general allies from AlliesManager.
            if (menuState == eRaidBossAlliesMenuState.PENDING)
            {
                friends = Singleton<RaidBossManager>.Instance.mRaidBossAlliesPending;
                comparer = Singleton<RaidBossManager>.Instance.myComparerAllies;
                comparerName = Singleton<RaidBossManager>.Instance.myComparerAlliesName;
            }
            else
            if (menuState == eRaidBossAlliesMenuState.REQUEST)
            {
                friends = Singleton<RaidBossManager>.Instance.mRaidBossAlliesRequest;
                comparer = Singleton<RaidBossManager>.Instance.myComparerAllies;
                comparerName = Singleton<RaidBossManager>.Instance.myComparerAlliesName;
            }
            else
            if (menuState == eRaidBossAlliesMenuState.ACCEPT)
            {
                friends = Singleton<RaidBossManager>.Instance.mRaidBossAllies;
                scrollRectAdapter.adapterParams.contentSpacing = 80;
                comparer = Singleton<RaidBossManager>.Instance.myComparerAllies;
                comparerName = Singleton<RaidBossManager>.Instance.myComparerAlliesName;
            }
            else
            {
                comparer = Singleton<AlliesManager>.Instance.myComparerAllies;
                comparerName = Singleton<AlliesManager>.Instance.myComparerAlliesName;
                friends = Singleton<AlliesManager>.Instance.mUserAllies;
            }

            // Entries are ordered by the primary comparer, then by name for ties.
            var orderAllies = friends.AsArray().OrderBy(x => x, comparer).ThenBy(x => x, comparerName);

            List<CotcSdk.Bundle> friendsSort = orderAllies.ToList();

            // The count comes from the unsorted bundle, but it equals the sorted list's length, so
            // indexing friendsSort with it is in range.
            int nbFriendsCpt = friends.AsArray().Count;


            int nbDetails = Singleton<AlliesManager>.Instance.mUserAlliesDetails.AsArray().Count;
            int nbRaidDetails = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails.AsArray().Count;

            if (menuState == eRaidBossAlliesMenuState.ACCEPT)
            {
                if (nbFriendsCpt > 0)
                {
                    // Both branches write the same count text, so the label always shows
                    // nbFriendsCpt, including "0" for an empty list.
                    alliesCount.text = "" + nbFriendsCpt;
                }
                else
                {
                    alliesCount.text = "0";
                }
            }
            else
            {
                alliesCount.text = "" + nbFriendsCpt;
            }

            nbTotalFriends.text = Singleton<PersistentDatasManager>.Instance.mUserConfig.max_friends.ToString();

            // The recruit tutorial appears once, the first time a PENDING list has entries; the
            // PlayerPrefs flag then keeps it hidden for later visits.
            if (nbFriendsCpt > 0 && menuState == eRaidBossAlliesMenuState.PENDING && PlayerPrefs.GetInt("RAID_BOSS_TUTO_RECRUIT_ALLIES", 0) == 0)
            {
                contextualTutoRecruitAllies.SetActive(true);
                PlayerPrefs.SetInt("RAID_BOSS_TUTO_RECRUIT_ALLIES", 1);
                PlayerPrefs.Save();
            }

            for (int cptAllies = 0; cptAllies < nbFriendsCpt; cptAllies++)
            {

                string friend_customId;
                if (menuState == eRaidBossAlliesMenuState.PENDING)
                {
                    friend_customId = friendsSort[cptAllies]["customId"].AsString();
                }
                else
                if (menuState == eRaidBossAlliesMenuState.REQUEST)
                {
                    friend_customId = friendsSort[cptAllies]["customId"].AsString();
                }
                else
                if (menuState == eRaidBossAlliesMenuState.ACCEPT)
                {
                    // An accepted alliance record stores both sides' codes, so the ally is
                    // whichever side is not the player. For example, with ownerCustomId "A",
                    // withCustomId "B" and the player code "B", friend_customId becomes "A".
                    if (ownerCustomId == friendsSort[cptAllies]["withCustomId"].AsString())
                    {
                        friend_customId = friendsSort[cptAllies]["ownerCustomId"].AsString();
                    }
                    else
                    {
                        friend_customId = friendsSort[cptAllies]["withCustomId"].AsString();
                    }
                }
                else
                {
                    friend_customId = friendsSort[cptAllies]["customId"].AsString();
                }

                long details_date = 0;
                // userDetailsID is an index into the matching details array: the general allies
                // details for INVITATION, the raid allies details otherwise.
                int details_id = friendsSort[cptAllies]["userDetailsID"];
                if (menuState == eRaidBossAlliesMenuState.INVITATION)
                {

                    // An index past the end of the details array skips the entry instead of
                    // throwing.
                    if (nbDetails <= details_id)
                        continue;

                    // The row is built only when the details record at that index has the same
                    // customId, so a mismatched index drops the entry and leaves no empty row.
                    if (Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["customId"].AsString() == friend_customId)
                    {
                        data = new RaidBossAlliesScrollRectAdapter.sFriendsDatas();
                        data.state = menuState;
                        data.allyCode = friend_customId;
                        data.friendName = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["displayName"].AsString("Guest");
                        int characterID = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["character_icon_id"];
                        // Find returns null when no character has that merc_id, so data.character
                        // can be null.
                        data.character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterID);
                        data.leaderLevel = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["leaderLevel"];
                        data.level = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["level"];
                        data.gamerId = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["gamerId"];
                        details_date = Singleton<AlliesManager>.Instance.mUserAlliesDetails[details_id]["date"].AsLong();
                        DateTime datum = Utility.FromUnixTime(details_date);

                        // lastLogin is the gap between now and the details "date" read as Unix
                        // time; a date an hour old gives a gap of about one hour.
                        var diffTime = (current - datum);
                        data.lastLogin = diffTime;
                        datas.Add(data);
                    }
                }
                else
                {
                    if (nbRaidDetails <= details_id)
                        continue;

                    if (Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["customId"].AsString() == friend_customId)
                    {
                        data = new RaidBossAlliesScrollRectAdapter.sFriendsDatas();
                        data.state = menuState;
                        data.allyCode = friend_customId;
                        data.friendName = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["displayName"].AsString("Guest");
                        int characterID = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["character_icon_id"];
                        data.character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterID);
                        data.leaderLevel = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["leaderLevel"];
                        data.level = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["level"];
                        data.gamerId = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["gamerId"];
                        details_date = Singleton<RaidBossManager>.Instance.mRaidBossAlliesDetails[details_id]["date"].AsLong();
                        DateTime datum = Utility.FromUnixTime(details_date);

                        var diffTime = (current - datum);
                        data.lastLogin = diffTime;


                        if (menuState == eRaidBossAlliesMenuState.ACCEPT)
                        {
                            // The sharing points are searched linearly for this ally's gamerId;
                            // only the first match is used, and an ally with no match keeps the
                            // default points.
                            for (int cptSharingPoints = 0; cptSharingPoints < Singleton<RaidBossManager>.Instance.mRaidBossSharingPoints.AsArray().Count; cptSharingPoints++)
                            {
                                if (Singleton<RaidBossManager>.Instance.mRaidBossSharingPoints[cptSharingPoints]["gamerId"] == data.gamerId)
                                {
                                    long sharing_points_claimed = Singleton<RaidBossManager>.Instance.mRaidBossSharingPoints[cptSharingPoints]["claimed"];

                                    data.totalPoints = Singleton<RaidBossManager>.Instance.mRaidBossSharingPoints[cptSharingPoints]["totalPoints"];
                                    long sharing_points = Singleton<RaidBossManager>.Instance.mRaidBossSharingPoints[cptSharingPoints]["bossPoints"];
                                    // Claimable points are 10% of the boss points not yet claimed.
                                    // For example, bossPoints 1250 and claimed 250 give (1250 -
                                    // 250) * 0.1 = 100. Convert.ToInt64 rounds the double to the
                                    // nearest whole number.
                                    data.claimedPoints = System.Convert.ToInt64((sharing_points - sharing_points_claimed) * 0.1);

                                    // The running sum is the total shown in totalAllyPointsClaimed
                                    // after the loop.
                                    allyPointsClaimed += data.claimedPoints;
                                    break;
                                }

                            }
                        }

                        datas.Add(data);
                    }
                }
            }

            // The leader help text is shown once, on the first visit. The invite tutorial is then
            // left to HideHelpText, so the two never appear together.
            if (PlayerPrefs.GetInt("RAID_BOSS_TUTO_PART_5", 0) == 0)
            {
                helpLeaderText.SetActive(true);
                PlayerPrefs.SetInt("RAID_BOSS_TUTO_PART_5", 1);
                PlayerPrefs.Save();
            }
            else
            {
                helpLeaderText.SetActive(false);

                // On later visits the invite tutorial appears once, for an empty INVITATION list.
                // If any list has entries before that happens, the flag is set without showing it,
                // so it never appears.
                if (nbFriendsCpt == 0 && menuState == eRaidBossAlliesMenuState.INVITATION && PlayerPrefs.GetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 0) == 0)
                {
                    contextualTutoInviteAllies.SetActive(true);
                    PlayerPrefs.SetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 1);
                    PlayerPrefs.Save();
                }
                else
                if (nbFriendsCpt > 0 && PlayerPrefs.GetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 0) == 0)
                {
                    contextualTutoInviteAllies.SetActive(false);
                    PlayerPrefs.SetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 1);
                    PlayerPrefs.Save();
                }
            }

            // The total is set before the frame waits, so it shows even before the rows arrive.
            totalAllyPointsClaimed.text = allyPointsClaimed.ToString("N00",Utility.GetCurrentCultureInfo());

            // Initialization waits three frames, so Init and the row handoff run after the labels
            // and objects toggled above have gone through those frames.
            yield return null;
            yield return null;
            yield return null;

            scrollRectAdapter.Init();
            if (popupInfosPlayer != null)
                scrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;
            // Passes the built rows, which are only the entries whose details matched, in the
            // sorted order.
            scrollRectAdapter.OnReceivedNewModels(datas);

        }

        /// <summary>
        /// Cycles ACCEPT, INVITATION, PENDING, REQUEST with (value + 1) % 4, so REQUEST (3) wraps
        /// to ACCEPT (0). A team member who is not the owner is pinned to ACCEPT. An owner with
        /// allies skips PENDING, so INVITATION goes straight to REQUEST. Without a team all four
        /// modes are visited. The page is then rebuilt.
        /// </summary>
        public void SwitchPendingToRequest()
        {

            if (Singleton<RaidBossManager>.Instance.mRaidBossAllies.AsArray().Count > 0)
            {
                if (Singleton<RaidBossManager>.Instance.mRaidBossConfig["teamOwnerId"] != Singleton<CotCManager>.Instance.Gamer.GamerId)
                {
                    menuState = eRaidBossAlliesMenuState.ACCEPT;
                    toggleButton.SetActive(false);
                }
                else
                {
                    // The second step runs only when the first lands on PENDING, so the owner's
                    // cycle is ACCEPT, INVITATION, REQUEST.
                    menuState = (eRaidBossAlliesMenuState)(((int)menuState + 1) % 4);
                    if (menuState == eRaidBossAlliesMenuState.PENDING)
                    {
                        menuState = (eRaidBossAlliesMenuState)(((int)menuState + 1) % 4);
                    }
                }
            }
            else
            {
                menuState = (eRaidBossAlliesMenuState)(((int)menuState + 1) % 4);
            }
            UpdateContent();

        }

        /// <summary>
        /// Only acts in ACCEPT mode. It collects the gamerId of every row in the adapter's data,
        /// which are the allies listed on screen, and passes them to the raid manager in one call;
        /// the page itself is not refreshed here.
        /// </summary>
        public void ClaimSharingPoints()
        {

            if (menuState == eRaidBossAlliesMenuState.ACCEPT)
            {
                List<string> allies_gamerId = new List<string>();

                foreach (RaidBossAlliesScrollRectAdapter.sFriendsDatas data in scrollRectAdapter.adapterParams.data)
                {
                    allies_gamerId.Add(data.gamerId);
                }


                Singleton<RaidBossManager>.Instance.ClaimSharingPoints(allies_gamerId);


            }
        }

        /// <summary>
        /// Dismissing the leader help reveals the invite tutorial once when in INVITATION mode,
        /// whatever the list size, and then sets its flag so it is not shown again.
        /// </summary>
        public void HideHelpText()
        {
            helpLeaderText.SetActive(false);
            if (menuState == eRaidBossAlliesMenuState.INVITATION && PlayerPrefs.GetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 0) == 0)
            {
                contextualTutoInviteAllies.SetActive(true);
                PlayerPrefs.SetInt("RAID_BOSS_TUTO_INVITE_ALLIES", 1);
                PlayerPrefs.Save();
            }
        }

        public void ShowHelpText()
        {
            helpLeaderText.SetActive(true);
        }

        //---------------------------------------------
        // Cot Callbacks
        //---------------------------------------------

        public override void BackTrigger() {
			// Back is ignored until the page is ready or while UpdateContent holds the menu lock
			// during loading.
			if (!isReady || isLocked())
				return;

            // Returns to the raid list or raid details page when the player came from one of them;
            // any other origin goes to AlliesMenu.
            if ((lastMenu == typeof(RaidBossList).Name) || (lastMenu == typeof(RaidBossDetails).Name))
            {
                Singleton<MenuManager>.Instance.ShowMenu(lastMenu);
            }
            else
            {
                Singleton<MenuManager>.Instance.ShowMenu(typeof(AlliesMenu).Name);
            }

        }
    }
}
