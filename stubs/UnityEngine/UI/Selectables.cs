// Stand-in for Unity's UnityEngine.UI selectables: Selectable, Button, Toggle, ToggleGroup, Slider, InputField; values
// are stored and their events fire as Unity fires them (on a change made through the property).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField] bool m_Interactable = true;
		public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
		public Animator animator { get { return GetComponent<Animator>(); } }
		public bool IsInteractable() { return m_Interactable && isActiveAndEnabled; }
		public virtual void Select() { EventSystem.current.SetSelectedGameObject(gameObject); }
		public virtual void OnPointerEnter(PointerEventData eventData) { }
		public virtual void OnPointerExit(PointerEventData eventData) { }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

		// A tap: fires onClick when the button is active and interactable.
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			// Any pointer button clicks here; Unity's Button answers the left button only.
			if (IsInteractable()) m_OnClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }

		// A tap: switches the toggle when it is active and interactable.
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (IsInteractable()) isOn = !isOn;
		}

		[SerializeField] bool m_IsOn;
		[NonSerialized] ToggleGroup m_Group;
		public ToggleEvent onValueChanged = new ToggleEvent();

		public bool isOn
		{
			get { return m_IsOn; }
			set
			{
				if (m_IsOn == value) return;
				if (!value && m_Group != null && !m_Group.allowSwitchOff && !m_Group.AnyOtherOn(this)) return;
				m_IsOn = value;
				if (value && m_Group != null) m_Group.NotifyToggleOn(this);
				onValueChanged.Invoke(value);
			}
		}

		public ToggleGroup group
		{
			get { return m_Group; }
			set
			{
				if (m_Group != null) m_Group.toggles.Remove(this);
				m_Group = value;
				if (value != null)
				{
					value.toggles.Add(this);
					if (m_IsOn) value.NotifyToggleOn(this);
				}
			}
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] bool m_AllowSwitchOff;
		internal readonly List<Toggle> toggles = new List<Toggle>();
		public bool allowSwitchOff { get { return m_AllowSwitchOff; } set { m_AllowSwitchOff = value; } }

		internal bool AnyOtherOn(Toggle t) { return toggles.Any(o => o != t && o != null && o.isOn); }

		public void NotifyToggleOn(Toggle toggle)
		{
			foreach (Toggle t in toggles.ToArray())
				if (t != toggle && t != null && t.isOn) t.isOn = false;
		}

	}

	public class Slider : Selectable, IDragHandler
	{
		[Serializable] public class SliderEvent : UnityEvent<float> { }

		[SerializeField] float m_MaxValue = 1f;
		[SerializeField] float m_Value;
		public RectTransform fillRect;
		public SliderEvent onValueChanged = new SliderEvent();

		public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value); } }
		public float value { get { return m_Value; } set { Set(value); } }

		void Set(float input)
		{
			// The range is fixed between 0 and maxValue here, with no minValue or whole-number
			// rounding as Unity's Slider has.
			float v = Mathf.Clamp(input, Math.Min(0f, m_MaxValue), Math.Max(0f, m_MaxValue));
			if (v == m_Value) return;
			m_Value = v;
			onValueChanged.Invoke(v);
		}

		public virtual void OnDrag(PointerEventData eventData) { }
	}

	public class InputField : Selectable, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }

		[SerializeField] string m_Text = "";
		public SubmitEvent onEndEdit = new SubmitEvent();
		public OnChangeEvent onValueChanged = new OnChangeEvent();


		public string text
		{
			get { return m_Text; }
			set
			{
				string v = value ?? "";
				if (v == m_Text) return;
				m_Text = v;
				onValueChanged.Invoke(v);
			}
		}

		public void ActivateInputField() { Select(); }
		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
	}
}
