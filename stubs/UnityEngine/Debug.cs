// Stand-in for Unity's UnityEngine.Debug (one line to stdout; "[W] " / "[E] " for warnings/errors) and StackTraceUtility.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		/// <summary>
		/// Fixed false; Unity gives true in the Editor and in development builds.
		/// </summary>
		public static bool isDebugBuild { get { return false; } }

		static void Write(string prefix, object message)
		{
			lock (typeof(Debug)) Console.WriteLine(prefix + (message == null ? "Null" : message.ToString()).Replace("\r", "").Replace("\n", " | "));
		}

		public static void Log(object message) { Write("", message); }
		public static void Log(object message, Object context) { Write("", message); }
		public static void LogWarning(object message) { Write("[W] ", message); }
		public static void LogWarning(object message, Object context) { Write("[W] ", message); }
		public static void LogError(object message) { Write("[E] ", message); }
		public static void LogError(object message, Object context) { Write("[E] ", message); }
		public static void LogException(Exception exception) { Write("[E] ", exception); }
		public static void LogException(Exception exception, Object context) { Write("[E] ", exception); }
	}

	public static class StackTraceUtility
	{
		public static string ExtractStackTrace() { return new System.Diagnostics.StackTrace(1, true).ToString(); }
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) { }
	}
}
