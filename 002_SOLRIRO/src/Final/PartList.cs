using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLRIRO.Final
{
    /// <summary>
    /// The parts of one part file, one Part element each.
    /// </summary>
    public class PartList
    {
        [XmlElement("Part")]
        public List<Part> parts { get; set; } = new List<Part>();
    }

    /// <summary>
    /// One part to cut; sizes and quantity are kept as the text of the file. The edge fields hold
    /// the edge band of each side, empty where the side has none.
    /// </summary>
    public class Part
    {
        [XmlAttribute("ID")]
        public string ID { get; set; }
        [XmlAttribute("Ref")]
        public string Ref { get; set; }
        [XmlAttribute("L")]
        public string L { get; set; }
        [XmlAttribute("W")]
        public string W { get; set; }
        [XmlAttribute("LPZ")]
        public string LPZ { get; set; }
        [XmlAttribute("Qty")]
        public string Qty { get; set; }
        [XmlAttribute("EdgeL1")]
        public string EdgeL1 { get; set; }
        [XmlAttribute("EdgeL2")]
        public string EdgeL2 { get; set; }
        [XmlAttribute("EdgeW1")]
        public string EdgeW1 { get; set; }
        [XmlAttribute("EdgeW2")]
        public string EdgeW2 { get; set; }

        /// <summary>
        /// Nothing to cut: no length or no width.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty
        {
            get { return SF.Double(L) <= 0 || SF.Double(W) <= 0; }
        }

        [XmlIgnore]
        public bool HasEdging
        {
            get
            {
                return !string.IsNullOrWhiteSpace(EdgeL1) || !string.IsNullOrWhiteSpace(EdgeL2)
                    || !string.IsNullOrWhiteSpace(EdgeW1) || !string.IsNullOrWhiteSpace(EdgeW2);
            }
        }
    }
}
