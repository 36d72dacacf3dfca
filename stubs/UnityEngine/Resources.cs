// Stand-in for Unity's UnityEngine.Resources: assets are files under <app dir>/Resources/ (ScriptableObjects as .json, text
// as .txt/.csv/.bytes/.json); anything else loads as a blank placeholder (a placeholder prefab for GameObject).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LitJson;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		// Unity hands out the same asset for the same path.
		public static Object Load(string path, Type type)
		{
			string key = path + "|" + type.FullName;
			if (loaded.TryGetValue(key, out Object asset) && asset != null) return asset;
			return loaded[key] = Find(path, type);
		}

		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(null, 0); }

		static Object Find(string path, Type type)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			string name = Path.GetFileName(path);
			if (type == typeof(TextAsset))
				foreach (string ext in new[] { ".txt", ".csv", ".bytes", ".json" })
					if (File.Exists(file + ext)) return new TextAsset(File.ReadAllBytes(file + ext)) { name = name };
			if (File.Exists(file + ".json"))
			{
				Type so = typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject) ? type : SceneManagement.SceneManager.FindType(name);
				if (so != null && typeof(ScriptableObject).IsAssignableFrom(so) && type.IsAssignableFrom(so))
				{
					ScriptableObject asset = ScriptableObject.CreateInstance(so);
					asset.name = name;
					Fill(asset, JsonMapper.ToObject(File.ReadAllText(file + ".json")));
					return asset;
				}
			}
			// A missing asset gives a blank placeholder here, or null for an abstract type with
			// nothing concrete to build, where Unity's Resources.Load returns null.
			return Placeholder(name, type);
		}

		static Object Placeholder(string name, Type type)
		{
			if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
			{
				var prefab = new GameObject(name) { placeholder = true, asset = true };
				if (!typeof(Component).IsAssignableFrom(type)) return prefab;
				Type c = Serialization.Concrete(type);
				return c == null ? null : Serialization.Add(prefab, c, 0);
			}
			Type t = Serialization.Concrete(type);
			if (t == null) return null;
			var asset = (Object)Activator.CreateInstance(t, true);
			asset.name = name;
			return asset;
		}

		// Each JSON member sets the field of that name.
		static void Fill(object target, JsonData json)
		{
			foreach (string key in json.Keys)
			{
				FieldInfo f = null;
				for (Type t = target.GetType(); f == null && t != null; t = t.BaseType)
					f = t.GetField(key, EngineLoop.AnyInstance | BindingFlags.DeclaredOnly);
				if (f != null) f.SetValue(target, Convert(json[key], f.FieldType));
			}
		}

		static object Convert(JsonData d, Type t)
		{
			if (d == null) return null;
			if (d.IsArray && (t.IsArray || typeof(IList).IsAssignableFrom(t)))
			{
				Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
				IList items = t.IsArray ? Array.CreateInstance(element, d.Count) : (IList)Activator.CreateInstance(t);
				for (int i = 0; i < d.Count; i++)
				{
					if (t.IsArray) items[i] = Convert(d[i], element); else items.Add(Convert(d[i], element));
				}
				return items;
			}
			object raw = d.IsString ? (string)d : d.IsBoolean ? (bool)d : d.IsInt ? (int)d : d.IsLong ? (long)d : d.IsDouble ? (double)d : (object)null;
			if (raw == null) return JsonMapper.ToObject(d.ToJson(), t);
			if (t.IsEnum) return raw is string s ? Enum.Parse(t, s) : Enum.ToObject(t, raw);
			if (t == typeof(object)) return raw;
			return System.Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
		}
	}
}
