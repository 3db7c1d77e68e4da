/*
 * Links a login user name and its database id to a personnel id.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class UserEntry
	{
		private const long serialVersionUID = 5211115993060198232L;
		[XmlAttribute("dbID")]
		public int id;
		[XmlAttribute]
		public string user;
		[XmlAttribute]
		public int personnelID;
		public UserEntry() { }
	}
}
