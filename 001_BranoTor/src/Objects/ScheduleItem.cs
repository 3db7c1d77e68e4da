/*
 * A single schedule entry for one person, carrying job, task, times and hour buckets as XML
 * attributes. The constructor sets start and end to the current minute. ScheduleItemAsync then
 * places the item either right after a previous item or into the person's shift window, using the
 * personnel list from Globals. clone copies the serialized fields into a new item. The two private
 * helpers work at minute precision: CompareTimes compares only times of day, and StripSeconds
 * drops seconds.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BranoTor.Lists;

namespace BranoTor.Objects
{
    [XmlRoot("ScheduleItem")]
    public class ScheduleItem
    {
        private const long serialVersionUID = 5977625137321859143L;
         /// <summary>
         /// An id of -1 counts toward IsBlank until a non-negative id is set.
         /// </summary>
         [XmlAttribute] public int id = -1;
        [XmlAttribute] public int personnelID;
        [XmlAttribute] public int jobID;
        [XmlAttribute("SubJobID")] public int SubJobID;
        [XmlAttribute] public int taskID;
        [XmlAttribute] public string note = "";
        [XmlAttribute] public DateTime start;
        [XmlAttribute] public DateTime end;
        [XmlAttribute] public float hours;
        [XmlAttribute] public float otHours;
        [XmlAttribute] public float dtHours;
        [XmlAttribute("UPHours")] public float upHours;
        [XmlAttribute] public bool completed;
        [XmlAttribute] public bool dirty;
        [XmlAttribute] public bool Approved;
        [XmlAttribute("conflicted")] public string conflictMsg = "";
        [XmlAttribute] public DateTime conflictStart;
        [XmlAttribute] public DateTime conflictEnd;
        [XmlAttribute] public bool deleted;

        /// <summary>
        /// This field is not serialized and defaults to true on every new instance, including
        /// clones.
        /// </summary>
        [XmlIgnore] public bool transmitted = true;
        [XmlIgnore] public bool IsBlank
        {
            get
            {
                // A new item is blank until it gets a non-negative id, a job or a task.
                return id < 0 && this.jobID == 0 && this.taskID == 0;
            }
        }

        public ScheduleItem()
        {
            // Seconds and milliseconds are dropped, so start and end fall on whole minutes.
            start = this.StripSeconds(DateTime.Now);
            end = start;
        }

        

        //If after is not null, it will add a new schedule_item right after it (with no conflicts)
        public async Task ScheduleItemAsync(int pID, ScheduleItem after)
        {
            this.personnelID = pID;
            //find personnel
            PersonnelEntry person = null;
            // A pID of 0 skips the lookup, so the item falls into the person-not-found branch.
            if (pID != 0)
            {
                PersonnelList list = await Globals.getPersonnelList();
                foreach (PersonnelEntry p in list.personnel)
                {
                    if (p.id == pID)
                    {
                        person = p;
                        break;
                    }
                }
            }
            //person is not found, just start where the previous item ends
            if (person == null)
            {
                // Without a previous item, start becomes DateTime.MinValue and the item has zero
                // length.
                this.start = after != null ? after.end : new DateTime();
                this.end = this.start;
            }
            else
            {
                // The candidate start is the previous item's end, or the current minute when there
                // is none.
                DateTime inTime = after != null ? after.end : StripSeconds(DateTime.Now);
                // Only times of day are compared. With endTime 17:00, an inTime of 15:30 gives a
                // window of 15:30 to 17:00 on the same day.
                if (CompareTimes(inTime, person.endTime) < 0)
                {
                    this.start = inTime;
                    this.end = new DateTime(inTime.Year,
                                            inTime.Month, inTime.Day, person.endTime.Hour, person.endTime.Minute, 0);
                }
                else
                {
                    // When inTime is at or past the shift end, for example 17:00 or 17:45 against
                    // an end of 17:00, the item moves to the next day, from the person's startTime
                    // to their endTime, such as 07:00 to 17:00.
                    this.start = inTime;
                    this.start = this.start.AddDays(1);
                    this.start = new DateTime(start.Year, start.Month,
                                              start.Day, person.startTime.Hour, person.startTime.Minute, 0);
                    this.end = new DateTime(start.Year, start.Month,
                                            start.Day, person.endTime.Hour, person.endTime.Minute, 0);
                }
            }
        }

        /// <summary>
        /// This copies every serialized field, including id, so the clone keeps the source's
        /// identity. The transmitted field is not copied and stays true.
        /// </summary>
        public ScheduleItem clone()
        {
            ScheduleItem i = new ScheduleItem();
            i.id = this.id;
            i.personnelID = this.personnelID;
            i.jobID = this.jobID;
            i.SubJobID = this.SubJobID;
            i.taskID = this.taskID;
            i.note = this.note;
            i.start = this.start != new DateTime() ? this.start : new DateTime();
            i.end = this.end != new DateTime() ? this.end : new DateTime();
            i.hours = this.hours;
            i.otHours = this.otHours;
            i.dtHours = this.dtHours;
            i.upHours = this.upHours;
            i.completed = this.completed;
            i.Approved = this.Approved;
            i.dirty = this.dirty;
            i.conflictMsg = this.conflictMsg;
            i.conflictStart = this.conflictStart != new DateTime() ? this.conflictStart : new DateTime();
            i.conflictEnd = this.conflictEnd != new DateTime() ? this.conflictEnd : new DateTime();
            i.deleted = this.deleted;
            return i;
        }

        /// <summary>
        /// This puts d1's hour and minute on d2's date and compares the result to d2. d1's seconds
        /// are ignored but d2's are kept, so 17:00 against 17:00:30 is negative.
        /// </summary>
        private int CompareTimes(DateTime d1, DateTime d2)
        {
            return new DateTime(d2.Year, d2.Month, d2.Day, d1.Hour, d1.Minute, 0).CompareTo(d2);
        }

        /// <summary>
        /// This also drops milliseconds, and the result has DateTimeKind.Unspecified.
        /// </summary>
        private DateTime StripSeconds(DateTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
        }
    }
}
