/*
 * Defines a fitting template read from XML: name, program, code, library number, entry list and
 * image settings, which Fitting looks up by position.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class FittingSetup
	{
		const long serialVersionUID = 3284092496094472934L;

		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public string program;
        [XmlAttribute("code")]
        public string fittingCode = "";
		[XmlAttribute]
        public int library = 1;
		[XmlElement("Entry")]
		public List<FittingEntrySetup> entries;
		[XmlAttribute("wizard")]
		public bool useWizard;
		[XmlAttribute("fittingImage")]
		public string fittingImage;
		[XmlAttribute("fittingImageFolder")]
		public string fittingImageFolder;

		public override string ToString()
		{
			return name;
		}

		/// <summary>
		/// Matches on name, code, program and library only, so setSetup can find a setup by value;
		/// entries and image settings are ignored.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(!(obj is FittingSetup))
			{
				return false;
			}
			FittingSetup f = (FittingSetup)obj;
			return name.Equals(f.name) && fittingCode.Equals(f.fittingCode) && program.Equals(f.program) && library == f.library;
		}
	}
}
