// Stand-in for CotcSdk.Bundle (XtraLife / Clan of the Cloud SDK): a JSON value tree (null, bool, integer,
// double, string, array, object) with JSON parse/print, loose conversions and value equality.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CotcSdk {
	public class Bundle : IEquatable<Bundle> {
		// The ⚠ names (Int, LONG, Float, ...) are aliases the game uses alongside the SDK's names.
		public enum DataType {
			None, Boolean, Integer, Double, String, Array, Object,
			Int = Integer, LONG = Integer, INTEGER = Integer,
			Float = Double, Floating = Double, DOUBLE = Double, FLOAT = Double,
		}

		/// <summary>A missing value or a JSON null; shared and read-only.</summary>
		public static readonly EmptyBundle Empty = new EmptyBundle();

		DataType type;
		bool boolValue;
		long longValue;
		double doubleValue;
		string stringValue;
		List<Bundle> array;
		Dictionary<string, Bundle> dict;

		protected Bundle(DataType t) {
			type = t;
			if (t == DataType.Array) array = new List<Bundle>();
			if (t == DataType.Object) dict = new Dictionary<string, Bundle>();
		}
		public Bundle(bool v) : this(DataType.Boolean) { boolValue = v; }
		public Bundle(int v) : this(DataType.Integer) { longValue = v; }
		public Bundle(long v) : this(DataType.Integer) { longValue = v; }
		public Bundle(double v) : this(DataType.Double) { doubleValue = v; }
		// Through the float's shortest text, so 0.1f becomes 0.1 and not 0.100000001490116.
		public Bundle(float v) : this(DataType.Double) { doubleValue = double.Parse(v.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); }
		public Bundle(string v) : this(DataType.String) { stringValue = v; }

		public static Bundle CreateObject() { return new Bundle(DataType.Object); }
		public static Bundle CreateObject(string key, Bundle value) {
			Bundle b = CreateObject();
			b[key] = value;
			return b;
		}
		public static Bundle CreateArray(params Bundle[] values) {
			Bundle b = new Bundle(DataType.Array);
			if (values != null) foreach (Bundle v in values) b.Add(v);
			return b;
		}

		public DataType Type { get { return type; } }
		public bool IsEmpty { get { return type == DataType.None; } }
		bool IsNumber { get { return type == DataType.Integer || type == DataType.Double; } }

		public Bundle this[string key] {
			get {
				Bundle v;
				return dict != null && key != null && dict.TryGetValue(key, out v) ? v : Empty;
			}
			set {
				if (dict == null) throw new InvalidOperationException("Bundle is not an object (" + type + "), cannot set key " + key);
				dict[key] = value ?? Empty;
			}
		}

		public Bundle this[int index] {
			get { return array != null && index >= 0 && index < array.Count ? array[index] : Empty; }
			set {
				if (array == null) throw new InvalidOperationException("Bundle is not an array (" + type + ")");
				if (index == array.Count) array.Add(value ?? Empty); else array[index] = value ?? Empty;
			}
		}

		public bool Has(string key) { return dict != null && key != null && dict.ContainsKey(key); }

		public void Add(Bundle value) {
			if (array == null) throw new InvalidOperationException("Bundle is not an array (" + type + ")");
			array.Add(value ?? Empty);
		}

		public bool AsBool(bool defaultValue = false) {
			switch (type) {
				case DataType.Boolean: return boolValue;
				case DataType.Integer: return longValue != 0;
				case DataType.Double: return doubleValue != 0;
				case DataType.String: bool b; return bool.TryParse(stringValue, out b) ? b : defaultValue;
				default: return defaultValue;
			}
		}
		public int AsInt(int defaultValue = 0) { return (int)AsLong(defaultValue); }
		public long AsLong(long defaultValue = 0) {
			switch (type) {
				case DataType.Integer: return longValue;
				case DataType.Double: return (long)doubleValue;
				case DataType.Boolean: return boolValue ? 1 : 0;
				case DataType.String:
					long l; double d;
					if (long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
					if (double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
					return defaultValue;
				default: return defaultValue;
			}
		}
		public float AsFloat(float defaultValue = 0) { return (float)AsDouble(defaultValue); }
		public double AsDouble(double defaultValue = 0) {
			switch (type) {
				case DataType.Integer: return longValue;
				case DataType.Double: return doubleValue;
				case DataType.Boolean: return boolValue ? 1 : 0;
				case DataType.String:
					double d;
					return double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : defaultValue;
				default: return defaultValue;
			}
		}
		/// <summary>Strings as they are, numbers and booleans as their text, arrays and objects as JSON.</summary>
		public string AsString(string defaultValue = null) {
			switch (type) {
				case DataType.None: return defaultValue;
				case DataType.String: return stringValue;
				default: return ToJson();
			}
		}
		/// <summary>The live list of an array (changes to it change the bundle); an empty list otherwise.</summary>
		public List<Bundle> AsArray() { return array ?? new List<Bundle>(); }
		/// <summary>The live dictionary of an object; an empty dictionary otherwise.</summary>
		public Dictionary<string, Bundle> AsDictionary() { return dict ?? new Dictionary<string, Bundle>(); }

		/// <summary>Deep copy.</summary>
		public Bundle Clone() {
			if (type == DataType.None) return Empty;
			Bundle c = new Bundle(type) { boolValue = boolValue, longValue = longValue, doubleValue = doubleValue, stringValue = stringValue };
			if (array != null) foreach (Bundle v in array) c.array.Add(v.Clone());
			if (dict != null) foreach (var kv in dict) c.dict[kv.Key] = kv.Value.Clone();
			return c;
		}

		// ---- conversions ----
		public static implicit operator Bundle(bool v) { return new Bundle(v); }
		public static implicit operator Bundle(int v) { return new Bundle(v); }
		public static implicit operator Bundle(long v) { return new Bundle(v); }
		public static implicit operator Bundle(float v) { return new Bundle(v); }
		public static implicit operator Bundle(double v) { return new Bundle(v); }
		public static implicit operator Bundle(string v) { return v == null ? Empty : new Bundle(v); }
		public static implicit operator bool(Bundle b) { return (object)b != null && b.AsBool(); }
		public static implicit operator int(Bundle b) { return (object)b == null ? 0 : b.AsInt(); }
		public static implicit operator long(Bundle b) { return (object)b == null ? 0 : b.AsLong(); }
		public static implicit operator float(Bundle b) { return (object)b == null ? 0 : b.AsFloat(); }
		public static implicit operator double(Bundle b) { return (object)b == null ? 0 : b.AsDouble(); }
		public static implicit operator string(Bundle b) { return (object)b == null ? null : b.AsString(); }

		// ---- equality: by value; null and JSON null / Empty are equal ----
		public static bool operator ==(Bundle b, object obj) {
			Bundle other = obj as Bundle ?? FromObject(obj);
			bool bNone = (object)b == null || b.type == DataType.None;
			bool oNone = (object)other == null || other.type == DataType.None;
			if (bNone || oNone) return bNone && oNone && (obj == null || (object)other != null);
			if (b.IsNumber && other.IsNumber)
				return b.type == DataType.Integer && other.type == DataType.Integer ? b.longValue == other.longValue : b.AsDouble() == other.AsDouble();
			if (b.type != other.type) return false;
			switch (b.type) {
				case DataType.Boolean: return b.boolValue == other.boolValue;
				case DataType.String: return b.stringValue == other.stringValue;
				default: return b.ToJson() == other.ToJson();
			}
		}
		public static bool operator !=(Bundle b, object obj) { return !(b == obj); }
		public bool Equals(Bundle other) { return this == other; }
		public override bool Equals(object obj) { return this == obj; }
		public override int GetHashCode() {
			if (type == DataType.None) return 0;
			return IsNumber ? AsDouble().GetHashCode() : ToJson().GetHashCode();
		}

		static Bundle FromObject(object o) {
			switch (o) {
				case null: return null;
				case bool v: return v;
				case int v: return v;
				case long v: return v;
				case float v: return v;
				case double v: return v;
				case string v: return v;
				default: return null;
			}
		}

		// ---- JSON ----
		static readonly JsonDocumentOptions jsonOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

		public static Bundle FromJson(string json) {
			using (JsonDocument doc = JsonDocument.Parse(json, jsonOptions)) return FromElement(doc.RootElement);
		}

		static Bundle FromElement(JsonElement e) {
			switch (e.ValueKind) {
				case JsonValueKind.True: return new Bundle(true);
				case JsonValueKind.False: return new Bundle(false);
				case JsonValueKind.String: return new Bundle(e.GetString());
				case JsonValueKind.Number:
					long l;
					return e.TryGetInt64(out l) ? new Bundle(l) : new Bundle(e.GetDouble());
				case JsonValueKind.Array:
					Bundle a = CreateArray();
					foreach (JsonElement item in e.EnumerateArray()) a.array.Add(FromElement(item));
					return a;
				case JsonValueKind.Object:
					Bundle o = CreateObject();
					foreach (JsonProperty p in e.EnumerateObject()) o.dict[p.Name] = FromElement(p.Value);
					return o;
				default: return Empty;
			}
		}

		public string ToJson() {
			StringBuilder sb = new StringBuilder();
			Write(sb);
			return sb.ToString();
		}

		void Write(StringBuilder sb) {
			switch (type) {
				case DataType.None: sb.Append("null"); break;
				case DataType.Boolean: sb.Append(boolValue ? "true" : "false"); break;
				case DataType.Integer: sb.Append(longValue.ToString(CultureInfo.InvariantCulture)); break;
				case DataType.Double:
					if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue)) { sb.Append("0.0"); break; }
					string d = doubleValue.ToString("R", CultureInfo.InvariantCulture);
					sb.Append(d);
					// Keep a double a double when it is read back ("1.0", not "1").
					if (d.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) sb.Append(".0");
					break;
				case DataType.String: WriteString(sb, stringValue); break;
				case DataType.Array:
					sb.Append('[');
					for (int i = 0; i < array.Count; i++) {
						if (i > 0) sb.Append(',');
						array[i].Write(sb);
					}
					sb.Append(']');
					break;
				case DataType.Object:
					sb.Append('{');
					bool first = true;
					foreach (var kv in dict) {
						if (!first) sb.Append(',');
						first = false;
						WriteString(sb, kv.Key);
						sb.Append(':');
						kv.Value.Write(sb);
					}
					sb.Append('}');
					break;
			}
		}

		static void WriteString(StringBuilder sb, string s) {
			sb.Append('"');
			foreach (char c in s) {
				switch (c) {
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		public override string ToString() { return ToJson(); }
	}

	/// <summary>The type of Bundle.Empty: a missing value or JSON null. Writing into it throws.</summary>
	public class EmptyBundle : Bundle {
		internal EmptyBundle() : base(DataType.None) { }
	}
}
