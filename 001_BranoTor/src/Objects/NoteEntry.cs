/*
 * Holds a note's ID and text as XML attributes; ToString returns the text for display.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class NoteEntry
	{
        const long serialVersionUID = -3869729075852207603L;

		[XmlAttribute("dbID")]
		public int id;
        [XmlAttribute]
		public string noteText;

		public override string ToString()
		{
			return noteText;
		}
	}
}
