/*
 * An XML root named ProjectList with a version attribute and project entries as repeated project
 * elements. The list starts empty, so deserialized items are appended to it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists
{
    [XmlRoot("ProjectList")]
    public class ProjectList
    {
        private const long serialVersionUID = 5204735016898189678L;
        [XmlAttribute("version")]
        public int version;
        [XmlElement("project")]
        public List<ProjectEntry> projects = new List<ProjectEntry>();

        public ProjectList() { }
    }
}
