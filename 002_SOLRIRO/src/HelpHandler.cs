/*
 * Builds a help link that carries an encrypted, encoded and URL-escaped JSON record of user and
 * context fields, and can open that link through Process.Start. SetEncryptionProps stores the IV,
 * password, salt and iteration count that BuildHelpURL hands to AesBase64Wrapper. Until
 * SetEncryptionProps is called, the three strings are null and the iteration count is 1000.
 * DoXHelp calls BuildHelpURL and launches the result only when it is non-empty. DoHelp instead
 * forwards numeric company and language ids to a separate help class.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Web;
using System.Runtime.InteropServices;

namespace SOLRIRO
{
    /// <summary>
    /// Serialized by Newtonsoft.Json with the property names exactly as declared, so the JSON keys
    /// read email, firstName, companyNumber and so on.
    /// </summary>
    struct XData

    {
        public string email { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string wibu { get; set; }
        public string companyNumber { get; set; }
        public string topic { get; set; }
        public string timestamp { get; set; }
        public string language { get; set; }
    }


    [Guid("32D0F6F5-4BFA-46EB-B010-430A4CA4C3FC")]
    [ComVisible(true)]
    public class SydevanHelpWrapper : ISydevanHelpWrapper
    {
        string IV;
        string PASSWORD;
        string SALT;

        public void SetEncryptionProps(string iv, string psw, string salt, int nIterations)
        {
            IV = iv;
            PASSWORD = psw;
            SALT = salt;
            ITERATIONS = nIterations;
        }

        public bool DoHelp(string URL, string wibu, int CompanyId, string email, string firstname, string lastname, int languageId, string topic)
        {
            return new OnlineHelp.SydevanHelp().DoHelp(URL, wibu, CompanyId, email, firstname, lastname, languageId, topic);
        }

        private int ITERATIONS = 1000;


        public string BuildHelpURL(string URL, string wibu, string Company, string email, string firstname, string lastname, string language, string topic)
        {
            // Uses local time in the sortable pattern yyyy-MM-ddTHH:mm:ss, with no time zone
            // offset.
            string timestamp = DateTime.Now.ToString("s", DateTimeFormatInfo.InvariantInfo);


            XData xData = new XData
            {
                email = email,
                firstName = firstname,
                lastName = lastname,
                wibu = wibu,
                companyNumber = Company,
                topic = topic,
                timestamp = timestamp,
                language = language
            };

            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(xData);

                AesBase64Wrapper aesBase64Wrapper = new AesBase64Wrapper();

                aesBase64Wrapper.SetProps(IV, PASSWORD, SALT, ITERATIONS);

                string encodedString = aesBase64Wrapper.EncryptAndEncode(json);

                string escaped = HttpUtility.UrlEncode(encodedString);

                string retUrl = URL;

                // Every occurrence of each placeholder is replaced, so the topic ends up both
                // inside the encrypted payload and in the URL as plain URL-encoded text.
                retUrl = retUrl.Replace("$(auth)", escaped);
                retUrl = retUrl.Replace("$(topic)", HttpUtility.UrlEncode(topic));

                return (retUrl);
            }
            catch (Exception e)
            {
                // Any failure in serialization, encryption or placeholder replacement is only
                // traced, including the one a null URL causes, and the method then falls through
                // to return null.
                Trace.TraceError("EVMENIX - BuildHelpURL " + e.Message);
            }
            return (null);
        }


        public bool DoXHelp(string URL, string wibu, string Company, string email, string firstname, string lastname, string language, string topic)
        {
            string helpurl = BuildHelpURL(URL, wibu, Company, email, firstname, lastname, language, topic);
            if (!string.IsNullOrEmpty(helpurl))
            {
                Trace.TraceInformation("EVMENIX - DoXHelp " + helpurl);
                // Process.Start can return null when no new process is started, and the method
                // reports true whenever the call does not throw.
                Process.Start(helpurl)?.Dispose();
                return (true);
            }
            return (false);
        }


    }
}
