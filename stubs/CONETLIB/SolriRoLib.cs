// Stand-in for the outside CONETLIB library that COLib.EncryptXPRG2CPRG calls. The CPRG format
// is not part of this code base, so this stand-in writes its own encoding: the XPRG document,
// loaded as XML, saved as UTF-8 text compressed with GZip.
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace CONETLIB
{
    public static class SolriRoLib
    {
        /// <summary>
        /// Returns outputFullFilename once written, or "Error:" and the message when the input
        /// can't be read or the output can't be written.
        /// </summary>
        public static string EncryptXPRG2CPRG(string xprgXmlPath, string outputFullFilename)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(xprgXmlPath);
                using (FileStream fs = File.Create(outputFullFilename))
                using (GZipStream zip = new GZipStream(fs, CompressionMode.Compress))
                {
                    doc.Save(zip);
                }
                return outputFullFilename;
            }
            catch (Exception e)
            {
                return "Error:" + e.Message;
            }
        }
    }
}
