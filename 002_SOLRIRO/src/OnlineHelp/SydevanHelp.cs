/*
 * Fills the $(name) placeholders of a help URL with the caller's details and hands the result to
 * Process.Start to open.
 */
using System.Diagnostics;
using System.Web;

namespace OnlineHelp
{
    /// <summary>
    /// Opens the online help with the caller's details put into the URL's $(name) placeholders.
    /// </summary>
    public class SydevanHelp : ISydevanHelp
    {
        public bool DoHelp(string URL, string wibu, int CompanyId, string email, string firstname, string lastname, int languageId, string topic)
        {
            // A null or empty URL opens nothing and gives false.
            if (string.IsNullOrEmpty(URL))
                return false;
            // Each value is URL-encoded before it replaces its placeholder, and String.Replace
            // matches case-sensitively, so a placeholder written as $(Email) stays in the URL.
            string helpurl = URL.Replace("$(wibu)", HttpUtility.UrlEncode(wibu))
                .Replace("$(companyid)", HttpUtility.UrlEncode(CompanyId.ToString()))
                .Replace("$(email)", HttpUtility.UrlEncode(email))
                .Replace("$(firstname)", HttpUtility.UrlEncode(firstname))
                .Replace("$(lastname)", HttpUtility.UrlEncode(lastname))
                .Replace("$(languageid)", HttpUtility.UrlEncode(languageId.ToString()))
                .Replace("$(topic)", HttpUtility.UrlEncode(topic));
            Trace.TraceInformation("EVMENIX - DoHelp " + helpurl);
            // Process.Start gives null when no new process is started, hence the null check before
            // the handle is released.
            Process.Start(helpurl)?.Dispose();
            return true;
        }
    }
}
