/*
 * An XML root named SettingsList with a single ScheduleByJob flag, which is false by default.
 * ToString renders the flag as "True" or "False".
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
    [XmlRoot("SettingsList")]
    public class SettingsList
    {
        [XmlAttribute]
        public bool ScheduleByJob = false;
        
        public SettingsList() { }

        public SettingsList(bool scheduleByJob)
        {
            ScheduleByJob = scheduleByJob;
        }

        public override string ToString()
        {
            return ScheduleByJob.ToString();
        }
    }
}
