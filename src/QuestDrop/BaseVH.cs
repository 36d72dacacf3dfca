using System;
using System.Collections.Generic;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine;

namespace BraneBex.QuestDrop
{
    /// <summary>
    /// Row holder of the loot result lists; each subclass presents one BaseModel type.
    /// </summary>
    public class BaseVH : BaseItemViewsHolder
    {
        /// <summary>
        /// Builds the row from a copy of the prefab. workInLocalSpace and enableScaleAnimation are
        /// layout options of the drawn list (position in the content's space, rows growing in);
        /// they change nothing here.
        /// </summary>
        public void Init(RectTransform prefab, int itemIndex, bool workInLocalSpace, bool enableScaleAnimation)
        {
            root = UnityEngine.Object.Instantiate(prefab.gameObject).transform as RectTransform;
            // The prefab may be kept inactive in the scene, and a clone of an inactive object
            // starts inactive too.
            if (!root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(true);
            }
            this.itemIndex = itemIndex;
            CollectViews();
        }

        public virtual bool CanPresentModelType(Type modelType)
        {
            return false;
        }

        public virtual void UpdateViews(BaseModel model)
        {
        }

        /// <summary>
        /// The view at path under the row; one the prefab lacks (missing art) is made blank.
        /// </summary>
        protected T View<T>(string path) where T : Component
        {
            Transform t = root.Find(path);
            if (t == null)
            {
                t = new GameObject(path).transform;
                t.SetParent(root, false);
            }
            T view = t.GetComponent<T>();
            return view != null ? view : t.gameObject.AddComponent<T>();
        }

        /// <summary>
        /// The row's first count views of type T, in hierarchy order, completed with blank ones.
        /// </summary>
        protected T[] Views<T>(int count) where T : Component
        {
            T[] found = root.GetComponentsInChildren<T>(true);
            T[] views = new T[count];
            for (int i = 0; i < count; i++)
            {
                views[i] = i < found.Length ? found[i] : View<T>(typeof(T).Name + "_" + (i + 1));
            }
            return views;
        }

        /// <summary>
        /// Icons past the row's data are hidden, which pads a short last row.
        /// </summary>
        protected static void ShowWeapons(ButtonWeaponList[] icons, List<WeaponScrollRectAdapter.sWeaponDatas> datas)
        {
            for (int i = 0; i < icons.Length; i++)
            {
                if (i < datas.Count)
                {
                    icons[i].globalWeapon = datas[i].globalWeapon;
                    icons[i].UpdateInfos(datas[i].globalWeapon, false, false, datas[i].buttonState);
                    icons[i].makeItActive = datas[i].makeItActive;
                    icons[i].gameObject.SetActive(true);
                }
                else
                {
                    icons[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
