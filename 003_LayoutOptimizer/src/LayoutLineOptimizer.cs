/*
 * Rewrites one project XML file in place, replacing each LayLineList element at the expected path
 * with its merged, sorted and renumbered version. Each element is deserialized from its own text,
 * reduced by MergeLines, serialized back and put in its place as a fragment. The file is saved
 * once, after every element is done.
 */
namespace LayoutOptimizer
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Merge lines in the SYDEVAN xml file
    /// </summary>
    [System.Runtime.InteropServices.Guid("365467F2-4A42-4E44-A9FB-6C174229FFE2")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class LayoutLineOptimizer : ILayoutLineOptimizer
    {

        /// <summary>
        /// Optimize lines of the SYDEVAN xml
        /// </summary>
        /// <param name="sydevanXMLFilePath">Path to the xml file produced by SYDEVAN</param>
        /// <returns>1 when successful</returns>
        public int OptimizeLines(string sydevanXMLFilePath)
        {
            FileInfo fInfo = new FileInfo(sydevanXMLFilePath);
            // A missing file returns 0 without any message.
            if (fInfo.Exists)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external resources referenced by the document are not fetched
                // while loading.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.Load(fInfo.FullName);
                    var lineLists = xmlDoc.SelectNodes("/SydevanOptimizerProject/Result/LayoutList/Layout/LayLineList");
                    foreach (XmlNode lineList in lineLists)
                    {
                        LayLineList lines = LayLineList.FromXml(lineList.OuterXml);
                        lines.MergeLines();
                        XmlDocumentFragment frag = xmlDoc.CreateDocumentFragment();
                        frag.InnerXml = lines.ToXml();
                        lineList.ParentNode.ReplaceChild(frag, lineList);
                    }
                    xmlDoc.Save(fInfo.FullName);
                    return 1;
                }
                catch (Exception e)
                {
                    // Any failure is printed and yields 0; an exception thrown before Save leaves
                    // the file on disk unchanged.
                    Console.WriteLine("LayoutOptimizer Error: {0} : {1}", fInfo.FullName, e.Message);
                }
            }
            return 0;
        }
    }
}
