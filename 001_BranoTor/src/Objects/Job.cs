/*
 * Holds a job request with its fittings, accessories and asset requests under a job root element.
 * The constructor can fill a default pressure class from presets and give the job a random 32-bit
 * uid; Merge appends another job's items after clearing their allocation fields.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BranoTor.Objects
{
	[XmlRoot("job")]
	public class Job
	{
		const long serialVersionUID = 6858966930210606320L;

		[XmlIgnore]
		public bool retrieved = false;
		[XmlIgnore]
		public bool dirty = false;
		[XmlElement("dbID")]
		public int dbID = 0;
		[XmlElement("Name")]
		public string name = "";
		[XmlElement("ID")]
		public string id = "";
		public int ProjectID = -1;
        [XmlElement("PressureClass")]
		public string pressureClass;
		[XmlElement("Creator")]
        public string creator = Globals.GetPreferences().userName;
		[XmlElement("Customer")]
		public string customer;
		[XmlElement("StartDate")]
		public DateTime startDate;
		[XmlIgnore]
        public int deliveryMethodID;
        [XmlIgnore]
		public String deliveryLocation = "";
		[XmlElement("DeliveryDate")]
		public DateTime requestedDate;
		[XmlElement("Comments")]
		public string comments;
		[XmlElement("uid")]
		public long uid;
		[XmlElement("fitting")]
		public List<Fitting> fittings = new List<Fitting>();
		[XmlElement("acc")]
		public List<JobAccRequestEntry> accessories = new List<JobAccRequestEntry>();
		[XmlElement("asset")]
		public List<AssetRequestEntry> assets = new List<AssetRequestEntry>();
		[XmlAttribute("transmitted")]
		public bool transmitted = false;

		public Job()
		{
			
		}

		public Job(bool withDefaultPressureClass, bool shouldSetUnique)
		{
            if(withDefaultPressureClass)
			{
				// The pressure class is set only when the presets task completes, so it may still
				// be null right after the constructor returns.
				_ = Globals.getPresets().ContinueWith(presetsTask => SetPressureClass(presetsTask.Result.defaultPressure));
			}
			if(shouldSetUnique) {
				setUnique();
			}
		}

		public void SetPressureClass(string newClass)
		{
			pressureClass = newClass;
		}

		/// <summary>
		/// Reads the last four bytes of a new GUID as an unsigned value, so uid lies between 0 and
		/// 4294967295, and marks the job as not yet transmitted.
		/// </summary>
		public void setUnique()
		{
			Int64 u = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 12);
            uid = u & 0xFFFFFFFFL;
            transmitted = false;
		}

		/// <summary>
		/// Adds the other job's objects themselves, so resetting each accessory's allocation and
		/// bin and each asset's assetID also changes them in the source job.
		/// </summary>
		public void Merge(Job j)
		{
			foreach(Fitting f in j.fittings)
			{
				fittings.Add(f);
			}
			foreach(JobAccRequestEntry e in j.accessories)
			{
				e.allocated = false;
				e.binID = 0;
				accessories.Add(e);
			}
			foreach(AssetRequestEntry a in j.assets)
			{
				a.assetID = 0;
				assets.Add(a);
			}
		}
	}
}
