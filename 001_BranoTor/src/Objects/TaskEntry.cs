/*
 * A task record with an id, a name, an integer color and a deleted flag, all XML attributes.
 * ToString shows the name.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
    public class TaskEntry
    {
        private const long serialVersionUID = -3573901556206964527L;
        [XmlAttribute]
        public int id;
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public int color;
        [XmlAttribute]
        public bool deleted;

        public TaskEntry() { }

        /// <summary>
        /// TaskList.addOffJob uses this to build its "Off Job" entry.
        /// </summary>
        public TaskEntry(int dbID, string n, int c, bool d)
        {
            id = dbID;
            name = n;
            color = c;
            deleted = d;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
