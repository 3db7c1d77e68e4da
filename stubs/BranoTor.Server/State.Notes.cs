// Stand-in for the BranoTor back-end server: the notes the app transmitted (TRANSMIT NOTE), kept in notes.xml.
using System.Collections.Generic;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	public partial class State
	{
		NoteListResult notes;
		public NoteListResult Notes => notes ??= Load("notes.xml", new NoteListResult { Notes = new List<Note>() });
	}
}
