/*
 * Classes that XmlSerializer maps an optimiser project's part-file XML onto: a collection of
 * PartFile elements, each with ID and Reference attributes, a properties element and a PartList
 * holding its parts.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using SOLRIRO.Final;

namespace SOLRIRO.CO
{
    /// <summary>
    /// The part files of an optimiser project, one PartFile element each.
    /// </summary>
    public class PartCollection
    {
        /// <summary>
        /// XmlElement on a list makes each PartFile a direct child element, with no wrapping list
        /// element around them.
        /// </summary>
        [XmlElement("PartFile")]
        public List<PartFile> partfiles { get; set; }
    }

    public class PartFile
    {
        [XmlAttribute("ID")]
        public string ID { get; set; }
        [XmlAttribute("Reference")]
        public string Reference { get; set; }
        [XmlElement("PartFileProperties")]
        public PartFileProperties PartFileProperties { get; set; }
        [XmlElement("PartList")]
        public PartList PartList { get; set; }
    }

    public class PartFileProperties
    {
        public string PartFName { get; set; }
        public string PartFQty { get; set; }
    }
}
