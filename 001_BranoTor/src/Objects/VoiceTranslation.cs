/*
 * A translation entry that pairs a key with its spoken form and its entered form, each stored as
 * an XML attribute.
 */
using System.Xml.Serialization;

namespace BranoTor.Objects
{
    public class VoiceTranslation
    {
        private const long serialVersionUID = 6176892667304707525L;
        [XmlAttribute]
        public string entryKey;
        [XmlAttribute]
        public string spoken;
        [XmlAttribute]
        public string entered;

        public VoiceTranslation() { }

        public VoiceTranslation(string key, string s, string e)
        {
            entryKey = key;
            spoken = s;
            entered = e;
        }
    }
}
