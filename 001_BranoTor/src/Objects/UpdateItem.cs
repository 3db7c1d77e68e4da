/*
 * A scanned or listed item to be updated, of several kinds, serialized as XML. It carries
 * descriptive strings, database ids, quantity, bin and optional asset, accessory or fitting
 * details. ToString builds a compact key from the type and an identifier. Equals and GetHashCode
 * cover the same fifteen fields, and both leave out the properties dictionary and scannedBarcode.
 */
using System;
using System.Xml.Serialization;
using BranoTor.Extensions;
using BranoTor.Lists;
using BranoTor.Utilities;
using BranoTor.Enums;

namespace BranoTor.Objects
{
    public class UpdateItem
    {
        [XmlAttribute("short")] public string shortDescription = "";
        [XmlAttribute("desc")] public string description = "";
        [XmlAttribute] public string project = "";
        [XmlAttribute] public string job = "";
        [XmlAttribute] public string barcode = "";
        [XmlAttribute] public string status = "";
        [XmlAttribute] public ItemType type;
        [XmlAttribute] public int dbID;
        [XmlAttribute] public int projectID;
        [XmlAttribute] public int jobID;
        [XmlAttribute] public double quantity;
        [XmlAttribute] public int binID;
        [XmlElement("properties")] public StringDictionary property = new StringDictionary();
        [XmlElement] public AssetEntry asset;
        [XmlElement("acc")] public JobAccessoryEntry accessory;
        [XmlElement] public Fitting fitting;
        /// <summary>
        /// This is not serialized and plays no part in ToString, Equals or GetHashCode.
        /// </summary>
        [XmlIgnore] public string scannedBarcode;

        public override string ToString()
        {
            //in the case it's fabricated, append the dbID
            if (this.type == ItemType.Fabricated && this.dbID > 0)
            {
                return this.type.Index().ToString() + "|" + this.dbID.ToString();
            }
            else
            { //it's at least something in the database so the shortDescription is needed to identify it
                // List items use shortDescription after the "|". Every other type, including
                // fabricated items with a dbID of 0 or less, uses the dbID, for example "...|0".
                return this.type.Index().ToString() + "|" + (this.type != ItemType.List ? this.dbID.ToString() : this.shortDescription);
            }
        }

        public override bool Equals(object o)
        {
            if (o == null)
            {
                return false;
            }
            if (o == this)
            {
                return true;
            }
            if (!(o is UpdateItem))
            {
                return false;
            }
            UpdateItem i = (UpdateItem)o;
            // The string fields must not be null on this instance, or Equals throws. They start as
            // "". The nested objects are equal when both are null, when they are the same
            // reference, or when their own Equals says so.
            return type == i.type && dbID == i.dbID && projectID == i.projectID
                   && jobID == i.jobID && quantity == i.quantity && shortDescription.Equals(i.shortDescription)
                   && description.Equals(i.description) && project.Equals(i.project)
                   && job.Equals(i.job) && barcode.Equals(i.barcode) && status.Equals(i.status)
                   && binID == i.binID && (this.asset == i.asset || (this.asset != null && this.asset.Equals(i.asset)))
                   && (this.accessory == i.accessory || (this.accessory != null && this.accessory.Equals(i.accessory)))
                   && (this.fitting == i.fitting || (this.fitting != null && this.fitting.Equals(i.fitting)));
        }

        public override int GetHashCode()
        {

            // This folds the fifteen fields into the seed 23 in the same order Equals compares
            // them: type, the ids, quantity, the strings, binID, then asset, accessory and
            // fitting.
            return HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(
                                            HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(
                                                            HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(HashCodeUtil.hash(
                                                                                                      23, type), dbID), projectID), jobID), quantity),
                                                            shortDescription), description), project), job), barcode),
                                             status), binID), asset), accessory), fitting);
        }
    }
}
