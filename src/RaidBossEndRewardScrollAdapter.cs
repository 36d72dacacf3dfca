/*
 * Shows a mixed list of reward models in a recycling scroll view, building a different view holder
 * for each model's cachedType. On Awake, the component deletes any children already under the
 * scroll content. Start creates the inner adapter, and Init must then be called once before
 * OnReceivedNewModels or ForceRefresh. The inner adapter reads the shared adapterParams.datas list
 * by index: it uses it to choose the holder type, the item size and the model bound to each
 * holder. A holder is only recycled for an item whose model type it can present.
 */
using System;
using System.Collections.Generic;
using BraneBex.QuestDrop;
using frame8.Logic.Misc.Visual.UI;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine;

namespace BraneBex
{
	public class RaidBossEndRewardScrollAdapter : MonoBehaviour
	{
		[Serializable]
		public class MyItemParams : BaseParams
		{
			public RectTransform lootCurrenciesPrefab;

			public RectTransform lootWeaponQuestPrefab;

			public RectTransform lootMercDropPrefab;

			/// <summary>
			/// Shared by index with the inner adapter: entry i supplies both the size and the model
			/// of visible item i.
			/// </summary>
			public List<BaseModel> datas = new List<BaseModel>();
		}

		private class InternalItemScrollRectAdapter : ScrollRectItemsAdapter8<MyItemParams, BaseVH>
		{
			protected override BaseVH CreateViewsHolder(int itemIndex)
			{
				// The holder class is chosen from the model's cachedType, so each of the three
				// model types needs its matching prefab assigned.
				Type cachedType = _Params.datas[itemIndex].cachedType;
				if (cachedType == typeof(LootCurrenciesModel))
				{
					LootCurrenciesVH lootCurrenciesVH = new LootCurrenciesVH();
					lootCurrenciesVH.Init(_Params.lootCurrenciesPrefab, itemIndex, workInLocalSpace: true, enableScaleAnimation: true);
					return lootCurrenciesVH;
				}
				if (cachedType == typeof(LootMercDropModel))
				{
					LootMercDropVH lootMercDropVH = new LootMercDropVH();
					lootMercDropVH.Init(_Params.lootMercDropPrefab, itemIndex, workInLocalSpace: true, enableScaleAnimation: true);
					return lootMercDropVH;
				}
				if (cachedType == typeof(LootWeaponQuestModel))
				{
					LootWeaponQuestVH lootWeaponQuestVH = new LootWeaponQuestVH();
					lootWeaponQuestVH.Init(_Params.lootWeaponQuestPrefab, itemIndex, workInLocalSpace: true, enableScaleAnimation: true);
					return lootWeaponQuestVH;
				}
				// Any model type other than the three handled above stops holder creation with an
				// exception.
				throw new InvalidOperationException("Unrecognized model type: " + cachedType.Name);
			}

			/// <summary>
			/// Height and width both return visualSize, so the same value is used whichever axis
			/// the list scrolls on.
			/// </summary>
			protected override float GetItemHeight(int index)
			{
				return _Params.datas[index].visualSize;
			}

			protected override float GetItemWidth(int index)
			{
				return _Params.datas[index].visualSize;
			}

			protected override void UpdateViewsHolder(BaseVH newOrRecycled)
			{
				BaseModel baseModel = _Params.datas[newOrRecycled.itemIndex];
				// If a recycled holder's type does not match, only an error is logged and its
				// views keep their previous content.
				if (newOrRecycled.CanPresentModelType(baseModel.cachedType))
				{
					newOrRecycled.UpdateViews(baseModel);
					return;
				}
				Utility.LogError("wrong model type " + baseModel.cachedType.Name);
			}

			protected override bool IsRecyclable(BaseVH potentiallyRecyclable, int indexOfItemThatWillBecomeVisible, float heightOfItemThatWillBecomeVisible)
			{
				// Keeps recycling within one model type: for example, a currencies holder is never
				// reused for a merc-drop item.
				return potentiallyRecyclable.CanPresentModelType(_Params.datas[indexOfItemThatWillBecomeVisible].cachedType);
			}
		}

		public MyItemParams adapterParams;

		private InternalItemScrollRectAdapter _Adapter;

		private bool alreadyInit;

		private void Awake()
		{
			// The children are copied out first because destroying them while enumerating the
			// transform would alter the collection being enumerated.
			Transform[] array = new Transform[adapterParams.content.transform.childCount];
			int num = 0;
			foreach (Transform item in adapterParams.content.transform)
			{
				array[num++] = item;
			}
			// Destroy only takes effect at the end of the frame, so detaching first empties the
			// content right away.
			adapterParams.content.transform.DetachChildren();
			for (int i = 0; i < num; i++)
			{
				array[i].gameObject.SetActive(value: false);
				UnityEngine.Object.Destroy(array[i].gameObject);
				array[i] = null;
			}
			array = null;
		}

		private void Start()
		{
			// _Adapter only exists after Start, so Init, OnReceivedNewModels and ForceRefresh
			// throw a NullReferenceException if they are called earlier.
			_Adapter = new InternalItemScrollRectAdapter();
		}

		private void OnDestroy()
		{
			if (_Adapter != null)
			{
				_Adapter.Dispose();
			}
		}

		public void Init()
		{
			if (!alreadyInit)
			{
				_Adapter.Init(adapterParams);
			}
			// Later calls do nothing, so adapterParams set after the first Init are never passed
			// to the adapter again.
			alreadyInit = true;
		}

		public void OnReceivedNewModels(List<BaseModel> datas)
		{
			// The caller's items are copied into the shared list, so later changes to the caller's
			// list do not reach the view.
			adapterParams.datas.Clear();
			adapterParams.datas.AddRange(datas);
			_Adapter.ChangeItemCountTo(adapterParams.datas.Count);
		}

		public void ForceRefresh()
		{
			_Adapter.NotifyScrollViewSizeChanged();
		}
	}
}
