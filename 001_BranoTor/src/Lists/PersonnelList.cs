/*
 * An XML root named PersonnelList with a version attribute. Its entries serialize as repeated
 * elements named personnel, because XmlElement gives no name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("PersonnelList")]
    public class PersonnelList
    {
        private const long serialVersionUID = 5204735016898189678L;
        [XmlAttribute]
        public int version;
        [XmlElement]
        public List<PersonnelEntry> personnel = new List<PersonnelEntry>();

        public PersonnelList() {}
    }
}
