// Stand-in for I2 Localization (namespace I2.Loc): a language source loaded from its resource and filled from the
// spreadsheet CSV the game downloads, and term lookup in the current language.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace I2.Loc
{
	public enum eSpreadsheetUpdateMode { Replace, Merge }

	public class LanguageSource : MonoBehaviour
	{
		// Terms of no category are imported from the sheet of this name (or of no name) as they are.
		public const string EmptyCategory = "Default";

		public readonly List<string> mLanguages = new List<string>();
		// term -> language -> translation
		readonly Dictionary<string, Dictionary<string, string>> terms = new Dictionary<string, Dictionary<string, string>>();
		readonly object sync = new object();   // the game imports on a worker thread

		public void ClearAllData()
		{
			lock (sync)
			{
				mLanguages.Clear();
				terms.Clear();
			}
		}

		// Header row: "Key", optional "Type" and "Desc" columns, then one column per language
		// ("English" or "English [en]"). Each row: the term, then its translations. A term of a
		// named sheet becomes "<category>/<term>". Returns an error message, or "" when imported.
		public string Import_CSV(string Category, string CSVstring, eSpreadsheetUpdateMode UpdateMode = eSpreadsheetUpdateMode.Replace, char Separator = ',')
		{
			List<List<string>> rows = ReadCSV(CSVstring ?? "", Separator);
			if (rows.Count == 0 || rows[0].Count < 2 || rows[0][0].Trim() != "Key")
				return "Bad CSV header in sheet " + Category;
			lock (sync)
			{
				if (UpdateMode == eSpreadsheetUpdateMode.Replace)
				{
					mLanguages.Clear();
					terms.Clear();
				}
				List<string> header = rows[0];
				string[] columns = new string[header.Count];
				for (int c = 1; c < header.Count; c++)
				{
					string name = header[c].Trim();
					if (name == "Type" || name == "Desc" || name == "")
						continue;
					int bracket = name.IndexOf('[');
					columns[c] = bracket > 0 ? name.Substring(0, bracket).Trim() : name;
					if (!mLanguages.Contains(columns[c]))
						mLanguages.Add(columns[c]);
				}
				string prefix = string.IsNullOrEmpty(Category) || Category == EmptyCategory ? "" : Category + "/";
				for (int r = 1; r < rows.Count; r++)
				{
					List<string> row = rows[r];
					if (row[0].Trim() == "")
						continue;
					string term = prefix + row[0].Trim();
					Dictionary<string, string> translations;
					if (!terms.TryGetValue(term, out translations))
						terms[term] = translations = new Dictionary<string, string>();
					for (int c = 1; c < row.Count && c < columns.Length; c++)
						if (columns[c] != null)
							translations[columns[c]] = row[c];
				}
			}
			return "";
		}

		public bool TryGetTranslation(string term, string language, out string translation)
		{
			lock (sync)
			{
				Dictionary<string, string> translations;
				translation = null;
				if (term == null || !terms.TryGetValue(term, out translations))
					return false;
				translations.TryGetValue(language, out translation);
				return true;
			}
		}

		// Fields split by the separator; a quoted field may hold separators, line breaks and "" for ".
		static List<List<string>> ReadCSV(string text, char separator)
		{
			List<List<string>> rows = new List<List<string>>();
			List<string> row = new List<string>();
			StringBuilder field = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (quoted)
				{
					if (ch != '"')
						field.Append(ch);
					else if (i + 1 < text.Length && text[i + 1] == '"')
						field.Append(text[++i]);
					else
						quoted = false;
				}
				else if (ch == '"')
					quoted = true;
				else if (ch == separator)
				{
					row.Add(field.ToString());
					field.Clear();
				}
				else if (ch == '\n' || ch == '\r')
				{
					if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
						i++;
					row.Add(field.ToString());
					field.Clear();
					rows.Add(row);
					row = new List<string>();
				}
				else
					field.Append(ch);
			}
			if (field.Length > 0 || row.Count > 0)
			{
				row.Add(field.ToString());
				rows.Add(row);
			}
			return rows;
		}
	}

	public static class LocalizationManager
	{
		// The global source (the "I2Languages" asset in the game) is there from the start.
		public static string[] GlobalSources = { "I2Languages" };
		public static List<LanguageSource> Sources = new List<LanguageSource> { GlobalSource() };

		// Loaded as the library loads its asset: here the resource of that name, a CSV of terms of no category.
		static LanguageSource GlobalSource()
		{
			LanguageSource source = new LanguageSource();
			source.Import_CSV(LanguageSource.EmptyCategory, Resources.Load<TextAsset>(GlobalSources[0]).text);
			return source;
		}

		static string currentLanguage;

		// Defaults to the first language of the sources, else English.
		public static string CurrentLanguage
		{
			get
			{
				if (currentLanguage != null)
					return currentLanguage;
				foreach (LanguageSource source in Sources)
					if (source.mLanguages.Count > 0)
						return source.mLanguages[0];
				return "English";
			}
			set { currentLanguage = value; }
		}

		// The spreadsheet export version this plugin reads ("script_version" of the game's locales data).
		public static int GetRequiredWebServiceVersion()
		{
			return 5;
		}

		// Empty when no source knows the term.
		public static string GetTermTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true,
			bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null)
		{
			string language = overrideLanguage ?? CurrentLanguage;
			string translation;
			foreach (LanguageSource source in Sources)
				if (source.TryGetTranslation(Term, language, out translation))
					return translation;
			return string.Empty;
		}

		// Re-applies translations to Localize components; the game places none (it reads terms with
		// GetTermTranslation), so there is nothing to refresh.
		public static void LocalizeAll(bool Force = false)
		{
		}
	}
}
