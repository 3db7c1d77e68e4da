/*
 * An XML root named Fittings that holds library, fitting and pressure-class lists plus a default
 * pressure. It offers a library-name lookup by id and an element-wise equality check over all four
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("Fittings")]
    public class FittingsSetup
    {
        private const long serialVersionUID = 1448393814615727754L;
        [XmlElement("Library")] public List<LibrarySetup> libraries;
        [XmlElement("Fitting")] public List<FittingSetup> fittings;
        [XmlElement("PressureClass")] public List<string> pressureClasses;
        [XmlElement("DefaultPressure")] public string defaultPressure;

		public FittingsSetup() { }

        /// <summary>
        /// This scans the libraries in order and returns the first name whose id matches. For
        /// example, with no library having id 7, getLibraryName(7) returns "".
        /// </summary>
        public string getLibraryName(int id)
        {
            foreach (LibrarySetup libObj in this.libraries)
            {
                if (libObj.id == id)
                {
                    return libObj.name;
                }
            }
            return "";
        }

        /// <summary>
        /// The lists are compared element by element with each element's Equals, so order matters.
        /// The libraries, fittings, pressureClasses and defaultPressure members must be non-null on
        /// both objects, or SequenceEqual and Equals throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FittingsSetup)
            {
                FittingsSetup o = (FittingsSetup)obj;
                return this.libraries.SequenceEqual(o.libraries) && this.fittings.SequenceEqual(o.fittings)
                    && this.pressureClasses.SequenceEqual(o.pressureClasses) && this.defaultPressure.Equals(o.defaultPressure);
            }
            return false;
        }
    }
}
