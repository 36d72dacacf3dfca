/*
 * Shows the player's allies or blacklist in a recycled scroll list, switched by loadBlacklisted.
 * Awake clears the scroll content and Start wires this page into the row prefab. Every Enter or
 * switch runs UpdateContent, which sets the titles and starts the CreateList coroutine. CreateList
 * sorts the chosen bundle, joins each entry to mUserAlliesDetails, fills the count labels, may
 * claim a pending gold reward, and hands the models to the scroll adapter a few frames later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CotcSdk;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;


namespace BraneBex
{
    public class FriendsMenu : Page
    {
        public static string scene = "Page_FRIENDS_MENU";

        [Header("Scroll")]
        public Transform scrolllistContainer;
        public GameObject line_Friend_prefab;
        public FriendsScrollRectAdapter scrollRectAdapter;
        public Text nbFriends;
        public Text nbTotalFriends;

        [Header("Title")]
        public TMPro.TMP_Text title;
        public Text toggleText;

        public bool loadBlacklisted = false;
        public PlayerInfosSlot popupInfosPlayer;
        /// /////////////////////////////////////////////////////////////////////////////////////
        ///
        public override void Awake()
        {
            nameID = GetType().Name;

            base.Awake();

            //scroll
            Transform[] tab = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
            // The order is collect, detach, then destroy. Detaching removes the children
            // immediately, while Destroy only takes effect later in the frame, and collecting
            // first avoids changing the child list while iterating it.
            int nbChilds = 0;
            foreach (Transform child in scrollRectAdapter.adapterParams.content.transform)
            {
                tab[nbChilds++] = child;
            }

            scrollRectAdapter.adapterParams.content.transform.DetachChildren();
            for (int i = 0; i < nbChilds; ++i)
            {
                Destroy(tab[i].gameObject);
                tab[i] = null;
            }
        }

        public override void Start()
        {
            base.Start();


            // Unity copies component fields when cloning, so any copy made from this object
            // afterwards carries a reference to this page.
            line_Friend_prefab.GetComponent<FriendItemScript>().mFriendsMenu = this;
        }

        public override void Leave()
        {
            base.Leave();
        }

        public override void Enter()
        {
            base.Enter();

            UpdateContent();
        }

        public override void UpdateContent()
        {
            base.UpdateContent();

            if (loadBlacklisted)
            {
                title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIEND_BLACKLIST");
                toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIEND_LIST");

                Singleton<PersistentDatasManager>.Instance.saveLastAlliesPending();
            }
            else
            {
                title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIEND_LIST");
                toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIEND_BLACKLIST");
            }

            StartCoroutine(CreateList());
        }

        public IEnumerator CreateList()
        {
            System.DateTime current = System.DateTime.UtcNow;

            string ownerCustomId = Singleton<AlliesManager>.Instance.GetPlayerCode();

            Bundle targetBundle = null;

            // The displayed limit is max_friends, doubled for the blacklist. For example, a
            // max_friends of 50 shows 50 for allies and 100 for the blacklist.
            int countLimit = Singleton<PersistentDatasManager>.Instance.mUserConfig.max_friends;

            if (loadBlacklisted)
            {
                targetBundle = Singleton<AlliesManager>.Instance.mUserBlacklist;
                countLimit *= 2;
            }
            else
            {
                targetBundle = Singleton<AlliesManager>.Instance.mUserAllies;
            }

            nbTotalFriends.text = countLimit.ToString();

            // This counts every entry in the bundle, including those later skipped for missing
            // details, and it is the count nbFriends shows.
            int nbFriendsCpt = targetBundle.AsArray().Count;
            
            // Uses the same two-level ordering as the pending list: myComparerAllies first, then
            // myComparerAlliesName for ties.
            IOrderedEnumerable<Bundle> orderAllies = targetBundle.AsArray().OrderBy(Item => Item, Singleton<AlliesManager>.Instance.myComparerAllies).ThenBy(Item => Item, Singleton<AlliesManager>.Instance.myComparerAlliesName);
            List<Bundle> allies = orderAllies.ToList();


            List<FriendsScrollRectAdapter.sFriendsDatas> datas = new List<FriendsScrollRectAdapter.sFriendsDatas>();
            FriendsScrollRectAdapter.sFriendsDatas data = null;
            int nbDetails = Singleton<AlliesManager>.Instance.mUserAlliesDetails.AsArray().Count;

            for (int i = 0; i < nbFriendsCpt; i++)
            {
                string customId = allies[i]["customId"].AsString();

                long nullInt = 0;

                int userDetailsId = allies[i]["userDetailsID"].AsInt();
                // Entries whose details index is past the end of mUserAlliesDetails, or whose
                // details row carries another customId, get no row.
                if (nbDetails <= userDetailsId)
                {
                    continue;
                }

                string detailsCustomId = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["customId"].AsString(String.Empty);
                
                if (Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["customId"].AsString(String.Empty) == customId)
                {
                    data = new FriendsScrollRectAdapter.sFriendsDatas();
                    data.allyCode = customId;
                    data.friendName = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["displayName"].AsString("Guest");
                    int characterID = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["character_icon_id"];
                    data.character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterID);
                    // The state is chosen by reference: the mUserAllies bundle itself gives
                    // accept, and any other bundle, here the blacklist, gives blacklist.
                    data.state = targetBundle==Singleton<AlliesManager>.Instance.mUserAllies?"accept":"blacklist";
                    data.leaderLevel = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["leaderLevel"];
                    data.level = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["level"];
                    data.gamerId = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["gamerId"];
                    nullInt = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["date"].AsLong();
                    
                    
                    // lastLogin is now minus the stored Unix time, so a timestamp two days old
                    // yields a two-day span.
                    System.DateTime datetime = Utility.FromUnixTime(nullInt);
                    TimeSpan t = current - datetime;
                    data.lastLogin = t;

                    datas.Add(data);
                }
            }

            // While startFriendFight is set, building this list calls AcceptGoldReward, so it runs
            // on every rebuild until that flag changes.
            if (Singleton<AlliesManager>.Instance.startFriendFight)
            {
                Singleton<AlliesManager>.Instance.AcceptGoldReward();
            }

            nbFriends.text = nbFriendsCpt.ToString();

            yield return null;
            yield return null;
            yield return null;

            // The adapter is set up only after three frames, and the icon click handler is
            // attached only when a popup is assigned.
            scrollRectAdapter.Init();
            if(popupInfosPlayer != null)
                scrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;
            scrollRectAdapter.OnReceivedNewModels(datas);
        }

        public void SwitchWithBlacklist()
        {
            // Toggles between allies and blacklist, then rebuilds the titles and the list with a
            // new coroutine.
            loadBlacklisted = !loadBlacklisted;
            UpdateContent();
        }

		public void ScrollToTop()
		{
			// Moves the list container so its local y is 0 while keeping x. The fresh vector also
			// resets z to 0.
			Vector3 position;
			position = new Vector3();
			position.x = scrolllistContainer.localPosition.x;
			position.y = 0f;
			scrolllistContainer.localPosition = position;
		}

        public override void BackTrigger()
        {
            if (!isReady || isLocked())
            {
                return;
            }

            Singleton<MenuManager>.Instance.ShowMenu(typeof(AlliesMenu).Name);
        }
    }
}
