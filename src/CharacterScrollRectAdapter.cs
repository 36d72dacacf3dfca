/*
 * Shows the player's mercenaries as a recycled scrolling grid, where each scroll item is one row
 * of up to rowIconCount icons. OnReceivedNewModels turns a flat list of mercenaries into rows of
 * sCharacterDatas in adapterParams.data and sets the item count to the number of rows. The inner
 * adapter then builds a view holder for each row from the prefab and fills or hides its icons.
 * Init must run once before any model update, and Awake creates the adapter that both use. The two
 * comparers order character ids by class_id (high first) and by merc_rarity (low first).
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using frame8.Logic.Misc.Visual.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;

namespace BraneBex
{
    public class CharacterScrollRectAdapter : MonoBehaviour
    {
        /// <summary>
        /// Settings shared between this component and the inner adapter, which reads the prefab,
        /// the row size and the row data from here.
        /// </summary>
        [System.Serializable]
        public class MyCharParams : BaseParams
        {
            public RectTransform prefab;

            /// <summary>
            /// The number of icon slots filled per row. The prefab must have at least this many
            /// ButtonCharacterList children.
            /// </summary>
            [RangeAttribute(3, 5)]
            public int rowIconCount = 5;

            /// <summary>
            /// One inner list per scroll row. The last row may hold fewer entries than
            /// rowIconCount.
            /// </summary>
            public List<List<sCharacterDatas>> data = new List<List<sCharacterDatas>>();

        }

        /// <summary>
        /// Holds the icons and the remove button of one row prefab. The adapter reuses it for
        /// different row indexes.
        /// </summary>
        public class IconCharViewHolder : BaseItemViewsHolder
        {
            public ButtonCharacterList[] icons;
            public GameObject buttonRemove;

            public override void CollectViews()
            {
                base.CollectViews();
                // The icons are collected in hierarchy order, so icons[i] shows entry i of the
                // row.
                icons = root.GetComponentsInChildren<ButtonCharacterList>();
                buttonRemove = root.Find("SCALER/BUTTON_REMOVE_CHAR").gameObject;
                // The remove button is wired once, when the holder is created, to the characters
                // list menu's RemoveMercenary.
                buttonRemove.GetComponent<Button>().onClick.AddListener(((CharactersListMenu)MenuManager.Instance.GetMenu(MenuManager.CHARACTERS_LIST_MENU)).RemoveMercenary);
            }

        }


        class InternalCharacterScrollRectAdapter : ScrollRectItemsAdapter8<MyCharParams, IconCharViewHolder>
        {
            #region implemented abstract members of ScrollRectItemsAdapter8  
            /// <summary>
            /// Each new row is cloned from the prefab and activated if the prefab is inactive,
            /// before its views are collected.
            /// </summary>
            protected override IconCharViewHolder CreateViewsHolder(int itemIndex)
            {
                var instance = new IconCharViewHolder();
                instance.root = (Instantiate(_Params.prefab.gameObject) as GameObject).transform as RectTransform;
                if (!instance.root.gameObject.activeSelf)
                {
                    instance.root.gameObject.SetActive(true);
                }
                instance.CollectViews();

                return instance;
            }

            /// <summary>
            /// Every row has the prefab's height. The width of 0 suits a vertical list.
            /// </summary>
            protected override float GetItemHeight(int index)
            {
                return _Params.prefab.rect.height;
            }

            protected override float GetItemWidth(int index)
            {
                return 0f;
            }

            /// <summary>
            /// Fills a new or recycled row from adapterParams.data[itemIndex]. Every element it may
            /// have shown for another row is reset, so old state does not leak into the new one.
            /// </summary>
            protected override void UpdateViewsHolder(IconCharViewHolder newOrRecycled)
            {
                if (!newOrRecycled.root.gameObject.activeSelf)
                {
                    newOrRecycled.root.gameObject.SetActive(true);
                } 

                var _iIndex = newOrRecycled.itemIndex;

                // The remove button is hidden first. Only a row containing the placeholder entry
                // turns it back on.
                if (newOrRecycled.buttonRemove.activeSelf)
                {
                    newOrRecycled.buttonRemove.SetActive(false);
                }

                if (_iIndex < _Params.data.Count)
                {
                    int sizeDatas = _Params.data[_iIndex].Count;

                    sCharacterDatas charData;

                    // Slots past the end of a short last row are hidden. For example, a row
                    // holding 2 entries with rowIconCount 5 hides slots 2 to 4.
                    for (int i = 0; i < _Params.rowIconCount; i++)
                    {
                        if (i < sizeDatas)
                        {
                            charData = _Params.data[_iIndex][i];
                            // An ID of -1 marks the placeholder entry that OnReceivedNewModels
                            // inserts. Its slot shows the remove button instead of an icon.
                            if (charData.mercenary.ID == -1)
                            {
                                newOrRecycled.buttonRemove.SetActive(true);
                                newOrRecycled.icons[i].gameObject.SetActive(false);
                            }
                            else
                            {
                                newOrRecycled.icons[i].globalCharacter = charData.globalCharacter;
                                newOrRecycled.icons[i].UpdateInfos(charData.mercenary, false, false, true, true, false, charData.buttonState);
                                if (!newOrRecycled.icons[i].gameObject.activeSelf)
                                {
                                    newOrRecycled.icons[i].gameObject.SetActive(true);
                                }
                                if (charData.isSelected != newOrRecycled.icons[i].selectOverlay.activeSelf)
                                {
                                    newOrRecycled.icons[i].selectOverlay.SetActive(charData.isSelected);
                                }
                                newOrRecycled.icons[i].makeItActive = charData.makeItActive;

                                // A teamID of -1 hides the team badge. A teamID of 0 or more shows
                                // it, numbered from 1, so team 0 shows "1".
                                if ((charData.teamID == -1) && (newOrRecycled.icons[i].zonePictoTeam.activeSelf))
                                {
                                    newOrRecycled.icons[i].zonePictoTeam.SetActive(false);
                                }
                                else if (charData.teamID >= 0)
                                {
                                    if (!newOrRecycled.icons[i].zonePictoTeam.activeSelf)
                                        newOrRecycled.icons[i].zonePictoTeam.SetActive(true);

                                    newOrRecycled.icons[i].teamID.text = "" + (charData.teamID + 1);
                                }

                                newOrRecycled.icons[i].MatchSkillActivate(charData.matchSkillsNumber);

                                if (charData.userWeapon != null)
                                {
                                    // Each bonus is capped at its WeaponsManager maximum before
                                    // the two are added. For example, 2 ATK and 1 HP show "+3",
                                    // and a total of 0 hides the text.
                                    int dXp = Mathf.Min(charData.userWeapon.oneMoreATK, WeaponsManager.oneMoreATKMax);
                                    int hpXp = Mathf.Min(charData.userWeapon.oneMoreHP, WeaponsManager.oneMoreHPMax);

                                    if (dXp > 0 || hpXp > 0)
                                    {
                                        newOrRecycled.icons[i].oneMoreFeatureText.gameObject.SetActive(true);
                                        newOrRecycled.icons[i].oneMoreFeatureText.text = "+" + (dXp + hpXp);
                                    }
                                    else
                                    {
                                        newOrRecycled.icons[i].oneMoreFeatureText.gameObject.SetActive(false);
                                    }

                                }
                                else
                                {
                                    newOrRecycled.icons[i].oneMoreFeatureText.gameObject.SetActive(false);
                                }
                                // The centered animation runs when the sort is "COST" or when the
                                // list is in menu state 6.
                                if (PopupCharactersFilter.sortActif == "COST" || CharBoxMenu.menuStateCharactersList == 6)
                                {
                                    newOrRecycled.icons[i].animZoneCentered.enabled = true;
                                }
                                else
                                {
                                    newOrRecycled.icons[i].animZoneCentered.enabled = false;
                                }
                                  
                            }
                        }
                        else
                        {
                            if (newOrRecycled.icons[i].gameObject.activeSelf)
                            {
                                newOrRecycled.icons[i].gameObject.SetActive(false);
                            }
                        }
                    }

                }
                else
                    Utility.LogError("Out of Range for InitOrUpdateItemViewHolder " + _iIndex);
            }
            #endregion
            public void ResetInfos()
            {
            }
        }
        /// <summary>
        /// The data for one grid cell: the user's mercenary, its character definition, display
        /// flags, team index and equipped weapon.
        /// </summary>
        public class sCharacterDatas
        {
            public PersistentDatasManager.Mercenary mercenary;
            public CharacterManager.Character globalCharacter;
            public bool makeItActive;
            public int teamID;
            public bool isSelected;
            public int buttonState;
            public int iProfessionFilter;
			public PopupCharactersFilter filters;
			public int matchSkillsNumber;
            public PersistentDatasManager.Weapon userWeapon;

        }

        public MyCharParams adapterParams;

        InternalCharacterScrollRectAdapter _Adapter;
        /// <summary>
        /// Makes Init pass the parameters to the adapter only once, even if it is called again.
        /// </summary>
        private bool alreadyInit = false;

        void Awake()
        {
            _Adapter = new InternalCharacterScrollRectAdapter();
        }

        void OnDestroy()
        {
            if (_Adapter != null)
                _Adapter.Dispose();
        }

        public void Init()
        {
            if (!alreadyInit)
            {
                _Adapter.Init(adapterParams);
            }
            alreadyInit = true;
        }
           
        /// <summary>
        /// Rebuilds all rows from the given mercenaries and resizes the scroll view to the new row
        /// count.
        /// </summary>
        public void OnReceivedNewModels(List<PersistentDatasManager.Mercenary> models)
        {
            sCharacterDatas characterData;
            adapterParams.data.Clear();
            // In menu states 1 and 2, a placeholder with ID -1 is inserted at index 0 of the list
            // that was passed in. The caller's list therefore gains this entry too.
            if (CharBoxMenu.menuStateCharactersList == 1 || CharBoxMenu.menuStateCharactersList == 2)
            {
                PersistentDatasManager.Mercenary fakeMerc = new PersistentDatasManager.Mercenary();
                fakeMerc.ID = -1;
                models.Insert(0, fakeMerc);
            }
            List<sCharacterDatas> tmpData = new List<sCharacterDatas>();
            // The row count is rounded up. For example, 12 models at 5 per row give 3 rows, and
            // the loop below runs 15 times.
            int nbRowLine = (int)Math.Ceiling((float)models.Count / (float)adapterParams.rowIconCount);

            int size = models.Count;
            int nbi = nbRowLine * adapterParams.rowIconCount;

            for(int i = 0; i < nbi; i++)
            {
                if (i < size)
                {
                    characterData = new sCharacterDatas();
                    characterData.mercenary = models[i];
                    // Each entry starts unselected, with no team (-1) and no matched skills. The
                    // weapon is looked up only when userWeaponID is not -1.
                    characterData.globalCharacter = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == models[i].characterID; });
                    characterData.makeItActive = true;
                    characterData.isSelected = false;
                    characterData.matchSkillsNumber = 0;
                    characterData.teamID = -1;
                    if (characterData.mercenary.userWeaponID != -1)
                    {
                        characterData.userWeapon = PersistentDatasManager.Instance.mUserWeapons.Find((PersistentDatasManager.Weapon Item) => {
                            return Item.ID == characterData.mercenary.userWeaponID;
                        });
                    }
                    else
                    {
                        characterData.userWeapon = null;
                    }
                        tmpData.Add(characterData);
                }

                // A row is closed every rowIconCount steps, including the padding steps past the
                // last model. For 12 models at 5 per row, rows close at i = 4, 9 and 14, so the
                // last row holds 2 entries.
                if ((i+1) % adapterParams.rowIconCount == 0)
                {
                    adapterParams.data.Add(tmpData);
                    tmpData = new List<sCharacterDatas>();
                }
            }

            // The adapter's item count is the number of rows, not the number of mercenaries. An
            // empty list gives 0 rows.
            _Adapter.ChangeItemCountTo(nbRowLine);
        }

        public void ForceRefresh()
        {
            _Adapter.NotifyScrollViewSizeChanged();
        }
    }
    /// <summary>
    /// Compares two character ids by class_id in descending order, so a higher class_id sorts
    /// first.
    /// </summary>
    public class MyComparer :IComparer<int>
    {
        public int iProf;
        public int Compare(int characterIDA, int characterIDB)
        {
            int jobChracterIDA = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == characterIDA; }).class_id;
            int jobChracterIDB = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == characterIDB; }).class_id;

            if (jobChracterIDA == jobChracterIDB)
                return 0;
            else
            {

                if (jobChracterIDA > jobChracterIDB)
                    return -1;
                else
                {
                    return 1;
                }
            }
        }
    }
    /// <summary>
    /// Compares two character ids by merc_rarity in ascending order, so rarity 1 sorts before
    /// rarity 3.
    /// </summary>
    public class MyComparerRarity : IComparer<int>
    {
        public int Compare(int characterIDA, int characterIDB)
        {
            int jobChracterIDA = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == characterIDA; }).merc_rarity;
            int jobChracterIDB = CharacterManager.Instance.characters.Find((CharacterManager.Character Item) => { return Item.merc_id == characterIDB; }).merc_rarity;

            if (jobChracterIDA == jobChracterIDB)
                return 0;
            else
            {

                if (jobChracterIDA > jobChracterIDB)
                    return 1;
                else
                {
                    return -1;
                }
            }
        }
    }
}
