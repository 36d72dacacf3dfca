// Stand-in for Unity's small engine classes: Inspector attributes, Input (no device: nothing pressed, no touches), Screen, SystemInfo,
// Caching, QualitySettings, LayerMask and their enums.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Class)] public sealed class HideInInspector : Attribute { }
	public abstract class PropertyAttribute : Attribute { }
	public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
	public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
	public sealed class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute(float height) { this.height = height; } }
	public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }

	// The components AddComponent adds first (see Serialization.Add).
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
	}

	public enum KeyCode { None = 0, Return = 13, Escape = 27, A = 97, R = 114, KeypadEnter = 271 }

	// No keyboard or mouse here: the host calls the handlers directly. A tap on the screen (EngineLoop.Touch, the
	// host's `touch`) is the left button going down during the next frame.
	public static class Input
	{
		internal static int touchFrame = -1;

		public static bool GetKey(KeyCode key) { return false; }
		public static bool GetKeyDown(KeyCode key) { return false; }
		public static bool GetMouseButtonDown(int button) { return button == 0 && EngineLoop.Frame == touchFrame; }
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		public static int touchCount { get { return 0; } }
		public static Touch GetTouch(int index) { throw new ArgumentOutOfRangeException(nameof(index)); }
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
	public struct Touch { public TouchPhase phase; }

	public static class Screen
	{
		public static int width { get { return 1080; } }
		public static int height { get { return 1920; } }
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public enum TextureFormat { RGBA32 = 4, ETC2_RGBA8 = 47 }

	public static class SystemInfo
	{
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
		public static int graphicsMemorySize { get { return 1024; } }
		public static int maxTextureSize { get { return 4096; } }
		public static bool SupportsTextureFormat(TextureFormat format) { return true; }
	}

	// Asset bundle cache: nothing is downloaded here, so there is nothing to clear.
	public static class Caching
	{
		public static int expirationDelay { get; set; } = 150 * 24 * 3600;
		public static bool ClearCache() { return true; }
	}

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
	}

	public struct LayerMask
	{
		static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
		public static int NameToLayer(string layerName) { return Array.IndexOf(layers, layerName); }
	}
}
