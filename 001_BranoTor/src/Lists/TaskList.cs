/*
 * An XML root named TaskList that holds task entries. It can report and add the special "Off Job"
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("TaskList")]
    public class TaskList
    {
        private const long serialVersionUID = -6200654440934691769L;
        [XmlAttribute]
        public int version;
        [XmlElement("task")]
        public List<TaskEntry> tasks = new List<TaskEntry>();

        public TaskList() { }

        [XmlIgnore]
        public bool HasOffJob
        {
            get
            {
                // The match on "Off Job" is exact and case-sensitive. A task with a null name
                // throws here.
                return this.tasks.Any(x => x.name.Equals("Off Job"));
            }
        }

        /// <summary>
        /// This adds the task unconditionally, so check HasOffJob first to avoid a second "Off Job"
        /// entry. The new entry has id 0 and color 0, and it is not deleted.
        /// </summary>
        public void addOffJob()
        {
            TaskEntry offJob = new TaskEntry(0, "Off Job", 0, false);
            this.tasks.Add(offJob);
        }
    }
}
