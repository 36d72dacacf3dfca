/*
 * Lists either incoming pending ally requests or the player's outgoing requests in a recycled
 * scroll view, chosen by alliesPending. Each refresh sets the titles and starts the CreateList
 * coroutine. CreateList sorts the chosen bundle, joins each entry to its row in mUserAlliesDetails
 * and passes the resulting models to the scroll adapter after a short delay. Showing the pending
 * view also calls saveLastAlliesPending, the record the allies hub compares against for its
 * pending badge.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;


using I2.Loc;

using TMPro;

using System;
using System.Linq;
using CotcSdk;

namespace BraneBex
{
	public class AlliesPendingRequestList : Page
	{
		public static string scene = "Page_ALLIES_PENDING";

		[Header("Scroll")]
		public Transform scrolllistContainer;
		public GameObject line_Friend_prefab;
		public FriendsScrollRectAdapter scrollRectAdapter;

		[Header("Title")]
		public TMP_Text title;
		public Text toggleText;

		public bool alliesPending = true;
		public PlayerInfosSlot popupInfosPlayer;
		/// /////////////////////////////////////////////////////////////////////////////////////
		///
		public override void Awake()
		{
			nameID = GetType().Name;

			base.Awake();


			//scroll
			Transform[] tab = new Transform[scrollRectAdapter.adapterParams.content.transform.childCount];
			// Children are collected first, detached, then destroyed. Detaching empties the
			// content at once, while Destroy only takes effect later in the frame, and collecting
			// first avoids changing the child list while iterating it.
			int nbChilds = 0;
			foreach(Transform child in scrollRectAdapter.adapterParams.content.transform)
			{
				tab[nbChilds++] = child;
			}
			scrollRectAdapter.adapterParams.content.transform.DetachChildren();
			for(int i = 0; i < nbChilds; ++i)
			{
				Destroy(tab[i].gameObject);
				tab[i] = null;
			}
		}

		public override void Leave()
		{
			base.Leave();
		}

		public override void Enter()
		{
			base.Enter();

			// Entering always opens the pending view, whatever view was shown last.
			alliesPending = true;
			UpdateContent();
		}

		public override void UpdateContent()
		{
			base.UpdateContent();

			if(alliesPending)
			{
				title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_PENDING");
				toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_REQ");

				Singleton<PersistentDatasManager>.Instance.saveLastAlliesPending();
			}
			else
			{
				title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_REQ");
				toggleText.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_FRIENDS_PENDING");
			}

			StartCoroutine(CreateList());
		}

		public IEnumerator CreateList()
		{
			System.DateTime current = System.DateTime.UtcNow;
			
			string ownerCustomId = Singleton<AlliesManager>.Instance.GetPlayerCode();
			
			IOrderedEnumerable<Bundle> orderAllies = null;
			List<FriendsScrollRectAdapter.sFriendsDatas> datas = new List<FriendsScrollRectAdapter.sFriendsDatas>();
			FriendsScrollRectAdapter.sFriendsDatas data = null;


			Bundle allies = null;
			if(alliesPending)
				allies = Singleton<AlliesManager>.Instance.mUserAlliesPending;
			else
				allies = Singleton<AlliesManager>.Instance.mUserAlliesRequest;

			// Entries are sorted by myComparerAllies, with ties broken by myComparerAlliesName.
			orderAllies= allies.AsArray().OrderBy(Item => Item,Singleton<AlliesManager>.Instance.myComparerAllies).ThenBy(Item => Item,Singleton<AlliesManager>.Instance.myComparerAlliesName);
			
			List<Bundle> alliesSort = orderAllies.ToList();
			int nbFriendsCpt = allies.AsArray().Count;
			int nbDetails = Singleton<AlliesManager>.Instance.mUserAlliesDetails.AsArray().Count;
			for(int i = 0; i < nbFriendsCpt; i++)
			{
				data = new FriendsScrollRectAdapter.sFriendsDatas();

				string customId;
				// Pending entries name the other player under customId and outgoing requests under
				// withCustomId. The state field marks the row as pending or request for the
				// adapter.
				if(alliesPending)
				{
					customId = alliesSort[i]["customId"].AsString();
					data.state = "pending";
				}
				else
				{
					customId = alliesSort[i]["withCustomId"].AsString();
					data.state = "request";
				}

				data.allyCode = customId;

				long nullInt = 0;
				// userDetailsID is an index into mUserAlliesDetails. Entries whose index is past
				// the end, or whose details row carries a different customId, are left out of the
				// list.
				int userDetailsId = alliesSort[i]["userDetailsID"].AsInt();

				if(nbDetails <= userDetailsId)
				{
					continue;
				}

				if(Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["customId"].AsString() == customId)
				{
					data.friendName = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["displayName"].AsString("Guest");

					int characterID = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["character_icon_id"];

					data.character = Singleton<CharacterManager>.Instance.characters.Find(Item => Item.merc_id == characterID);
					data.leaderLevel = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["leaderLevel"];
					data.level = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["level"];
					data.gamerId = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["gamerId"];
					nullInt = Singleton<AlliesManager>.Instance.mUserAlliesDetails[userDetailsId]["date"].AsLong();
					
					// lastLogin is the time elapsed since the stored Unix timestamp. For example,
					// a timestamp one hour before now gives a span of one hour.
					System.DateTime datetime = Utility.FromUnixTime(nullInt);
					TimeSpan t = current - datetime;
					data.lastLogin = t;

					datas.Add(data);
				}

			}

			// The adapter is initialised and filled only after three frames have passed.
			yield return null;
			yield return null;
			yield return null;

			scrollRectAdapter.Init();

			if(popupInfosPlayer != null)
				scrollRectAdapter.adapterParams.onIconClic = popupInfosPlayer.OpenPlayerInfos;

			scrollRectAdapter.OnReceivedNewModels(datas);
		}

		/// <summary>
		/// Flips between the two views and rebuilds the list, so each call starts a fresh
		/// CreateList coroutine.
		/// </summary>
		public void SwitchPendingToRequest()
		{
			alliesPending = !alliesPending;
			UpdateContent();
		}

		public override void BackTrigger()
		{
			if(!isReady || isLocked())
			{
				return;
			}

			Singleton<MenuManager>.Instance.ShowMenu(typeof(AlliesMenu).Name);
		}

	}
}
