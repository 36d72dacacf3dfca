// Stand-in for Unity's UnityEngine.SceneManagement: no scene files; a scene is built from the game's classes (see sceneContents).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	public struct Scene
	{
		public string name { get; internal set; }
		public bool isLoaded { get { return name != null && SceneManager.loaded.Contains(name); } }
		public bool IsValid() { return isLoaded; }
	}

	public static class SceneManager
	{
		// Scene name -> full (or plain) type names of the components whose root objects the scene holds. Filled by the
		// host; any other scene is the game type whose public static string field `scene` equals its name.
		public static Dictionary<string, string[]> sceneContents = new Dictionary<string, string[]>();

		// Called after a scene's objects are built and awake (before their Start), as Unity does.
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		internal static readonly List<string> loaded = new List<string>();
		internal static string activeName = "";
		static Dictionary<string, Type> sceneTypes;

		public static Scene GetSceneByName(string name) { return new Scene { name = name }; }

		public static void LoadScene(string name) { LoadScene(name, LoadSceneMode.Single); }

		public static void LoadScene(string name, LoadSceneMode mode)
		{
			Type[] contents = Contents(name);
			if (contents != null) Build(name, mode, contents);
		}

		public static AsyncOperation LoadSceneAsync(string name) { return LoadSceneAsync(name, LoadSceneMode.Single); }

		// Completes on the next frame (EngineLoop.Pending counts it); null for an unknown scene, as Unity.
		public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
		{
			Type[] contents = Contents(name);
			return contents == null ? null : new AsyncOperation(() => Build(name, mode, contents), 1);
		}

		public static AsyncOperation UnloadSceneAsync(string name)
		{
			return new AsyncOperation(() =>
			{
				foreach (GameObject root in Roots().Where(g => g.scene == name && !g.dontDestroy)) EngineLoop.DestroyNow(root);
				loaded.Remove(name);
				EngineLoop.Purge();
				if (activeName == name) activeName = loaded.FirstOrDefault() ?? "";
			}, 1);
		}

		static IEnumerable<GameObject> Roots()
		{
			return EngineLoop.objects.Where(g => !g.destroyed && !g.asset && (object)g.transform.parentT == null).ToArray();
		}

		static Type[] Contents(string name)
		{
			if (sceneContents.TryGetValue(name, out string[] typeNames))
				return typeNames.Select(n => FindType(n) ?? throw new ArgumentException("scene " + name + ": no type " + n)).ToArray();
			if (sceneTypes == null || !sceneTypes.ContainsKey(name))
			{
				sceneTypes = new Dictionary<string, Type>();
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
					foreach (Type t in Serialization.Types(a))
					{
						FieldInfo f = t.IsAbstract || t.ContainsGenericParameters ? null : t.GetField("scene", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
						if (f != null && f.FieldType == typeof(string) && f.GetValue(null) is string s && !sceneTypes.ContainsKey(s)) sceneTypes[s] = t;
					}
			}
			if (sceneTypes.TryGetValue(name, out Type type)) return new[] { type };
			Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
			return null;
		}

		internal static Type FindType(string name)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.GetType(name);
				if (t != null) return t;
			}
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(Serialization.Types).FirstOrDefault(t => t.Name == name);
		}

		// One root object per type, named after it; all are built before any wakes.
		static void Build(string name, LoadSceneMode mode, Type[] contents)
		{
			if (mode == LoadSceneMode.Single)
			{
				foreach (GameObject root in Roots().Where(g => !g.dontDestroy)) EngineLoop.DestroyNow(root);
				loaded.Clear();
				EngineLoop.Purge();
			}
			if (mode == LoadSceneMode.Single || activeName == "") activeName = name;
			var roots = new List<GameObject>();
			foreach (Type t in contents)
			{
				var go = new GameObject(t.Name) { scene = name, placeholder = true };
				Serialization.Add(go, t, 0);
				roots.Add(go);
			}
			if (!loaded.Contains(name)) loaded.Add(name);
			foreach (GameObject go in roots) EngineLoop.ActivateTree(go);
			sceneLoaded?.Invoke(GetSceneByName(name), mode);
		}
	}
}
