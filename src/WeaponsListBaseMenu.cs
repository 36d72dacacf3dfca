/*
 * Builds the sortable, filterable weapon inventory shown in a scrollable grid. Enter and
 * UpdateContent both start the CreateList coroutine. CreateList filters the user's activated
 * weapons by rarity and chains LINQ orderings: the subclass pre-sort, used or unused first,
 * profession, the active PopupWeaponsFilter sort key, then a name tie-break. It then hands the
 * result to WeaponScrollRectAdapter and patches each cell's owner, button state and active flag.
 * The vertical scroll offset is shared through WeaponsManager.Instance.yScrollListPosition:
 * scrolling and Leave store it, CreateList restores it, and a change of sort key resets it to
 * zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace BraneBex
{
    /// <summary>
    /// Subclasses customise ordering through PreSorting and OverrideSorting and can post-process
    /// cells by overriding CreateList.
    /// </summary>
    public class WeaponsListBaseMenu : Page
    {
        public ItemsScrollList scrollList;

        public Text nbWeaponVisible;
        public Text nbWeaponTotal;

        public Text filter;
        public Text btnFilterText;

        protected int nbWeaponsTotal;
        protected int nbWeaponsFiltered;

        protected WeaponScrollRectAdapter scrollAdapter;

        /// <summary>
        /// Starts at 1; WeaponsListFusionMenu replaces it with 2 after base.Awake.
        /// </summary>
        public int menuState = 1;

        /// <summary>
        /// Last sort key applied by CreateList, starting as NEW; when PopupWeaponsFilter.sortActif
        /// differs from it, the saved scroll position is reset to the top.
        /// </summary>
        private string sortFilterOn = "NEW";

        /// <summary>
        /// comparer orders by profession and receives iProf in the JOB case; comparerRarity serves
        /// the RAR sort and comparerName the final tie-break, all keyed on weapon ID.
        /// </summary>
        private MyWeaponComparer comparer = new MyWeaponComparer();
        private MyWeaponComparerRarity comparerRarity = new MyWeaponComparerRarity();
        private MyWeaponComparerName comparerName = new MyWeaponComparerName();

        /// <summary>
        /// Seconds left before Update lowers the frame rate to menuTargetFPS; each scroll event
        /// refills it to one second.
        /// </summary>
        protected float idleTime = 1.0f;

        /// <summary>
        /// Rarity compared against Utility.rarityMapping; any negative value disables rarity
        /// filtering.
        /// </summary>
        protected int mRarityFilter = -1;

        public WeaponsListBaseMenu()
        {
        }

        /// <summary>
        /// Overridable hook for adding keys to an already ordered sequence; the base returns it
        /// unchanged.
        /// </summary>
        virtual protected IOrderedEnumerable<PersistentDatasManager.Weapon> PreSorting(IOrderedEnumerable<PersistentDatasManager.Weapon> orderWeapons)
        {
            return orderWeapons;
        }

        /// <summary>
        /// OrderBy with a constant key keeps the list order, since LINQ ordering is stable, but
        /// yields an IOrderedEnumerable so CreateList can append ThenBy keys; as a result
        /// orderWeapons is non-null in CreateList unless an override returns null.
        /// </summary>
        virtual protected IOrderedEnumerable<PersistentDatasManager.Weapon> PreSorting(List<PersistentDatasManager.Weapon> orderWeapons)
        {
            return orderWeapons.OrderBy(key => 0);
        }

        /// <summary>
        /// Appends weapon ID compared by comparerName as the lowest-priority key, so items equal on
        /// every earlier key are ordered by it.
        /// </summary>
        virtual protected IOrderedEnumerable<PersistentDatasManager.Weapon> OverrideSorting(IOrderedEnumerable<PersistentDatasManager.Weapon> orderWeapons)
        {
            return orderWeapons.ThenBy(Item => Item.weaponID, comparerName);
        }

        /// <summary>
        /// Used when no ordering chain exists; orders by weapon ID through comparerName alone.
        /// </summary>
        virtual protected IOrderedEnumerable<PersistentDatasManager.Weapon> OverrideSorting(List<PersistentDatasManager.Weapon> orderWeapons)
        {
            return orderWeapons.OrderBy(Item => Item.weaponID, comparerName);
        }

        public override void Awake()
        {
            base.Awake();

            foreach (Transform child in scrollList.contentPanel.transform)
            {
                // Destroy only takes effect at the end of the frame, so DetachChildren below is
                // what makes childCount read zero right away.
                Destroy(child.gameObject);
            }

            scrollList.contentPanel.transform.DetachChildren();

            scrollAdapter = scrollList.GetComponent<WeaponScrollRectAdapter>();

            scrollAdapter.adapterParams.scrollRect.onValueChanged.AddListener(OnScrollPositionChanged);
        }

        public override void Update()
        {
            base.Update();

            // Counts down only while positive, so targetFrameRate is set once per idle period, on
            // the frame idleTime crosses zero.
            if (idleTime > 0.0f)
            {
                idleTime -= Time.deltaTime;

                if (idleTime <= 0.0f)
                {
                    Application.targetFrameRate = menuTargetFPS;
                }
            }
        }

        private void OnScrollPositionChanged(Vector2 _pos)
        {
            // Any scroll movement restores the game frame rate and restarts the one-second idle
            // window; the position is stored so a rebuild or re-entry can restore it.
            Application.targetFrameRate = GameManager.Instance.targetFPS;
            idleTime = 1.0f;

            WeaponsManager.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
        }

        public override void Leave()
        {
            base.Leave();

            // Saved so the next CreateList puts the list back at the same offset.
            WeaponsManager.Instance.yScrollListPosition = scrollList.contentPanel.localPosition.y;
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
        /// Rebuilds only when the rarity actually changes, so choosing the same filter again does
        /// nothing.
        /// </summary>
        virtual public void ApplyFilter(int rarityFilter)
        {
            if (mRarityFilter != rarityFilter)
            {
                mRarityFilter = rarityFilter;

                UpdateContent();
            }
        }

        /// <summary>
        /// Searches WeaponsManager's weapon definitions for one with the same ID whose mapped
        /// rarity equals the filter; for filter 2, a weapon is kept only if its definition's
        /// weapon_rarity maps to 2. A negative filter accepts everything without searching.
        /// </summary>
        private bool HasGoodRarity(PersistentDatasManager.Weapon weapon, int rarityFilter)
        {
            if (rarityFilter < 0)
                return true;

            WeaponsManager.Weapon item = WeaponsManager.Instance.weapons.Find(Item => Utility.rarityMapping[Item.weapon_rarity] == rarityFilter && Item.weapon_id == weapon.weaponID);

            return item != null;
        }

        virtual public IEnumerator CreateList()
        {
            // Switching the sort key starts the list back at the top; refreshing with the same key
            // keeps the stored offset.
            if (PopupWeaponsFilter.sortActif != sortFilterOn)
            {
                WeaponsManager.Instance.yScrollListPosition = 0.0f;
            }

            sortFilterOn = PopupWeaponsFilter.sortActif;

            // The label term is built from the sort key, so ATK gives UI/TEXT_FILTER_ATK.
            filter.text = LocalizationManager.GetTermTranslation("UI/TEXT_FILTER_" + PopupWeaponsFilter.sortActif);
            btnFilterText.text = filter.text;

            List<PersistentDatasManager.Weapon> sortWeapons = PersistentDatasManager.Instance.mUserWeapons.Where(Item => Item.isActivated && HasGoodRarity(Item, mRarityFilter)).ToList();
            nbWeaponsTotal = sortWeapons.Count();

            int iProfession = 0;

            IOrderedEnumerable<PersistentDatasManager.Weapon> orderWeapons = null;

            orderWeapons = PreSorting(sortWeapons);

            // Booleans sort false before true, so ThenByDescending on "some mercenary's
            // userWeaponID matches" puts equipped weapons first, and the NotUsed branch puts
            // unequipped ones first; neither removes weapons, and this key outranks the chosen
            // sort key.
            if (PopupWeaponsFilter.savedFilterUsed)
            {
                orderWeapons = orderWeapons.ThenByDescending(Item => PersistentDatasManager.Instance.mUserMercenaries.Find(Merc => Merc.userWeaponID == Item.ID) != null);
            }
            else if (PopupWeaponsFilter.savedFilterNotUsed)
            {
                orderWeapons = orderWeapons.ThenByDescending(Item => PersistentDatasManager.Instance.mUserMercenaries.Find(Merc => Merc.userWeaponID == Item.ID) == null);
            }

            // iProfession is one plus the index of the first selected profession among four flags,
            // so 0 means none; flags false, false, true, false give 3.
            for (int i = 0; i < 4; i++)
            {
                if (PopupWeaponsFilter.savedFilterProfession[i])
                {
                    iProfession = i+1;
                    break;
                }
            }

            // With a profession selected under any sort other than JOB, profession ordering is
            // inserted ahead of the chosen sort key.
            if (iProfession != 0 && PopupWeaponsFilter.sortActif != "JOB")
            {
                if (orderWeapons == null)
                {
                    orderWeapons = sortWeapons.OrderBy(Item => Item.weaponID, comparer);
                }
                else
                {
                    orderWeapons = orderWeapons.ThenBy(Item => Item.weaponID, comparer);
                }
            }

            // Each case appends one key, and the null branches run only if PreSorting is
            // overridden to return null. Descending booleans put new or locked weapons first, and
            // numeric keys put the highest values first. NAME adds nothing, leaving the name
            // tie-break alone, and an unknown key behaves like NEW.
            switch (PopupWeaponsFilter.sortActif)
            {
                case "NEW":
                        if (orderWeapons == null)
                        {
                            orderWeapons = sortWeapons.OrderByDescending(Item => Item.isNew);
                        }
                        else
                        {
                            orderWeapons = orderWeapons.ThenByDescending(Item => Item.isNew);
                        }
                    break;
                case "JOB":
                    // The selected profession is handed to the comparer before it orders by weapon
                    // ID.
                    comparer.iProf = iProfession;

                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderBy(Item => Item.weaponID, comparer);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenBy(Item => Item.weaponID, comparer);
                    }
                    break;
                case "FAV":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.isLocked);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.isLocked);
                    }
                    break;
                case "ATK":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.ATK);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.ATK);
                    }
                    break;
                case "HP":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.HP);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.HP);
                    }
                    break;
                case "SPD":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.skillLevel);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.skillLevel);
                    }
                    break;
                case "RAR":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.weaponID, comparerRarity);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.weaponID, comparerRarity);
                    }
                    break;
                case "LV":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.level);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.level);
                    }
                    break;
                case "PROC":
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.procRate);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.procRate);
                    }
                    break;
                case "ONE":
                    if (orderWeapons == null)
                    {
                        // Ranks by the sum of both bonuses, so 30 ATK plus 20 HP counts as 50.
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.oneMoreATK + Item.oneMoreHP);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.oneMoreATK + Item.oneMoreHP);
                    }
                    break;
                case "NAME":
                    break;
                default:
                    if (orderWeapons == null)
                    {
                        orderWeapons = sortWeapons.OrderByDescending(Item => Item.isNew);
                    }
                    else
                    {
                        orderWeapons = orderWeapons.ThenByDescending(Item => Item.isNew);
                    }
                    break;
            }

            // The LINQ chain is deferred until ToList here, so all keys above are applied in a
            // single sort.
            if (orderWeapons == null)
            {
                sortWeapons = OverrideSorting(sortWeapons).ToList();
            }
            else
            {
                sortWeapons = OverrideSorting(orderWeapons).ToList();
            }

            // Waits three frames before touching the adapter.
            yield return null;
            yield return null;
            yield return null;

            scrollAdapter.Init();

            // Rows needed at five weapons per row, so 12 weapons give ceil(2.4) = 3 rows.
            int nb = Mathf.CeilToInt(sortWeapons.Count / 5.0f);

            // When the new list needs fewer rows than the adapter currently holds, panel children
            // from that row index onward are hidden.
            if (nb < scrollAdapter.adapterParams.data.Count)
            {
                for (int i = nb; i < scrollList.contentPanel.childCount; i++)
                {
                    scrollList.contentPanel.GetChild(i).gameObject.SetActive(false);
                }
            }

            scrollAdapter.OnReceivedNewModels(sortWeapons);

            nbWeaponsFiltered = sortWeapons.Count();
            // N00 formats with group separators and no decimals in the current culture, so 1234
            // shows as 1,234 in English.
            nbWeaponVisible.text = nbWeaponsFiltered.ToString("N00", Utility.GetCurrentCultureInfo());
            // The second label shows the user's weapon capacity from config, not a count of listed
            // weapons.
            nbWeaponTotal.text = PersistentDatasManager.Instance.mUserConfig.max_weapons.ToString("N00", Utility.GetCurrentCultureInfo());

            // Patches every cell built by OnReceivedNewModels: it records the owning mercenary ID
            // when one holds the weapon, applies the shared button state, and deactivates weapons
            // whose class_id differs from the selected profession.
            for (int i = 0; i < scrollAdapter.adapterParams.data.Count; i++)
            {
                for (int j = 0; j < scrollAdapter.adapterParams.data[i].Count; j++)
                {
                    WeaponScrollRectAdapter.sWeaponDatas data = scrollAdapter.adapterParams.data[i][j];

                    PersistentDatasManager.Mercenary ownerMerc = PersistentDatasManager.Instance.mUserMercenaries.Find(Item => Item.userWeaponID == data.userWeapon.ID);

                    if (ownerMerc != null)
                    {
                        data.ownerID = ownerMerc.ID;
                    }

                    data.buttonState = WeaponBoxMenu.menuStateWeapons;

                    if (iProfession != 0 && iProfession != data.globalWeapon.class_id)
                    {
                        data.makeItActive = false;
                    }
                }
            }

            // Restores the saved vertical offset, which is 0 after a sort change.
            scrollList.contentPanel.localPosition = new Vector3(scrollList.contentPanel.localPosition.x, WeaponsManager.Instance.yScrollListPosition, 0);
        }

        /// <summary>
        /// Jumps to the top and clears the stored offset, so the next rebuild does not restore an
        /// older position.
        /// </summary>
        public void ScrollToTop()
        {
            Vector3 updateContentPanelPos;
            updateContentPanelPos = new Vector3();
            updateContentPanelPos.x = scrollList.contentPanel.localPosition.x;
            updateContentPanelPos.y = 0.0f;

            scrollList.contentPanel.localPosition = updateContentPanelPos;

            WeaponsManager.Instance.yScrollListPosition = 0.0f;
        }

        /// <summary>
        /// Ignored while the page is not ready, is locked, or the tutorial has not reached
        /// CREATION_TEAM_3; otherwise it returns to WeaponBoxMenu.
        /// </summary>
        public override void BackTrigger()
        {
            if (!isReady || isLocked())
                return;

            if (TutorialManager.GetStep() < TutorialManager.eTUTO_STEP.CREATION_TEAM_3)
                return;

            MenuManager.Instance.ShowMenu(typeof(WeaponBoxMenu).Name);
        }

        public void OpenFilter()
        {
            MenuManager.Instance.ShowPopup(typeof(PopupWeaponsFilter).Name, true);
        }

        /// <summary>
        /// Defers the adapter's ForceRefresh until the end of the current frame.
        /// </summary>
        protected IEnumerator ForceRefresh()
        {
            yield return new WaitForEndOfFrame();

            scrollAdapter.ForceRefresh();
        }
    }
}
