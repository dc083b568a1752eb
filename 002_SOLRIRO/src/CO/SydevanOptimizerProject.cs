/*
 * Reads a project XML file into an object graph through XmlSerializer, giving access to an ID and
 * Version attribute, a part collection, and a Customer value taken from that collection.
 * FromXMLPath loads the file into an XmlDocument and then deserializes the document's OuterXml
 * string. Elements, attributes and nodes the serializer does not recognise are written to the
 * console with their position instead of stopping the load.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SOLRIRO.CO
{
    /// <summary>
    /// An empty Namespace means the root element is matched only when it is in no XML namespace.
    /// </summary>
    [XmlRoot(ElementName = "SydevanOptimizerProject", Namespace = "")]
    public class SydevanOptimizerProject
    {
        [XmlAttribute("ID")]
        public string ID { get; set; }
        [XmlAttribute("Version")]
        public string Version { get; set; }
        /// <summary>
        /// Customer is not read from or written to the XML. It is the Reference of the first entry
        /// in PartCollection.partfiles, or null when the collection or its list is missing or
        /// empty.
        /// </summary>
        [XmlIgnore]
        public string Customer
        {
            get
            {
                if (this.PartCollection != null)
                {
                    if (this.PartCollection.partfiles != null && this.PartCollection.partfiles.Count > 0)
                    {
                        return this.PartCollection.partfiles[0].Reference;
                    }
                }
                return null;
            }
        }
        [XmlElement("PartCollection")]
        public PartCollection PartCollection { get; set; }

        /// <summary>
        /// Throws FileNotFoundException for a missing file. XmlDocument.Load throws on malformed
        /// XML before the serializer runs.
        /// </summary>
        public static SydevanOptimizerProject FromXMLPath(string r41xml)
        {
            FileInfo fi = new FileInfo(r41xml);
            if (fi.Exists)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fi.FullName);
                StringReader sr = new StringReader(doc.OuterXml);
                XmlSerializer xs = new XmlSerializer(typeof(SydevanOptimizerProject));
                // Positions reported by these handlers refer to the OuterXml string, not to the
                // lines of the file on disk.
                xs.UnknownElement += new XmlElementEventHandler(xs_UnknownElement);
                xs.UnknownAttribute += new XmlAttributeEventHandler(xs_UnknownAttribute);
                xs.UnknownNode += new XmlNodeEventHandler(xs_UnknownNode);
                xs.UnreferencedObject += new UnreferencedObjectEventHandler(xs_UnreferencedObject);
                return (SydevanOptimizerProject)xs.Deserialize(sr);
            }
            else
            {
                throw new FileNotFoundException("File not found", r41xml);
            }
        }

        /// <summary>
        /// Unreferenced objects are ignored.
        /// </summary>
        private static void xs_UnreferencedObject(object sender, UnreferencedObjectEventArgs e)
        {
        }

        private static void xs_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            Console.WriteLine(string.Format("UnknownNode {0} at line {1}, position {2} for object {3}", e.Name, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.ToString()));
        }

        private static void xs_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            Console.WriteLine(string.Format("UnknownAttribute {0} at line {1}, position {2} for object {3}", e.Attr.Name, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.ToString()));
        }

        private static void xs_UnknownElement(object sender, XmlElementEventArgs e)
        {
            Console.WriteLine(string.Format("UnknownElement {0} at line {1}, position {2} for object {3}", e.Element.Name, e.LineNumber, e.LinePosition, e.ObjectBeingDeserialized.ToString()));
        }

    }
}
