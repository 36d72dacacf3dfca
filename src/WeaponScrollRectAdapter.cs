using UnityEngine;
using frame8.Logic.Misc.Visual.UI;
using System;
using UnityEngine.UI;
using System.Collections.Generic;

namespace BraneBex
{
    /// <summary>
    /// Shows owned weapons as rows of five in a recycling list. Call Init after Start has created
    /// the inner adapter, then OnReceivedNewModels to fill it.
    /// </summary>
    public class WeaponScrollRectAdapter : MonoBehaviour
    {
        [Serializable]
        public class MyWeaponParams : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.BaseParams
        {
            // The prefab of the items
            public RectTransform prefab;

            /// <summary>
            /// One inner list per visible row. Each row holds at most five entries, and only the
            /// last one can be shorter.
            /// </summary>
            public List<List<sWeaponDatas>> data = new List<List<sWeaponDatas>>();

        }

        public class sWeaponDatas
        {
            public PersistentDatasManager.Weapon userWeapon;
            public WeaponsManager.Weapon globalWeapon;

            public bool makeItActive;
            public int ownerID;
            public bool isSelected;

            /// <summary>
            /// Passed unchanged to ButtonWeaponList.UpdateInfos when the cell is drawn.
            /// </summary>
            public int buttonState;

            public int iProfessionFilter;
            public PopupWeaponsFilter filters;

            /// <summary>
            /// Passed to MatchSkillActivate on every update, so 0 must mean the same as no match.
            /// </summary>
            public int matchSkillsNumber;
        }


        // this is the configuration of our adapter. It has reference to the prefab and tells it how to size the cells
        public MyWeaponParams adapterParams;
        private InternalWeaponScrollRectAdapter _Adapter;
        private bool _alreadyInit = false;
        public bool alreadyInit
        {
            get { return _alreadyInit; }
        }

        // Use this for initialization
        void Start()
        {
            _Adapter = new InternalWeaponScrollRectAdapter();
        }

        /// <summary>
        /// Disposes only the inner adapter. The Dispose below only clears the init flag so that
        /// Init can run again.
        /// </summary>
        void OnDestroy()
        {
            if (_Adapter != null)
                _Adapter.Dispose();
        }

        public void Dispose()
        {
            _alreadyInit = false;
        }

        /// <summary>
        /// Guarded so that calling it again does not reinitialize the inner adapter. It depends on
        /// Start having run first, because _Adapter is null before that.
        /// </summary>
        public void Init()
        {
            if (!_alreadyInit)
            {
                _Adapter.Init(adapterParams);
            }
            _alreadyInit = true;
        }

        // our view holder object. It just caches the views and childrens for faster access.
        // You can think of it as static controls that will build the scroll view. They don't change
        public class IconWeaponViewHolder : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.BaseItemViewsHolder
        {
            public ButtonWeaponList[] icons;

            public override void CollectViews()
            {
                base.CollectViews();

                // The prefab must hold at least five ButtonWeaponList children, because
                // UpdateViewsHolder indexes icons 0 to 4 with no check.
                icons = root.GetComponentsInChildren<ButtonWeaponList>();
            }
        }

        // our adapter. It does basically all the work.
        private class InternalWeaponScrollRectAdapter : frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.ScrollRectItemsAdapter8
            <MyWeaponParams, IconWeaponViewHolder>
        {
            // Helper that will, be given a position, create and return a cell view game object with its views holder
            protected override IconWeaponViewHolder CreateViewsHolder(int itemIndex)
            {
                var instance = new IconWeaponViewHolder();

                // The prefab may be inactive, so the copy is activated before its views are
                // collected.
                instance.root = Instantiate(_Params.prefab.gameObject).transform as RectTransform;

                if (!instance.root.gameObject.activeSelf)
                {
                    instance.root.gameObject.SetActive(true);
                }

                // Call the method that will fetch all needed component references 
                instance.CollectViews();

                return instance;
            }

            // Returns the cell height for the sizeDelta.y
            protected override float GetItemHeight(int index)
            {
                return _Params.prefab.rect.height;
            }

            // Returns 0 for the sizeDelta.x, which forces it to the width of the viewport
            protected override float GetItemWidth(int index)
            {
                return 0f;
            }

            // Initialize the given view holder with data from the index position
            protected override void UpdateViewsHolder(IconWeaponViewHolder newOrRecycled)
            {
                // Recycled holders can arrive inactive, so the row is switched on before it is
                // filled.
                if (!newOrRecycled.root.gameObject.activeSelf)
                {
                    newOrRecycled.root.gameObject.SetActive(true);
                }

                int itemIndex = newOrRecycled.itemIndex;

                if (itemIndex < _Params.data.Count)
                {
                    sWeaponDatas WeaponDatas;

                    int _weaponListCount = _Params.data[itemIndex].Count;

                    // Five matches the row width used in OnReceivedNewModels. Slots past the row's
                    // count are hidden, which pads a short last row.
                    for (int i = 0; i < 5; i++)
                    {
                        if (i < _weaponListCount)
                        {
                            WeaponDatas = _Params.data[itemIndex][i];

                            newOrRecycled.icons[i].globalWeapon = _Params.data[itemIndex][i].globalWeapon;
                            newOrRecycled.icons[i].UpdateInfos(WeaponDatas.userWeapon, false, false, WeaponDatas.buttonState);

                            if (!newOrRecycled.icons[i].gameObject.activeSelf)
                            {
                                newOrRecycled.icons[i].gameObject.SetActive(true);
                            }

                            // Change the gameobject activity only if the stats don't match in order to improve the performances
                            if (WeaponDatas.isSelected != newOrRecycled.icons[i].selectOverlay.activeSelf)
                            {
                                newOrRecycled.icons[i].selectOverlay.SetActive(WeaponDatas.isSelected);
                            }

                            newOrRecycled.icons[i].makeItActive = WeaponDatas.makeItActive;

                            // An ownerID of -1 means the weapon is not in use. Any value of 0 or
                            // more shows the in-use marker. Other negative values leave the marker
                            // as it was.
                            if (WeaponDatas.ownerID == -1 && newOrRecycled.icons[i].pictoUsed.activeSelf)
                            {
                                newOrRecycled.icons[i].pictoUsed.SetActive(false);
                            }
                            else if (WeaponDatas.ownerID >= 0 && !newOrRecycled.icons[i].pictoUsed.activeSelf)
                            {
                                newOrRecycled.icons[i].pictoUsed.SetActive(true);
                            }

                            newOrRecycled.icons[i].MatchSkillActivate(WeaponDatas.matchSkillsNumber);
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
                {
                    Utility.LogError("Out of Range for InitOrUpdateItemViewHolder " + itemIndex);
                }
            }

        }

        public void OnReceivedNewModels(List<PersistentDatasManager.Weapon> models)
        {
            // update list of weapons
            adapterParams.data.Clear();

            List<sWeaponDatas> _weaponDatas = new List<sWeaponDatas>();

            // Rounds up so a partial row still gets a line. For example, 12 models give 3 lines
            // and 15 padded slots, and the last row holds 2 entries.
            int numberOfLines = (int)Math.Ceiling(models.Count / 5.0f);
            int realModelsCount = models.Count;
            int theoricModelsCount = numberOfLines * 5;

            // Loops over the padded count so that the final partial row is still added when i
            // reaches a multiple of five. With zero models there are zero lines and nothing is
            // added.
            for (int i = 0; i < theoricModelsCount; i++)
            {
                if (i < realModelsCount)
                {
                    // Create sWeaponDatas
                    sWeaponDatas m = new sWeaponDatas();
                    m.userWeapon = models[i];
                    // This is null when the id is missing from the global list, and the null is
                    // stored as is.
                    m.globalWeapon = Singleton<WeaponsManager>.Instance.weapons.Find(Item => Item.weapon_id == models[i].weaponID);
                    m.makeItActive = true;
                    m.isSelected = false;
                    m.matchSkillsNumber = 0;
                    m.ownerID = -1;

                    _weaponDatas.Add(m);
                }

                // Create a list with sWeaponDatas
                if ((i + 1) % 5 == 0)
                {
                    adapterParams.data.Add(_weaponDatas);

                    _weaponDatas = new List<sWeaponDatas>();
                }
            }

            // The data must be filled before the count changes, because the adapter reads it to
            // build the views.
            _Adapter.ChangeItemCountTo(numberOfLines);
        }

        public void ForceRefresh()
        {
            _Adapter.NotifyScrollViewSizeChanged();
        }
    }
}
