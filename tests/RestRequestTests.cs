/*
 * Tests for RestRequest, HttpRequestHelper and COLib.PutFile2Azure. They run against the
 * HttpService stub, which a class fixture starts once for all tests of the class. The tests expect
 * the stub to answer each request with a JSON echo of its method, path, body, headers,
 * authorization and content type, and to reply with a status taken from "/status/N" paths; Seen
 * parses that echo. Each test checks both the flag a call returns and what reached the server, and
 * sometimes the file a call wrote. One test runs its own HttpListener to send a chunked image
 * reply without a length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SOLRIRO;
using Xunit;

namespace Tests
{
    /// <summary>Starts stubs/HttpService once, on a free port of this machine.</summary>
    public class HttpServiceFixture
    {
        public string Url { get; }

        public HttpServiceFixture()
        {
            // Opening and at once disposing a listener on port 0 yields a port number the system
            // just handed out. The stub is then told to use that port.
            int port = FakeEvmenix.FreePort();
            Url = "http://127.0.0.1:" + port;
            MethodInfo main = Assembly.Load("HttpService").EntryPoint;
            // The stub's entry point runs on a background thread, so its server loop does not keep
            // the test process alive after the tests finish.
            new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString() } })) { IsBackground = true }.Start();
            // Polls by opening a TCP connection up to 100 times with 50 ms pauses, about five
            // seconds in all. It returns on the first accepted connection; if none succeeds the
            // constructor still returns, and the requests in the tests fail.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
        }
    }

    public class RestRequestTests : IClassFixture<HttpServiceFixture>
    {
        readonly string url;

        /// <summary>
        /// xUnit creates the fixture once and passes the same instance to every test of this class,
        /// so all tests share one stub and one URL.
        /// </summary>
        public RestRequestTests(HttpServiceFixture service) { url = service.Url; }

        static string Temp(string text)
        {
            // GetTempFileName already creates an empty file. Passing null therefore gives an empty
            // destination file for the *ToFile calls.
            string path = Path.GetTempFileName();
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        static Dictionary<string, object> Seen(string result)
        {
            // JavaScriptSerializer turns nested objects into Dictionary<string, object>, arrays
            // into ArrayList and whole numbers into int. That is why the tests cast this way and
            // compare numbers against int literals.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result);
        }

        [Fact]
        public void VerbsSendTheirBodiesAndWriteTheirFiles()
        {
            var rq = new RestRequest();
            Assert.True(rq.Get(url + "/items?x=1"));
            Assert.Equal("GET", Seen(rq.Result)["method"]);
            // The echoed path keeps the query string as it was sent.
            Assert.Equal("/items?x=1", Seen(rq.Result)["path"]);
            Assert.Equal(200, rq.GetHttpStatus());
            // The stub's Location header is expected to be the request URL's path under
            // "/created".
            Assert.Equal(url + "/created/items", rq.GetHeaderLocation());

            Assert.True(rq.Post(url + "/p", "posted"));
            Assert.Equal("posted", Seen(rq.Result)["body"]);
            Assert.True(rq.PutFile(url + "/f", Temp("put file")));
            Assert.Equal("PUT", Seen(rq.Result)["method"]);
            Assert.Equal("put file", Seen(rq.Result)["body"]);
            Assert.True(rq.PostFile(url + "/f", Temp("post file")));
            Assert.Equal("post file", Seen(rq.Result)["body"]);
            // A file that does not exist gives false, and GetResult then holds text beginning with
            // "Error:" instead of a reply.
            Assert.False(rq.PostFile(url + "/f", "/nonexistent/file"));
            Assert.StartsWith("Error:", rq.GetResult());

            string dest = Temp(null);
            // PostToFile writes the reply into dest, so the echo is read back from the file rather
            // than from Result.
            Assert.True(rq.PostToFile(url + "/pf", dest, "to file"));
            Assert.Equal("to file", Seen(File.ReadAllText(dest))["body"]);
            var utf8 = new RestRequest();
            // With the encoding set to utf-8, the non-ASCII body arrives intact in both the echo
            // and the written file.
            utf8.SetEncoding("utf-8");
            Assert.True(utf8.PostToFile(url + "/u", dest, "Gr\u00fc\u00dfe"));
            Assert.Equal("Gr\u00fc\u00dfe", Seen(utf8.Result)["body"]);
            Assert.Equal("Gr\u00fc\u00dfe", Seen(File.ReadAllText(dest))["body"]);
            // GetToFile overwrites the same dest file with the reply to a GET.
            Assert.True(rq.GetToFile(url + "/gf", dest));
            Assert.Equal("/gf", Seen(File.ReadAllText(dest))["path"]);
        }

        [Fact]
        public void RequestDataModesSendTextAFileTextOrTheFileBytes()
        {
            var rq = new RestRequest();
            string file = Temp("from file");
            // The last argument picks the body source. 0 sends the data string itself, 1 sends the
            // text read from the file at that path, and 2 sends the file's contents.
            Assert.True(rq.Request("PUT", url + "/m0", null, "inline", 0));
            Assert.Equal("inline", Seen(rq.Result)["body"]);
            Assert.True(rq.Request("POST", url + "/m1", null, file, 1));
            Assert.Equal("from file", Seen(rq.Result)["body"]);
            // A lowercase verb still goes out as "PUT".
            Assert.True(rq.Request("put", url + "/m2", null, file, 2));
            Assert.Equal("PUT", Seen(rq.Result)["method"]);
            Assert.Equal("from file", Seen(rq.Result)["body"]);
        }

        [Fact]
        public void HeadersAndCredentials()
        {
            var rq = new RestRequest();
            rq.AddHeader("X-Test", "1");
            // SetBasicAuthentication builds the same Basic header as COLib.BasicAuthorizationID
            // gives for these values in COLibTests.
            Assert.True(rq.SetBasicAuthentication("user", "pass"));
            Assert.True(rq.Get(url + "/a"));
            Assert.Equal("1", ((Dictionary<string, object>)Seen(rq.Result)["headers"])["X-Test"]);
            Assert.Equal("Basic dXNlcjpwYXNz", Seen(rq.Result)["authorization"]);

            // The string given to SetAuthorization is sent verbatim and replaces the Basic header
            // on the next request.
            rq.SetAuthorization("Bearer T");
            Assert.True(rq.Get(url + "/a"));
            Assert.Equal("Bearer T", Seen(rq.Result)["authorization"]);

            var inUri = new RestRequest();
            // Credentials in the URL's user-info part are turned into a Basic header.
            Assert.True(inUri.Get(url.Replace("http://", "http://ann:pw@") + "/b"));
            Assert.Equal("Basic YW5uOnB3", Seen(inUri.Result)["authorization"]);

            // An '@' in the query is no credentials.
            var inQuery = new RestRequest();
            // The Error text is passed as the failure message. The stub's echo must hold an
            // authorization key with a null value, otherwise the dictionary lookup on the next
            // line would throw.
            Assert.True(inQuery.Get(url + "/q?to=ann@localhost"), inQuery.Error);
            Assert.Equal("/q?to=ann@localhost", Seen(inQuery.Result)["path"]);
            Assert.Null(Seen(inQuery.Result)["authorization"]);
        }

        [Fact]
        public void JsonRepliesAsRowsFlatOrRaw()
        {
            var rows = new RestRequest();
            // SetJsonMain picks the "headers" object of the reply as the main entity. The result
            // is a tab-separated row of names and a row of values, joined by CRLF with no trailing
            // line break.
            rows.SetJsonMain("headers");
            rows.AddHeader("X-A", "1");
            rows.AddHeader("X-B", "2");
            Assert.True(rows.Get(url + "/j"));
            Assert.Equal("X-A\tX-B\r\n1\t2", rows.Result);

            var flat = new RestRequest();
            flat.SetAcceptType("application/json");
            // Result format 2 gives one "name<TAB>value" line per top-level key, starting with
            // method and path.
            flat.SetResultFormat(2);
            Assert.True(flat.Get(url + "/j"));
            Assert.StartsWith("method\tGET\r\npath\t/j\r\n", flat.Result);

            var raw = new RestRequest();
            raw.SetAcceptType("application/json");
            // Without a result format, the JSON reply comes back unchanged.
            Assert.True(raw.Get(url + "/j"));
            Assert.StartsWith("{\"method\":\"GET\"", raw.Result);
        }

        [Fact]
        public void ErrorStatusGivesFalseTheMessageAndTheStatus()
        {
            var rq = new RestRequest();
            // The stub answers this path with status 500. Get returns false, the error message
            // names the status, and HttpStatus holds it as a number.
            Assert.False(rq.Get(url + "/status/500"));
            Assert.True(rq.HasError());
            Assert.Contains("500", rq.GetErrorMessage());
            Assert.Equal(500, rq.HttpStatus);
        }

        [Fact]
        public void ImageWithoutLengthIsReadToItsEnd()
        {
            int port = FakeEvmenix.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] png = { 137, 80, 78, 71, 1, 2, 3 };
            // The thread serves exactly one request. Chunked sending leaves the reply without a
            // Content-Length, so the client has to read until the stream ends.
            new Thread(() =>
            {
                var response = listener.GetContext().Response;
                response.ContentType = "image/png";
                response.SendChunked = true;
                response.OutputStream.Write(png, 0, png.Length);
                response.Close();
            }) { IsBackground = true }.Start();
            string dest = Temp(null);
            var rq = new RestRequest();
            Assert.True(rq.GetToFile("http://127.0.0.1:" + port + "/i.png", dest), rq.Error);
            // For this image reply, Result holds the bytes as Base64 while the file receives the
            // raw bytes.
            Assert.Equal(Convert.ToBase64String(png), rq.Result);
            Assert.Equal(png, File.ReadAllBytes(dest));
            listener.Stop();
        }

        [Fact]
        public void DeserializeXmlGivesAnObjectOfTheTargetType()
        {
            // DeserializeXML reads "<string>abc</string>" as the root element XmlSerializer uses
            // for the string type.
            Assert.Equal("abc", HttpRequestHelper.DeserializeXML("<string>abc</string>", typeof(string)));
        }

        [Fact]
        public void MultipartSendsFieldsAndFileAndCapturesResponseHeaders()
        {
            var rq = new RestRequest();
            rq.AddHeader("X-Test", "mp");
            // A named part is sent as a form field. The name "@" with a path adds that file as a
            // part named "file", and an empty name with an empty value is refused.
            Assert.True(rq.AddMultiPart("name", "value"));
            Assert.True(rq.AddMultiPart("@", Temp("file body")));
            Assert.False(rq.AddMultiPart("", ""));
            Assert.True(rq.AddResponseHeader("Location"));
            // A null body with parts queued sends a multipart/form-data body built from those
            // parts.
            Assert.True(rq.Post(url + "/mp", null));
            var seen = Seen(rq.Result);
            Assert.StartsWith("multipart/form-data", (string)seen["contentType"]);
            Assert.Contains("name=\"name\"\r\n\r\nvalue", (string)seen["body"]);
            Assert.Contains("name=\"file\"", (string)seen["body"]);
            Assert.Contains("file body", (string)seen["body"]);
            Assert.Equal("mp", ((Dictionary<string, object>)seen["headers"])["X-Test"]);
            Assert.Equal(url + "/created/mp", rq.GetResponseHeader("Location"));
            // A header that was never registered with AddResponseHeader reads back as "", not
            // null.
            Assert.Equal("", rq.GetResponseHeader("Other"));
        }

        [Fact]
        public void RestSharpPathSendsAuthorizationAndReadsLocation()
        {
            var rq = new RestRequest();
            // After DoUseRestSharp the request goes through RestSharp, as its User-Agent shows.
            // Authorization, custom headers and Location capture still behave as on the default
            // path.
            rq.DoUseRestSharp();
            rq.SetAuthorization("Bearer R");
            rq.AddHeader("X-Test", "rs");
            rq.AddResponseHeader("Location");
            Assert.True(rq.Post(url + "/rs", "rs body"));
            var seen = Seen(rq.Result);
            Assert.Equal("Bearer R", seen["authorization"]);
            Assert.Equal("rs body", seen["body"]);
            Assert.StartsWith("RestSharp", (string)((Dictionary<string, object>)seen["headers"])["User-Agent"]);
            Assert.Equal("rs", ((Dictionary<string, object>)seen["headers"])["X-Test"]);
            Assert.Equal(url + "/created/rs", rq.GetHeaderLocation());
            Assert.Equal(url + "/created/rs", rq.GetResponseHeader("Location"));
        }

        [Fact]
        public void FeedProjectPostsOneAssemblyPerPartFile()
        {
            string xml = Temp("<SydevanOptimizerProject ID=\"K42\"><PartCollection>" +
                "<PartFile ID=\"PF1\" Reference=\"ACME\"><PartFileProperties><PartFName>Cabinet</PartFName><PartFQty>0</PartFQty></PartFileProperties><PartList>" +
                "<Part ID=\"1\" Ref=\"Side\" L=\"720\" W=\"560\" LPZ=\"18\" Qty=\"2\" EdgeL1=\"PVC\" /><Part ID=\"2\" Ref=\"Shelf\" L=\"764\" W=\"540\" LPZ=\"18\" Qty=\"3\" />" +
                "<Part ID=\"3\" Ref=\"Nothing\" L=\"0\" W=\"540\" /></PartList></PartFile>" +
                "<PartFile ID=\"PF2\" Reference=\"Other\"><PartFileProperties><PartFName>Drawer</PartFName><PartFQty>4</PartFQty></PartFileProperties><PartList>" +
                "<Part ID=\"4\" Ref=\"Front\" L=\"400\" W=\"150\" LPZ=\"16\" Qty=\"1\" EdgeW2=\"ABS\" /></PartList></PartFile></PartCollection></SydevanOptimizerProject>");
            var rq = new RestRequest();
            // FeedProject reads the project XML and posts it as JSON. The echo's body is itself
            // that JSON, so Seen is applied twice.
            Assert.True(rq.FeedProject(url + "/projects", xml));
            var posted = Seen((string)Seen(rq.Result)["body"]);
            // Name comes from the project's ID attribute and Customer from the first PartFile's
            // Reference.
            Assert.Equal("K42", posted["Name"]);
            Assert.Equal("ACME", posted["Customer"]);
            var assemblies = (System.Collections.ArrayList)posted["Assemblies"];
            Assert.Equal(2, assemblies.Count);
            var cabinet = (Dictionary<string, object>)assemblies[0];
            // PF1 has PartFQty 0 yet its assembly gets Quantity 1.
            Assert.Equal(1, cabinet["Quantity"]);
            var parts = (System.Collections.ArrayList)cabinet["Components"];
            // Part 3 has L="0" and is left out, so only two components remain. Their sizes and
            // quantity are sent as strings, as they appear in the XML.
            Assert.Equal(2, parts.Count);
            var side = (Dictionary<string, object>)parts[0];
            Assert.Equal(new object[] { "Side", "720", "560", "18", "2" }, new[] { side["Name"], side["Length"], side["Width"], side["Thickness"], side["Quantity"] });
            // Side, which has an EdgeL1 attribute, gets EDGEBANDING after CUTTING. Shelf, without
            // an edge attribute, gets CUTTING only.
            Assert.Equal(new object[] { "CUTTING", "EDGEBANDING" }, ((System.Collections.ArrayList)side["Operations"]).ToArray());
            Assert.Equal(new object[] { "CUTTING" }, ((System.Collections.ArrayList)((Dictionary<string, object>)parts[1])["Operations"]).ToArray());

            // A missing project file gives false before anything is posted.
            Assert.False(new RestRequest().FeedProject(url + "/projects", xml + ".missing"));
        }

        [Fact]
        public void PutFile2AzureUploadsInThreeStepsOrReportsTheFailedStep()
        {
            var lib = new COLib();
            string file = Temp("upload me");
            // On success the final echo names the uploaded file and the job, and Errors stays
            // null.
            Assert.True(lib.PutFile2Azure(url + "/files", file, "client1", "job1", "u", "p"));
            var final = Seen(lib.Result);
            Assert.Equal(Path.GetFileName(file), final["filename"]);
            Assert.Equal("job1", final["jobid"]);
            Assert.Null(lib.Errors);

            Assert.True(lib.PutFile2Azure(url + "/files", file, "client1", null, "u", "p"));
            // Without a job id, the file name without its extension is used as the job.
            Assert.Equal(Path.GetFileNameWithoutExtension(file), Seen(lib.Result)["jobid"]);

            // An empty file has no checksum, so the upload's checksum doesn't match.
            Assert.False(lib.PutFile2Azure(url + "/files", Temp(""), "client1", "job2", "u", "p"));
            // The failed step's 400 status ends up in Errors, and Result is cleared to null.
            Assert.Contains("400", lib.Errors);
            Assert.Null(lib.Result);

            Assert.False(lib.PutFile2Azure(url + "/status/500", file, "client1", "job3", "u", "p"));
            // A failing request reports its status in parentheses at the start of Errors.
            Assert.StartsWith("(500) ", lib.Errors);
        }
    }
}
