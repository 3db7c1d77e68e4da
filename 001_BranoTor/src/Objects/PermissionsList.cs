/*
 * A set of permission flags serialized as XML attributes. Verify brings the flags into a
 * consistent combination.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
    [XmlRoot("PermissionsList")]
    public class PermissionsList
    {
        [XmlAttribute]
        public bool Admin = true;
        [XmlAttribute]
        public bool ViCall = true;
        [XmlAttribute]
        public bool ViBar = true;
        [XmlAttribute]
        public bool ViSchedule = true;
        [XmlAttribute]
        public bool RemoteEntryOnly = false;

        /// <summary>
        /// Admin wins: it turns on all three Vi flags and turns off RemoteEntryOnly.
        /// </summary>
        public void Verify()
        {
            //compliance check
            if(Admin == true)
            {
                ViCall = true;
                ViBar = true;
                ViSchedule = true;
                this.RemoteEntryOnly = false;
            }
            // An account with no access at all gets all three Vi flags. For example, when all five
            // flags are false, ViCall, ViBar and ViSchedule become true while Admin stays false.
            if(ViCall == false && ViBar == false && ViSchedule == false && RemoteEntryOnly == false)
            {
                ViCall = true;
                ViBar = true;
                ViSchedule = true;
            }
        }
    }
}
