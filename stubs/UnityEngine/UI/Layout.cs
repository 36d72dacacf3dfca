// Stand-in for Unity's UnityEngine.UI scrolling and layout: ScrollRect (content, normalized positions, onValueChanged),
// layout groups and ContentSizeFitter (settings kept; nothing is laid out).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler
	{
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

		public RectTransform content;
		public RectTransform viewport;
		public bool horizontal = true;
		public bool vertical = true;
		public ScrollRectEvent onValueChanged = new ScrollRectEvent();
		[SerializeField] Vector2 m_NormalizedPosition = new Vector2(0f, 1f);
		public Vector2 velocity { get; set; }

		/// <summary>
		/// Stored as set, with the event fired at once; Unity derives it from where the content
		/// sits and fires onValueChanged from its update.
		/// </summary>
		public Vector2 normalizedPosition
		{
			get { return m_NormalizedPosition; }
			set
			{
				if (value == m_NormalizedPosition) return;
				m_NormalizedPosition = value;
				onValueChanged.Invoke(value);
			}
		}

		public float verticalNormalizedPosition { get { return m_NormalizedPosition.y; } set { normalizedPosition = new Vector2(m_NormalizedPosition.x, value); } }

		public void StopMovement() { velocity = Vector2.zero; }
		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
	}

	public abstract class LayoutGroup : UIBehaviour { }

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		[SerializeField] float m_Spacing;
		public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

	public class ContentSizeFitter : UIBehaviour
	{
	}
}
