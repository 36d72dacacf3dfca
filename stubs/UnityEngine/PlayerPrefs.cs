// Stand-in for Unity's UnityEngine.PlayerPrefs and Application: a device's settings and identity, kept in the data folder
// (env BRANEBEX_DATA, else $HOME/.branebex); PlayerPrefs in <data>/playerprefs.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LitJson;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static string loadedFrom;
		static Dictionary<string, int> ints;
		static Dictionary<string, string> strings;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); } }

		// (Re)loads when first used or when the data folder changed.
		static void Load()
		{
			string path = FilePath;
			if (path == loadedFrom) return;
			loadedFrom = path;
			ints = new Dictionary<string, int>();
			strings = new Dictionary<string, string>();
			if (!File.Exists(path)) return;
			JsonData data = JsonMapper.ToObject(File.ReadAllText(path));
			foreach (string k in data["ints"].Keys) ints[k] = (int)data["ints"][k];
			foreach (string k in data["strings"].Keys) strings[k] = (string)data["strings"][k];
		}

		public static void Save()
		{
			Load();
			var data = new JsonData();
			data["ints"] = new JsonData(); data["ints"].SetJsonType(JsonType.Object);
			data["strings"] = new JsonData(); data["strings"].SetJsonType(JsonType.Object);
			foreach (var p in ints) data["ints"][p.Key] = p.Value;
			foreach (var p in strings) data["strings"][p.Key] = p.Value;
			File.WriteAllText(FilePath, data.ToJson());
		}

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { Load(); return ints.TryGetValue(key, out int v) ? v : defaultValue; }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { Load(); return strings.TryGetValue(key, out string v) ? v : defaultValue; }

		static void Remove(string key) { ints.Remove(key); strings.Remove(key); }

		/// <summary>
		/// Every change writes the file at once here; Unity keeps changes in memory until Save is
		/// called or the application quits.
		/// </summary>
		public static void SetInt(string key, int value) { Load(); Remove(key); ints[key] = value; Save(); }
		public static void SetString(string key, string value) { Load(); Remove(key); strings[key] = value; Save(); }
		public static void DeleteKey(string key) { Load(); Remove(key); Save(); }
		public static void DeleteAll() { Load(); ints.Clear(); strings.Clear(); Save(); }
	}

	public static class Application
	{
		// The data folder, created if missing.
		public static string persistentDataPath
		{
			get
			{
				string dir = Environment.GetEnvironmentVariable("BRANEBEX_DATA");
				if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".branebex");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }
		public static string version { get { return "1.0"; } }
		public static string identifier { get { return "com.branebex.game"; } }
		/// <summary>
		/// Always Android here, whatever machine runs the code; Unity reports the platform it
		/// actually runs on.
		/// </summary>
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		public static bool isEditor { get { return false; } }
		public static bool isMobilePlatform { get { return true; } }
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static int targetFrameRate { get; set; } = -1;
		public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

		public static SystemLanguage systemLanguage
		{
			get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? SystemLanguage.French : SystemLanguage.English; }
		}

		// The last URL the game asked the device to open (read by tests).
		public static string lastOpenedURL;

		public static void OpenURL(string url)
		{
			lastOpenedURL = url;
			Debug.Log("[OpenURL] " + url);
		}
	}

	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
	public enum SystemLanguage { English = 10, French = 14 }
	public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
}
