/*
 * Holds a note's text and the IDs of records it may be linked to, such as project, job, customer
 * and vendor, with who entered it and when.
 */
using System;
namespace BranoTor.Objects
{
    public class Note
    {
        public int ID { get; set; }
        public string Content { get; set; }
        public int PersonnelID { get; set; }
        public int ProjectID { get; set; }
        public int JobID { get; set; }
        public int TaskID { get; set; }
        public string ExtraIDType { get; set; }
        public int ExtraID { get; set; }
        public int POID { get; set; }
        public int CustomerID { get; set; }
        public int VendorID { get; set; }
        public int ScheduleItemID { get; set; }
        public int FittingID { get; set; }
        public int ItemID { get; set; }
        public int UnitID { get; set; }
        public int BarcodeID { get; set; }
        /// <summary>
        /// Nullable, so a note can have no entry date.
        /// </summary>
        public DateTime? DateEntered { get; set; }
        public string EnteredBy { get; set; }
        public int BillID { get; set; }
        public bool Restricted { get; set; }
        public int CategoryGroupID { get; set; }
        public int CategoryID { get; set; }

        /// <summary>
        /// ID starts at -1 while other ints default to 0, setting an unassigned ID apart.
        /// </summary>
        public Note() {
            ID = -1;
        }
    }
}
