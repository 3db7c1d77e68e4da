// Stand-in for the BranoTor back-end server: everything it knows, read from the data folder's XML files and written back when it changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Lists;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	/// <summary>The lists the client keeps versions of, in the order of SYNC VERSIONS (mask bit = 1 &lt;&lt; index).</summary>
	public enum Versioned { PurchasableItems, ItemUnits, Personnel, Projects, Tasks, Notes, Locations, Assets, Users }

	/// <summary>A login: the app's user entry plus what only the server knows.</summary>
	public class Account : UserEntry
	{
		[XmlAttribute]
		public string password = "";
		[XmlElement("permissions")]
		public PermissionsList permissions = new PermissionsList();

		/// <summary>Whether the login may use a module ("ViCall", "ViBar", "ViSchedule"; anything else is open to all).</summary>
		public bool Allows(string module)
		{
			var p = new PermissionsList { Admin = permissions.Admin, ViCall = permissions.ViCall, ViBar = permissions.ViBar,
				ViSchedule = permissions.ViSchedule, RemoteEntryOnly = permissions.RemoteEntryOnly };
			p.Verify();
			switch (module)
			{
				case "ViCall": return p.ViCall || p.RemoteEntryOnly;
				case "ViBar": return p.ViBar;
				case "ViSchedule": return p.ViSchedule;
				default: return true;
			}
		}
	}

	[XmlRoot("Accounts")]
	public class AccountList
	{
		[XmlElement("account")]
		public List<Account> accounts = new List<Account>();
	}

	/// <summary>An id and a name (customers, note category groups).</summary>
	public class Named
	{
		[XmlAttribute]
		public int id;
		[XmlAttribute]
		public string name = "";
	}

	public class NoteCategory : Named
	{
		[XmlAttribute]
		public int groupID;
	}

	[XmlRoot("Customers")]
	public class CustomerList
	{
		[XmlElement("customer")]
		public List<Named> customers = new List<Named>();
	}

	[XmlRoot("NoteCategories")]
	public class NoteCategoryList
	{
		[XmlElement("group")]
		public List<Named> groups = new List<Named>();
		[XmlElement("category")]
		public List<NoteCategory> categories = new List<NoteCategory>();
	}

	/// <summary>A transmitted job and the login that sent it.</summary>
	public class SavedJob
	{
		[XmlAttribute]
		public string owner;
		/// <summary>The job's barcode (its fabricated pieces are "{barcode}/{n}").</summary>
		[XmlAttribute]
		public string barcode;
		[XmlElement("job")]
		public Job job;
	}

	[XmlRoot("SavedJobs")]
	public class SavedJobList
	{
		[XmlElement("saved")]
		public List<SavedJob> jobs = new List<SavedJob>();
	}

	/// <summary>
	/// The server's data. Each member is one file of the data folder, in the app's own classes where the app has one.
	/// Lock the instance while reading or changing it; call Save (or Changed for a versioned list) after a change.
	/// </summary>
	public partial class State
	{
		public readonly string Folder;
		public SettingsList Settings;
		public AccountList Accounts;
		public PersonnelList Personnel;
		public CustomerList Customers;
		public ProjectList Projects;
		public LocationList Locations;
		public JobAccessoryList Accessories;
		public AccUnitList Units;
		public TaskList Tasks;
		public AssetList Assets;
		public StatusList Statuses;
		public FittingsSetup Presets;
		public VoiceTranslations Voice;
		public NoteCategoryList Categories;
		public SavedJobList Jobs;
		/// <summary>One counter per Versioned list, starting at 1.</summary>
		public List<int> Versions;

		public State(string folder)
		{
			Folder = Path.GetFullPath(folder);
			Settings = Load("settings.xml", new SettingsList());
			Accounts = Load("accounts.xml", new AccountList());
			Personnel = Load("personnel.xml", new PersonnelList());
			Customers = Load("customers.xml", new CustomerList());
			Projects = Load("projects.xml", new ProjectList());
			Locations = Load("locations.xml", new LocationList());
			Accessories = Load("accessories.xml", new JobAccessoryList());
			Units = Load("units.xml", new AccUnitList());
			Tasks = Load("tasks.xml", new TaskList());
			Assets = Load("assets.xml", new AssetList());
			Statuses = Load("statuses.xml", new StatusList { assets = ValnebexStatusLists.assets.ToList(),
				accessories = ValnebexStatusLists.accessories.ToList(), fabricated = ValnebexStatusLists.fabricatedItems.ToList() });
			Presets = Load("presets.xml", new FittingsSetup { libraries = new List<LibrarySetup>(), fittings = new List<FittingSetup>(),
				pressureClasses = new List<string>(), defaultPressure = "" });
			Voice = Load("voice.xml", new VoiceTranslations { translations = new List<VoiceTranslation>() });
			Categories = Load("categories.xml", new NoteCategoryList());
			Jobs = Load("jobs.xml", new SavedJobList());
			Versions = Load("versions.xml", new List<int>());
			while (Versions.Count < Enum.GetValues(typeof(Versioned)).Length)
				Versions.Add(1);
		}

		T Load<T>(string file, T fallback)
		{
			string path = Path.Combine(Folder, file);
			return File.Exists(path) ? Xml.Parse<T>(File.ReadAllText(path)) : fallback;
		}

		/// <summary>Writes one member back to its file.</summary>
		public void Save(string file, object data)
		{
			lock (this)
			{
				Directory.CreateDirectory(Folder);
				string path = Path.Combine(Folder, file);
				File.WriteAllText(path + ".tmp", Xml.Write(data));
				File.Move(path + ".tmp", path, true);
			}
		}

		/// <summary>A versioned list changed: bump its version and save it and the versions.</summary>
		public void Changed(Versioned list, string file, object data)
		{
			lock (this)
			{
				Versions[(int)list]++;
				Save(file, data);
				Save("versions.xml", Versions);
			}
		}

		public int Version(Versioned list)
		{
			lock (this)
				return Versions[(int)list];
		}

		public Account FindAccount(string user)
		{
			lock (this)
				return Accounts.accounts.FirstOrDefault(a => a.user == user);
		}
	}
}
