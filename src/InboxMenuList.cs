/*
 * Inbox page. On entering, it first gathers newly arrived achievement messages into a one-time
 * reward overview. It then builds the scrolling list's models in a coroutine, updates the visible
 * and total counters, and saves the set of seen message IDs. Seen status lives in the shared
 * mLastInboxMessageIds, which UpdateContent extends before CreateList reads it, so achievements
 * just shown in the overview are listed as not new. The page also holds the capacity warning
 * popups used by the inbox buttons and the accept-all check. It raises the frame rate while the
 * list scrolls and drops it to the menu rate after one second without scrolling.
 */
using CotcSdk;
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{

    public class InboxMenuList : Page
    {
        public Transform scrollList;

        public Text nbVisible;
        public Text nbTotal;

        public Text filterText;
        public Text btnFilterText;

        /// <summary>
        /// Maps each filter key to the short label shown on the page. CreateList indexes it with
        /// PopupInboxFilter.sortActif, so every filter value needs an entry here, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, string> filter_names_short;



        private bool mustOpenPopupIfFull = false;//Use to determine which popup to open when it's full (for chest or barrack)

        public GameObject rewardOverviewPopup;

        public Transform listContainerRewardOverview;
        public GameObject prefabLineReward;

        // Scroll rect adapter
        public InboxScrollRectAdapter scrollRectAdapter;
        /// <summary>
        /// Seconds left before the frame rate drops back to the menu rate; every scroll movement
        /// resets it to 1.
        /// </summary>
        protected float idleTime = 1.0f;

        public static String scene = "Page_INBOX";


        public override void Awake()
        {
            // Set before base.Awake so the name is already in place when the base setup runs; the
            // page is also looked up elsewhere by typeof(InboxMenuList).Name.
            nameID = typeof(InboxMenuList).Name;

            base.Awake();


            filter_names_short = new Dictionary<string, string>();
            filter_names_short["ALL"] = "ALL";
            filter_names_short["MAINTENANCE"] = "MAINT";
            filter_names_short["WEAPONS"] = "WEAP";
            filter_names_short["PVP"] = "PVP";
            filter_names_short["NEWS"] = "NEWS";
            filter_names_short["CHARACTERS"] = "CHAR";
            filter_names_short["ACHIEVEMENTS"] = "MISS";
            filter_names_short["REQUEST"] = "REQ";

            // The overview starts hidden with an empty container. Destroy is deferred to the end
            // of the frame, so children are deactivated first and then detached below, which
            // empties the container immediately.
            this.rewardOverviewPopup.SetActive(false);
            foreach (Transform _transfrom in this.listContainerRewardOverview)
            {
                _transfrom.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_transfrom.gameObject);
            }

            this.listContainerRewardOverview.DetachChildren();

            // Any scroll movement raises the frame rate; see OnScrollPositionChanged.
            scrollRectAdapter.adapterParams.scrollRect.onValueChanged.AddListener(OnScrollPositionChanged);
        }
        //---------------------------------------------------------------------
        public override void Leave()
        {
            base.Leave();
        }
        public override void Enter()
        {
            base.Enter();
            UpdateContent();
        }
        //---------------------------------------------------------------------
        public override void AnimationOpenEnded()
        {
            base.AnimationOpenEnded();
        }
        //---------------------------------------------------------------------
        public override void Update()
        {
            base.Update();

            // Counts down to zero once. The frame rate is lowered only on the frame the timer
            // crosses zero, and nothing more happens until a scroll resets it.
            if (this.idleTime > 0)
            {
                this.idleTime -= Time.deltaTime;
                if (this.idleTime <= 0)
                {
                    Application.targetFrameRate = this.menuTargetFPS;
                }
            }
        }

        /// <summary>
        /// Switches to the game's target frame rate while scrolling and restarts the one-second
        /// idle window.
        /// </summary>
        private void OnScrollPositionChanged(Vector2 _pos)
        {
            Application.targetFrameRate = Singleton<GameManager>.Instance.targetFPS;
            this.idleTime = 1.0f;
        }
        //---------------------------------------------------------------------
        public override void UpdateContent()
        {
            base.UpdateContent();

            // Clears overview lines left from the previous entry, with the same deactivate,
            // destroy and detach steps as Awake.
            foreach (Transform _transfrom in this.listContainerRewardOverview)
            {
                _transfrom.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_transfrom.gameObject);
            }

            this.listContainerRewardOverview.DetachChildren();

            bool _reward_waiting = false;

            GameObject _prefabRewardLine = null;

            var _newLastId = -1;
            var _count = 0;
            var total_achievements = Singleton<PersistentDatasManager>.Instance.mAchievements.Count;
            // Achievement names that already have a line, so repeated messages for one achievement
            // produce a single line.
            var _alreadyAdded = new List<string>();

            for (int i = 0; i < Singleton<PersistentDatasManager>.Instance.mUserInbox.Count; i++)
            {
                _newLastId = (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"];
                // Only ACHIEVEMENTS messages not yet seen qualify. Each one's ID is recorded
                // below, so the same message does not trigger the overview on later entries.
                if (!Singleton<PersistentDatasManager>.Instance.mLastInboxMessageIds.Contains(_newLastId) &&
                    Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["type"] == "ACHIEVEMENTS")
                {
                    _reward_waiting = true;

                    Bundle _achievement = null;
                    for (int j = 0; j < total_achievements; j++)
                    {
                        // Finds the achievement definition whose achiev_name equals the message
                        // title, using the first match. If none matches, the message still counts
                        // as a waiting reward but adds no line.
                        if ((Bundle)(string)Singleton<PersistentDatasManager>.Instance.mAchievements[j]["achiev_name"] == Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["title"])
                        {
                            _achievement = Singleton<PersistentDatasManager>.Instance.mAchievements[j];
                            break;
                        }
                    }
                    if (_achievement != null && !_alreadyAdded.Contains(_achievement["achiev_name"]))
                    {
                        _alreadyAdded.Add(_achievement["achiev_name"]);
                        _prefabRewardLine = Singleton<ResourceManager>.Instance.InstantiatePrefab(this.prefabLineReward);
                        // The description is localized under "Achievements/" and its "XX"
                        // placeholder is replaced with the requirement; a requirement of 10 turns
                        // "Win XX battles" into "Win 10 battles".
                        _count = (int)_achievement["achiev_requirement"];
                        _prefabRewardLine.GetComponent<Text>().text = LocalizationManager.GetTermTranslation("Achievements/" + _achievement["achiev_description"]);
                        _prefabRewardLine.GetComponent<Text>().text = _prefabRewardLine.GetComponent<Text>().text.Replace("XX", _count.ToString());
                        _prefabRewardLine.transform.SetParent(this.listContainerRewardOverview, false);
                    }

                    // Recorded whether or not a line was added; CreateList saves the set at its
                    // end.
                    Singleton<PersistentDatasManager>.Instance.mLastInboxMessageIds.Add(_newLastId);
                }

            }
            _alreadyAdded.Clear();
            _alreadyAdded = null;

            // The overview replaces the header and footer. The contextual tip waits until
            // HidePopupRewardOverview closes the overview.
            this.rewardOverviewPopup.SetActive(_reward_waiting);
            if (_reward_waiting)
            {
                Singleton<MenuManager>.Instance.HideFooter();
                Singleton<MenuManager>.Instance.HideHeader();
            }
            else
            {
                ShowContextualTuto();
            }

            // The list is built in a coroutine, so the counters and the adapter update a few
            // frames after this method returns.
            StartCoroutine(CreateList());
        }

        private void ShowContextualTuto()
        {
            // Shown once per user: a missing or zero flag shows the tip, and the flag is then set
            // to 1.
            if (Singleton<PersistentDatasManager>.Instance.userDatas["ContextualTuto_Inbox"].AsInt(0) == 0)
            {
                PopupGeneral popupScript = ((PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
                popupScript.title.text = LocalizationManager.GetTermTranslation("UI/TITLE_PAGE_HELP_TIPS");
                popupScript.content.text = LocalizationManager.GetTermTranslation("Tutorial/Contextual_Inbox_Help").Replace("XX", "" + Utility.maxInbox);
                popupScript.buttonRight.gameObject.SetActive(true);
                popupScript.buttonLeft.gameObject.SetActive(false);
                popupScript.textButtonRight.text = LocalizationManager.GetTermTranslation("UI/BTN_OK");
                popupScript.SetCallbackRight(() =>
                {
                    Singleton<MenuManager>.Instance.HidePopup(popupScript);
                });

                Singleton<MenuManager>.Instance.ShowPopup(popupScript);
                Singleton<PersistentDatasManager>.Instance.userDatas["ContextualTuto_Inbox"] = 1;
            }
        }

        /// <summary>
        /// Builds the list models newest first by walking the inbox from the end. Two passes place
        /// every eligible NEWS entry above all other types. Both passes skip messages outside their
        /// date window. nbItems counts every remaining message, while nbItemsFiltered counts only
        /// those that pass the active filter; for example, 3 weapon and 2 character messages under
        /// filter "WEAPONS" show 3 visible out of 5 total.
        /// </summary>
        public IEnumerator CreateList()
        {
            List<InboxScrollRectAdapter.sInboxDatas> inboxShown = new List<InboxScrollRectAdapter.sInboxDatas>();
            int nbItems = 0;
            int nbItemsFiltered = 0;

            this.filterText.text = filter_names_short[PopupInboxFilter.sortActif];
            this.btnFilterText.text = filter_names_short[PopupInboxFilter.sortActif];
            String type = string.Empty;
            int ID = -1;

            long currenTimeStamp = (long)Utility.ToUnixTime(DateTime.UtcNow);

            InboxScrollRectAdapter.sInboxDatas modelData;
            // First pass: NEWS only.
            for (int i = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count - 1; i >= 0; --i)
            {
                type = (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["type"];

                if (type == "NEWS")
                {
                    // Plain news with no http link, no rewards object, no mercenary and no weapon
                    // is skipped outright and counted in neither total.
                    if (!Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["link"].AsString("").Contains("http") &&
                        Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["rewards"].Type != Bundle.DataType.Object &&
                        Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["mercenary_id"] == -1 &&
                        Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["weapon_id"] == -1)
                    {
                        continue;
                    }
                }
                else if (type != "NEWS")
                {
                    continue;
                }

                // Timestamps are compared with the current UTC Unix time. A message that has not
                // started yet is skipped, and an end time of 0 or less means the message never
                // expires.
                long dateStart = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["startDateTime"];
                if (dateStart > currenTimeStamp)
                    continue;
                long dateEnd = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["endDateTime"];
                if (dateEnd < currenTimeStamp && dateEnd > 0)
                    continue;

                // Messages hidden by the filter still count toward the total, which is the figure
                // compared with Utility.maxInbox.
                if (PopupInboxFilter.sortActif != "ALL" && type != PopupInboxFilter.sortActif)
                {
                    nbItems++;
                    continue;
                }

                modelData = new InboxScrollRectAdapter.sInboxDatas();

                // Stores the inbox index, not the ID, so each model points at a position in
                // mUserInbox as it is now.
                modelData.index = i;
                ID = (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"];
                modelData.isNew = !Singleton<PersistentDatasManager>.Instance.mLastInboxMessageIds.Contains(ID);

                inboxShown.Add(modelData);
                nbItems++;
                nbItemsFiltered++;
            }

            // Second pass: every type except NEWS, with the same date and filter rules.
            for (int i = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count - 1; i >= 0; --i)
            {
                type = (string)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["type"];
                if (type == "NEWS") continue;

                long dateStart = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["startDateTime"];
                if (dateStart > currenTimeStamp)
                    continue;
                long dateEnd = (long)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["endDateTime"];
                if (dateEnd < currenTimeStamp && dateEnd > 0)
                    continue;

                if (PopupInboxFilter.sortActif != "ALL" && type != PopupInboxFilter.sortActif)
                {
                    nbItems++;
                    continue;
                }

                modelData = new InboxScrollRectAdapter.sInboxDatas();

                modelData.index = i;
                ID = (int)Singleton<PersistentDatasManager>.Instance.mUserInbox[i]["ID"];
                modelData.isNew = !Singleton<PersistentDatasManager>.Instance.mLastInboxMessageIds.Contains(ID);

                inboxShown.Add(modelData);
                nbItems++;
                nbItemsFiltered++;
            }
            // Waits three frames before initializing the adapter.
            yield return null;

            yield return null;

            yield return null;

            scrollRectAdapter.Init();


            // When the new list is shorter than the adapter's current data, content children
            // beyond the new count are deactivated so old rows do not stay visible.
            if (inboxShown.Count < scrollRectAdapter.adapterParams.data.Count)
            {
                RectTransform contentTransform = this.scrollList.parent.GetComponent<ScrollRect>().content;
                for (int i = inboxShown.Count; i < contentTransform.childCount; ++i)
                {
                    contentTransform.GetChild(i).gameObject.SetActive(false);
                }
            }

            scrollRectAdapter.OnReceivedNewModels(inboxShown);
            this.nbVisible.text = "" + nbItemsFiltered;
            this.nbTotal.text = "" + nbItems;
            // Saves the seen IDs, including those added by UpdateContent.
            Singleton<PersistentDatasManager>.Instance.saveLastInboxMessageIds();

            // The total turns red once it reaches or passes Utility.maxInbox, and goes back to
            // white otherwise.
            if (nbItems >= Utility.maxInbox)
            {
                this.nbTotal.color = new Color(1f, 0.2f, 0.2f);
            }
            else
            {
                this.nbTotal.color = new Color(1f, 1f, 1f);
            }

            // One-shot check that opens at most one warning: the chest first, then the inbox cap,
            // then the barrack; the flag is then cleared. These checks compare all owned weapons
            // and mercenaries, not only activated ones, and use strictly greater than.
            if (this.mustOpenPopupIfFull)
            {
                var _nb_chest = Singleton<PersistentDatasManager>.Instance.mUserWeapons.Count;

                if (_nb_chest > Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons)
                {
                    OpenPopupFullChest();
                }
                else if (nbItems >= Utility.maxInbox)
                {
                    OpenPopupCompleteFullInbox();
                }
                else
                {
                    int _nb_barrack = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.Count;


                    if (_nb_barrack > Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries)
                    {
                        OpenPopupFullBarrack();
                    }
                    else if (nbItems >= Utility.maxInbox)
                    {
                        OpenPopupCompleteFullInbox();
                    }
                }

                this.mustOpenPopupIfFull = false;
            }
        }

        /// <summary>
        /// Decides whether the accept-all popup may open. If the inbox holds more messages than the
        /// news, mercenary and weapon counts added together, it opens at once. Otherwise a full
        /// barrack blocks it only when weapons cannot be accepted either (none waiting, or the
        /// chest is full), and a full chest blocks it whenever weapon messages exist. For example,
        /// with the barrack full, room in the chest and both kinds waiting, no warning shows and
        /// the popup opens.
        /// </summary>
        public void AcceptAll()
        {
            // Counts messages of type "NEWS", as used in the rest of the code.
            var nbNews = Singleton<PersistentDatasManager>.Instance.mUserInbox.FindAll(Item => Item["type"] == "NEWS").Count;
            var nbTotal = Singleton<PersistentDatasManager>.Instance.mUserInbox.Count;
            // An empty inbox does nothing.
            if (nbTotal == 0)
            {
                return;
            }

            var nbCharactersActivated = Singleton<PersistentDatasManager>.Instance.mUserMercenaries.FindAll(Item => Item.isActivated == true).Count;
            var nbWeaponsActivated = Singleton<PersistentDatasManager>.Instance.mUserWeapons.FindAll(Item => Item.isActivated == true).Count;

            var nbCharactersInbox = Singleton<PersistentDatasManager>.Instance.mUserInbox.FindAll(Item => Item["mercenary_id"] != -1).Count;
            var nbWeaponsInbox = Singleton<PersistentDatasManager>.Instance.mUserInbox.FindAll(Item => Item["weapon_id"] != -1).Count;

            if (nbTotal > (nbCharactersInbox + nbNews + nbWeaponsInbox))
            {
                Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupInboxAcceptAll).Name);
                return;
            }

            if (nbCharactersInbox > 0)
            {
                if((nbWeaponsInbox == 0 || nbWeaponsActivated >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons))
                {
                    if (nbCharactersActivated >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_mercenaries)
                    {
                        this.OpenPopupFullBarrack();
                        return;
                    }
                }
            }
            if (nbWeaponsInbox > 0 && nbWeaponsActivated >= Singleton<PersistentDatasManager>.Instance.mUserConfig.max_weapons)
            {
                this.OpenPopupFullChest();
                return;
            }
            // With only news left, accept-all opens only if at least one has a "rewards" object;
            // otherwise it quietly does nothing.
            if (nbTotal == nbNews)
            {
                var _lst = Singleton<PersistentDatasManager>.Instance.mUserInbox.FindAll(Item => Item["type"] == "NEWS");
                var _one_reward_news_available = false;

                foreach (var item in _lst)
                {
                    if (item["rewards"].Type == Bundle.DataType.Object)
                    {
                        _one_reward_news_available = true;
                    }
                }
                if (!_one_reward_news_available)
                {
                    return;
                }
            }

            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupInboxAcceptAll).Name);
        }

        public void OpenFilter()
        {
            Singleton<MenuManager>.Instance.ShowPopup(typeof(PopupInboxFilter).Name);
        }

        /// <summary>
        /// Refreshes through MenuManager.UpdateContent rather than this page's own UpdateContent.
        /// </summary>
        public void OnAcceptOne()
        {
            Singleton<MenuManager>.Instance.UpdateContent();
        }

        /// <summary>
        /// Hides any open popup first, then reuses the shared general popup with only its left
        /// button, which opens the barrack increase offer. OpenPopupFullChest follows the same
        /// pattern for the chest.
        /// </summary>
        public void OpenPopupFullBarrack()
        {
            Singleton<MenuManager>.Instance.HidePopup();
            PopupGeneral _popupScript = ((PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
            _popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Full_Warning_Title");
            _popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Full_Warning_Body");
            _popupScript.buttonRight.gameObject.SetActive(false);
            _popupScript.buttonLeft.gameObject.SetActive(true);
            _popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Barrack_Increase_Warning_Button_A");
            _popupScript.SetCallbackLeft(Singleton<GameManager>.Instance.OpenPopupIncreaseBarrack);

            Singleton<MenuManager>.Instance.ShowPopup(_popupScript);
        }

        public void OpenPopupFullChest()
        {
            Singleton<MenuManager>.Instance.HidePopup();
            PopupGeneral _popupScript = ((PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
            _popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Full_Warning_Title");
            _popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Full_Warning_Body");
            _popupScript.buttonRight.gameObject.SetActive(false);
            _popupScript.buttonLeft.gameObject.SetActive(true);
            _popupScript.textButtonLeft.text = LocalizationManager.GetTermTranslation("PopUps/Chest_Increase_Warning_Button_A");
            _popupScript.SetCallbackLeft(Singleton<GameManager>.Instance.OpenPopupIncreaseChest);

            Singleton<MenuManager>.Instance.ShowPopup(_popupScript);
        }

        /// <summary>
        /// Informational only: both buttons are hidden, and "XX" in the body is replaced with the
        /// inbox cap.
        /// </summary>
        public void OpenPopupCompleteFullInbox()
        {
            Singleton<MenuManager>.Instance.HidePopup();
            PopupGeneral _popupScript = ((PopupGeneral)Singleton<MenuManager>.Instance.GetMenu(MenuManager.POPUP_GENERAL));
            _popupScript.title.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Title");
            _popupScript.content.text = LocalizationManager.GetTermTranslation("PopUps/Start_Quest_InboxFull_Body").Replace("XX", "" + Utility.maxInbox);
            _popupScript.buttonRight.gameObject.SetActive(false);
            _popupScript.buttonLeft.gameObject.SetActive(false);
            Singleton<MenuManager>.Instance.ShowPopup(_popupScript);
        }

        /// <summary>
        /// Closes the achievement overview, restores the footer and header that UpdateContent hid,
        /// unlocks the menu, then shows the contextual tip if it has not been shown yet.
        /// </summary>
        public void HidePopupRewardOverview()
        {
            this.rewardOverviewPopup.SetActive(false);
            Singleton<MenuManager>.Instance.ShowFooter(MenuManager.FOOTER);
            Singleton<MenuManager>.Instance.ShowHeader(MenuManager.HEADER);
            Singleton<MenuManager>.Instance.UnlockMenu();
            ShowContextualTuto();
        }

        public void ScrollToTop()
        {
            scrollRectAdapter.adapterParams.ScrollToStart();
        }
    }
}
