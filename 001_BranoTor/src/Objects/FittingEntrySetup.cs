/*
 * Describes one input field of a fitting setup: label, map key, arrow positions, default and
 * options, with options as repeated option elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class FittingEntrySetup
	{
		const long serialVersionUID = -8003024602816998478L;

		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public int type;
		[XmlAttribute]
		public int width;
		[XmlAttribute]
		public string map;
		[XmlAttribute]
		public int arrow1X;
		[XmlAttribute]
		public int arrow1Y;
		[XmlAttribute]
		public int arrow2X;
		[XmlAttribute]
		public int arrow2Y;
		[XmlAttribute]
		public int arrowType;
		[XmlAttribute("default")]
		public string defaultValue;
		[XmlAttribute]
		public int valuesType;
		[XmlAttribute("numeric")]
		public bool Numeric = false;
		[XmlElement("option")]
		public List<FittingEntryOptionSetup> options;

		/// <summary>
		/// Always starts with an empty string as a blank choice, followed by the option values in
		/// order; null options give just that blank.
		/// </summary>
		public List<string> GetOptions()
		{
			List<string> sOut = new List<string>();
			sOut.Add("");
			if (options != null)
			{
				foreach (FittingEntryOptionSetup fO in options)
				{
					sOut.Add(fO.value);
				}
			}
			return sOut;
		}

		[XmlAttribute]
		public bool visible = true;
	}
}
