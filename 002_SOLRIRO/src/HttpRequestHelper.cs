/*
 * Performs one configurable HTTP request and keeps its outcome on the instance. A caller sets uri,
 * method, body and mode, headers and credentials, and registers wanted response header names with
 * AddResponseHeader. It then calls Do and reads result, HttpStatus, Header_Location and
 * ResponseHeaders. DeserializeResult can then rewrite a JSON result into tabbed text. Do sends
 * through RestSharp only under narrow conditions, otherwise through HttpWebRequest. The errormsg
 * setter also replaces result and sets HasError, so errors and output share one field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using RestSharp;

namespace SOLRIRO
{
    public class HttpRequestHelper
    {
        string _errormsg;     
        public string uri { get; set; }
        public string method { get; set; }
        public string requestdata { get; set; }
        /// <summary>
        /// 0 sends requestdata as body text, 1 treats it as a path whose text is sent, and 2 treats
        /// it as a path whose raw bytes are sent.
        /// </summary>
        public int RequestDataMode { get; set; }
        public string result { get; set; }
        /// <summary>
        /// When set, Do also writes the response here: text for text responses, decoded bytes for
        /// image responses.
        /// </summary>
        public string destfpath { get; set; }

        //errors
        public string errormsg { get { return _errormsg; } set { _errormsg = value; result = "Error:" + value; HasError = true; } }

        /// <summary>
        /// Set to true by the errormsg setter, which also replaces result with "Error:" plus the
        /// message; Do never sets it back to false.
        /// </summary>
        public bool HasError { get; set; }

        //content type
        public string ContentType { get; set; }
        public string AcceptType { get; set; }
        //headers
        public int HttpStatus { get; set; }
        /// <summary>
        /// Neither path follows redirects, so after a 3xx this holds the redirect target.
        /// </summary>
        public string Header_Location { get; private set; }

        public List<KeyValuePair<string, string>> Headers { get; set; }

        /// <summary>
        /// Keys are registered with null values by AddResponseHeader, and Do fills in the value of
        /// each after a response.
        /// </summary>
        public Dictionary<string, String> ResponseHeaders { get; set; }

        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// A complete Authorization header value; when set, it takes precedence over UserName and
        /// Password on both paths.
        /// </summary>
        public string Auth { get; set; }

        /// <summary>
        /// In milliseconds; 0 keeps the library's default timeout.
        /// </summary>
        public int Timeout { get; set; } = 0;

        /// <summary>
        /// Non-null forces the HttpWebRequest path, encodes a string body with it, and decodes a
        /// text response with it.
        /// </summary>
        public Encoding encode = null;
        /// <summary>
        /// Honoured only when encode is null, RequestDataMode is 0 and the content type is not a
        /// zip type.
        /// </summary>
        public bool UseRestSharp { get; set; } = false;

        public HttpRequestHelper(string uri)
        {
            RequestDataMode = 0;
            this.uri = uri;
            method = "GET";
            ContentType = "text/plain";
            AcceptType = "text/plain";

            // The bitwise OR adds TLS 1.2 to the protocols already enabled, for every
            // ServicePointManager connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Only "utf-8" and "utf8", in any case, are recognised. Any other value leaves encode as
        /// it was and returns it, so "latin1" on a fresh instance returns null.
        /// </summary>
        public Encoding SetEncoding(string encodingstr)
        {
            if(!string.IsNullOrEmpty(encodingstr))
            {
                if(encodingstr.Equals("utf-8", StringComparison.InvariantCultureIgnoreCase) || encodingstr.Equals("utf8", StringComparison.InvariantCultureIgnoreCase))
                    encode = Encoding.UTF8;
            }
            return encode;
        }

        /// <summary>
        /// Duplicate keys are kept and all of them are sent; an empty key is ignored.
        /// </summary>
        public void AddHeader(string key, string value)
        {
            if(!string.IsNullOrEmpty(key))
            {
                if (Headers == null)
                    Headers = new List<KeyValuePair<string, string>>();
                Headers.Add(new KeyValuePair<string, string>(key, value));
            }
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when the same name is registered twice.
        /// </summary>
        public void AddResponseHeader(string key)
        {
            if(!string.IsNullOrEmpty(key))
            {
                if(ResponseHeaders == null)
                    ResponseHeaders = new Dictionary<string, string>();
                ResponseHeaders.Add(key, null);
            }
        }
       
  
        //parse uri (may contains username:password@)
        private static bool ParseHttpUri(string uri, out string link, out string username, out string password)
        {
            link = null;
            username = null;
            password = null;
            if(!string.IsNullOrEmpty(uri))
            {
                // Credentials end at the last '@' before the path, query or fragment; an '@' in
                // those, as in an email parameter, is not one.
                int authority = uri.IndexOf("://") >= 0 ? uri.IndexOf("://") + 3 : 0;
                int end = uri.IndexOfAny(new[] { '/', '?', '#' }, authority);
                int n = (end >= 0 ? uri.Substring(0, end) : uri).LastIndexOf('@');
                // An '@' at position 0 leaves no room for credentials, so the URI is used as it
                // stands.
                if (n > 0)
                {
                    string pre = "";
                    string sh = uri.Substring(0, n);
                    int nn = uri.IndexOf("://"); // https:// or http://
                    if (nn >= 0)
                    {
                        pre = sh.Substring(0, nn + 3);
                        sh = sh.Substring(nn + 3);
                    }
                    link = pre + uri.Substring(n + 1);
                    if (!string.IsNullOrEmpty(sh))
                    {
                        string[] a = sh.Split(':');
                        if (a.Length > 0) username = a[0];
                        if (a.Length > 1) password = a[1];
                    }
                }
                else
                {
                    link = uri;
                }
                return true;
            }
            return false;
        }

        public bool IsZippedContentType
        {
            get => SF.IsInList(new string[] { "application/zip", "application/gzip" }, ContentType);
           }
        //execute request
        public bool Do()
        {
            string link, username, password;
            // Cleared first so output from an earlier call can't be mistaken for this one's.
            result = "";
            // An empty method or uri returns false without touching errormsg or HasError.
            if (!string.IsNullOrEmpty(method) && ParseHttpUri(uri, out link, out username, out password))
            {
                HttpWebResponse res = null;
                try
                {
                    // Credentials found in the URI replace UserName and Password on the instance
                    // and remain set for later calls.
                    if (!string.IsNullOrEmpty(username))
                    {
                        UserName = username;
                        Password = password;
                    }
                    var useRestSharp = UseRestSharp && encode == null && RequestDataMode == 0 && !IsZippedContentType;
                    if(useRestSharp)
                    {
                        var client = new RestSharp.RestClient(uri);
                        
                        if(!string.IsNullOrEmpty(Auth))
                        {
                            client.AddDefaultHeader("Authorization", Auth);
                        }
                        else
                        {
                            if(!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
                            {
                                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(UserName, Password);
                            }
                        }
                        client.FollowRedirects = false;
                        var request = new RestSharp.RestRequest("", RestRequest.ToRestSharpMethodId(method));
                        if (Timeout != 0)
                            request.Timeout = Timeout;
                        if (!string.IsNullOrEmpty(AcceptType))
                            request.AddParameter("Accept", AcceptType, RestSharp.ParameterType.HttpHeader);
                        if (!string.IsNullOrEmpty(ContentType))
                            request.AddParameter("Content-Type", ContentType, RestSharp.ParameterType.HttpHeader);

                        if (Headers != null)
                        {
                            foreach (var t in Headers)
                                request.AddHeader(t.Key, t.Value);
                        }

                        if (!string.IsNullOrEmpty(requestdata))
                            request.AddParameter(ContentType, requestdata, RestSharp.ParameterType.RequestBody);

                        // RestSharp's Execute does not throw for HTTP error statuses, so a 4xx or
                        // 5xx still reaches the return of true, with HttpStatus set.
                        var response = client.Execute(request);
                        HttpStatus = (int) response.StatusCode;

                        if(ResponseHeaders != null)
                        {
                            var hks = new List<string>(ResponseHeaders.Keys);
                            foreach(var k in hks)
                            {
                                // Response header names are matched ignoring case, as
                                // GetResponseHeader does on the other path.
                                ResponseHeaders[k] = response.Headers.FirstOrDefault(p => p.Name.Equals(k, StringComparison.OrdinalIgnoreCase))?.Value?.ToString();
                           }
                        }

                        result = response.Content;
                        Header_Location = response.Headers?.FirstOrDefault(p => p.Name.Equals("Location", StringComparison.OrdinalIgnoreCase))?.Value?.ToString();

                        if (!string.IsNullOrEmpty(destfpath))
                        {
                            File.WriteAllText(destfpath, result);
                        }
                        return true;

                    }
                    // This path uses link, the URI with any credentials removed.
                    HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(link);
                    wr.KeepAlive = false;
                    wr.Method = method.ToUpper();
                    wr.Accept = AcceptType;
                    wr.AllowAutoRedirect = false;

                    if (Timeout != 0)
                        wr.Timeout = Timeout;

                    if(Headers != null)
                    {
                        foreach (var t in Headers)
                        {
                            // WebHeaderCollection throws ArgumentException for restricted headers
                            // such as Content-Type, and the general catch below turns that into
                            // errormsg.
                            wr.Headers.Add(t.Key, t.Value);
                        }
                    }
                    if (!string.IsNullOrEmpty(Auth))
                    {
                        wr.Headers.Add(HttpRequestHeader.Authorization, Auth);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
                        {
                            wr.Headers.Add(HttpRequestHeader.Authorization, SF.BasicAuthorizationID(UserName , Password));
                        }
                    }

                    if (!string.IsNullOrEmpty(requestdata))
                    {
                        byte[] bytes = null;
                        wr.ContentType = ContentType;
                        if (RequestDataMode == 2)
                        {
                            bytes = File.ReadAllBytes(requestdata);
                            // In mode 2 requestdata is overwritten with "" after the bytes are
                            // read; in mode 1 it is overwritten with the file's text.
                            requestdata = "";
                        }
                        else
                        {
                            if (RequestDataMode == 1)
                            {
                                requestdata = System.IO.File.ReadAllText(requestdata);
                            }
                        }
                        // The encoding takes priority over compression, and mode 2 bytes are sent
                        // as read even for zip types. When no byte array results, the text goes
                        // through a StreamWriter, whose default encoding is UTF-8.
                        if(encode != null && bytes == null)
                        {
                            bytes = encode.GetBytes(requestdata);
                        }
                        else if(IsZippedContentType)
                        {
                            Trace.WriteLine(ContentType??"", "EVMENIX-SOLRIRO");
                            bytes = SF.CompressString(requestdata);
                        }
                        if (bytes != null)
                        {
                            // ContentLength has to be set before the request stream is opened,
                            // otherwise HttpWebRequest rejects the write.
                            wr.ContentLength = bytes.Length;
                            Stream body = wr.GetRequestStream();
                            body.Write(bytes, 0, bytes.Length);
                            body.Close();
                        }
                        else
                        {
                            using (StreamWriter sw = new StreamWriter(wr.GetRequestStream()))
                            {
                                sw.Write(requestdata);
                            }
                        }
                    }
                    else
                    {
                        // With no body, ContentLength is 0 and no Content-Type is sent, whatever
                        // ContentType holds.
                        wr.ContentLength = 0;
                        wr.ContentType = null;
                    }
                    // GetResponse throws WebException for 4xx and 5xx statuses, so those responses
                    // are handled in the catch below and Do returns false.
                    res = wr.GetResponse() as HttpWebResponse;

                    HttpStatus = (int)res.StatusCode;
                    Header_Location = res.GetResponseHeader("Location");
                    if (ResponseHeaders != null)
                    {
                        var hks = new List<string>(ResponseHeaders.Keys);
                        foreach (var k in hks)
                        {
                            ResponseHeaders[k] = res.GetResponseHeader(k);
                        }
                    }

                    String responseTy = res.ContentType; // ("content-type")

                    // Image responses are returned in result as Base64 text, while destfpath
                    // receives the raw bytes.
                    if (responseTy.StartsWith("image", StringComparison.CurrentCultureIgnoreCase))
                    {
                        BinaryReader reader = new BinaryReader(res.GetResponseStream());
                        long length = res.ContentLength;
                        // Reads ContentLength bytes; without one (-1, as in a chunked response)
                        // reads to the end of the stream.
                        var all = new MemoryStream();
                        if (length < 0)
                            reader.BaseStream.CopyTo(all);
                        byte[] b = length < 0 ? all.ToArray() : reader.ReadBytes((int)length);
                        reader.Close();
                        if(b != null)
                            result = Convert.ToBase64String(b);
                        if(!string.IsNullOrEmpty(destfpath))
                        {
                            File.WriteAllBytes (destfpath, b);
                        }
                    }
                    else
                    {
                        if(encode != null)
                        {
                            // When an encoding is set, the response is decoded with it and saved
                            // as UTF-8.
                            StreamReader reader = new StreamReader(res.GetResponseStream(), encode);
                            result = reader.ReadToEnd();
                            reader.Close();
                            //encode
                            if (!string.IsNullOrEmpty(destfpath))
                            {
                                File.WriteAllText(destfpath, result, Encoding.UTF8);
                            }
                        }
                        else
                        {
                            // The reader detects a byte-order mark and otherwise decodes as UTF-8.
                            StreamReader reader = new StreamReader(res.GetResponseStream());                       
                            result = reader.ReadToEnd();
                            reader.Close();
                            if (!string.IsNullOrEmpty(destfpath))
                            {
                                File.WriteAllText(destfpath, result);
                            }
                        }
                    }

                    res.Close();
                    return true;
                                       
                }
                catch (WebException ex)
                {
                    errormsg = ex.Message;
                    // An error response keeps its own status; without one, as on a timeout, the
                    // status is reported as 404.
                    HttpStatus = ex.Response is HttpWebResponse er ? (int)er.StatusCode : 404;
                    ex.Response?.Close();
                }
                catch (Exception ex2)
                {
                    // Other failures leave HttpStatus at whatever it held before the call.
                    errormsg = ex2.Message;
                }
                finally
                {
                    // Closes the response if an exception is thrown after GetResponse returned it.
                    res?.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Raw leaves result untouched and still returns true. Otherwise result is replaced
        /// by a tab-separated form of the JSON, limited to mainentityname when one is given.
        /// </summary>
        public bool DeserializeResult(string mainentityname, ResultFormatMode format)
        {            
            try
            {
                if(format != ResultFormatMode.Raw)
                {
                    Trace.WriteLine(string.Format("Deserialize json {0} in format {1}", mainentityname, format));
                    object data = DeserializeJson(result);
                    // With a name given, only the entity found under that name is converted, not
                    // the whole document.
                    object mexec = string.IsNullOrEmpty(mainentityname) ? data : SF.FindEntity(data, mainentityname);
                    result = SF.ToTabbedString(mexec, true, format == ResultFormatMode.Flat);
                }
                return true;
            }
            catch(Exception e)
            {
                Trace.WriteLine("Error DeserializeResult " + e.Message);
                errormsg = e.Message;
                return false;
            }
        }
        

        /// <summary>
        /// Returns an ArrayList when the JSON, after leading whitespace, starts with '[', and a
        /// string-keyed dictionary otherwise. Empty input gives null. MaxJsonLength is raised to
        /// the input's length so that large responses aren't rejected by the serializer's default
        /// limit.
        /// </summary>
        public static object DeserializeJson(string json)
        {
            if (!string.IsNullOrEmpty(json))
            {
                var jss = new JavaScriptSerializer { MaxJsonLength = json.Length };
                if (json.TrimStart().StartsWith("["))
                    return jss.Deserialize<System.Collections.ArrayList>(json);
                else
                    return jss.Deserialize<Dictionary<string, object>>(json);                
            }
            return null;
        }

        //Xml
        public static object DeserializeXML(string xml, Type targettype)
        {
            object result = null;
            if(!string.IsNullOrEmpty(xml))
            {
                XmlSerializer newserializer = new XmlSerializer(targettype);
                using (StringReader sr = new StringReader(xml))
                {
                    result = newserializer.Deserialize(sr);
                }
            }
            return result;
        }
    }
}
