/*
 * An XML root named JobAccList with version and dbLinked attributes and job accessory entries
 * written as repeated acc elements. The list starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("JobAccList")]
    public class JobAccessoryList
    {
        [XmlAttribute]
        public int version;
        [XmlAttribute]
        public bool dbLinked;
        [XmlElement("acc")]
        public List<JobAccessoryEntry> jobAccs = new List<JobAccessoryEntry>();

        public JobAccessoryList() { }
    }
}
