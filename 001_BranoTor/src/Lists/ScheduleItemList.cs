/*
 * XML schedule model: the root holds a list of entry elements, and each entry carries a
 * personnelID attribute and that person's ScheduleItem elements as item children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    // The schedule (schedule.dat, SEARCH SCHEDULE reply): one entry per personnel.
    [XmlRoot("ScheduleItemList")]
    public class ScheduleItemList
    {
        [XmlElement("entry")]
        public List<ScheduleItemListEntry> items = new List<ScheduleItemListEntry>();
    }

    public class ScheduleItemListEntry
    {
        [XmlAttribute]
        public int personnelID;
        [XmlElement("item")]
        public List<ScheduleItem> items = new List<ScheduleItem>();
    }
}
