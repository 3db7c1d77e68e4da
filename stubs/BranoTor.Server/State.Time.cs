// Stand-in for the BranoTor back-end server: time and material, kept in time.xml (packages received, open clock-ins, between-jobs timers).
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.ServerStandIn
{
	/// <summary>A package (or a between-jobs timer without one) of a login: when it came (or the timer started) and when the timer ended.</summary>
	public class TimeEntry
	{
		[XmlAttribute]
		public string user;
		[XmlAttribute]
		public DateTime at;
		[XmlAttribute]
		public DateTime end;
		[XmlElement("TimeMaterialPackage")]
		public TimeMaterialPackage package;
	}

	[XmlRoot("TimeAndMaterial")]
	public class TimeLog
	{
		[XmlElement("package")]
		public List<TimeEntry> packages = new List<TimeEntry>();
		[XmlElement("clockIn")]
		public List<TimeEntry> clockIns = new List<TimeEntry>();
		[XmlElement("betweenJobs")]
		public List<TimeEntry> betweenJobs = new List<TimeEntry>();
	}

	public partial class State
	{
		TimeLog time;
		public TimeLog Time => time ??= Load("time.xml", new TimeLog());
	}
}
