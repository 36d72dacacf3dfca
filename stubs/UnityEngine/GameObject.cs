// Stand-in for Unity's UnityEngine.GameObject: components, active flags, component look-ups, Find by name or path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Keeps an object's components in a list whose first entry is its transform, and answers
	/// look-ups by walking that list and the transform tree; unlike Unity, a placeholder object
	/// creates a missing component when asked for it.
	/// </summary>
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		public bool placeholder;       // stands for a prefab/scene object whose art is missing: GetComponent adds what it lacks
		internal bool asset;           // a loaded prefab (Resources): outside every scene, never active
		internal bool dontDestroy;
		internal string scene;         // the scene a root object belongs to

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			// Every object gets a RectTransform here, where Unity gives a plain Transform to
			// objects not made for UI.
			Attach(new RectTransform());
			scene = SceneManagement.SceneManager.activeName;
			EngineLoop.objects.Add(this);
		}

		public GameObject(string name, params Type[] components) : this(name)
		{
			foreach (Type t in components) AddComponent(t);
		}

		internal void Attach(Component c)
		{
			c.go = this;
			components.Add(c);
			if (c is MonoBehaviour mb) EngineLoop.behaviours.Add(mb);
		}

		public Transform transform { get { return (Transform)components[0]; } }
		public GameObject gameObject { get { return this; } }
		public int layer { get; set; }
		public bool activeSelf { get { return activeSelfFlag; } }

		public bool activeInHierarchy
		{
			get
			{
				if (destroyed || asset || !activeSelfFlag) return false;
				Transform p = transform.parentT;
				return (object)p == null || p.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (activeSelfFlag == value) return;
			bool was = activeInHierarchy;
			activeSelfFlag = value;
			if (was != activeInHierarchy)
			{
				if (was) EngineLoop.DeactivateTree(this); else EngineLoop.ActivateTree(this);
			}
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

		public Component GetComponent(Type type)
		{
			foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
			if (placeholder && !destroyed)
			{
				Type concrete = Serialization.Concrete(type);
				if (concrete != null) return AddComponent(concrete);
			}
			return null;
		}

		internal Component Own(Type type)
		{
			foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
		public Component[] GetComponents(Type type) { return components.Where(type.IsInstanceOfType).ToArray(); }

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			var list = new List<Component>();
			Walk(this, type, includeInactive, list);
			// A placeholder with no match below it adds the component to itself, where Unity would
			// return null.
			if (list.Count == 0 && placeholder) return GetComponent(type);
			return list.FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }

		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
		{
			var list = new List<Component>();
			Walk(this, type, includeInactive, list);
			// A placeholder group answers with its slots, each carrying the component, as the real group did.
			if (list.Count == 0 && placeholder && !destroyed && typeof(Component).IsAssignableFrom(type))
				foreach (Transform slot in transform)
				{
					// A slot the scene filled with a real object answers only if it has the component.
					Component c = slot.gameObject.GetComponent(type);
					if ((object)c != null) list.Add(c);
				}
			return list.ToArray();
		}

		static void Walk(GameObject go, Type type, bool includeInactive, List<Component> into)
		{
			if (!includeInactive && !go.activeInHierarchy) return;
			foreach (Component c in go.components) if (type.IsInstanceOfType(c)) into.Add(c);
			foreach (Transform child in go.transform.children.ToArray()) Walk(child.gameObject, type, includeInactive, into);
		}

		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

		public Component GetComponentInParent(Type type)
		{
			for (Transform t = transform; (object)t != null; t = t.parentT)
				if (t.gameObject.activeInHierarchy)
					foreach (Component c in t.gameObject.components) if (type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T[] GetComponentsInParent<T>(bool includeInactive = false)
		{
			var list = new List<T>();
			for (Transform t = transform; (object)t != null; t = t.parentT)
				if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.components.OfType<T>());
			return list.ToArray();
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		// Adds the component with blank placeholders for its unset serialized fields, then wakes it as Unity does.
		public Component AddComponent(Type type)
		{
			Component c = Serialization.Add(this, type, 0);
			EngineLoop.ActivateTree(this);
			return c;
		}

		// By name among active objects, or by path ("a/b/c"; a leading '/' starts at a root object).
		public static GameObject Find(string name)
		{
			if (!name.Contains("/"))
				return EngineLoop.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
			bool fromRoot = name.StartsWith("/");
			string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
			foreach (GameObject g in EngineLoop.objects.ToArray())
			{
				if (g.name != parts[0] || !g.activeInHierarchy || (fromRoot && (object)g.transform.parentT != null)) continue;
				Transform t = g.transform.Find(parts[1]);
				if ((object)t != null && t.gameObject.activeInHierarchy) return t.gameObject;
			}
			return null;
		}
	}
}
