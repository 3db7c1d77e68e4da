// Stand-in for the BranoTor back-end server: the schedule commands (SEARCH SCHEDULE, SAVE SCHEDULE).
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Lists;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterSchedule(Dictionary<string, Action<Connection>> h)
		{
			h["SEARCH SCHEDULE"] = SearchSchedule;
			h["SAVE SCHEDULE"] = SaveSchedule;
		}

		/// <summary>The people's cards starting before maxDate's end (approved ones only when full), an entry for each person asked for.</summary>
		static void SearchSchedule(Connection c)
		{
			c.Identify(true);
			c.Gate("SEND PERSONNEL");
			var ids = c.ReadObject<List<int>>();
			c.Gate("SEND MAXDATE");
			var max = c.ReadObject<DateTime>().Date.AddDays(1);
			c.Gate("SEND FULL");
			bool full = c.ReadObject<bool>();
			var reply = new ScheduleItemList();
			lock (c.State)
				foreach (int id in ids.Distinct())
					reply.items.Add(new ScheduleItemListEntry { personnelID = id, items = (c.State.Schedule.items.FirstOrDefault(e => e.personnelID == id)?.items ?? new List<ScheduleItem>())
						.Where(i => !i.deleted && i.start < max && (full || !i.Approved)).OrderBy(i => i.start).ToList() });
			c.SendObject(reply);
			c.Finish();
		}

		/// <summary>Each "ITEM": upsert by id (a new id for -1; a deleted card is kept marked); the stored copy goes back clean, with the first overlap among the person's other cards as its conflict.</summary>
		static void SaveSchedule(Connection c)
		{
			c.Identify(true);
			c.Gate("SEND SCHEDULE");
			string next;
			while ((next = c.ReadString()) == "ITEM")
			{
				c.Gate("OK");
				var si = c.ReadObject<ScheduleItem>();
				lock (c.State)
				{
					var all = c.State.Schedule.items;
					foreach (var e in all)
						e.items.RemoveAll(i => i.id == si.id && si.id > 0);
					if (si.id <= 0)
						si.id = all.SelectMany(e => e.items).Select(i => i.id).DefaultIfEmpty(0).Max() + 1;
					si.dirty = false;
					si.hours = (float)(si.end - si.start).TotalHours;
					var mine = all.FirstOrDefault(e => e.personnelID == si.personnelID);
					if (mine == null)
						all.Add(mine = new ScheduleItemListEntry { personnelID = si.personnelID });
					var other = si.deleted ? null : mine.items.FirstOrDefault(i => !i.deleted && i.start < si.end && si.start < i.end);
					si.conflictMsg = other == null ? "" : $"Overlaps card {other.id}";
					si.conflictStart = other?.start ?? default;
					si.conflictEnd = other?.end ?? default;
					mine.items.Add(si);
					c.State.Save("schedule.xml", c.State.Schedule);
				}
				c.SendObject(si);
			}
			if (next != "DONE")
				throw new Refusal("Expected ITEM or DONE");
			c.SendMessage("OK");
		}
	}
}
