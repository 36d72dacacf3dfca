// Stand-in for Unity's UnityEngine.Transform and RectTransform: parent/child links, sibling order, Find by path, plain positions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentT;
		internal readonly List<Transform> children = new List<Transform>();
		[SerializeField] Vector3 m_LocalPosition;
		[SerializeField] Quaternion m_LocalRotation = Quaternion.identity;

		public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }

		// World values ignore the parents' rotation and scale (nothing is drawn).
		public Vector3 position
		{
			get { return (object)parentT == null ? m_LocalPosition : parentT.position + m_LocalPosition; }
			set { m_LocalPosition = (object)parentT == null ? value : value - parentT.position; }
		}

		public Quaternion rotation
		{
			get { return (object)parentT == null ? m_LocalRotation : parentT.rotation * m_LocalRotation; }
			set { m_LocalRotation = (object)parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
		}

		public Transform parent { get { return parentT; } set { SetParent(value); } }

		public Transform root
		{
			get
			{
				Transform t = this;
				while ((object)t.parentT != null) t = t.parentT;
				return t;
			}
		}

		public int childCount { get { Slots(); return children.Count; } }

		// A placeholder that nothing has filled stands for a group of the scene's slots: five of them, as its arrays.
		void Slots()
		{
			if (!gameObject.placeholder || slotsMade) return;
			slotsMade = true;
			while (children.Count < 5) Serialization.Child(gameObject, "Child" + children.Count);
		}
		bool slotsMade;

		public void SetParent(Transform p) { SetParent(p, true); }

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if ((object)p == parentT) return;
			Vector3 world = position;
			bool was = gameObject.activeInHierarchy;
			if ((object)parentT != null) parentT.children.Remove(this);
			parentT = p;
			if ((object)p != null) p.children.Add(this);
			else gameObject.scene = SceneManagement.SceneManager.activeName;
			if (worldPositionStays) position = world;
			bool now = gameObject.activeInHierarchy;
			if (was != now)
			{
				if (now) EngineLoop.ActivateTree(gameObject); else EngineLoop.DeactivateTree(gameObject);
			}
		}

		// A placeholder (missing art) has every child asked for: GetChild and Find add blank placeholder children.
		public Transform GetChild(int index)
		{
			while (gameObject.placeholder && index >= children.Count && index < 1000) Serialization.Child(gameObject, "Child" + children.Count);
			if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
			return children[index];
		}

		// "a/b/c": each part names a direct child (inactive ones included).
		public Transform Find(string path)
		{
			Transform t = this;
			foreach (string part in path.Split('/'))
			{
				if (part.Length == 0) continue;
				Transform next = t.children.FirstOrDefault(c => c.name == part);
				if ((object)next == null && t.gameObject.placeholder) next = Serialization.Child(t.gameObject, part).transform;
				if ((object)next == null) return null;
				t = next;
			}
			return t;
		}

		public void DetachChildren()
		{
			foreach (Transform c in children.ToArray()) c.SetParent(null);
		}

		List<Transform> Siblings()
		{
			if ((object)parentT != null) return parentT.children;
			return EngineLoop.objects.Where(g => !g.destroyed && !g.asset && (object)g.transform.parentT == null).Select(g => g.transform).ToList();
		}

		public int GetSiblingIndex() { return Siblings().IndexOf(this); }

		public void Translate(Vector3 translation) { position += rotation * translation; }

		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}

		public IEnumerator GetEnumerator() { Slots(); return children.ToArray().GetEnumerator(); }
	}

	public class RectTransform : Transform
	{
		[SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
		[SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

		/// <summary>
		/// Read and written as localPosition here, with no anchors involved; Unity measures it from
		/// the anchor reference point.
		/// </summary>
		public Vector2 anchoredPosition
		{
			get { return localPosition; }
			set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
		}

		public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; } }

		/// <summary>
		/// The size is sizeDelta here; in Unity that holds only when the anchors meet.
		/// </summary>
		public Rect rect { get { return new Rect(-m_SizeDelta.x * m_Pivot.x, -m_SizeDelta.y * m_Pivot.y, m_SizeDelta.x, m_SizeDelta.y); } }
	}
}
