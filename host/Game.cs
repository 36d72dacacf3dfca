// Unity's part and no more: boots the bootstrap scene, runs frames, and acts as a player's finger would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using BraneBex;

namespace GameHost
{
	public static class Game
	{
		static bool booted;

		public static void Boot()
		{
			if (!booted)
			{
				Scenes.Register();
				AnimationEvents.Register();
				booted = true;
			}
			SceneManager.LoadScene("bootstrap");
		}

		public static void Frames(int count)
		{
			for (int i = 0; i < count; i++) EngineLoop.RunFrame();
		}

		// Runs frames until no load or server answer has been pending for a virtual second, so that
		// screen transitions (a few frames each) are over too (at most maxFrames).
		public static void Wait(int maxFrames = 5000)
		{
			int quiet = 0;
			for (int i = 0; i < maxFrames && quiet < 30; i++)
			{
				EngineLoop.RunFrame();
				quiet = EngineLoop.Pending > 0 ? 0 : quiet + 1;
			}
		}

		// The object of that class that is shown (active in the hierarchy); null if there is none at all.
		static UnityEngine.Object Find(Type type)
		{
			return Shown(UnityEngine.Object.FindObjectsOfType(type, true), type.Name);
		}

		// A finger only reaches what is shown: one of those objects that is active in the hierarchy, else an error
		// if they are all hidden (null if there are none).
		static UnityEngine.Object Shown(IEnumerable<UnityEngine.Object> found, string what)
		{
			UnityEngine.Object[] all = found.ToArray();
			return all.FirstOrDefault(o => ((Component)o).gameObject.activeInHierarchy) ?? (all.Length == 0 ? null : throw Hidden(what));
		}

		static Exception Hidden(string what)
		{
			return new InvalidOperationException(what + " is not shown (not active in the hierarchy): a finger can't tap it");
		}

		// A field's value as the screen shows it: a text by its text, anything else by ToString().
		static string Shows(object value)
		{
			return value is Text text ? text.text : value is TMP_Text tmp ? tmp.text : value?.ToString();
		}

		static Type GameType(string name)
		{
			return typeof(MenuManager).Assembly.GetType("BraneBex." + name) ?? typeof(MenuManager).Assembly.GetTypes().FirstOrDefault(t => t.Name == name)
				?? throw new ArgumentException("no class " + name);
		}

		// tap Class.Method [args]: calls a public handler of the active object of that class, as a wired button would.
		public static object Tap(string target, params string[] args)
		{
			int dot = target.LastIndexOf('.');
			// tap Class[field=value].Method: the object of that class whose field has that value (a tile of a list); a
			// text field compares by its text (tap QuestItem[questId=2].action).
			string[] pick = target.Substring(0, dot).Split('[', '=', ']');
			Type type = GameType(pick[0]);
			object obj = (pick.Length < 3 ? Find(type) : Shown(UnityEngine.Object.FindObjectsOfType(type, true)
				.Where(o => string.Equals(Shows(type.GetField(pick[1])?.GetValue(o)), pick[2])), target.Substring(0, dot)))
				?? throw new InvalidOperationException("no " + target.Substring(0, dot) + " in the scene");
			// tap Class.buttonField: a tap on a button (or toggle) that object holds (e.g. PopupGeneral.buttonLeft).
			if (type.GetField(target.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(obj) is UnityEngine.EventSystems.IPointerClickHandler button)
			{
				if (!((Component)button).gameObject.activeInHierarchy) throw Hidden(target);
				button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
				return null;
			}
			MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => m.Name == target.Substring(dot + 1) && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length)
				.OrderBy(m => m.GetParameters().Length).FirstOrDefault() ?? throw new ArgumentException("no handler " + target);
			object[] values = method.GetParameters().Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
			return method.Invoke(obj, values);
		}

		static object Convert(string text, Type type)
		{
			if (type == typeof(string)) return text;
			if (type.IsEnum) return Enum.Parse(type, text);
			if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return Find(type);
			return System.Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
		}

		// touch: a tap anywhere on the screen (for the screens that wait on one), and the frame that sees it.
		public static void Touch()
		{
			EngineLoop.Touch();
			EngineLoop.RunFrame();
		}

		// type Class.field text: sets the text of an input field and fires its events.
		public static void Type(string target, string text)
		{
			int dot = target.LastIndexOf('.');
			Type type = GameType(target.Substring(0, dot));
			object obj = Find(type) ?? throw new InvalidOperationException("no " + type.Name + " in the scene");
			object field = type.GetField(target.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(obj)
				?? throw new ArgumentException("no field " + target);
			if (field is InputField input)
			{
				input.text = text;
				input.onEndEdit.Invoke(text);
			}
			else if (field is TMP_InputField tmp)
			{
				tmp.text = text;
				tmp.onEndEdit.Invoke(text);
			}
			else if (field is Text label) label.text = text;
			else throw new ArgumentException(target + " is no input field");
		}

		// show: the current menu, popup and notification and the texts they show.
		public static string Show()
		{
			StringBuilder sb = new StringBuilder();
			MenuManager menus = Find(typeof(MenuManager)) as MenuManager;
			if (menus == null) return "(no MenuManager yet)";
			Describe(sb, "menu", menus.CurrentMenu);
			Describe(sb, "header", menus.CurrentHeader);
			Describe(sb, "popup", menus.CurrentPopup);
			Describe(sb, "notification", menus.CurrentNotification);
			return sb.ToString().TrimEnd();
		}

		static void Describe(StringBuilder sb, string what, Menu menu)
		{
			if (menu == null || !menu.gameObject.activeInHierarchy) return;
			sb.AppendLine(what + ": " + menu.GetType().Name);
			foreach (Text text in menu.GetComponentsInChildren<Text>())
				if (!string.IsNullOrEmpty(text.text)) sb.AppendLine("  " + Path(text.transform, menu.transform) + " = " + text.text);
			foreach (TMP_Text text in menu.GetComponentsInChildren<TMP_Text>())
				if (!string.IsNullOrEmpty(text.text)) sb.AppendLine("  " + Path(text.transform, menu.transform) + " = " + text.text);
			foreach (InputField input in menu.GetComponentsInChildren<InputField>())
				if (!string.IsNullOrEmpty(input.text)) sb.AppendLine("  " + Path(input.transform, menu.transform) + " = " + input.text);
			foreach (TMP_InputField input in menu.GetComponentsInChildren<TMP_InputField>())
				if (!string.IsNullOrEmpty(input.text)) sb.AppendLine("  " + Path(input.transform, menu.transform) + " = " + input.text);
		}

		static string Path(Transform t, Transform root)
		{
			string path = t.name;
			for (Transform p = t.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
			return path;
		}

		// One command line; returns what it prints.
		public static string Run(string line)
		{
			string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#")) return null;
			switch (words[0])
			{
				case "frames": Frames(int.Parse(words[1])); return null;
				case "wait": Wait(); return null;
				case "touch": Touch(); return null;
				case "show": return Show();
				case "type": Type(words[1], words.Length > 2 ? words[2] : ""); return null;
				case "tap":
					// A picked value may hold spaces (tap SpecialShopItem[specialName=Storm staff].Buy): the target runs to its ']'.
					Match tap = Regex.Match(line.Trim(), @"^tap\s+(\S*\[[^\]]*\]\S*|\S+)\s*(.*)$");
					object result = Tap(tap.Groups[1].Value, tap.Groups[2].Length > 0 ? tap.Groups[2].Value.Split(' ') : new string[0]);
					return result == null ? null : "=> " + result;
				default: return "unknown command " + words[0] + " (frames N, wait, touch, tap Class.Method [args], type Class.field text, show)";
			}
		}
	}
}
