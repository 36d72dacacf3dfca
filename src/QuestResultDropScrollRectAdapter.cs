using System;
using System.Collections.Generic;
using BraneBex.QuestDrop;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;
using UnityEngine;

namespace BraneBex
{
	/// <summary>
	/// Scrolling list of the auto quest result; each model's cachedType picks which of seven row
	/// prefabs presents it.
	/// </summary>
	public class QuestResultDropScrollRectAdapter : MonoBehaviour
	{
		[Serializable]
		public class MyParams : BaseParams
		{
			public RectTransform victoriesPrefab;

			public RectTransform lootCurrenciesPrefab;

			public RectTransform missionsPrefab;

			public RectTransform lootMercDropPrefab;

			public RectTransform lootWeaponDropPrefab;

			public RectTransform lootWeaponQuestPrefab;

			public RectTransform raidBossButtonPrefab;

			/// <summary>
			/// Backing list for the adapter; it is refilled in place, so the adapter keeps reading
			/// this same instance.
			/// </summary>
			public List<BaseModel> datas = new List<BaseModel>();
		}

		private class InternalItemScrollRectAdapter : ScrollRectItemsAdapter8<MyParams, BaseVH>
		{
			protected override BaseVH CreateViewsHolder(int itemIndex)
			{
				Type cachedType = _Params.datas[itemIndex].cachedType;
				BaseVH vh;
				RectTransform prefab;
				if (cachedType == typeof(VictoriesModel))
				{
					vh = new VictoriesVH();
					prefab = _Params.victoriesPrefab;
				}
				else if (cachedType == typeof(LootCurrenciesModel))
				{
					vh = new LootCurrenciesVH();
					prefab = _Params.lootCurrenciesPrefab;
				}
				else if (cachedType == typeof(MissionsModel))
				{
					vh = new MissionsVH();
					prefab = _Params.missionsPrefab;
				}
				else if (cachedType == typeof(LootMercDropModel))
				{
					vh = new LootMercDropVH();
					prefab = _Params.lootMercDropPrefab;
				}
				else if (cachedType == typeof(LootWeaponDropModel))
				{
					vh = new LootWeaponDropVH();
					prefab = _Params.lootWeaponDropPrefab;
				}
				else if (cachedType == typeof(LootWeaponQuestModel))
				{
					vh = new LootWeaponQuestVH();
					prefab = _Params.lootWeaponQuestPrefab;
				}
				else if (cachedType == typeof(RaidBossModel))
				{
					vh = new RaidBossVH();
					prefab = _Params.raidBossButtonPrefab;
				}
				else
				{
					throw new InvalidOperationException("Unrecognized model type: " + cachedType.Name);
				}
				vh.Init(prefab, itemIndex, workInLocalSpace: true, enableScaleAnimation: true);
				return vh;
			}

			/// <summary>
			/// The same visualSize serves as both height and width, so a model's size applies to
			/// whichever axis the list scrolls on.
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
				if (newOrRecycled.CanPresentModelType(baseModel.cachedType))
				{
					newOrRecycled.UpdateViews(baseModel);
					return;
				}
				Utility.LogError("wrong model type " + baseModel.cachedType.Name);
			}

			/// <summary>
			/// A holder is reused only for a model it can present.
			/// </summary>
			protected override bool IsRecyclable(BaseVH potentiallyRecyclable, int indexOfItemThatWillBecomeVisible, float heightOfItemThatWillBecomeVisible)
			{
				return potentiallyRecyclable.CanPresentModelType(_Params.datas[indexOfItemThatWillBecomeVisible].cachedType);
			}
		}

		public MyParams adapterParams;

		private InternalItemScrollRectAdapter _Adapter;

		private bool alreadyInit;

		private void Awake()
		{
			// The placeholder rows of the content are removed; detached first because Destroy only
			// takes effect at the end of the frame.
			Transform[] array = new Transform[adapterParams.content.transform.childCount];
			int num = 0;
			foreach (Transform item in adapterParams.content.transform)
			{
				array[num++] = item;
			}
			adapterParams.content.transform.DetachChildren();
			for (int i = 0; i < num; i++)
			{
				array[i].gameObject.SetActive(value: false);
				UnityEngine.Object.Destroy(array[i].gameObject);
			}
		}

		private void Start()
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
		/// Needs Start to have created the adapter; repeated calls initialise only once.
		/// </summary>
		public void Init()
		{
			if (!alreadyInit)
			{
				_Adapter.Init(adapterParams);
			}
			alreadyInit = true;
		}

		/// <summary>
		/// Replaces the whole list and then resizes the adapter to the new count.
		/// </summary>
		public void OnReceivedNewModels(List<BaseModel> datas)
		{
			adapterParams.datas.Clear();
			adapterParams.datas.AddRange(datas);
			_Adapter.ChangeItemCountTo(adapterParams.datas.Count);
		}
	}
}
