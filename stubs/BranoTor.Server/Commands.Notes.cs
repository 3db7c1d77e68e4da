// Stand-in for the BranoTor back-end server: notes and their category pick lists (SendPairs is in Commands.Jobs.cs). The seed categories never change.
using System;
using System.Collections.Generic;
using System.Linq;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public static partial class Commands
	{
		static partial void RegisterNotes(Dictionary<string, Action<Connection>> h)
		{
			h["RETRIEVE CATEGORY GROUP LIST"] = c => SendPairs(c, c.State.Categories.groups.Select(x => (x.id, x.name)));
			h["RETRIEVE CATEGORIES LIST"] = c =>
			{
				c.Gate("SEND CATEGORY GROUP");
				int group = c.ReadObject<int>();
				SendPairs(c, c.State.Categories.categories.Where(x => group == -1 || x.groupID == group).Select(x => (x.id, x.name)));
			};
			h["NOTE LIST"] = NoteList;
			h["TRANSMIT NOTE"] = TransmitNote;
		}

		/// <summary>The notes matching every id the request gives (-1 = any); the client closes after the reply.</summary>
		static void NoteList(Connection c)
		{
			c.Gate("SEND NOTE REQUEST");
			var r = c.ReadObject<NoteListRequest>();
			Func<int, int, bool> match = (want, id) => want == -1 || want == id;
			var result = new NoteListResult();
			lock (c.State)
				result.Notes = c.State.Notes.Notes.Where(n => match(r.ProjectID, n.ProjectID) && match(r.JobID, n.JobID)
					&& match(r.PersonnelID, n.PersonnelID) && match(r.CustomerID, n.CustomerID) && match(r.CategoryGroupID, n.CategoryGroupID)
					&& match(r.CategoryID, n.CategoryID)).ToList();
			c.SendObject(result);
		}

		/// <summary>Stores the note under the next id and answers "OK"; the client never closes, the server does.</summary>
		static void TransmitNote(Connection c)
		{
			c.Gate("SEND NOTE");
			var note = c.ReadObject<Note>();
			lock (c.State)
			{
				var all = c.State.Notes;
				note.ID = all.Notes.Select(n => n.ID).DefaultIfEmpty(0).Max() + 1;
				all.Notes.Add(note);
				c.State.Changed(Versioned.Notes, "notes.xml", all);
			}
			c.SendMessage("OK");
		}
	}
}
