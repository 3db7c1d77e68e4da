/*
 * A project record serialized as XML attributes, where dbID maps to id and the id attribute maps
 * to projectID. Equality and hashing use only the database id. ToString and CompareTo order
 * projects by their display text.
 */
using System;
using System.Xml.Serialization;
using BranoTor.Extensions;

namespace BranoTor.Objects
{
    public class ProjectEntry : IComparable<ProjectEntry>
    {
        private const long serialVersionUID = 7360950787594506777L;
        [XmlAttribute("dbID")]
        public int id;
        [XmlAttribute]
        public string name;
        [XmlAttribute("id")]
        public string projectID;
        [XmlAttribute]
        public string address;
        [XmlAttribute] 
        public string barcode;

        public ProjectEntry() { }

        public ProjectEntry(int dbID, string n, string pID, string a, string bc)
        {
            id = dbID;
            name = n;
            projectID = pID;
            address = a;
            barcode = bc;
        }

        //ToString() displays a formatted project string, with the project ID in front when there is one
        public override string ToString()
        {
            // A null projectID throws here, while an empty one shows just the name.
            if (!projectID.Equals(""))
            {
                return projectID + ": " + name;
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Two entries with the same id are equal even if their names or barcodes differ, which
        /// matches GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ProjectEntry)
            {
                ProjectEntry p = (ProjectEntry)obj;
                return id.Equals(p.id);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        /// <summary>
        /// Both display strings must be non-empty after trimming, or indexing [0] throws.
        /// </summary>
        public int CompareTo(ProjectEntry another)
        {
            string p1 = ToString().Trim(true), p2 = another.ToString().Trim(true);
            Boolean p1Number = Char.IsDigit(p1[0]), p2Number = Char.IsDigit(p2[0]);
            // When both start with a digit the order is reversed. For example, "200: A" vs "105:
            // B" returns "105: B".CompareTo("200: A"), which is positive, so 200 sorts first.
            if (p1Number && p2Number)
            {
                return p2.CompareTo(p1);
            }
            // Display strings that start with a digit sort ahead of one that does not.
            if (p1Number)
            {
                return -1;
            }
            // This case is also reached when only the other entry starts with a digit.
            return p1.CompareTo(p2);
        }
    }
}
