/*
 * Exposes HTTP calls to COM clients by collecting request settings on the instance and handing
 * them to an HttpRequestHelper for each call. Every verb method creates a new helper for its URI
 * and then calls Do. Do copies content and accept types, encoding, destination file,
 * authorization, headers, timeout and the response headers to capture onto that helper. It then
 * runs either the helper's own request or DoMultiPart, which sends multipart form data through
 * RestSharp, and deserializes the result when the Accept type marks JSON. Result, error, status
 * and Location are read afterwards from the latest helper, while settings, headers and multipart
 * parameters stay on the instance, since no method here clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using RestSharp;
using System.Linq;
using RestSharp.Authenticators;
namespace SOLRIRO
{
    [Guid("284FE1CC-AC0D-4FA5-BAA2-E41F3266608E")]
    [ComVisible(true)]
    public class RestRequest : IRestRequest
    {
        private const string MethodGet = "GET";
        private const string MethodPost = "POST";
        private const string MethodPut = "PUT";
        /// <summary>
        /// A multipart entry whose key is exactly this marker is sent as a file, with its value
        /// taken as the file path.
        /// </summary>
        private const string BinFileKey = "@";

        /// <summary>
        /// Holds milliseconds once set through SetTimeout, and Do passes it to the helper
        /// unchanged, including the default 0.
        /// </summary>
        public int Timeout { get; set; } = 0;

        private HttpRequestHelper hrh = null;

        public string ContentType = null;
        public string AcceptType = null;
        public string EncodeStr = null;
        public string DestionationPath = null;

        public string MainEntityName = null;

        public ResultFormatMode resultformat = ResultFormatMode.Raw;
        public bool UseRestSharp { get; set; } = false;

        protected List<KeyValuePair<string, string>> Headers { get; set; }
        protected string UserName = null;
        protected string Password = null;

        /// <summary>
        /// Keys are registered by AddResponseHeader, and their values stay null until a request
        /// fills them in.
        /// </summary>
        public Dictionary<string, string> ResponseHeaders = null;

        public string Auth { get; set; }
        public void SetAuthorization(string auth)
        {
            Auth = auth;
        }


        public bool IsJson
        {
            get
            {
                return !string.IsNullOrEmpty(AcceptType) && AcceptType.EndsWithIgnoreCase("json");
            }
        }

        /// <summary>
        /// Any int is accepted, because the cast does not check that the value names a defined
        /// ResultFormatMode member.
        /// </summary>
        public void SetResultFormat(int resultformat)
        {
            this.resultformat = (ResultFormatMode) resultformat;
        }

        public string SetDestionationPath(string fpath)
        {
            DestionationPath = fpath;
            return (fpath);
        }

        public string SetEncoding(string encodingstr)
        {
            EncodeStr = encodingstr;
            return encodingstr;
        }

        /// <summary>
        /// A non-empty name switches the result format to Hierarchy, while null or empty leaves the
        /// current format as it is. In both cases Accept and Content type become application/json,
        /// which makes IsJson true.
        /// </summary>
        public string SetJsonMain(string mainentityname)
        {
            if (!string.IsNullOrEmpty(mainentityname))
                resultformat= ResultFormatMode.Hierarchy;
            MainEntityName = mainentityname;
            return SetAcceptContentType("application/json");
        }

        public string SetContentType(string contenttype)
        {
            ContentType = contenttype;
            return (contenttype);
        }

        public string SetAcceptType(string accepttype)
        {
            AcceptType = accepttype;
            return (accepttype);
        }

        public string SetAcceptContentType(string actype)
        {
            AcceptType = actype;
            ContentType = actype;
            return (actype);
        }

        /// <summary>
        /// When either value is empty the call returns false and keeps any credentials stored
        /// earlier.
        /// </summary>
        public bool SetBasicAuthentication(string username, string password)
        {
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                UserName = username;
                Password = password;
                return true;
            }
            return (false);
        }

        // -----------------------------------
        private bool Do()   // need to set uri before
        {
            // Returns false when no verb method has created a helper yet.
            if (hrh != null)
            {
                // Only non-empty settings are copied, so an empty one leaves the helper's own
                // value in place. A set DestionationPath overrides the fpath passed to Request or
                // GetToFile.
                if (!string.IsNullOrEmpty(DestionationPath)) hrh.destfpath = DestionationPath;
                if (!string.IsNullOrEmpty(EncodeStr)) hrh.SetEncoding(EncodeStr);
                if (!string.IsNullOrEmpty(ContentType)) hrh.ContentType = ContentType;
                if (!string.IsNullOrEmpty(AcceptType)) hrh.AcceptType = AcceptType;

                hrh.Auth = Auth;

                // A non-empty Auth string takes precedence, so basic credentials are handed over
                // only when Auth is empty. DoMultiPart uses the same order.
                if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password)&& string.IsNullOrEmpty(Auth))
                {
                    hrh.UserName = UserName;
                    hrh.Password = Password;
                }
                hrh.Headers = this.Headers;
                hrh.ResponseHeaders = ResponseHeaders;

                hrh.Timeout = Timeout;

                hrh.UseRestSharp=UseRestSharp;

                bool bDone;


                // DoMultiPart reads none of requestdata, ContentType, AcceptType, EncodeStr or
                // Timeout, so those settings have no effect on a multipart call.
                if (MultipartParams != null && MultipartParams.Count > 0)
                {
                    bDone = DoMultiPart();
                }
                else
                {
                    bDone = hrh.Do();
                }

                if (bDone && IsJson)
                {
                    // The deserialization result replaces bDone, so a response that cannot be
                    // deserialized makes the call return false even though the request itself
                    // succeeded.
                    bDone = hrh.DeserializeResult(MainEntityName, resultformat);
                }


                return bDone;
            }
            return (false);
        }

        /// <summary>
        /// General entry point: the method string is passed through as given, and RequestDataMode
        /// is handed to the helper to interpret.
        /// </summary>
        public bool Request(string method, string uri, string fpath, string requestdata, int RequestDataMode)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = method;
            hrh.destfpath = fpath;
            hrh.requestdata = requestdata;
            hrh.RequestDataMode = RequestDataMode;
            return Do();
        }

        public bool Get(string uri)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodGet;
            return Do();
        }

        public bool GetToFile(string uri, string fpath)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodGet;
            hrh.destfpath = fpath;
            return Do();
        }

        public bool PostFile(string uri, string fpath)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodPost;
            try
            {
                // The whole file is read as text before anything is sent. A read failure, or any
                // exception from Do, is stored as the helper's error message and as a result
                // prefixed with Error:, and false is returned.
                hrh.requestdata = File.ReadAllText(fpath);
                return Do();
            }
            catch (Exception E)
            {
                hrh.errormsg = E.Message;
                hrh.result = "Error:" + hrh.errormsg;

            }
            return false;
        }

        public bool PutFile(string uri, string fpath)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodPut;
            try
            {
                // Same handling as PostFile, but sent with PUT.
                hrh.requestdata = File.ReadAllText(fpath);
                return Do();
            }
            catch (Exception E)
            {
                hrh.errormsg = E.Message;
                hrh.result = "Error:" + hrh.errormsg;

            }
            return false;
        }

        public bool Post(string uri, string requestdata)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodPost;
            hrh.requestdata = requestdata;
            return Do();
        }
        
        public bool PostToFile(string uri, string fpath, string requestdata)
        {
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodPost;
            hrh.destfpath = fpath;
            hrh.requestdata = requestdata;
            return Do();
        }
        
        
        /// <summary>
        /// Before any request these accessors return an empty string, false or 0.
        /// </summary>
        public string GetErrorMessage()
        {
            return (hrh!=null?hrh.errormsg:"");
        }

        public string Error { get => GetErrorMessage(); }

        public string GetResult()
        {
            return (hrh != null ? hrh.result : "");
        }

        public string Result { get=> GetResult(); }

        public bool HasError()
        {
            return (hrh != null ? hrh.HasError:false);
        }

        public int GetHttpStatus()
        {
            return (hrh != null ? hrh.HttpStatus : 0);
        }

        public int HttpStatus { get => GetHttpStatus(); }


        //-----------------------------------

        public bool FeedProject(string uri, string r41xml)
        {
            // Sets Accept and Content type to application/json without changing the result format.
            SetJsonMain(null);
            hrh = new HttpRequestHelper(uri);
            hrh.method = MethodPost;
            try
            {
                // The project is loaded from the XML path, converted into a new project with one
                // assembly per part file, and posted as JSON, with the path itself stored as the
                // external reference. Any failure along the way is recorded the same way as a file
                // read failure in PostFile.
                SOLRIRO.CO.SydevanOptimizerProject r41 = SOLRIRO.CO.SydevanOptimizerProject.FromXMLPath(r41xml);
                 SOLRIRO.ASMS2.NewProject np = new SOLRIRO.ASMS2.NewProject
                {
                    Name = r41.ID,
                    Customer = r41.Customer,
                    ExternalRef = r41xml
                };
                foreach (SOLRIRO.CO.PartFile pf in r41.PartCollection.partfiles)
                {
                    np.AddAssemblyFromPartFile(pf);
                }
                hrh.requestdata = np.ToJson();
                // Called with EncodeStr even when it is null, whereas Do calls SetEncoding only
                // for a non-empty value.
                hrh.SetEncoding(EncodeStr);
                return Do();
            }
            catch (Exception E)
            {
                hrh.errormsg = E.Message;
                hrh.result = "Error:" + hrh.errormsg;

            }

            return false;
        }


        public string GetHeaderLocation()
        {
            return (hrh != null ? hrh.Header_Location : "");
        }


        // ---------------------------------
        public bool AddResponseHeader(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                if (ResponseHeaders == null) ResponseHeaders = new Dictionary<string, string>();
                // Dictionary.Add throws ArgumentException when the same key is registered twice.
                ResponseHeaders.Add(key, null);
                return true;
            }
            return false;
        }

        public string GetResponseHeader(string key)
        {
            // Returns an empty string for a key that was never registered.
            if (ResponseHeaders != null)
            {
                if (ResponseHeaders.ContainsKey(key))
                    return ResponseHeaders[key];
            }
            return "";
        }


        // ---------------------------------
        protected List<KeyValuePair<string, string>> MultipartParams = null;

        public bool AddMultiPart(string key, string v)
        {
            // An entry is accepted when either its key or its value is non-empty.
            if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(v))
            {
                if (MultipartParams == null) MultipartParams = new List<KeyValuePair<string, string>>();
                MultipartParams.Add(new KeyValuePair<string, string>(key, v));
                return true;
            }
            return false;
        }

        public bool IsFile(KeyValuePair<string, string> kvp)
        {
            return (kvp.Key == BinFileKey);
        }

        /// <summary>
        /// Sends to the helper's URI itself, since the resource path is empty. It uses an
        /// Authorization header when Auth is set and basic authentication otherwise.
        /// </summary>
        public bool DoMultiPart()
        {
            RestSharp.RestClient client = new RestSharp.RestClient(hrh.uri);

            if (!string.IsNullOrEmpty(Auth))
            {
                client.AddDefaultHeader("Authorization", Auth);
            }
            else if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
            {
                client.Authenticator = new HttpBasicAuthenticator(UserName, Password);
            }

            RestSharp.RestRequest request = new RestSharp.RestRequest("", ToRestSharpMethodId(hrh.method)) { AlwaysMultipartFormData = true };
            if (Headers != null)
            {
                foreach (var h in Headers)
                    request.AddHeader(h.Key, h.Value);
            }

            // A single marker entry is named file; with several, the names are file1, file2 and so
            // on. The count covers every marker entry, but the numbering advances only for paths
            // that exist, so three entries whose second path is missing are sent as file1 and
            // file2. Missing files are skipped without error.
            int NumFiles = MultipartParams.Count(p => IsFile(p));
            int FileId = 0;

            foreach (var p in MultipartParams)
            {
                if (IsFile(p))
                {

                    var f = new FileInfo(p.Value);
                    if (f.Exists)
                    {
                        FileId++;
                        string sFileId = "file";
                        if (NumFiles > 1) sFileId += FileId.ToString();
                        request.AddFile(sFileId, f.FullName);
                    }
                }
                else
                {   

                    request.AddParameter(p.Key, p.Value);
                }
            }

            try
            {
                // Success here means Execute returned. The status code is stored for callers, and
                // a 4xx or 5xx response still yields true.
                IRestResponse response = client.Execute(request);
                hrh.HttpStatus = (int)response.StatusCode;

                if (ResponseHeaders != null)
                {
                    // The keys are copied to a list so the loop does not enumerate the dictionary
                    // it is writing to.
                    var headers = new List<string>(ResponseHeaders.Keys);

                    foreach (var key in headers)
                    {
                        // Header names are matched ignoring case. A registered header missing
                        // from the response is stored as null, and GetResponseHeader then returns
                        // null rather than "".
                        ResponseHeaders[key] = response.Headers.FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
                    }
                }
                hrh.result = response.Content;

                if (!string.IsNullOrEmpty(hrh.destfpath))
                {
                    // The response text is also written to the destination file, overwriting any
                    // existing file there.
                    File.WriteAllText(hrh.destfpath, hrh.result);

                }
                return true;


            }
            catch (Exception E)
            {
                hrh.errormsg = E.Message;
                hrh.result = "Error:" + hrh.errormsg;

            }
            return false;
        }

        /// <summary>
        /// Matching ignores case through ToUpper, and unknown methods such as PATCH fall back to
        /// POST.
        /// </summary>
        public static Method ToRestSharpMethodId(string method)
        {
            switch (method.ToUpper())
            {
                case MethodGet:
                    return (Method.GET);
                case MethodPost:
                    return (Method.POST);
                case MethodPut:
                    return (Method.PUT);
                case "DELETE":
                    return (Method.DELETE);
                case "HEAD":
                    return (Method.HEAD);
            }
            return (Method.POST);
        }
        /// <summary>
        /// Entries with an empty key are ignored, while repeated keys are all kept and sent.
        /// </summary>
        public void AddHeader(string key, string value)
        {

            if (!string.IsNullOrEmpty(key))
            {
                if (Headers == null) Headers = new List<KeyValuePair<string, string>>();
                Headers.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        /// <summary>
        /// Positive values are converted from seconds to milliseconds, so 30 gives 30000; zero or
        /// negative values are stored unchanged.
        /// </summary>
        public void SetTimeout(int timeoutinsecs)
        {
            if (timeoutinsecs > 0)
                Timeout = 1000 * timeoutinsecs;
            else
                Timeout = timeoutinsecs;
        }

        /// <summary>
        /// Do copies this flag to the helper on the next request.
        /// </summary>
        public void DoUseRestSharp()
        {
            UseRestSharp = true;
        }
    }
}
