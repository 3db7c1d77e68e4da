/*
 * Pairs a library name with its numeric id as XML attributes, for presets that refer to libraries
 * by number.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class LibrarySetup
	{
		const long serialVersionUID = 8738635063815558554L;

		[XmlAttribute]
		public string name;
		[XmlAttribute]
        public int id;

		public LibrarySetup ()
		{
		}

        public LibrarySetup(string n, int i)
        {
            name = n;
            id = i;
        }
	}
}
