/*
 * Holds the lines of one layout as an XML-serializable list and reduces them in place. MergeLines
 * first folds together collinear lines of equal code and thickness that touch or overlap. It then
 * cuts away the parts of lines covered by other lines and drops the emptied ones. Finally it sorts
 * the rest and numbers them. ToXml and FromXml convert the list to and from the element text that
 * the caller swaps into its document.
 */
namespace LayoutOptimizer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// The list of lines drawn on a picture
    /// </summary>
    [XmlRoot(ElementName ="LayLineList", Namespace ="")]
    public class LayLineList
    {
        /// <summary>
        /// Created once and shared by every ToXml and FromXml call.
        /// </summary>
        private static XmlSerializer xs = new XmlSerializer(typeof(LayLineList));

        [XmlElement("LayLine")]
        public List<LayLine> LayLines { get; set; }

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();

            // An empty prefix mapping keeps the serializer from writing its default xsi and xsd
            // namespace declarations on the root.
            var ns = new XmlSerializerNamespaces();
            //Add an empty namespace and empty value
            ns.Add("", "");

            XmlWriterSettings settings = new XmlWriterSettings();
            // Without a declaration, the text can be set as a fragment's InnerXml inside an
            // existing document.
            settings.OmitXmlDeclaration = true;
            XmlWriter xw = XmlWriter.Create(sb, settings);

            xs.Serialize(xw, this, ns);

            return sb.ToString();
        }

        public static LayLineList FromXml(string xmlText)
        {
            StringReader sr = new StringReader(xmlText);

            return (LayLineList)xs.Deserialize(sr);
        }

        public void MergeLines()
        {
            // merge all lines on the same line
            List<LayLine> removable = new List<LayLine>();
            // Each line not yet absorbed takes in every later line it can merge with, so a chain
            // folds up in one pass: 0..10 absorbs 8..20, becomes 0..20, then absorbs 18..30.
            for (int i = 0; i < LayLines.Count; i++)
            {
                LayLine line = LayLines[i];
                // removable is searched by reference: Equals also matches lines of another code.
                if (!removable.Exists(r => ReferenceEquals(r, line)))
                {
                    for (int j = i + 1; j < LayLines.Count; j++)
                    {
                        LayLine other = LayLines[j];
                        // != compares references here, since LayLine defines no operator
                        // overloads.
                        if (!removable.Exists(r => ReferenceEquals(r, other)) && line != other && line.CanMerge(other))
                        {
                            line.Merge(other);
                            removable.Add(other);
                        }
                    }
                }
            }
            // delete lines marked as removable
            foreach (LayLine line in removable)
            {
                // Found by reference, since the overridden Equals also matches an unmerged line
                // with equal coordinates and thickness.
                LayLines.RemoveAt(LayLines.FindIndex(l => ReferenceEquals(l, line)));
            }
            // check for redundancy
            for (int i = 0; i < LayLines.Count; i++)
            {
                LayLine line = LayLines[i];
                // Both loops reread Count, so pieces appended by CheckRedundant are themselves
                // checked against every other line.
                for (int j = 0; j < LayLines.Count; j++)
                {
                    if (i != j)
                    {
                        CheckRedundant(line, LayLines[j]);
                    }
                }
            }
            // Lines cleared by CheckRedundant are removed only now, so indices stay stable during
            // the scan above.
            DeleteEmptyLines();
            // The comparer's orientation preference comes from the first line of the list before
            // sorting.
            LayLines.Sort(new XComparer(HorizontalFirst));
            AdjustCounter();
        }


        /// <summary>
        /// Walks backwards so RemoveAt does not shift lines not yet visited.
        /// </summary>
        protected void DeleteEmptyLines()
        {
            for (int i = LayLines.Count - 1; i >= 0; i--)
            {
                if (LayLines[i].IsEmpty)
                {
                    LayLines.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Numbering restarts at 1 whenever the orientation changes between neighbours in sorted
        /// order: H, H, V, V, H get StripIDs 1, 2, 1, 2, 1. The counter == 0 test makes the first
        /// line start a run whatever its orientation.
        /// </summary>
        protected void AdjustCounter()
        {
            int counter = 0;
            bool orientation = true;
            foreach (LayLine line in LayLines)
            {
                if (counter == 0 || orientation != line.Horizontal)
                {
                    counter = 1;
                    orientation = line.Horizontal;
                }
                else
                {
                    counter++;
                }
                line.StripID = counter.ToString();
            }
        }

        public bool HorizontalFirst
        {
            get { return LayLines.Count > 0 ? LayLines[0].Horizontal : true; }
        }

        public bool CheckRedundant(LayLine line, LayLine other)
        {
            if (!line.IsEmpty && line.OnSameLine(other) && line.LineCode.CompareTo(other.LineCode) <= 0 && line.LineThick <= other.LineThick)
            {
                LayLine first = null;
                LayLine second = null;
                double intersectionMin, intersectionMax;
                if (line.Horizontal)
                {
                    intersectionMin = Math.Max(line.X1, other.X1);
                    intersectionMax = Math.Min(line.X2, other.X2);
                }
                else
                {
                    intersectionMin = Math.Max(line.Y1, other.Y1);
                    intersectionMax = Math.Min(line.Y2, other.Y2);
                }
                if (intersectionMax > intersectionMin)
                {
                    if (line.Horizontal)
                    {
                        // Strict comparisons keep zero-length pieces out, so each new line passes
                        // its constructor's invariant.
                        if (intersectionMin > line.X1)
                        {
                            first = new LayLine(line.X1, line.Y1, intersectionMin, line.Y2, line.LineThick, line.StripLevel, line.SortCode, line.LineCode);
                        }
                        if (intersectionMax < line.X2)
                        {
                            second = new LayLine(intersectionMax, line.Y1, line.X2, line.Y2, line.LineThick, line.StripLevel, line.SortCode, line.LineCode);
                        }
                    }
                    else
                    {
                        if (intersectionMin > line.Y1)
                        {
                            first = new LayLine(line.X1, line.Y1, line.X2, intersectionMin, line.LineThick, line.StripLevel, line.SortCode, line.LineCode);
                        }
                        if (intersectionMax < line.Y2)
                        {
                            second = new LayLine(line.X1, intersectionMax, line.X2, line.Y2, line.LineThick, line.StripLevel, line.SortCode, line.LineCode);
                        }
                    }
                    if (first != null)
                    {
                        LayLines.Add(first);
                    }
                    if (second != null)
                    {
                        LayLines.Add(second);
                    }
                    line.SetEmpty();
                    return true;
                }
            }
            return false;
        }
    }
}
