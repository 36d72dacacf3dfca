using UnityEngine;
using frame8.Logic.Misc.Visual.UI;
using System.Collections.Generic;
using System;
using frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter;


namespace BraneBex
{
public class ParticipationScrollRectAdapter : MonoBehaviour
{
	public MyItemParams adapterParams;
	
	private InternalItemScrollRectAdapter _Adapter;

	private bool alreadyInit = false;

	private void Awake()
	{
		// Children are gathered into an array first, because detaching them while enumerating the
		// transform would change the sequence being read.
		Transform[] children = new Transform[adapterParams.content.transform.childCount];
		
		int i = 0;
		foreach (Transform child in adapterParams.content.transform)
		{
			children[i++] = child;
		}

		// Detaching comes before Destroy because Destroy is deferred to the end of the frame.
		// Without it, the placeholders would still sit inside content when the adapter starts.
		adapterParams.content.transform.DetachChildren();
		for(int j = 0; j < i; j++) {
			children[j].gameObject.SetActive(false);
			Destroy(children[j].gameObject);
			children[j] = null;
		}
		children = null;
	}

	private void Start()
	{
		_Adapter = new InternalItemScrollRectAdapter ();
	}

	private void OnDestroy() 
	{
		if(_Adapter != null) _Adapter.Dispose ();
	}

	/// <summary>
	/// This needs Start to have run, because _Adapter is created there. Calls after the first do
	/// nothing.
	/// </summary>
	public void Init()
	{
		// Try to avoid double init
		if(!alreadyInit)
			_Adapter.Init(adapterParams);
			
		alreadyInit = true;
	}

	/// <summary>
	/// The items are copied into the adapter's own list, so the caller may reuse its list. The item
	/// count is changed only after the data has been replaced.
	/// </summary>
	public void OnReceivedNewModels(List<ItemDatas> datas)
	{
		adapterParams.datas.Clear ();
		adapterParams.datas.AddRange (datas);

		_Adapter.ChangeItemCountTo(adapterParams.datas.Count);
	}

	[Serializable]
	public class MyItemParams : BaseParams
	{
		/// <summary>
		/// We're serializing this unity component so we can drag the item prefab 
		/// in the inspector, instead of hard-coding a resource path
		/// </summary>
		public RectTransform prefab;
		public List<ItemDatas> datas = new List<ItemDatas>();
	}

	public class ItemViewHolder : BaseItemViewsHolder
	{
		public ItemViewParticipation modelView;
		
		/// <summary>
		/// We override this so we can parse immediately all the common UI elements.
		/// </summary>
		public override void CollectViews()
		{
			base.CollectViews();

			modelView = root.GetComponent<ItemViewParticipation>();
		}
	}

	public class ItemDatas
	{
		public int ID;
		public int iParticipationLevel;
		public double parameter;
		public CotcSdk.Bundle rewards;
		public double currentPlayerSeuil;
		public bool displayCheckmark;
		public bool isScoreSeuil;
		public CotcSdk.Bundle extras;
	}
	
	private class InternalItemScrollRectAdapter : ScrollRectItemsAdapter8
		<
			MyItemParams, 
			ItemViewHolder
		>
	{
		protected override ItemViewHolder CreateViewsHolder(int itemIndex)
		{
			var instance = new ItemViewHolder();
			// The prefab may be inactive in the scene, so each clone is activated before its views
			// are collected.
			instance.root = ((GameObject) GameObject.Instantiate(_Params.prefab.gameObject)).transform as RectTransform;
			if(!instance.root.gameObject.activeSelf) instance.root.gameObject.SetActive(true);
			instance.CollectViews();

			return instance;
		}

		protected override float GetItemHeight(int index)
		{
			// Every item has the prefab's height.
			return _Params.prefab.rect.height;
		}

		protected override float GetItemWidth(int index)
		{
			return 0;
		}

		/// <summary>
		/// WARNING: this is called for EVERY item that becomes visible. Could be once or multiple times per item, so make sure that you don't do heavy processing here
		/// </summary>
		protected override void UpdateViewsHolder(ItemViewHolder newOrRecycled)
		{
			if(!newOrRecycled.root.gameObject.activeSelf) newOrRecycled.root.gameObject.SetActive(true);
			// itemIndex indexes datas. It stays in range because the item count is always set from
			// datas.Count.
			newOrRecycled.modelView.FillDatas(_Params.datas[newOrRecycled.itemIndex]);
		}
	}
}
}
