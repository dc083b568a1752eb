/*
 * Reads a signed license XML file and answers license questions with XPath queries against it.
 * Load keeps the file only when it holds exactly one Signature element whose references include
 * the whole document and whose signature verifies against the stored public key. Otherwise the
 * held document becomes an empty one, so later lookups find nothing. Most queries are keyed by a
 * ProductLicense ID. ExpDate reads the trial, license and support dates, ModuleLicenseNodePath
 * uses them to choose between TrialValue and LicenseValue, and the quantity methods fold the
 * matching values into one number. List results are joined with semicolons by the AddDelimited
 * helpers, which skip empty entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography.Xml;

using System.Security.Cryptography;

namespace SOLRIRO
{
    [Guid("EA5C9EF3-7EFA-4D6C-B620-FC924005544F")]
    [ComVisible(true)]
    public class LicenseCheck : ILicenseCheck
    {
        private XmlDocument xmlDoc { get; set; }

        /// <summary>
        /// The match must be an element: a path that selects an attribute or a text node fails the
        /// cast with InvalidCastException, and no match at all returns null.
        /// </summary>
        public XmlElement GetNode(string nodepath)
        {
            return (XmlElement) xmlDoc.SelectSingleNode(nodepath);
        }

        public string GetNodeText(string nodepath)
        {
            XmlElement node = GetNode(nodepath);
            if (node != null) return node.InnerText;
            return null;
        }


        /// <summary>
        /// A trial lookup needs an unexpired TrialDate. A non-trial lookup accepts an unexpired or
        /// absent LicenseDate, or else any non-empty SupportDate whatever its value. When none of
        /// these holds, or no document has been loaded, null is returned, and ModuleLicense then
        /// returns null while the quantity methods keep their starting values.
        /// </summary>
        public string ModuleLicenseNodePath(string licid, string modid, bool bTrial)
        {
            if (xmlDoc != null)
            {
                string nodename = null;
                if (bTrial)
                {
                    if (IsValidTrialDate(licid)) nodename = "TrialValue";
                }
                else
                {
                    if (IsValidLicenseDate(licid)) nodename = "LicenseValue";
                    else if (!string.IsNullOrEmpty(SupportDate(licid))) nodename = "LicenseValue";
                }
                if (string.IsNullOrEmpty(nodename)) return null;
                string nodepath = string.Format("//ProductLicense[@ID='{0}']/descendant::ModuleLicense[@ModuleID='{1}']/{2}", licid, modid, nodename);
                return nodepath;
            }
            return null;
        }

        public string ModuleLicense(string licid, string modid, bool bTrial)
        {
            string nodepath = ModuleLicenseNodePath(licid, modid, bTrial);
            if (!string.IsNullOrEmpty(nodepath)) return GetNodeText(nodepath);
            return null;
        }

        /// <summary>
        /// EASY and MOD_NOREPORT take the smallest value, starting from 99999 and reporting -1 when
        /// nothing is lower, so values 5 and 0 give 0. Outside trial, the four maximum-number
        /// modules count an empty value as 0, then treat 0 as 99999, take the largest and report
        /// 99999 as 0; values 10 and empty give 0, while 10 and 20 give 20. All other modules take
        /// the largest non-empty value, or -1 when there is none.
        /// </summary>
        public int ModuleLicenseMaxQty(string licid, string modid, bool bTrial)
        {
            bool bUnlimted = modid == "EASY" || modid == "MOD_NOREPORT";
            bool bMax = !bTrial && (modid == "STK_MAXNUMBER" || modid == "STK_TOTNUMBER" || modid == "STD_MAXNUMBER" || modid == "STK_TOTPERMAT");
            int lUnlimit = bUnlimted ? 99999: -1;
            string nodepath = ModuleLicenseNodePath(licid, modid, bTrial);
            if (!string.IsNullOrEmpty(nodepath))
            {
                XmlNodeList xnl = xmlDoc.SelectNodes(nodepath);
                if (xnl != null && xnl.Count > 0)
                {
                    foreach (XmlNode xn in xnl)
                    {
                        if (!string.IsNullOrEmpty(xn.InnerText) || bMax)
                        {
                            int lVal = StrToInt(xn.InnerText);
                            if (bUnlimted)
                            {
                                if (lVal < lUnlimit) lUnlimit = lVal;
                            }
                            else
                            {
                                if (bMax && lVal == 0) lVal = 99999;
                                if (lVal > lUnlimit) lUnlimit = lVal;
                            }
                        }
                    }
                }
            }
            return bUnlimted ? (lUnlimit == 99999 ? -1 : lUnlimit) : (bMax && lUnlimit==99999 ? 0 : lUnlimit);
        }

        public int ModuleLicenseQty(string licid, string modid)
        {
            // Combines the trial and regular results by taking the larger one and clamping
            // negatives to 0, so trial -1 and regular 3 give 3.
            int qlic = ModuleLicenseMaxQty(licid, modid, true);
            int qdem = ModuleLicenseMaxQty(licid,modid, false);
            int qm = Math.Max(qlic, qdem);
            return qm < 0 ? 0 : qm;
        }
        /// <summary>
        /// Returns null for a null list and an empty string when no node has text, so the texts a,
        /// empty and b give a;b.
        /// </summary>
        public static string DelimitedString(XmlNodeList nl)
        {
            if (nl==null) return (null);
            string s = "";
            foreach (XmlNode xn in nl)
            {
                AddDelimited(ref s, xn.InnerText);
            }
            return s;

        }
        public static void AddDelimited(ref string s, string f)
        {
            if (!string.IsNullOrEmpty(f))
            {
                if (!string.IsNullOrEmpty(s)) s = s + ";";
                s = s + f;
            }
         }
         /// <summary>
         /// The prefix is added only together with a non-empty value, so an empty value adds
         /// neither the prefix nor a separator.
         /// </summary>
         public static void AddDelimited(ref string s, string prefix, string f)
         {
              if (!string.IsNullOrEmpty(f))
              {
                  if (!string.IsNullOrEmpty(s)) s = s + ";";
                  s = s + prefix + f;
              }
         }

        /* Especific querys */

        public string LanguageList(string licid)
        {
            if (xmlDoc != null)
            {
                string nodepath = string.Format("//ProductLicense[@ID='{0}']/descendant::AllowedLanguages/Language", licid);
                XmlNodeList xnl = xmlDoc.SelectNodes(nodepath);
                return DelimitedString(xnl);
            }
            return (null);
        }

        /// <summary>
        /// Every child node of each Key contributes its inner text, not only child elements.
        /// ProductCode children are marked with PC:, so children ProductCode X and Serial Y give
        /// PC:X;Y.
        /// </summary>
        public string KeyList(string licid)
        {
            string list = "";


            if (xmlDoc != null)
            {
                string nodepath = string.Format("//ProductLicense[@ID='{0}']/descendant::Keys/Key", licid);
                XmlNodeList xnl = xmlDoc.SelectNodes(nodepath);
                if (xnl != null)
                {
                    foreach (XmlNode xn in xnl)
                    {
                        XmlNodeList xnl2 = xn.ChildNodes;
                        if (xnl2 != null)
                        {
                            foreach (XmlNode xnl2i in xnl2)
                            {
                                if (xnl2i.Name == "ProductCode")
                                    AddDelimited(ref list, "PC:", xnl2i.InnerText);
                                else
                                    AddDelimited(ref list, xnl2i.InnerText);
                            }
                        }

                    }
                }

            }
            return list;
        }

        /* Querys to common nodes */
        public string Customer()
        {
            return GetNodeText("//Customer/Name");
        }


        /// <summary>
        /// fieldid is appended as a relative XPath step, so it may name a nested path such as A/B
        /// under the ProductLicense.
        /// </summary>
        public string ProdLicField(string licid, string fieldid)
        {
            string nodepath = string.Format("//ProductLicense[@ID='{0}']/{1}", licid, fieldid);
            return GetNodeText(nodepath);
        }

        public string TrialDate(string licid)
        {
            return ExpDate(licid, "TrialDate");
        }

        public string LicenseDate(string licid)
        {
            return ExpDate(licid, "LicenseDate");
        }

        public string SupportDate(string licid)
        {
            return ExpDate(licid, "SupportDate");
        }


        public bool IsValidTrialDate(string licid)
        {
            return IsValidDate(TrialDate(licid), false);
        }

        public bool IsValidLicenseDate(string licid)
        {
            return IsValidDate(LicenseDate(licid), true);
        }

        /// <summary>
        /// Parses with the current culture and compares against the local clock, time of day
        /// included. A date-only value therefore stops being valid once that day begins, and
        /// unparsable text counts as expired.
        /// </summary>
        public static bool IsValidDate(string datestr, bool bValidOnEmpty)
        {
            if (string.IsNullOrEmpty(datestr)) return (bValidOnEmpty);
            try
            {
                DateTime dt = DateTime.Parse(datestr);
                return dt >= DateTime.Now;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Returns null when the ExpireDates child named by dateid is absent.
        /// </summary>
        public string ExpDate(string licid, string dateid)
        {
            string nodepath = string.Format("//ProductLicense[@ID='{0}']/ExpireDates/{1}", licid, dateid);
            return GetNodeText(nodepath);
        }

        public string ProdLicList(string appid)
        {
            string list = "";
            if (xmlDoc != null)
            {
                string nodepath = string.Format("//Application[@Name='{0}']/descendant::ProductLicense", appid);
                XmlNodeList xnl = xmlDoc.SelectNodes(nodepath);
                if (xnl != null)
                {
                    foreach (XmlNode xn in xnl)
                    {
                        // Each matched ProductLicense is expected to carry an ID attribute.
                        string s = xn.Attributes["ID"].Value;
                        AddDelimited(ref list, s);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Convert.ToInt32 follows the current culture. Null, empty, non-numeric or out-of-range
        /// text all give 0, so "12" gives 12 and "abc" gives 0.
        /// </summary>
        public static int StrToInt(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                try
                {
                    return Convert.ToInt32(s);
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }

        public int Load(string xmlpath)
        {
            // Reset first, so that a failed load also discards any license accepted earlier.
            xmlDoc = new XmlDocument();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlpath);

                SignedXml signedXml = new SignedXml(doc);


                 // Exactly one element named Signature is required; a file with none or with
                 // several is rejected.
                 XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
                if (nodeList.Count == 1)
                {
                    XmlElement signedElement = (XmlElement)nodeList[0];
                    if (signedElement != null)
                    {
                        signedXml.LoadXml(signedElement);
                        // The whole-document reference check and the cryptographic check must both
                        // pass before the document is kept. The result is 1 when accepted and 0
                        // otherwise, and every exception also yields 0.
                        if (CoversWholeDocument(signedXml) && signedXml.CheckSignature(SydevanPublicKeyContainer.PublicKey))
                        {
                            xmlDoc = doc;
                            return (1);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Under XML Signature rules, an empty reference URI denotes the whole document that
        /// contains the signature, and one such reference among several is enough.
        /// </summary>
        private static bool CoversWholeDocument(SignedXml signedXml)
        {
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                if (reference.Uri == "") return true;
            }
            return false;
        }


    }
}
