// Stand-in for the BranoTor back-end server: the commands of start-up, configuration and the reference lists, one handler each.
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Lists;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	/// <summary>One handler per command string; each runs the whole exchange after the command frame.</summary>
	public static partial class Commands
	{
		public static void Register(BackEnd backEnd)
		{
			var h = backEnd.Handlers;
			h["ANDROID BUILD"] = AndroidBuild;
			h["SETTINGS LIST"] = c => { c.SendObject(c.State.Settings); c.Finish(); };
			h["PERMISSIONS LIST"] = Permissions;
			// The client reads the presets as a message and parses its text: the same bytes as an object frame.
			h["UPDATE REQUEST"] = c => { c.SendObject(c.State.Presets); c.Finish(); };
			h["VOICE TRANSLATIONS"] = Voice;
			h["SYNC VERSIONS"] = SyncVersions;
			h["PERSONNEL LIST"] = c => SendList(c, s => Personnel(s, c.Account));
			h["PROJECT LIST"] = c => SendList(c, s => new ProjectList { version = s.Version(Versioned.Projects), projects = s.Projects.projects });
			h["JOB ACC LIST"] = JobAccessories;
			h["TASK LIST"] = c => SendList(c, s => new TaskList { version = s.Version(Versioned.Tasks), tasks = s.Tasks.tasks });
			h["LOCATION LIST"] = c => SendList(c, Locations);
			h["ASSET LIST"] = c => SendList(c, s => new AssetList { version = s.Version(Versioned.Assets),
				assetTypes = s.Assets.assetTypes, assets = s.Assets.assets });
			h["USER LIST"] = c => SendList(c, s => new UserList { version = s.Version(Versioned.Users),
				users = s.Accounts.accounts.Select(a => new UserEntry { id = a.id, user = a.user, personnelID = a.personnelID }).ToList() });
			h["STATUS LIST"] = c => { c.SendMessage("OK"); c.SendObject(c.State.Statuses); c.Finish(); };
			h["RETRIEVING SAVED JOBS"] = SavedJobs;
			RegisterJobs(h);
			RegisterItems(h);
			RegisterTime(h);
			RegisterSchedule(h);
			RegisterNotes(h);
			RegisterInventory(h);
		}

		// Each group of commands registers itself from its own file (Commands.<Group>.cs).
		static partial void RegisterJobs(Dictionary<string, Action<Connection>> h);
		static partial void RegisterItems(Dictionary<string, Action<Connection>> h);
		static partial void RegisterTime(Dictionary<string, Action<Connection>> h);
		static partial void RegisterSchedule(Dictionary<string, Action<Connection>> h);
		static partial void RegisterNotes(Dictionary<string, Action<Connection>> h);
		static partial void RegisterInventory(Dictionary<string, Action<Connection>> h);

		/// <summary>The plain list exchange: gate "OK", the list built from the state, close.</summary>
		static void SendList(Connection c, Func<State, object> build)
		{
			c.Gate("OK");
			string xml;
			lock (c.State)
				xml = Xml.Write(build(c.State));
			c.SendMessage(xml);
			c.Finish();
		}

		/// <summary>The login check of Settings and the version query: the code, then the client's "OK" (sent only on success by Settings).</summary>
		static void AndroidBuild(Connection c)
		{
			c.SendObject(c.LoginCode);
			c.Finish();
		}

		static void Permissions(Connection c)
		{
			c.Gate("SEND USER");
			Account account = c.State.FindAccount(c.ReadString()) ?? c.Account;
			c.SendObject(account.permissions);
			c.Finish();
		}

		static void Voice(Connection c)
		{
			c.SendMessage("VOICE TRANSLATIONS");
			if (c.ReadString() != "CONTINUE")
				throw new Refusal("Expected CONTINUE");
			c.Gate("OK");
			c.SendObject(c.State.Voice);
			c.Finish();
		}

		/// <summary>The client sends a mask of lists and, for each bit in order, its version; the reply is the mask of those that differ.</summary>
		static void SyncVersions(Connection c)
		{
			c.Gate("SEND MASK");
			int mask = c.ReadObject<int>();
			c.Gate("SEND VERSIONS");
			string[] sent = (c.ReadString() ?? "").Split('|');
			int stale = 0, next = 0;
			foreach (Versioned list in Enum.GetValues(typeof(Versioned)))
			{
				int bit = 1 << (int)list;
				if ((mask & bit) == 0)
					continue;
				if (next >= sent.Length || !int.TryParse(sent[next++], out int version) || version != c.State.Version(list))
					stale |= bit;
			}
			c.SendObject(stale);
			c.Finish();
		}

		/// <summary>Personnel with isLoggedUser set on the person of the frame's login.</summary>
		static object Personnel(State s, Account me)
		{
			return new PersonnelList { version = s.Version(Versioned.Personnel), personnel = s.Personnel.personnel.Select(p => new PersonnelEntry
				{ id = p.id, name = p.name, simpleName = p.simpleName, startTime = p.startTime, endTime = p.endTime, isLoggedUser = p.id == me.personnelID }).ToList() };
		}

		/// <summary>Bins with childCount counted from the tree.</summary>
		static object Locations(State s)
		{
			var bins = s.Locations.bins;
			return new LocationList { version = s.Version(Versioned.Locations), bins = bins.Select(b => new BinEntry(b.id, b.parentID, b.description,
				b.longDescription ?? b.description ?? "", b.mobile, b.barcode, bins.Count(x => x.parentID == b.id))).ToList() };
		}

		static void JobAccessories(Connection c)
		{
			c.Identify(false);
			c.Gate("OK");
			string accs, units;
			lock (c.State)
			{
				State s = c.State;
				accs = Xml.Write(new JobAccessoryList { version = s.Version(Versioned.PurchasableItems), dbLinked = s.Accessories.dbLinked,
					jobAccs = s.Accessories.jobAccs });
				units = Xml.Write(new AccUnitList { version = s.Version(Versioned.ItemUnits), accUnits = s.Units.accUnits });
			}
			c.SendMessage(accs);
			if (c.ReadFrame() == null)
				return;
			c.SendMessage(units);
			c.Finish();
		}

		/// <summary>The jobs this login transmitted.</summary>
		static void SavedJobs(Connection c)
		{
			List<Job> jobs;
			lock (c.State)
				jobs = c.State.Jobs.jobs.Where(j => j.owner == c.UserName).Select(j => j.job).ToList();
			if (SendJobs(c, jobs))
				c.ReadFrame();
		}

		/// <summary>A count, then per job "JOB" / "SEND JOB" / the job / "OK", then "DONE"; false when the client left.</summary>
		static bool SendJobs(Connection c, List<Job> jobs)
		{
			c.SendObject(jobs.Count);
			if (c.ReadFrame() == null)
				return false;
			foreach (Job job in jobs)
			{
				c.SendMessage("JOB");
				if (c.ReadFrame() == null)
					return false;
				c.SendObject(job);
				if (c.ReadFrame() == null)
					return false;
			}
			c.SendMessage("DONE");
			return true;
		}
	}
}
