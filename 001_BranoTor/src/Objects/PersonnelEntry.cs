/*
 * A person stored as XML attributes: an id, a name, shift start and end times, and a flag that
 * marks the logged-in user.
 */
using System;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
    public class PersonnelEntry
    {
        
        private const long serialVersionUID = -8359325684942287796L;
       
        [XmlAttribute]
        public int id;
        [XmlAttribute]
        public string name;
        /// <summary>
        /// ScheduleItem reads only the Hour and Minute of startTime and endTime, so their date
        /// parts do not matter for scheduling.
        /// </summary>
        [XmlAttribute]
        public DateTime startTime;
        [XmlAttribute]
        public DateTime endTime;
        [XmlAttribute]
        public bool isLoggedUser;
        [XmlAttribute]
        public string simpleName = "";

        //ToString displays the full name of the personnel_entry
        public override string ToString()
        {
            return name;
        }
    }
}
