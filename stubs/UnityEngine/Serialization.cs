// Stand-in for what Unity's serialized scenes and prefabs provide: Inspector wiring (blank placeholders) and Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable SYSLIB0050 // Unity's own rules use [Serializable]/[NonSerialized]
namespace UnityEngine
{
	public static class Serialization
	{
		const int Levels = 3;   // placeholders stop three links away from the component the stand-in created

		static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
		static readonly Dictionary<Type, Type> concrete = new Dictionary<Type, Type>();

		// The fields Unity serializes: public or [SerializeField], of a serializable type, base classes included.
		internal static FieldInfo[] Fields(Type type)
		{
			if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
			var list = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(EngineLoop.AnyInstance | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Serializable(f.FieldType))
						list.Add(f);
			return fields[type] = list.ToArray();
		}

		static bool Serializable(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
			if (IsList(t)) return Serializable(t.GetGenericArguments()[0]);
			return IsDataClass(t);
		}

		static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

		// A [Serializable] class or struct of the game or the stand-ins.
		static bool IsDataClass(Type t)
		{
			return (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericTypeDefinition && !t.IsInterface
				&& !typeof(Delegate).IsAssignableFrom(t) && (t.Namespace == null || !t.Namespace.StartsWith("System"));
		}

		// A class that can be created for a field or component type: itself, or for an abstract stand-in type (Graphic,
		// TMP_Text...) its first concrete subclass; none for the game's own abstract types (which screen would it be?).
		internal static Type Concrete(Type type)
		{
			if (!type.IsAbstract && !type.IsInterface && !type.ContainsGenericParameters) return type;
			if (concrete.TryGetValue(type, out Type found)) return found;
			if (type.Assembly == typeof(Object).Assembly)
				found = Types(type.Assembly).FirstOrDefault(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && type.IsAssignableFrom(t)
					&& t.GetConstructor(EngineLoop.AnyInstance, null, Type.EmptyTypes, null) != null);
			return concrete[type] = found;
		}

		internal static IEnumerable<Type> Types(Assembly a)
		{
			try { return a.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		}

		// Adds a component (and those it requires) without waking it; its unset serialized fields get placeholders.
		internal static Component Add(GameObject go, Type type, int level)
		{
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (r != null && go.Own(r) == null) Add(go, Concrete(r), level);
			if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
			var c = (Component)Activator.CreateInstance(type, true);
			go.Attach(c);
			Fill(c, go, level, 0);
			return c;
		}

		// Strings become "", arrays and lists empty, [Serializable] data created, Object fields blank placeholders (or, for
		// a game component type, the one found on the owner or above it).
		internal static void Fill(object target, GameObject owner, int level, int nesting)
		{
			foreach (FieldInfo f in Fields(target.GetType()))
			{
				Type t = f.FieldType;
				object value = f.GetValue(target);
				// An array of parts the code sized itself (new Text[4]): the scene wired its slots, so the empty ones get placeholders.
				if (value is Array sized && typeof(Object).IsAssignableFrom(t.GetElementType()) && level < Levels)
					for (int i = 0; i < sized.Length; i++)
						if (sized.GetValue(i) == null) sized.SetValue(Placeholder(t.GetElementType(), f.Name + "_" + i, owner, level + 1), i);
				if (value != null && !(value is Object o && o.destroyed)) continue;
				if (t == typeof(string)) f.SetValue(target, "");
				else if (t.IsArray) f.SetValue(target, Slots(t.GetElementType(), f.Name, owner, level, slotCount(target.GetType(), f)));
				else if (IsList(t)) f.SetValue(target, Activator.CreateInstance(t));
				else if (typeof(Object).IsAssignableFrom(t))
				{
					Object above = Above(owner, t, target);
					if ((object)above != null) f.SetValue(target, above);
					else if (level < Levels)
					{
						Object part = Placeholder(t, f.Name, owner, ownPrefab(f) ? 0 : level + 1);
						f.SetValue(target, part);
						// A group of more slots than five: as many as the scene wired (slotCount).
						int slots = slotCount(target.GetType(), f);
						if (part is GameObject group && slots > SlotCount) group.transform.GetChild(slots - 1);
					}
				}
				else if (!t.IsValueType && nesting < 5 && !t.IsAbstract && t.GetConstructor(EngineLoop.AnyInstance, null, Type.EmptyTypes, null) != null)
				{
					object data = Activator.CreateInstance(t, true);
					Fill(data, owner, level, nesting + 1);
					f.SetValue(target, data);
				}
			}
		}

		// An array of parts: the scene's slots are not known, so one of placeholders as long as the game's
		// usual rows (five, as a team); arrays of plain values stay empty.
		const int SlotCount = 5;
		static Array Slots(Type element, string name, GameObject owner, int level, int count)
		{
			bool parts = typeof(Object).IsAssignableFrom(element) && level < Levels;
			Array array = Array.CreateInstance(element, parts ? count : 0);
			for (int i = 0; i < array.Length; i++) array.SetValue(Placeholder(element, name + "_" + i, owner, level + 1), i);
			return array;
		}

		// A game component of that type on the owner or above it (a screen's parts point back to the screen).
		static Object Above(GameObject owner, Type type, object self)
		{
			if (type.Assembly == typeof(Object).Assembly || !typeof(Component).IsAssignableFrom(type)) return null;
			for (Transform t = owner.transform; (object)t != null; t = t.parentT)
				foreach (Component c in t.gameObject.components)
					if (type.IsInstanceOfType(c) && c != self) return c;
			return null;
		}

		// How many parts the scene wired in an array field, or slots in a group, of an object of that type (set by the
		// host where a screen counts on more than five).
		public static Func<Type, FieldInfo, int> slotCount = (type, f) => SlotCount;

		// Fields that point at a part that is a prefab of its own, wired as deep as a scene (set by the host): its
		// placeholders start over at the first level.
		public static Func<FieldInfo, bool> ownPrefab = f => false;

		// Types whose fields the scene left unset rather than pointing at a part (set by the host: screens).
		public static Func<Type, bool> leftUnset = t => false;

		static Object Placeholder(Type type, string name, GameObject owner, int level)
		{
			Type t = Concrete(type);
			if (t == null || leftUnset(t)) return null;
			if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
			{
				GameObject child = Child(owner, name);
				if (t == typeof(GameObject)) return child;
				return Add(child, t, level);
			}
			var asset = (Object)Activator.CreateInstance(t, true);
			asset.name = name;
			if (level < Levels) Fill(asset, owner, level, 0);
			return asset;
		}

		// A blank placeholder child object.
		internal static GameObject Child(GameObject owner, string name)
		{
			var child = new GameObject(name) { placeholder = true };
			child.transform.SetParent(owner.transform, false);
			return child;
		}

		// Instantiate: copies the hierarchy, then each component's serialized fields; references into the copied
		// hierarchy are re-pointed to the copies.
		internal static Object Clone(Object original, Transform parent)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			if (!(original is GameObject) && !(original is Component))
			{
				var copy = (Object)typeof(object).GetMethod("MemberwiseClone", EngineLoop.AnyInstance).Invoke(original, null);
				copy.destroyed = false;
				copy.name = original.name + "(Clone)";
				return copy;
			}
			GameObject source = original as GameObject ?? ((Component)original).gameObject;
			var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
			GameObject root = CopyTree(source, map);
			foreach (var pair in map.ToArray())
				if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, 0);
			root.name = source.name + "(Clone)";
			if ((object)parent != null) root.transform.SetParent(parent, false);
			EngineLoop.ActivateTree(root);
			return (Object)map[original];
		}

		static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
		{
			var go = new GameObject(source.name) { activeSelfFlag = source.activeSelfFlag, placeholder = source.placeholder };
			map[source] = go;
			map[source.transform] = go.transform;
			foreach (Component c in source.components)
			{
				if (c is Transform) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				go.Attach(copy);
				map[c] = copy;
			}
			foreach (Transform child in source.transform.children)
			{
				Transform copy = CopyTree(child.gameObject, map).transform;
				copy.parentT = go.transform;
				go.transform.children.Add(copy);
			}
			return go;
		}

		static void CopyFields(object from, object to, Dictionary<object, object> map, int nesting)
		{
			foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map, nesting));
		}

		static object Copy(object value, Dictionary<object, object> map, int nesting)
		{
			if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
			if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
			if (value is Array array)
			{
				Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, nesting), i);
				return copy;
			}
			if (value is IList list)
			{
				var copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in list) copy.Add(Copy(item, map, nesting));
				return copy;
			}
			if (value.GetType().IsValueType || nesting >= 5) return value;
			object data = Activator.CreateInstance(value.GetType(), true);
			CopyFields(value, data, map, nesting + 1);
			return data;
		}
	}
}
