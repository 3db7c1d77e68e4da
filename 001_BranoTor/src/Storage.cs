using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using BranoTor.Utilities;
using Preferences = Xamarin.Essentials.Preferences;

namespace BranoTor
{
	/// <summary>
	/// Thin wrappers over Xamarin.Essentials Preferences and over files under the local application
	/// data folder.
	/// </summary>
	public static class Storage
	{
		#region Preferences

		/// <summary>
		/// Gets the value stored with the specified <paramref name="key"/>, or the specified <paramref name="defaultValue"/> if the key is not found.
		/// <para>NOTE: You must have previously set this value with <see cref="Set{T}"/></para>.
		/// </summary>
		/// <typeparam name="T">Type of the stored value.</typeparam>
		/// <param name="key">The name of the key to read the setting value for.</param>
		/// <param name="defaultValue">The default value to return in case the settings value is not found.</param>
		public static T Get<T>(string key, T defaultValue = default)
		{
			// Values are stored as strings and converted back with Convert.ChangeType. A missing
			// key or a failed conversion returns defaultValue; a stored "abc" read as int gives
			// defaultValue.
			T value = defaultValue;

			if (!Preferences.ContainsKey(key))
				return value;

			string s = Preferences.Get(key, defaultValue!=null ? defaultValue.ToString() : default);
			try
			{
				value = (T)Convert.ChangeType(s, typeof(T));
			}
			catch
			{
				// Error getting the value. Maybe the setting does not exist anymore (deleted between app versions). Handled silently...
			}
			return value;
		}


		/// <summary>
		/// Sets a value for the specified <paramref name="key"/>.
		/// </summary>
		/// <typeparam name="T">Type of the value to store.</typeparam>
		/// <param name="key">The name of the key to store the setting value under.</param>
		/// <param name="value">The value of the setting to store within the settings collection.</param>
		public static void Set<T>(string key, object value)
		{
			// Stores value.ToString(), so value must not be null. It must also convert back
			// through Convert.ChangeType for Get to read it.
			Preferences.Set(key, value.ToString());
		}

		#endregion

        #region Files and Folders Storage

        /// <summary>
        /// Every relative path in this class is resolved against this folder.
        /// </summary>
        static string Root()
		{
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		}

		public static void DeleteFile(string path)
		{
			File.Delete(Path.Combine(Root(), path));	
		}

		public static bool FileExists(string name)
		{
            return File.Exists(Path.Combine(Root(), name));	
		}

		public static IList<string> GetAllFilesInDir(string name)
		{
		    return Directory.GetFiles(Path.Combine(Root(), name));
		}

        public static string GetDirPath(string name)
		{
            return Path.Combine(Root(), name);
		}

	    public static Stream GetFileReadStream(string file)
	    {
	        return File.OpenRead(Path.Combine(Root(), file));
	    }

		/// <summary>
		/// Only deserialization errors are reported and turned into default(T). A missing file
		/// throws from GetFileReadStream before the try.
		/// </summary>
		public static async Task<T> DeSerializeFile<T>(string file)
		{
			using (Stream s = GetFileReadStream(file))
			{
				try
				{
					return (T)Globals.GetXmlSerializer(typeof(T)).Deserialize(s);
				}
				catch (Exception e)
				{
					await ValnebexErrorHandling.HandleErrorAsync(e, false);
					return default(T);
				}
			}
		}

		/// <summary>
		/// A folder already under Root() is used as given; any other folder is taken as relative to
		/// Root(). The folder is created if missing, and File.WriteAllText replaces any existing
		/// file.
		/// </summary>
		public static void SerializeToFile(string file, string folder, object toSerialize, bool overwrite = false)
		{
			string storagePath;

			if (!folder.StartsWith(Root()))
			{
                Directory.CreateDirectory(Path.Combine(Root(), folder));

				storagePath = Path.Combine(Root(), folder, file);
			}
			else
			{
				Directory.CreateDirectory(folder);

				storagePath = Path.Combine(folder, file);
			}


			using (var sw = new Utf8StringWriter())
			{
				var ser = Globals.GetXmlSerializer(toSerialize.GetType());
				ser.Serialize(sw, toSerialize);
				File.WriteAllText(storagePath, sw.ToString());
			}
		}

	    public static async Task SerializeToFile(string file, object toSerialize, bool overwrite = false)
		{
			if (toSerialize is Task)
				throw new NotImplementedException("Can't serialize a task");

			if (toSerialize == null)
				throw new NotImplementedException("Cannot serialize a null object. If you mean to delete, delete the file directly.");

			// "data/a.xml" goes to folder "data" as file "a.xml". "a/b/c.xml" splits into three
			// parts and is rejected.
			if (file.Contains("/"))
			{
				string[] splitUrl = file.Split('/');

				if (splitUrl.Length > 2)
					throw new NotImplementedException("Files deeper than two levels is not supported");

				SerializeToFile(splitUrl[1], splitUrl[0], toSerialize, overwrite);
			}
			else
				SerializeToFile(file,Root(), toSerialize, overwrite);
		}

		#endregion Files
	}
}
