/*
 * Shows the player's activated mercenaries in a scrolling grid, sorted and filtered by the static
 * settings of PopupCharactersFilter and by a rarity value set through ApplyFilter. Enter and
 * UpdateContent both start the CreateList coroutine. It filters and orders the list, hands it to
 * the scroll adapter, then marks each entry's team, selection and whether it can be chosen. The
 * vertical scroll offset is shared through CharacterManager: Leave saves it, and CreateList
 * restores it or resets it to zero when the sort key changed. While the list scrolls the frame
 * rate is raised, and it falls back to the menu rate after one second without scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CotcSdk;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Base for the character-list menus. Subclasses set menuState and can override PreSorting and
    /// OverrideSorting to change the ordering chain.
    /// </summary>
    public class CharactersListBaseMenu : Page
    {
        public CharactersScrollList scrollList;
        public Text nbMercVisible;
        public Text nbMercTotal;

        /// <summary>
        /// Set on each CreateList. nbMercsTotal counts mercenaries after the activation and rarity
        /// filters, and nbMercsFiltered counts the final sorted list.
        /// </summary>
        protected int nbMercsFiltered;
        protected int nbMercsTotal;
        public Text filter;

        public Text btnFilterText;

        protected CharacterScrollRectAdapter scrollAdapter;

        /// <summary>
        /// Sort key used by the previous CreateList. When the key changes, the next build starts
        /// scrolled to the top.
        /// </summary>
        string sortFilterOn = "NEW";

        /// <summary>
        /// CreateList checks the values 4, 18 and 20. State 4 deactivates characters with no next
        /// evolution. States 4, 18 and 20 all skip the quest-team lock.
        /// </summary>
        public int menuState { get; set; }

        /// <summary>
        /// comparer.iProf is assigned only for the "JOB" sort, and the field keeps its value
        /// between builds.
        /// </summary>
        MyComparer comparer = new MyComparer();
        MyComparerRarity comparerRarity = new MyComparerRarity();
        MyComparerProc comparerProc = new MyComparerProc();
        MyCharacterComparerName comparerName = new MyCharacterComparerName();
        MyComparerFaction comparerFaction = new MyComparerFaction();
        MyComparerOneMore comparerOneMore = new MyComparerOneMore();
        MyComparerEdge comparerEdge = new MyComparerEdge();
        MyComparerCost comparerCost = new MyComparerCost();

        /// <summary>
        /// Seconds left before the frame rate falls back to menuTargetFPS. It starts at 1, so the
        /// first drop happens one second after updates begin.
        /// </summary>
        protected float idleTime = 1f;
        /// <summary>
        /// A negative value turns rarity filtering off.
        /// </summary>
        protected int mRarityFilter = -1;

        public override void Awake()
        {
            base.Awake();
            scrollAdapter = scrollList.GetComponent<CharacterScrollRectAdapter>();
            // Any scroll movement calls OnScrollPositionChanged, which raises the frame rate.
            scrollAdapter.adapterParams.scrollRect.onValueChanged.AddListener(OnScrollPositionChanged);
        }

        public override void Update()
        {
            base.Update();

            // The timer counts down only while it is positive, so targetFrameRate is set once per
            // idle period rather than on every frame.
            if (idleTime > 0)
            {
                idleTime -= Time.deltaTime;
                if (idleTime <= 0)
                {
                    Application.targetFrameRate = menuTargetFPS;
                }
            }
        }

        void OnScrollPositionChanged(Vector2 _pos)
        {
            // Restarting the one-second timer keeps the higher rate during continuous scrolling.
            // For example, scrolling at t=0 and again at t=0.5 delays the drop until t=1.5.
            Application.targetFrameRate = GameManager.Instance.targetFPS;
            idleTime = 1f;
        }

        public override void Leave()
        {
            base.Leave();
            // Saved so the next CreateList can restore the same scroll offset.
            CharacterManager.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
        }

        public override void Enter()
        {
            base.Enter();
            StartCoroutine(CreateList());
        }

        public override void UpdateContent()
        {
            base.UpdateContent();
            StartCoroutine(CreateList());
        }

        /// <summary>
        /// The list is rebuilt only when the value changes, so passing the current rarity again
        /// does nothing.
        /// </summary>
        public virtual void ApplyFilter(int rarityFilter)
        {
            if (mRarityFilter != rarityFilter)
            {
                mRarityFilter = rarityFilter;
                UpdateContent();
            }
        }

        /// <summary>
        /// Searches every character definition for each mercenary. The mercenary passes when a
        /// definition with its characterID also has the requested rarity.
        /// </summary>
        bool HasGoodRarity(PersistentDatasManager.Mercenary mercenary, int rarityFilter)
        {
            if (rarityFilter < 0)
            {
                return true;
            }

            var found = CharacterManager.Instance.characters.Find(new Predicate<CharacterManager.Character>(delegate (CharacterManager.Character Item)
            {
                return Item.merc_rarity == rarityFilter && Item.merc_id == mercenary.characterID;
            }));

            return found != null;
        }

        protected virtual IOrderedEnumerable<PersistentDatasManager.Mercenary> PreSorting(IOrderedEnumerable<PersistentDatasManager.Mercenary> orderMerc)
        {
            return orderMerc;
        }

        /// <summary>
        /// The constant key 0 gives every item the same rank. Because OrderBy is stable, the
        /// original order is kept while still producing an IOrderedEnumerable that later ThenBy
        /// keys can extend.
        /// </summary>
        protected virtual IOrderedEnumerable<PersistentDatasManager.Mercenary> PreSorting(List<PersistentDatasManager.Mercenary> orderMerc)
        {
            return orderMerc.OrderBy(key => 0);
        }

        /// <summary>
        /// This key is appended last, so characterID compared through comparerName breaks every tie
        /// that remains.
        /// </summary>
        protected virtual IOrderedEnumerable<PersistentDatasManager.Mercenary> OverrideSorting(IOrderedEnumerable<PersistentDatasManager.Mercenary> orderMerc)
        {
            return orderMerc.ThenBy(Item => Item.characterID, comparerName);
        }

        protected virtual IOrderedEnumerable<PersistentDatasManager.Mercenary> OverrideSorting(List<PersistentDatasManager.Mercenary> orderMerc)
        {
            return orderMerc.OrderBy(Item => Item.characterID, comparerName);
        }

        public virtual IEnumerator CreateList()
        {
            PersistentDatasManager.Team team = null;

            // Compares the current sort key with the one from the previous build, so a new sort
            // discards the saved scroll offset.
            if (PopupCharactersFilter.sortActif != sortFilterOn)
            {
                CharacterManager.Instance.yScrollListPosition = 0;
            }
            sortFilterOn = PopupCharactersFilter.sortActif;

            // The term name is built from the sort key. For example, "ATK" looks up
            // "UI/TEXT_FILTER_ATK".
            filter.text = LocalizationManager.GetTermTranslation("UI/TEXT_FILTER_" + PopupCharactersFilter.sortActif);
            btnFilterText.text = filter.text;

            // Only activated mercenaries that pass the rarity check are kept, and ToList fixes
            // this set for counting and sorting.
            var sortMerc = PersistentDatasManager.Instance.mUserMercenaries.Where(Item => Item.isActivated && HasGoodRarity(Item, mRarityFilter)).ToList();

            nbMercsTotal = sortMerc.Count();

            IOrderedEnumerable<PersistentDatasManager.Mercenary> orderMerc = null;

            // With the base PreSorting, orderMerc is never null here, so the ThenBy branches below
            // run. The OrderBy branches apply when an override returns null.
            orderMerc = PreSorting(sortMerc);

            int iProfession = 0;
            // The weapon filters only reorder the list at this point. Descending userWeaponID puts
            // mercenaries with a weapon ahead of those at -1, and ascending does the reverse.
            // Entries that do not match are deactivated later, not removed.
            if (PopupCharactersFilter.savedFilterWeapon)
            {
                orderMerc = orderMerc.ThenByDescending(Item => Item.userWeaponID);
            }
            else if (PopupCharactersFilter.savedFilterNoWeapon)
            {
                orderMerc = orderMerc.ThenBy(Item => Item.userWeaponID);
            }


            // Takes the first checked flag of the four profession flags, giving a value from 1 to
            // 4; 0 means no flag is checked. For example, flags [false, true, true, false] give 2.
            for (int a = 0; a < 4; a++)
            {
                if (PopupCharactersFilter.savedFilterProfession[a])
                {
                    iProfession = a + 1;
                    break;
                }
            }

            // For any sort other than "JOB", the profession comparer is added as a key ahead of
            // the chosen sort key.
            if (iProfession != 0 && PopupCharactersFilter.sortActif != "JOB")
            {
                if (orderMerc == null)
                {
                    orderMerc = sortMerc.OrderBy(Item => Item.characterID, comparer);
                }
                else
                {
                    orderMerc = orderMerc.ThenBy(Item => Item.characterID, comparer);
                }
            }

            // Each case adds one more key after the keys above, mostly in descending order.
            // Unrecognised keys behave like "NEW".
            switch (PopupCharactersFilter.sortActif)
            {
                case "NEW":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.isNew);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.isNew);
                    }
                    break;
                case "JOB":
                    comparer.iProf = iProfession;
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderBy(Item => Item.characterID, comparer);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenBy(Item => Item.characterID, comparer);
                    }
                    break;
                case "FAV":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.isLocked);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.isLocked);
                    }
                    break;
                case "ATK":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.ATK);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.ATK);
                    }
                    break;
                case "HP":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.HP);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.HP);
                    }
                    break;
                case "SPD":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.SPD);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.SPD);
                    }
                    break;
                case "RAR":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.characterID, comparerRarity);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.characterID, comparerRarity);
                    }
                    break;
                case "LV":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.level);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.level);
                    }
                    break;
                case "PROC":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item, comparerProc);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item, comparerProc);
                    }
                    break;
                case "FAC":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.characterID, comparerFaction);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.characterID, comparerFaction);
                    }
                    break;
                case "ONE":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item, comparerOneMore);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item, comparerOneMore);
                    }
                    break;
                case "EDGE":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item, comparerEdge);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item, comparerEdge);
                    }
                    break;
                // No key is added here, so the name ordering from OverrideSorting decides.
                case "NAME":
                    break;
                case "COST":
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item, comparerCost);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item, comparerCost);
                    }
                    break;
                default:
                    if (orderMerc == null)
                    {
                        orderMerc = sortMerc.OrderByDescending(Item => Item.isNew);
                    }
                    else
                    {
                        orderMerc = orderMerc.ThenByDescending(Item => Item.isNew);
                    }
                    break;
            }
            // ToList runs the deferred LINQ chain. Every comparer is evaluated here, including the
            // comparer.iProf value set in the switch.
            if(orderMerc == null)
            {
                sortMerc = OverrideSorting(sortMerc).ToList();
            }
            else
            {
                sortMerc = OverrideSorting(orderMerc).ToList();
            }
            
            nbMercsFiltered = sortMerc.Count;

            // Returning from CharBoxMenu clears the selection on every entry.
            bool resetSelected = false;
            if (lastMenu == (typeof(CharBoxMenu).Name))
            {
                resetSelected = true;
            }

            // Waits three frames before touching the adapter.
            yield return null;
            yield return null;
            yield return null;

            scrollAdapter.Init();
            // The grid has rows of five; for example, 12 mercenaries give CeilToInt(2.4) = 3 rows.
            // When the adapter holds more rows than that, content children from that row index
            // onward are hidden.
            int nb = Mathf.CeilToInt(sortMerc.Count / 5.0f);
            if (nb < scrollAdapter.adapterParams.data.Count)
            {
                for (int i = nb; i < scrollList.contentPanel.childCount; i++)
                {
                    scrollList.contentPanel.GetChild(i).gameObject.SetActive(false);
                }
            }

            scrollAdapter.OnReceivedNewModels(sortMerc);

            for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
            {
                for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
                {
                    var characterData = scrollAdapter.adapterParams.data[i][j];
                    // Entries whose mercenary ID is -1 get no team or state.
                    if (characterData.mercenary.ID == -1)
                        continue;

                    int k = 0;
                    team = null;    //reset le team pour pas qu'il ce garde d'une boucle a l'autre

                    //Search if merc is in a team
                    for (k = 0; k < PersistentDatasManager.Instance.mUserTeams.Count; k++)
                    {
                        // Uses the first team whose slots contain this mercenary's ID; later teams
                        // are not checked.
                        if (PersistentDatasManager.Instance.mUserTeams[k].slots.Contains(characterData.mercenary.ID))
                        {
                            team = PersistentDatasManager.Instance.mUserTeams[k];
                            break;
                        }
                    }

                    // This loop only ever sets makeItActive to false and never turns it back on.
                    characterData.buttonState = CharBoxMenu.menuStateCharactersList;
                    if (iProfession != 0 && iProfession != characterData.globalCharacter.class_id)
                        characterData.makeItActive = false;

                    if (PopupCharactersFilter.savedFilterWeapon && characterData.mercenary.userWeaponID == -1)
                        characterData.makeItActive = false;
                    else if (PopupCharactersFilter.savedFilterNoWeapon && characterData.mercenary.userWeaponID != -1)
                        characterData.makeItActive = false;

                    if (menuState == 4 && characterData.globalCharacter.next_evo == 0)
                        characterData.makeItActive = false;

                    if (team != null)
                    {
                        characterData.teamID = team.ID;

                        // Members of a team used for a quest are locked. The lock is skipped when
                        // menuStateCharactersList is 0 or when this menu's state is 4, 18 or 20.
                        if (team.isUsedForQuest && CharBoxMenu.menuStateCharactersList != 0 && menuState != 4 && menuState != 18 && menuState != 20)
                        {
                            characterData.makeItActive = false;
                        }
                    }

                    if (resetSelected)
                    {
                        characterData.isSelected = false;
                    }


                }
            }

            // "N00" formats with zero decimals and group separators, so 1234 becomes "1,234" in an
            // English culture.
            nbMercVisible.text = nbMercsFiltered.ToString("N00", Utility.GetCurrentCultureInfo());
            // The total label shows the configured maximum, not nbMercsTotal.
            nbMercTotal.text = PersistentDatasManager.Instance.mUserConfig.max_mercenaries.ToString("N00", Utility.GetCurrentCultureInfo());

            // The saved offset is restored last, after the adapter has its new data. It is 0 if
            // the sort key changed.
            scrollList.contentPanel.localPosition = new Vector3(scrollList.contentPanel.localPosition.x, CharacterManager.Instance.yScrollListPosition, 0);
        }

        /// <summary>
        /// Also clears the saved offset, so a later CreateList stays at the top.
        /// </summary>
        public void ScrollToTop()
        {
            Vector3 pos = new Vector3();
            pos.x = scrollList.contentPanel.localPosition.x;
            pos.y = 0;
            scrollList.contentPanel.localPosition = pos;
            CharacterManager.Instance.yScrollListPosition = 0;

        }

        public override void BackTrigger()
        {
            // Ignored until the page is ready and unlocked.
            if (!isReady || isLocked())
                return;

            MenuManager.Instance.ShowMenu(typeof(CharBoxMenu).Name);

        }

        /// <summary>
        /// Opens the popup whose static fields CreateList reads.
        /// </summary>
        public void OpenFilter()
        {
            MenuManager.Instance.ShowPopup(typeof(PopupCharactersFilter).Name);
        }
    }
}
