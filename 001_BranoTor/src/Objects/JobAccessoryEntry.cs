/*
 * Describes an accessory catalogue item with part ID, grouping, unit, cost, barcode and default
 * bin as XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	public class JobAccessoryEntry
	{
        const long serialVersionUID = 263695900524011307L;

		[XmlAttribute("dbID")]
		public int masterID;
		[XmlAttribute]
		public string partID;
		[XmlAttribute]
		public string description;
		[XmlAttribute("group")]
		public string group = "";
		[XmlAttribute("category")]
		public string category = "";
		[XmlAttribute("baseunit")]
		public string baseUnit = "";
		[XmlAttribute]
		public double cost;
		[XmlAttribute]
		public string barcode;
		[XmlAttribute]
		public int defaultBinID;

		public JobAccessoryEntry()
		{
		}

		public JobAccessoryEntry(int mID, string pID, string desc, string g, string cat, string u, double c, string bc)
		{
			masterID = mID;
            partID = pID;
            description = desc;
			group = g;
			category = cat;
            baseUnit = u;
            cost = c;
			barcode = bc;
		}

		/// <summary>
		/// Lower-case toString and compareTo are plain methods, not the ToString override or an
		/// IComparable implementation; compareTo orders by partID.
		/// </summary>
		public string toString()
		{
			return partID;
		}

		public int compareTo(JobAccessoryEntry another)
		{
			return toString().CompareTo(another.toString());
		}

		public override bool Equals(object o)
		{
			if(o == null)
			{
				return false;
			}
			if(o == this)
			{
				return true;
			}
			if(!(o is JobAccessoryEntry))
			{
				return false;
			}

			JobAccessoryEntry ja = (JobAccessoryEntry)o;
			// Uses string == for the text fields, so nulls compare without throwing, and compares
			// all nine fields, with cost checked as an exact double.
			return masterID == ja.masterID && partID == ja.partID && description == ja.description && group == ja.group && category == ja.category && baseUnit == ja.baseUnit && cost == ja.cost && barcode == ja.barcode && defaultBinID == ja.defaultBinID;
		}
	}
}
