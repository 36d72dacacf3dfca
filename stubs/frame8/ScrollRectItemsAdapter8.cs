// Stand-in for frame8's Optimized ScrollView Adapter, "ScrollRectItemsAdapter8" era
// (namespace frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter): a list adapter that builds one row
// per item under the scroll view's content. Rows are all created at once (nothing is drawn, so no
// virtualization), placed one after another along the scroll axis, and rebuilt on a count change.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace frame8.Logic.Misc.Visual.UI.ScrollRectItemsAdapter
{
	public abstract class AbstractViewHolder
	{
		public RectTransform root;
		public int itemIndex;

		public virtual void CollectViews()
		{
		}
	}

	public abstract class BaseItemViewsHolder : AbstractViewHolder
	{
	}

	[Serializable]
	public class BaseParams
	{
		public RectTransform content;
		public ScrollRect scrollRect;
		public float contentSpacing;

		public void ScrollToStart()
		{
			content.anchoredPosition = Vector2.zero;
		}
	}

	public abstract class ScrollRectItemsAdapter8<TParams, TItemViewsHolder> : IDisposable
		where TParams : BaseParams
		where TItemViewsHolder : BaseItemViewsHolder
	{
		protected TParams _Params;
		protected readonly List<TItemViewsHolder> _VisibleItems = new List<TItemViewsHolder>();

		public virtual void Init(TParams parms)
		{
			_Params = parms;
		}

		public virtual void ChangeItemCountTo(int itemsCount, bool contentPanEndEdgeStationary = false)
		{
			DestroyItems();
			for (int i = 0; i < itemsCount; i++)
			{
				TItemViewsHolder vh = CreateViewsHolder(i);
				vh.itemIndex = i;
				vh.root.SetParent(_Params.content, false);
				_VisibleItems.Add(vh);
				UpdateViewsHolder(vh);
			}
			Layout();
			// The rows are bound again over the next two frames (as the layout pass and the scroll view's
			// change event do), so what the caller sets on the models after the count change (states,
			// selections, greyed entries) shows on the rows.
			EngineLoop.Post(() => { Rebind(); EngineLoop.Post(Rebind); });
		}

		void Rebind()
		{
			foreach (TItemViewsHolder vh in _VisibleItems.ToArray())
				if (vh.root != null)
					UpdateViewsHolder(vh);
		}

		// Rows are bound again and placed anew for the new size.
		public virtual void NotifyScrollViewSizeChanged()
		{
			// Not given its parameters yet (Init): no rows to place.
			if (_Params == null) return;
			foreach (TItemViewsHolder vh in _VisibleItems)
				UpdateViewsHolder(vh);
			Layout();
		}

		public virtual void Dispose()
		{
			DestroyItems();
		}

		protected abstract float GetItemHeight(int index);
		protected abstract float GetItemWidth(int index);
		protected abstract TItemViewsHolder CreateViewsHolder(int itemIndex);
		protected abstract void UpdateViewsHolder(TItemViewsHolder newOrRecycled);

		protected virtual bool IsRecyclable(TItemViewsHolder potentiallyRecyclable, int indexOfItemThatWillBecomeVisible, float heightOfItemThatWillBecomeVisible)
		{
			return true;
		}

		// Rows go top to bottom (or left to right for a horizontal scroll view), contentSpacing apart;
		// the content is sized to hold them all.
		void Layout()
		{
			bool horizontal = _Params.scrollRect != null && _Params.scrollRect.horizontal && !_Params.scrollRect.vertical;
			float offset = 0;
			for (int i = 0; i < _VisibleItems.Count; i++)
			{
				if (i > 0)
					offset += _Params.contentSpacing;
				RectTransform root = _VisibleItems[i].root;
				root.anchoredPosition = horizontal ? new Vector2(offset, 0) : new Vector2(0, -offset);
				offset += horizontal ? GetItemWidth(_VisibleItems[i].itemIndex) : GetItemHeight(_VisibleItems[i].itemIndex);
			}
			Vector2 size = _Params.content.sizeDelta;
			_Params.content.sizeDelta = horizontal ? new Vector2(offset, size.y) : new Vector2(size.x, offset);
		}

		void DestroyItems()
		{
			foreach (TItemViewsHolder vh in _VisibleItems)
				if (vh.root != null)
				{
					vh.root.gameObject.SetActive(false);
					vh.root.SetParent(null, false);
					UnityEngine.Object.Destroy(vh.root.gameObject);
				}
			_VisibleItems.Clear();
		}
	}
}
