/*
 * An XML root named UserList with a version attribute and user entries as repeated user elements.
 * The list starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("UserList")]
    public class UserList
    {
		private const long serialVersionUID = 4357100349600509367L;
        [XmlAttribute]
        public int version;
        [XmlElement("user")]
        public List<UserEntry> users = new List<UserEntry>();
		public UserList() { }
    }
}
