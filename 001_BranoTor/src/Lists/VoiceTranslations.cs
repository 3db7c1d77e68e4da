/*
 * XML-serializable container whose translations list maps to repeated translation elements through
 * XmlSerializer.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using BranoTor.Objects;

namespace BranoTor.Lists {
    public class VoiceTranslations {
        private const long serialVersionUID = 3967759543601387117L;
        [XmlElement("translation")]
        public List<VoiceTranslation> translations;
    }
}
