/*
 * Wraps a returned list of notes; Notes starts null until assigned.
 */
using System.Collections.Generic;
namespace BranoTor.Objects
{
    public class NoteListResult
    {
        public List<Note> Notes;
        public NoteListResult()
        {
        }
    }
}
