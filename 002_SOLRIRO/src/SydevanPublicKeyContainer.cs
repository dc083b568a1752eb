using System.Security.Cryptography;

namespace SOLRIRO
{
    /// <summary>
    /// Class to contain (and encapsulate) the public RSA key for Sydevan.
    /// </summary>
    internal static class SydevanPublicKeyContainer
    {
        /// <summary>
        /// The public RSA key for Sydevan.
        /// </summary>
        internal static RSA PublicKey
        {
            // Every access builds a new RSA instance from the embedded XML resource. Nothing is
            // cached, so callers own the instance.
            get
            {
                return getKeyFromXml(getPublicKeyXmlFromResource());
            }
        }

        private static RSACryptoServiceProvider getKeyFromXml(string keyXml)
        {
            RSACryptoServiceProvider result = new RSACryptoServiceProvider();
            // The resource must be in the RSA key XML format. Malformed XML throws here.
            result.FromXmlString(keyXml);
            return result;
        }
        
        private static string getPublicKeyXmlFromResource()
        {
            return Properties.Resources.SydevanPublicKey;
        }
    }
}
