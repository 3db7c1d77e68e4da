/*
 * A time-and-material package for one job, serialized as XML. It holds the shift start, a
 * last-of-shift flag, timed tasks with notes, accessory requests, personnel ids and a ReadyToSend
 * flag. TimeMaterialPackageAsyncInit seeds the personnel list with the logged-in user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BranoTor.Lists;

namespace BranoTor.Objects
{
    [XmlRoot("TimeMaterialPackage")]
    public class TimeMaterialPackage
    {
        private const long serialVersionUID = 7834563307678168964L;


        [XmlAttribute] public int JobID;
        [XmlAttribute] public string projectID = "";
        /// <summary>
        /// In XML, startOfShift is stored as startOfDay and lastOfShift as lastOfDay.
        /// </summary>
        [XmlAttribute("startOfDay")] public DateTime startOfShift;
        [XmlAttribute("lastOfDay")] public bool lastOfShift;
        [XmlElement("task")] public List<TimeMaterialTask> tasks = new List<TimeMaterialTask>();
        [XmlElement("acc")] public List<JobAccRequestEntry> accessories = new List<JobAccRequestEntry>();
        /// <summary>
        /// These are personnel ids, written as repeated personnel elements.
        /// </summary>
        [XmlElement("personnel")] public List<int> personnel = new List<int>();
        [XmlAttribute] public bool ReadyToSend { get; set; }

        public TimeMaterialPackage()
        { }

        /// <summary>
        /// Only the first entry flagged isLoggedUser is added. Nothing is added if the list is null
        /// or no entry is flagged. Calling this twice adds the id again.
        /// </summary>
        public async Task TimeMaterialPackageAsyncInit()
        {
            PersonnelList list = await Globals.getPersonnelList();
            if (list != null && list.personnel != null)
            {
                foreach (PersonnelEntry p in list.personnel)
                {
                    if (p.isLoggedUser)
                    {
                        this.personnel.Add(p.id);
                        break;
                    }
                }
            }
        }
        
    }

    /// <summary>
    /// A task start time within a package, with free-text notes stored as repeated note elements.
    /// </summary>
    [XmlRoot("TimeMaterialTask")]
    public class TimeMaterialTask
    {
        private const long serialVersionUID = -2909254926638255375L;

        [XmlAttribute] public int taskID;
        [XmlAttribute] public DateTime taskStart;
        [XmlElement("note")] public List<string> notes = new List<string>();

        public TimeMaterialTask() { }

        public TimeMaterialTask(int tID, DateTime start)
        {
            taskID = tID;
            taskStart = start;
        }
    }
}
