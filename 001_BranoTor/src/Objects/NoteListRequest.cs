/*
 * Carries the filters of a note list request; each ID defaults to -1 and Foreman to false.
 */
namespace BranoTor.Objects
{
    public class NoteListRequest
    {
        public bool Foreman = false;
        public int ProjectID = -1;
        public int JobID = -1;
        public int PersonnelID = -1;
        public int CustomerID = -1;
        public int CategoryGroupID = -1;
        public int CategoryID = -1;
        public NoteListRequest()
        {
        }
    }
}
