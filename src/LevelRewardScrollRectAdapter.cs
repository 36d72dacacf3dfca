/*
 * Wraps a recycling scroll list that shows one LevelReward row per ItemDatas entry. Awake clears
 * any placeholder children from the content, and Start builds the internal adapter. Init must then
 * be called once before any data is pushed, because Init and OnReceivedNewModels use the adapter
 * that Start creates. OnReceivedNewModels replaces the shared adapterParams.datas list and resizes
 * the list. The adapter then binds each visible row by handing datas[itemIndex] to the row's
 * ItemViewLevelReward.FillDatas.
 */
using System.Collections.Generic;
using frame8.Logic.Misc.Visual.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine;
using UnityEngine.UI;
using System;
using CotcSdk;
using UnityEngine.Events;

namespace BraneBex
{
	public class LevelRewardScrollRectAdapter : MonoBehaviour
	{
		/// <summary>
		/// Model for one row, built per level that has rewards; rewards holds reward-key to amount
		/// pairs read by ItemViewLevelReward.
		/// </summary>
		public class ItemDatas
		{
			public int ID;
			public int level_required;
			public Bundle rewards;
			public bool displayCheckmark;
		}

		// Params MUST be [Serializable]
		[Serializable]
		public class MyItemParams : BaseParams
		{
			public RectTransform prefab;
			public List<ItemDatas> datas = new List<ItemDatas>();
		}

		// ItemViewHolder MUST (directly or not) extend frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter.BaseItemViewsHolder
		public class ItemViewHolder : BaseItemViewsHolder
		{
			public ItemViewLevelReward modelView;

			public override void CollectViews()
			{
				base.CollectViews();

				// The prefab root must carry an ItemViewLevelReward, or modelView stays null and
				// binding a row fails.
				modelView = root.GetComponent<ItemViewLevelReward>();
			}
		}

		private class InternalItemScrollRectAdapter : ScrollRectItemsAdapter8<MyItemParams, ItemViewHolder>
		{
			// It's the scrollrect adapter that knows how to create a new ItemViewsHolder
			protected override ItemViewHolder CreateViewsHolder(int itemIndex)
			{
				var instance = new ItemViewHolder();
				// Each holder is a fresh copy of the prefab; the prefab itself is never placed in
				// the list.
				instance.root = UnityEngine.Object.Instantiate(_Params.prefab.gameObject).transform as RectTransform;
				{
					instance.CollectViews();

					if (!instance.root.gameObject.activeSelf)
						instance.root.gameObject.SetActive(true);
				}

				return instance;
			}

			protected override float GetItemHeight(int index)
			{
				// Every row has the prefab's fixed height, whatever its contents.
				return _Params.prefab.rect.height;
			}

			protected override float GetItemWidth(int index)
			{
				return 0;
			}

			// This updates a single UI item - it is separated from 
			// UpdateViewsHolderIfVisible, because the latter also calculates the positions and sizes of the item,
			// which we don't want to do twice when they're are initialized
			protected override void UpdateViewsHolder
				(ItemViewHolder newOrRecycled)
			{
				if (!newOrRecycled.root.gameObject.activeSelf)
					newOrRecycled.root.gameObject.SetActive(true);

				// itemIndex indexes the same datas list that OnReceivedNewModels refills, so the
				// count passed to ChangeItemCountTo must match that list.
				newOrRecycled.modelView.FillDatas(_Params.datas[newOrRecycled.itemIndex]);
			}
		}

		public MyItemParams adapterParams;
		InternalItemScrollRectAdapter _Adapter;

		void Awake()
		{
			// Children are copied into an array first because detaching them changes the transform
			// being enumerated.
			Transform[] children = new Transform[adapterParams.content.transform.childCount];
			int count = 0;
			foreach (Transform child in adapterParams.content.transform)
				children[count++] = child;

			adapterParams.content.transform.DetachChildren();

			for (int i = 0; i < count; i++)
			{
				// Destroy completes later in the frame, so the objects are deactivated as well to
				// hide them at once.
				children[i].gameObject.SetActive(false);
				Destroy(children[i].gameObject);
			}
		}

		private bool alreadyInit = false;
		void Start()
		{
			_Adapter = new InternalItemScrollRectAdapter();
		}

		private void OnDestroy()
		{
			if (_Adapter != null)
			{
				_Adapter.Dispose();
			}
		}

		/// <summary>
		/// alreadyInit makes repeated calls harmless, for example when the popup is entered again.
		/// </summary>
		public void Init()
		{
			if(!alreadyInit)
			_Adapter.Init(adapterParams);
			alreadyInit = true;
		}

		/// <summary>
		/// The list is cleared and refilled in place rather than replaced, because the adapter
		/// reads it through adapterParams.
		/// </summary>
		public void OnReceivedNewModels(List<ItemDatas> datas)
		{
			adapterParams.datas.Clear();
			adapterParams.datas.AddRange(datas);
			_Adapter.ChangeItemCountTo(adapterParams.datas.Count);
		}
	}
}
