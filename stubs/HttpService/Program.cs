// Stand-in for the web services that RestRequest and COLib.PutFile2Azure call, which can't be had
// here: an HttpListener on 127.0.0.1 at the port given as argument (default 8080).
//  - Upload, as PutFile2Azure uses it: a POST whose JSON body has filename, byte_size and checksum
//    answers {signed_id, url, headers}; a PUT of the file's bytes to that url answers 201 when its
//    length and Base64 MD5 match what was announced, else 400; a PUT whose JSON body has the
//    signed_id of a finished upload answers 200 naming the file and job, an unknown one 404.
//  - /status/NNN answers status NNN.
//  - Any other request answers 200 with JSON describing what came in, and a Location header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace HttpService
{
    static class Program
    {
        class Upload
        {
            public string FileName;
            public long Size;
            public string Checksum;
            public bool Finished;
        }

        static readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static string baseUrl;

        static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8080";
            baseUrl = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("HTTP service stand-in listening on " + baseUrl);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Answer(context.Response, 500, new { error = e.Message });
                }
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] body;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string text = Encoding.UTF8.GetString(body);
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " (" + body.Length + " bytes)");
            Dictionary<string, object> fields = null;
            if (text.TrimStart().StartsWith("{"))
            {
                try { fields = json.Deserialize<Dictionary<string, object>>(text); }
                catch (ArgumentException) { }
            }

            if (path.StartsWith("/status/"))
            {
                Answer(response, int.Parse(path.Substring(8)), new { status = path.Substring(8) });
            }
            else if (request.HttpMethod == "POST" && fields != null && fields.ContainsKey("filename") && fields.ContainsKey("byte_size") && fields.ContainsKey("checksum"))
            {
                string id = Guid.NewGuid().ToString("N");
                var upload = new Upload { FileName = fields["filename"].ToString(), Size = Convert.ToInt64(fields["byte_size"]), Checksum = Convert.ToString(fields["checksum"]) };
                lock (uploads) uploads[id] = upload;
                var headers = new Dictionary<string, string> { { "Content-Type", "application/octet-stream" }, { "Content-MD5", upload.Checksum } };
                Answer(response, 200, new { signed_id = id, url = baseUrl + "upload/" + id, headers });
            }
            else if (request.HttpMethod == "PUT" && path.StartsWith("/upload/"))
            {
                Upload upload;
                lock (uploads) uploads.TryGetValue(path.Substring(8), out upload);
                string checksum;
                using (var md5 = MD5.Create()) checksum = Convert.ToBase64String(md5.ComputeHash(body));
                bool ok = upload != null && body.Length == upload.Size && checksum == upload.Checksum;
                if (ok) upload.Finished = true;
                Answer(response, ok ? 201 : 400, new { received = body.Length, checksum });
            }
            else if (request.HttpMethod == "PUT" && fields != null && fields.ContainsKey("signed_id"))
            {
                Upload upload;
                lock (uploads) uploads.TryGetValue(fields["signed_id"].ToString(), out upload);
                string[] parts = path.Trim('/').Split('/');
                if (upload != null && upload.Finished && parts.Length >= 2)
                    Answer(response, 200, new { filename = upload.FileName, clientid = parts[parts.Length - 2], jobid = parts[parts.Length - 1] });
                else
                    Answer(response, 404, new { error = "unknown signed_id" });
            }
            else
            {
                var others = request.Headers.AllKeys
                    .Where(k => !new[] { "Content-Type", "Accept", "Authorization", "Host", "Content-Length", "Connection" }.Contains(k))
                    .ToDictionary(k => k, k => request.Headers[k]);
                response.AddHeader("Location", baseUrl + "created" + path);
                Answer(response, 200, new
                {
                    method = request.HttpMethod,
                    path = request.Url.PathAndQuery,
                    contentType = request.ContentType,
                    accept = request.Headers["Accept"],
                    authorization = request.Headers["Authorization"],
                    headers = others,
                    body = text,
                });
            }
        }

        static void Answer(HttpListenerResponse response, int status, object content)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(content));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
