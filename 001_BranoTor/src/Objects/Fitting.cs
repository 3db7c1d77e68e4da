/*
 * Holds one fitting as a dictionary of entry values tied to a FittingSetup, which is located by
 * its index in the shared presets list and looked up again on each getSetup call. Callers pick a
 * setup through a FittingAsync overload: setSetup finds the index and copies program, name and
 * library, then entries are filled with each setup entry's default, optionally overwritten by a
 * previous fitting's values. getRequiredEntriesFilled reconciles the dictionary with the setup
 * before checking it, and the Get methods build display text from entry values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BranoTor.Extensions;
using BranoTor.Utilities;

namespace BranoTor.Objects
{
	[XmlRoot("fitting")]
	public class Fitting
	{
		const long serialVersionUID = -2228954957165581274L;

		[XmlAttribute("dbID")]
		public int masterID = 0;
		[XmlAttribute("program")]
		public string program;
		[XmlAttribute("name")]
		public string name;
		[XmlAttribute("library")]
		public string library;
		[XmlAttribute("fittingImage")]
		public string fittingImage;
		[XmlAttribute("fittingImageFolder")]
		public string fittingImageFolder;

		[XmlAttribute("setup")]
        public int setupIndex = -1;

		[XmlElement("entries")]
        public StringDictionary entry = new StringDictionary();

		/// <summary>
		/// Sets the index directly instead of matching a setup, so program, name and library keep
		/// their current values.
		/// </summary>
		public async Task FittingAsync(int si)
		{
			setupIndex = si;
			await InitEntries();
		}

        public async Task<bool> FittingAsync(FittingSetup fs)
        {
            await setSetup(fs);
            return await InitEntries();
		}

        [XmlAttribute("Code")]
        public string Code = "";
        
        /// <summary>
        /// Adds each non-empty map key with its default; TryAdd leaves values already present
        /// untouched. Returns true even when no setup is found, and false only after an exception
        /// has been passed to the error handler.
        /// </summary>
        async Task<bool> InitEntries()
        {
			try
			{
				FittingSetup fs = await getSetup();
				if (fs != null && fs.entries != null)
				{
					Code = fs.fittingCode;
					foreach (var fse in fs.entries)
					{
						if (!fse.map.Equals(""))
						{
							entry.TryAdd(fse.map, fse.defaultValue);
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				ValnebexErrorHandling.HandleError(ex, false);
				return false;
			}
        }

        public async Task FittingAsync(FittingSetup fs, Fitting prev)
        {
			await setSetup(fs);
            if(prev != null)
            {
				await InitEntriesWithPreviousFitting(prev);
            }
            else
            {
				await InitEntries();
            }
        }

        /// <summary>
        /// Code is not updated on this path, unlike InitEntries.
        /// </summary>
        async Task InitEntriesWithPreviousFitting(Fitting prev)
        {
			var fs = await getSetup();
			if (fs.entries != null)
			{
				foreach (var fse in fs.entries)
				{
					if (!fse.map.Equals(""))
					{
						entry.TryAdd(fse.map, fse.defaultValue);
					}
				}
				foreach (var fse in fs.entries)
				{
					// Only visible bracketed keys that prev also holds are carried over, except
					// [Quantity] and keys containing Conn; e.g. a visible [Metal] takes prev's
					// value while [Quantity] keeps this setup's default.
					if (fse.visible && fse.map.StartsWith("[") && !fse.map.Equals("[Quantity]") && prev.entry.ContainsKey(fse.map) && !fse.map.Contains("Conn"))
					{
						entry[fse.map] = prev.entry[fse.map];
					}
				}
			}
        }

		/// <summary>
		/// Resolves the same setup again so program, name and library are filled; masterID and Code
		/// are not set on the copy.
		/// </summary>
		public async Task<Fitting> Clone()
		{
			Fitting f = new Fitting
			{
				setupIndex = setupIndex
			};
			await f.setSetup(await getSetup());
			f.entry = entry.Clone();
            return f;
		}

		public async Task<FittingSetup> getSetup()
		{
			// Returns null only when no setup is selected and the ShowDebug setting is on.
			if(setupIndex == -1 && Storage.Get<bool>("ShowDebug")) {
				return null;
			}
			var presets = await Globals.getPresets();
			return presets.fittings[setupIndex];
		}

		/// <summary>
		/// Matches by FittingSetup.Equals, so an equal copy is found and the first match wins; with
		/// no match, setupIndex becomes -1 and the other fields keep their old values.
		/// </summary>
		public async Task setSetup(FittingSetup fs)
		{
            var presets = await Globals.getPresets();
			var setups = presets.fittings;
			for (int i = 0; i < setups.Count; i++)
			{
				var setup = setups[i];
				if (fs.Equals(setup))
				{
					setupIndex = i;
					program = setup.program;
					name = setup.name;
					library = (await Globals.getPresets()).getLibraryName(setup.library);
					return;
				}
			}
			setupIndex = -1;
		}

		/// <summary>
		/// A missing or non-integer [Quantity] counts as 1: "3" gives 3, "2.5" gives 1.
		/// </summary>
		public int GetQuantity()
		{
			try
			{
				return int.Parse(entry.Entry["[Quantity]"]);
			}
			catch (Exception)
			{
				return 1;
			}
		}

		public string TryGetValue(string key)
		{
			try
			{
				return entry.Entry[key];
			}
			catch (Exception)
			{
				return "";
			}
		}

		public string GetItemID()
		{
			return TryGetValue("[Item ID]");
		}

		/// <summary>
		/// Puts a non-empty item ID on its own line above the setup name.
		/// </summary>
		public string GetName()
		{
			string sOut = "";
			if(CheckKeyHasValue("[Item ID]")) {
				sOut = TryGetValue("[Item ID]") + "\n";
			}
			sOut += name;
			return sOut;
        }

		/// <summary>
		/// End3 takes precedence over Length, and Length over Span, so at most one of them appears;
		/// End2 and later lines always start with a newline. E.g. [Metal]=24, E1D1=10, E1D2=8 gives
		/// "Gauge: 24\nEnd1: 10 x 8".
		/// </summary>
		public string GetDescription()
		{
			string sOut = "";
			if(CheckKeyHasValue("[Metal]")) {
				sOut += "Gauge: " + TryGetValue("[Metal]");
			}
			if (CheckKeyHasValue("E1D1"))
			{
				if (!string.IsNullOrEmpty(sOut))
				{
					sOut += "\n";
				}
                sOut += "End1: " + TryGetValue("E1D1");
				if(CheckKeyHasValue("E1D2")) {
					sOut += " x " + TryGetValue("E1D2");
				}
			}
			if(CheckKeyHasValue("E2D1")) {
				sOut += "\nEnd2: " + TryGetValue("E2D1");
				if(CheckKeyHasValue("E2D2")) {
					sOut += " x " + TryGetValue("E2D2");
				}
			}
			if(CheckKeyHasValue("E3D1")) {
				sOut += "\nEnd3: " + TryGetValue("E3D1");
				if(CheckKeyHasValue("E3D2")) {
					sOut += " x " + TryGetValue("E3D2");
				}
			}else if(CheckKeyHasValue("Length")) {
				sOut += "\nLength: " + TryGetValue("Length");			
			}else if(CheckKeyHasValue("Span")) {
				sOut += "\nSpan (Angle): " + TryGetValue("Span");
			}
			if(CheckKeyHasValue("[Liner]")) {
				sOut += "\nLiner: " + TryGetValue("[Liner]");
			}
			return sOut;
		}

		bool CheckKeyHasValue(string key)
		{
			return entry.ContainsKey(key) && entry[key].Length > 0;	
		}

		/// <summary>
		/// Drops keys the setup lacks, adds missing ones with their default or "", and returns
		/// false at the first entry whose trimmed value and default are both "?"; that early return
		/// leaves later missing keys unadded.
		/// </summary>
		public async Task<bool> getRequiredEntriesFilled()
		{
            FittingSetup fs = await getSetup();
			if (fs == null || fs.entries == null)
			{
				return true;
			}
			//Remove old values
			foreach(var fse in entry.Entry.ToList())
			{
				if(fs.entries.FirstOrDefault(x => x.map.Equals(fse.Key)) == null)
				{
					entry.Entry.Remove(fse.Key);
				}
			}
			//Add new values
			for (int i = 0; i < fs.entries.Count; i++)
			{
                if(!entry.ContainsKey(fs.entries[i].map))
                {
					entry.Add(fs.entries[i].map, fs.entries[i].defaultValue != null ? fs.entries[i].defaultValue : "");
                }
                if(!fs.entries[i].map.Equals("") && entry[fs.entries[i].map].Trim(true).Equals("?") && "?".Equals(fs.entries[i].defaultValue))
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object o)
		{
			if(o == null)
			{
				return false;
			}
			if(o == this)
			{
				return true;
			}
			if(!(o is Fitting))
			{
				return false;
			}
			Fitting f = (Fitting)o;
			return masterID == f.masterID && setupIndex == f.setupIndex && program.Equals(f.program) && 
				name.Equals(f.name) && library.Equals(f.library) && entry.Equals(f.entry);
		}

		public override int GetHashCode()
		{
			// Hashes the same six fields Equals compares, seeded with 23.
			return HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(23, masterID), setupIndex), program), name), library), entry);
		}
	}
}
