/*
 * An XML-serialized list of accumulator unit entries with an ID lookup. The lookup is rebuilt by
 * refreshIDMap from the unit list and then read by getEntryWithID.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Extensions;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("AccUnitList")]
    public class AccUnitList
    {
		private const long serialVersionUID = 6063627709205257789L;
        [XmlAttribute]
        public int version;
        [XmlElement("unit")]
        public List<AccUnitEntry> accUnits = new List<AccUnitEntry>();
        /// <summary>
        /// This maps a unitID to its index in accUnits. It is private, so XmlSerializer skips it,
        /// and it stays empty until refreshIDMap runs.
        /// </summary>
        Dictionary<int, int> mIDMap = new Dictionary<int, int>();

        public AccUnitList() { }

        /// <summary>
        /// This throws KeyNotFoundException for an id that was never mapped. It also returns stale
        /// entries if accUnits changed since the last refresh.
        /// </summary>
        public AccUnitEntry getEntryWithID(int id)
        {
            return this.accUnits[this.mIDMap[id]];
        }

        public void refreshIDMap()
        {
            this.mIDMap.Clear();
            for (int i = 0; i < this.accUnits.Count; i++)
            {
                this.mIDMap.TryAdd(this.accUnits[i].unitID, i, false);
            }
        }
    }
}
