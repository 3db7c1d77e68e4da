// Stand-in for the BranoTor back-end server: new projects, customer and project-job pick lists, job transmission (JOB) and fitting pictures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterJobs(Dictionary<string, Action<Connection>> h)
		{
			h["RETRIEVE CUSTOMER LIST"] = c => SendPairs(c, c.State.Customers.customers.Select(x => (x.id, x.name)));
			h["RETRIEVE PROJECT JOBS"] = c =>
			{
				c.Gate("SEND PROJECT ID");
				int project = c.ReadObject<int>();
				List<(int, string)> jobs;
				lock (c.State)
					jobs = c.State.Jobs.jobs.Where(j => j.job.ProjectID == project && project != -1).Select(j => (j.job.dbID, j.job.name)).ToList();
				SendPairs(c, jobs);
			};
			h["NEW PROJECT"] = NewProject;
			h["JOB"] = TransmitJob;
			h["FITTING PICTURE"] = FittingPicture;
		}

		/// <summary>Ids, "OK", names (same order), "OK", a last message.</summary>
		static void SendPairs(Connection c, IEnumerable<(int id, string name)> pairs)
		{
			var list = pairs.ToList();
			c.SendObject(list.Select(p => p.id).ToList());
			if (c.ReadFrame() == null)
				return;
			c.SendObject(list.Select(p => p.name ?? "").ToList());
			c.Finish();
		}

		/// <summary>Creates the project (or finds it by its exact name) and answers its entry.</summary>
		static void NewProject(Connection c)
		{
			c.Identify(true);
			c.Gate("SEND NAME");
			string name = c.ReadString() ?? "";
			ProjectEntry p;
			lock (c.State)
			{
				var projects = c.State.Projects.projects;
				p = projects.FirstOrDefault(x => x.name == name);
				if (p == null)
				{
					int id = projects.Select(x => x.id).DefaultIfEmpty(0).Max() + 1;
					projects.Add(p = new ProjectEntry(id, name, "P-" + id * 100, "", "PRJ" + id * 100));
					c.State.Changed(Versioned.Projects, "projects.xml", c.State.Projects);
				}
			}
			c.SendObject(p);
			c.Finish();
		}

		/// <summary>Why a fitting can't be calculated against its preset (a numeric entry that is no number above 0), or null.</summary>
		static string FittingError(State s, Fitting f)
		{
			var setup = f.setupIndex >= 0 && f.setupIndex < s.Presets.fittings.Count ? s.Presets.fittings[f.setupIndex] : null;
			if (setup == null || setup.program != f.program)
				return "No preset for " + f.program;
			foreach (var e in setup.entries.Where(e => e.Numeric && e.map != ""))
			{
				string v = f.entry.ContainsKey(e.map) ? f.entry[e.map] : "";
				if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d <= 0)
					return e.name + " must be a number above 0, not \"" + v + "\".";
			}
			return null;
		}

		/// <summary>JOB: reads the job, reports each bad fitting (going on at CONTINUE), asks before overwriting a stored job, answers the dbID and "Job processed."; stored in State.Jobs by uid.</summary>
		static void TransmitJob(Connection c)
		{
			c.Identify(true);
			c.Gate("SEND VERSIONS");
			c.ReadString();
			c.Gate("SEND JOB");
			Job job = c.ReadObject<Job>();
			for (int i = 0; i < job.fittings.Count; i++)
			{
				string error;
				lock (c.State)
					error = FittingError(c.State, job.fittings[i]);
				if (error == null)
					continue;
				c.SendMessage("FITTING ERROR");
				c.SendMessage("Fitting #" + (i + 1) + " (" + job.fittings[i].name + "): ");
				c.SendMessage(error);
				if (c.ReadString() != "CONTINUE")
					throw new Refusal("Job transmission stopped.");
			}
			c.SendMessage("FITTINGS CHECKED");
			c.SendMessage("NOTIFICATIONS START");
			SavedJob saved;
			lock (c.State)
				saved = c.State.Jobs.jobs.FirstOrDefault(j => j.job.uid == job.uid);
			bool store = true;
			if (saved != null)
			{
				c.SendMessage("JOB FILE EXISTS");
				store = c.ReadString() == "OK";
			}
			c.SendMessage("NOTIFICATIONS END");
			if (c.ReadString() != "SEND ID")
				throw new Refusal("Expected SEND ID");
			lock (c.State)
			{
				if (store)
				{
					var jobs = c.State.Jobs.jobs;
					if (saved == null)
						jobs.Add(saved = new SavedJob { owner = c.UserName });
					job.dbID = saved.job?.dbID ?? jobs.Select(j => j.job?.dbID ?? 0).Max() + 1;
					job.transmitted = true;
					saved.job = job;
					saved.barcode ??= "JOB" + job.dbID;
					c.State.Save("jobs.xml", c.State.Jobs);
				}
			}
			c.SendObject(saved?.job.dbID ?? 0);
			c.Finish(store ? "Job processed." : "Job not overwritten.");
		}

		/// <summary>Plain stand-in for the server's fitting renderer: the same blank 1×1 PNG for each view.</summary>
		static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

		/// <summary>FITTING PICTURE: reads "ALL3D" and the fitting, then sends the top, side, end and iso pictures, each after the client's next frame.</summary>
		static void FittingPicture(Connection c)
		{
			c.Gate("SEND TYPE");
			if (c.ReadString() != "ALL3D")
				throw new Refusal("Unknown picture type");
			c.Gate("SEND FITTING");
			Fitting f = c.ReadObject<Fitting>();
			lock (c.State)
				if (f.setupIndex < 0 || f.setupIndex >= c.State.Presets.fittings.Count)
					throw new Refusal("No preset for " + f.program);
			c.Gate("OK");
			for (int view = 0; view < 4; view++)
			{
				if (c.ReadFrame() == null)
					return;
				c.SendBytes(BlankPng);
			}
			c.Finish();
		}
	}
}
