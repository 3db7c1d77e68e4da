// Stand-in for the BranoTor back-end server: time and material (TIME MATERIAL, START TIME MATERIAL, BETWEEN JOBS TIMER).
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterTime(Dictionary<string, Action<Connection>> h)
		{
			h["TIME MATERIAL"] = c =>
			{
				c.Identify(false);
				c.Gate("SEND PACKAGE");
				var p = c.ReadObject<TimeMaterialPackage>();
				lock (c.State)
					Receive(c, p);
				c.SendMessage("OK");
			};
			h["START TIME MATERIAL"] = StartTime;
			h["BETWEEN JOBS TIMER"] = c =>
			{
				c.Gate("SEND STOP OR START");
				string what = c.ReadString();
				if (what != "START" && what != "STOP")
					throw new Refusal("Expected START or STOP");
				lock (c.State)
				{
					var timers = c.State.Time.betweenJobs;
					StopBetweenJobs(c);
					if (what == "START")
						timers.Add(new TimeEntry { user = c.UserName, at = DateTime.Now });
					c.State.Save("time.xml", c.State.Time);
				}
				c.SendMessage("OK");
			};
		}

		/// <summary>Stores a finished package (a re-send with the same people, first task start and project replaces the earlier copy) and closes the login's clock-in.</summary>
		static void Receive(Connection c, TimeMaterialPackage p)
		{
			var log = c.State.Time;
			DateTime first = p.tasks.FirstOrDefault()?.taskStart ?? default;
			log.packages.RemoveAll(e => e.package.projectID == p.projectID && (e.package.tasks.FirstOrDefault()?.taskStart ?? default) == first
				&& e.package.personnel.SequenceEqual(p.personnel));
			log.packages.Add(new TimeEntry { user = c.UserName, at = DateTime.Now, package = p });
			log.clockIns.RemoveAll(e => e.user == c.UserName);
			c.State.Save("time.xml", log);
		}

		static void StopBetweenJobs(Connection c)
		{
			foreach (var t in c.State.Time.betweenJobs.Where(t => t.user == c.UserName && t.end == default))
				t.end = DateTime.Now;
		}

		/// <summary>START TIME MATERIAL: stores the previous package and answers its shift start (a new shift after the last of one); the current one becomes the login's open clock-in.</summary>
		static void StartTime(Connection c)
		{
			c.Gate("SEND HAVE PREVIOUS");
			if (c.ReadObject<bool>())
			{
				c.Gate("SEND PREVIOUS");
				var previous = c.ReadObject<TimeMaterialPackage>();
				lock (c.State)
					Receive(c, previous);
				c.SendObject(previous.lastOfShift || previous.startOfShift == default ? DateTime.Now : previous.startOfShift);
				if (c.ReadFrame() == null)
					return;
			}
			c.Gate("SEND HAVE CURRENT");
			if (c.ReadObject<bool>())
			{
				c.Gate("SEND CURRENT");
				var current = c.ReadObject<TimeMaterialPackage>();
				lock (c.State)
				{
					StopBetweenJobs(c);
					c.State.Time.clockIns.RemoveAll(e => e.user == c.UserName);
					c.State.Time.clockIns.Add(new TimeEntry { user = c.UserName, at = DateTime.Now, package = current });
					c.State.Save("time.xml", c.State.Time);
				}
			}
			c.SendMessage("OK");
		}
	}
}
