using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Forms;
using BranoTor.Helpers;
using BranoTor.Utilities;

namespace BranoTor.Extensions
{
	public static class ValnebexExtensions
	{
		// Runs a server task to its end and hands back the result.
		public static async Task<T> ExecuteNow<T>(Task<T> task)
		{
			return await task;
		}

		// Parses an enum member name (any case); unknown text gives default(T).
		public static T GetEnum<T>(this string s) where T : struct
		{
			return Enum.TryParse(s, true, out T value) ? value : default(T);
		}

		// Deep copy through an XML round-trip.
		public static T Clone<T>(this T source)
		{
			if (source == null)
				return default(T);
			XmlSerializer ser = Globals.GetXmlSerializer(typeof(T));
			using (var w = new StringWriter())
			{
				ser.Serialize(w, source);
				using (var r = new StringReader(w.ToString()))
					return (T)ser.Deserialize(r);
			}
		}

		public static TextReader GetReader(this string s)
		{
			return new StringReader(s ?? "");
		}

		public static int Index(this Enum e)
		{
			return Convert.ToInt32(e);
		}

		public static string Name(this Enum e)
		{
			return e.ToString();
		}

		// "JobTransmitted" -> "Job Transmitted"
		public static string StructureString(this string s)
		{
			return s == null ? "" : Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])", " ");
		}

		// Trim that turns null into "" when nullAsEmpty is set.
		public static string Trim(this string s, bool nullAsEmpty)
		{
			return s == null ? (nullAsEmpty ? "" : null) : s.Trim();
		}

		public static bool Contains(this string s, string value, bool ignoreCase)
		{
			return s != null && value != null && s.IndexOf(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
		}

		// Adds the pair; an existing key is replaced only when overwrite is set.
		public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue value, bool overwrite = false)
		{
			if (d.ContainsKey(key))
			{
				if (!overwrite)
					return false;
				d[key] = value;
				return true;
			}
			d.Add(key, value);
			return true;
		}

		// Shows the placeholder while there is no text.
		public static void SetInputText(this Button b, string text, string placeholder = "Select...")
		{
			b.Text = string.IsNullOrEmpty(text) ? placeholder : text;
		}

		// The entered text, or "" while the placeholder is shown.
		public static string GetInputText(this Button b, string placeholder = "Select...")
		{
			return b.Text == null || b.Text == placeholder ? "" : b.Text;
		}

		public static void SetRequired(this Label l)
		{
			l.Text += " *";
		}

		public static INavigation GetCurrentNavigation(this Element e)
		{
			return ValnebexHelpers.GetParentContentPage(e)?.Navigation ?? Application.Current.MainPage.Navigation;
		}
	}
}

namespace BranoTor
{
	// In namespace BranoTor so that every page sees them without importing BranoTor.Extensions.
	public static class ExceptionExtensions
	{
		public static void HandleError(this Exception ex, bool forceShow = false)
		{
			ValnebexErrorHandling.HandleError(ex, forceShow);
		}

		public static Task<bool> HandleErrorAsync(this Exception ex, bool forceShow = false)
		{
			return ValnebexErrorHandling.HandleErrorAsync(ex, forceShow);
		}
	}
}
