// Stand-in for Unity's UnityEngine.EventSystems: the UI base behaviour, pointer/drag handler interfaces, event data and
// the EventSystem's selection (no pointer here: the host calls handlers directly).
using System.Linq;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour { }

	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

	public abstract class AbstractEventData
	{
		public bool used { get; private set; }
		public void Use() { used = true; }
	}

	public class BaseEventData : AbstractEventData
	{
		public BaseEventData(EventSystem eventSystem) { }
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public bool dragging { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
	}

	public class EventSystem : UIBehaviour
	{
		static EventSystem currentSystem;

		// The live one; a scene without one gets one, as every Unity UI scene has.
		public static EventSystem current
		{
			get
			{
				if (currentSystem == null) currentSystem = FindObjectsOfType<EventSystem>().FirstOrDefault();
				// Creates one when none exists; Unity's getter returns null instead.
				if (currentSystem == null)
				{
					var go = new GameObject("EventSystem");
					DontDestroyOnLoad(go);
					currentSystem = go.AddComponent<EventSystem>();
				}
				return currentSystem;
			}
			set { currentSystem = value; }
		}

		public GameObject currentSelectedGameObject { get; private set; }
		/// <summary>
		/// Only records the object; Unity also sends OnDeselect to the old selection and OnSelect
		/// to the new.
		/// </summary>
		public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) { currentSelectedGameObject = selected; }
	}
}
