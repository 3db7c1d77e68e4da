// Stand-in for Xamarin.Essentials: Preferences kept in a file under LocalApplicationData, Email printed to the screen log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms.Headless;

namespace Xamarin.Essentials
{
	public static class Preferences
	{
		static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "preferences.xml");

		static Dictionary<string, string> Load()
		{
			if (!File.Exists(FilePath))
				return new Dictionary<string, string>();
			return XElement.Load(FilePath).Elements("pref").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
		}

		public static bool ContainsKey(string key)
		{
			return Load().ContainsKey(key);
		}

		public static string Get(string key, string defaultValue)
		{
			return Load().TryGetValue(key, out var value) ? value : defaultValue;
		}

		public static void Set(string key, string value)
		{
			var prefs = Load();
			prefs[key] = value;
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			// A null value is saved as an empty string here, whereas Xamarin.Essentials removes
			// the key when Set is given null.
			new XElement("preferences", prefs.Select(p => new XElement("pref", new XAttribute("key", p.Key), new XAttribute("value", p.Value ?? "")))).Save(FilePath);
		}
	}

	public class EmailMessage
	{
		public string Subject { get; set; }
		public string Body { get; set; }
		public List<string> To { get; set; }
	}

	public static class Email
	{
		public static Task ComposeAsync(EmailMessage message)
		{
			Driver.Print("email", string.Format("To: {0} | Subject: {1} | {2}", string.Join(", ", message.To ?? new List<string>()), message.Subject, message.Body));
			return Task.CompletedTask;
		}
	}

	public class FeatureNotSupportedException : Exception
	{
	}
}
