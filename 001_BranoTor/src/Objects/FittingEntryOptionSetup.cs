/*
 * Holds one selectable option value for a fitting entry; ToString returns it for display.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class FittingEntryOptionSetup
	{
		const long serialVersionUID = -6817730134329154133L;

		[XmlAttribute]
		public string value;

		public override string ToString()
		{
			return value;
		}
	}
}
