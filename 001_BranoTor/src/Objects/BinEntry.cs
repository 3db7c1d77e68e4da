/*
 * Describes a storage bin record with a parent ID, mobile flag and child count as XML attributes;
 * it displays by short description but sorts by long description.
 */
using System;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class BinEntry : IComparable<BinEntry>
	{
        const long serialVersionUID = -7474621119441782445L;

		[XmlAttribute("dbID")]
		public int id;
		[XmlAttribute("parentID")]
		public int parentID;
		[XmlAttribute("desc")]
		public string description;
        [XmlAttribute("longDesc")]
		public string longDescription;
		[XmlAttribute]
		public bool mobile;
		[XmlAttribute]
		public string barcode;
		[XmlAttribute]
		public int childCount;
        
		public BinEntry ()
		{
		}

		public BinEntry(int dbID, int pID, string desc, string longDesc, bool m, string bc, int cCount)
		{
			id = dbID;
			parentID = pID;
			description = desc;
            longDescription = longDesc;
			mobile = m;
			barcode = bc;
			childCount = cCount;
		}

		public override string ToString()
		{
			return description;
		}

		/// <summary>
		/// Sorting uses longDescription, not the description shown by ToString, so sorted order can
		/// differ from displayed order; longDescription must be non-null.
		/// </summary>
		public int CompareTo(BinEntry another)
		{
			return longDescription.CompareTo(another.longDescription);
		}

	}
}
