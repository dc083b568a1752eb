/*
 * Tests for the SOLRIRO helper classes. LicenseCheckTests sign a small licence in several ways
 * with a key of the tests' own and expect Load to refuse every variant, then check the date,
 * integer and list helpers. HelpTests check that SydevanHelpWrapper fills URL placeholders: either
 * with an encrypted payload, decrypted here with COLib and the same properties, or with
 * URL-encoded values captured from Trace output. COLibTests and SFTests cover regex, URL and hash
 * helpers, the spline, XPRG conversion, JSON flattening, quoted-field parsing, number formatting
 * and gzip compression.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using SOLRIRO;
using Xunit;

namespace Tests
{
    public class LicenseCheckTests
    {
        /// <summary>
        /// A licence expiring far in the future, with one customer, one language and one module
        /// whose value is 5.
        /// </summary>
        const string Licence = "<License><Customer><Name>ACME</Name></Customer><Application Name=\"App\"><ProductLicense ID=\"L1\">" +
            "<ExpireDates><LicenseDate>2999-01-01</LicenseDate></ExpireDates><Languages><AllowedLanguages><Language>en</Language></AllowedLanguages></Languages>" +
            "<ModuleLicense ModuleID=\"M\"><LicenseValue>5</LicenseValue></ModuleLicense></ProductLicense></Application></License>";

        static XmlDocument Signed(RSA key, string uri)
        {
            // Whitespace is preserved so the saved document keeps the exact form that was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Licence);
            ((XmlElement)doc.SelectSingleNode("//ProductLicense")).SetAttribute("Id", "part");
            var signer = new SignedXml(doc) { SigningKey = key };
            // An empty URI signs the whole document. "#part" signs only the ProductLicense
            // element, which gets Id="part" above. The enveloped transform leaves the signature
            // element itself out of the digest.
            var reference = new Reference(uri);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signer.AddReference(reference);
            signer.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signer.GetXml(), true));
            return doc;
        }

        static string Save(XmlDocument doc)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// A refused licence must give 0 from Load, and every query must give null, 0 or an empty
        /// string.
        /// </summary>
        static void AssertRefused(string path)
        {
            var lic = new LicenseCheck();
            Assert.Equal(0, lic.Load(path));
            Assert.Null(lic.Customer());
            Assert.Null(lic.ModuleLicense("L1", "M", false));
            Assert.Equal(0, lic.ModuleLicenseQty("L1", "M"));
            Assert.Equal("", lic.ProdLicList("App"));
            Assert.Equal("", lic.LanguageList("L1"));
        }

        [Fact]
        public void LicencesNotSignedWithTheEmbeddedKeyAreRefused()
        {
            var own = new RSACryptoServiceProvider(2048);
            var plain = new XmlDocument();
            plain.LoadXml(Licence);
            AssertRefused(Save(plain));

            XmlDocument ownSigned = Signed(own, "");
            var check = new SignedXml(ownSigned);
            check.LoadXml((XmlElement)ownSigned.GetElementsByTagName("Signature")[0]);
            // Confirms the signature itself is valid for the key that made it. The refusal below
            // therefore comes from that key not being the one the check accepts.
            Assert.True(check.CheckSignature(own));
            AssertRefused(Save(ownSigned));

            AssertRefused(Save(Signed(own, "#part")));

            XmlDocument twice = Signed(own, "");
            // A second copy of the same signature element is appended, so the document carries two
            // signatures.
            twice.DocumentElement.AppendChild(twice.GetElementsByTagName("Signature")[0].CloneNode(true));
            AssertRefused(Save(twice));

            AssertRefused("/nonexistent/licence.xml");
        }

        [Fact]
        public void DateIntegerAndListRules()
        {
            // An empty string with true is accepted. Null with false, a past date and text that is
            // not a date are all rejected; a future date is accepted.
            Assert.True(LicenseCheck.IsValidDate("", true));
            Assert.False(LicenseCheck.IsValidDate(null, false));
            Assert.False(LicenseCheck.IsValidDate("2000-01-01", true));
            Assert.False(LicenseCheck.IsValidDate("not a date", true));
            Assert.True(LicenseCheck.IsValidDate("2999-01-01", false));

            Assert.Equal(42, LicenseCheck.StrToInt("42"));
            Assert.Equal(0, LicenseCheck.StrToInt("x"));
            // A value beyond the int range gives 0, the same as text that is not a number.
            Assert.Equal(0, LicenseCheck.StrToInt("99999999999"));

            var doc = new XmlDocument();
            doc.LoadXml("<a><b>1</b><b/><b>2</b></a>");
            // The empty <b/> is skipped, the other texts are joined with ';', and a null node list
            // gives null.
            Assert.Equal("1;2", LicenseCheck.DelimitedString(doc.SelectNodes("//b")));
            Assert.Null(LicenseCheck.DelimitedString(null));
            string s = "";
            // A prefix with an empty value adds nothing. Later values are joined with ';', with
            // the prefix placed directly before its value.
            LicenseCheck.AddDelimited(ref s, "PC:", "");
            LicenseCheck.AddDelimited(ref s, "x");
            LicenseCheck.AddDelimited(ref s, "PC:", "v");
            Assert.Equal("x;PC:v", s);
        }
    }

    public class HelpTests
    {
        /// <summary>
        /// The same IV, password and salt, with 1000 iterations below, are used to build the URL
        /// and to decrypt it in the test.
        /// </summary>
        const string Iv = "iv16bytes_abcdef", Psw = "pass", Salt = "saltsalt";

        [Fact]
        public void BuildHelpUrlCarriesTheEncryptedUserFields()
        {
            var help = new SydevanHelpWrapper();
            // Without SetEncryptionProps there is no payload to encrypt, and null is returned.
            Assert.Null(help.BuildHelpURL("https://help/?a=$(auth)", "W", "C", "e@x", "Ann", "Lee", "en", "t"));

            help.SetEncryptionProps(Iv, Psw, Salt, 1000);
            string url = help.BuildHelpURL("https://help/?a=$(auth)&t=$(topic)", "W1", "C1", "e@x", "Ann", "Lee", "en", "topic1");
            Assert.StartsWith("https://help/?a=", url);
            Assert.EndsWith("&t=topic1", url);
            string auth = HttpUtility.UrlDecode(url.Substring(16, url.Length - 16 - 9));
            string json = new COLib().AESBase64Decode(auth, Iv, Psw, Salt, 1000);
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            Assert.Equal("e@x", data["email"]);
            Assert.Equal("Ann", data["firstName"]);
            Assert.Equal("Lee", data["lastName"]);
            Assert.Equal("W1", data["wibu"]);
            Assert.Equal("C1", data["companyNumber"]);
            Assert.Equal("topic1", data["topic"]);
            Assert.Equal("en", data["language"]);
            Assert.True(DateTime.TryParse(data["timestamp"], out _));
        }

        static string Traced(Func<bool> open)
        {
            var sw = new StringWriter();
            var listener = new TextWriterTraceListener(sw);
            Trace.Listeners.Add(listener);
            try
            {
                // A Win32Exception from opening the URL is swallowed, so the traced text can still
                // be checked when nothing can open it.
                try { Assert.True(open()); }
                catch (Win32Exception) { }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // Flushed after removal so everything written during the call reaches the
            // StringWriter.
            listener.Flush();
            return sw.ToString();
        }

        [Fact]
        public void DoHelpAndDoXHelpTraceTheUrlTheyOpen()
        {
            var help = new SydevanHelpWrapper();
            string traced = Traced(() => help.DoHelp("http://127.0.0.1:9/h?w=$(wibu)&c=$(companyid)&e=$(email)&f=$(firstname)&l=$(lastname)&g=$(languageid)&t=$(topic)",
                "W 1", 12, "a@b.c", "Ann", "Lee", 3, "my topic"));
            // Each placeholder is filled URL-encoded, so the space becomes '+' and '@' becomes
            // "%40"; numbers are written as plain digits.
            Assert.Contains("EVMENIX - DoHelp http://127.0.0.1:9/h?w=W+1&c=12&e=a%40b.c&f=Ann&l=Lee&g=3&t=my+topic", traced);
            // An empty URL gives false.
            Assert.False(help.DoHelp("", "W", 1, "e", "f", "l", 1, "t"));

            help.SetEncryptionProps(Iv, Psw, Salt, 1000);
            // DoXHelp uses the encryption properties set just above. An empty URL again gives
            // false.
            traced = Traced(() => help.DoXHelp("http://127.0.0.1:9/x?t=$(topic)", "W", "C", "e", "f", "l", "en", "t1"));
            Assert.Contains("EVMENIX - DoXHelp http://127.0.0.1:9/x?t=t1", traced);
            Assert.False(help.DoXHelp("", "W", "C", "e", "f", "l", "en", "t1"));
        }
    }

    public class COLibTests
    {
        readonly COLib lib = new COLib();

        [Fact]
        public void RegexUrlAndAuthorizationHelpers()
        {
            // With the flag true, "^ab$" matches on every line regardless of case and the matches
            // are joined with ';'. With false, only the exact-case line matches, and no match at
            // all gives "".
            Assert.Equal("Ab;ab;aB", lib.RegexMatch("Ab\nab\naB", "^ab$", true));
            Assert.Equal("ab", lib.RegexMatch("Ab\nab\naB", "^ab$", false));
            Assert.Equal("", lib.RegexMatch("xyz", "ab", true));
            // Each run of digits is replaced once, so "22" becomes a single '#'.
            Assert.Equal("a#b#", lib.RegexReplace("a1b22", @"\d+", "#", false));
            Assert.Equal("a+b%26c", lib.UrlEncode("a b&c"));
            Assert.Equal("Basic dXNlcjpwYXNz", lib.BasicAuthorizationID("user", "pass"));
        }

        [Fact]
        public void Md5Base64OfTextAndFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "hello");
            Assert.Equal("XUFAKrxLKna5cZ2REBfFkg==", lib.MD5Base64("hello", false));
            // With the flag true the string is a path and the file's contents are hashed, matching
            // the hash of the same text.
            Assert.Equal("XUFAKrxLKna5cZ2REBfFkg==", lib.MD5Base64(path, true));
            Assert.Null(lib.MD5Base64(path + ".missing", true));
            // A missing file and an empty string both give null.
            Assert.Null(lib.MD5Base64("", false));
        }

        [Fact]
        public void SplineGivesNPointsFromFirstToLast()
        {
            // The input is x;y pairs for four points. Asking for 6 output points gives 12 values;
            // the first point is exact and the last matches (4, 0) to three decimals.
            string[] v = lib.Spline("0;0;1;2;3;1;4;0", 6).Split(';');
            Assert.Equal(12, v.Length);
            Assert.Equal(0f, float.Parse(v[0]));
            Assert.Equal(0f, float.Parse(v[1]));
            Assert.Equal(4f, float.Parse(v[10]), 3);
            Assert.Equal(0f, float.Parse(v[11]), 3);
            Assert.Null(lib.Spline("", 6));
            // An empty list and a single value both give null.
            Assert.Null(lib.Spline("5", 6));
        }

        [Fact]
        public void EncryptXprgWritesTheFileOrGivesTheError()
        {
            string xprg = Path.GetTempFileName(), cprg = xprg + ".cprg";
            File.WriteAllText(xprg, "<Program><Step n=\"1\"/></Program>");
            // On success the output path is returned, and the file can be read back directly as
            // gzip. The XML is written again, so the empty element comes out as "<Step n=\"1\"
            // />".
            Assert.Equal(cprg, lib.EncryptXPRG2CPRG(xprg, cprg));
            using (var zip = new GZipStream(File.OpenRead(cprg), CompressionMode.Decompress))
                Assert.Contains("<Step n=\"1\" />", new StreamReader(zip).ReadToEnd());
            File.WriteAllText(xprg, "not xml");
            // Input that is not XML gives a message beginning with "Error:" instead of the path.
            Assert.StartsWith("Error:", lib.EncryptXPRG2CPRG(xprg, cprg));
        }

        [Fact]
        public void DeserializeJsonNestedAndFlatWithAMainEntity()
        {
            string json = "{\"data\":{\"items\":[{\"a\":1,\"b\":{\"c\":\"x\"}},{\"a\":2,\"b\":{\"c\":\"y\"}}]}}";
            // "items" is found below "data". The table form has one column per top-level key and
            // one row per item; column b holds the nested c value.
            Assert.Equal("a\tb\r\n1\tx\r\n2\ty\r\n", lib.DeserializeJson(json, "items", false));
            // The flat form names nested values as "b_c" and ends each item with a blank line.
            Assert.Equal("a\t1\r\nb_c\tx\r\n\r\na\t2\r\nb_c\ty\r\n\r\n", lib.DeserializeJson(json, "items", true));
            // Raw mode returns the JSON unchanged.
            Assert.Equal(json, SF.DeserializeJson(json, "items", ResultFormatMode.Raw));
            Assert.Equal(typeof(COLib).Assembly.GetName().Version.ToString(), lib.GetVersion());
        }
    }

    public class SFTests
    {
        [Fact]
        public void ParseAndSplitFollowTheQuotingRules()
        {
            // Double quotes keep ';' inside a field, and a doubled single quote inside single
            // quotes gives one quote. Leading spaces are dropped, as is text between a closing
            // quote and the next delimiter. An empty field between delimiters is kept, but the
            // trailing delimiter adds no field.
            Assert.Equal(new[] { "a", "b;c", "it's", "", "d" }, SF.SplitByDelimiter("a;\"b;c\";  'it''s' x;;d;", ';'));
            string l = " 'q' tail|rest";
            // ParseString returns the quoted value, drops " tail", and leaves only what follows
            // the delimiter in l.
            Assert.Equal("q", SF.ParseString(ref l, '|'));
            Assert.Equal("rest", l);
            // A line holding both '|' and a tab gives '|'; a line with neither gives a tab.
            Assert.Equal('|', SF.FindFieldDelimiter("a|b\tc"));
            Assert.Equal('\t', SF.FindFieldDelimiter("abc"));
        }

        [Fact]
        public void NumberAndTextHelpers()
        {
            // "P###-#" with 7 gives "P007-007", so both runs of '#' come out padded to three
            // digits. A format without '#' has the number appended.
            Assert.Equal("P007-007", SF.FormatNumber("P###-#", 7));
            Assert.Equal("P7", SF.FormatNumber("P", 7));
            Assert.Equal("a, b", SF.Concat("a", ", ", "b"));
            // The separator is used only when both parts are non-empty, and two nulls give null.
            Assert.Equal("b", SF.Concat("", ", ", "b"));
            Assert.Null(SF.Concat(null, ", ", null));
            // A comma is read as the decimal separator. "1.234,5", with both a dot and a comma,
            // gives 0.
            Assert.Equal(3.5, SF.StringToDouble("3,5"));
            Assert.Equal(0, SF.StringToDouble("1.234,5"));
        }

        [Fact]
        public void FlatListAndTabbedStringAndGzip()
        {
            var d = new Dictionary<string, object> { { "a", new Dictionary<string, object> { { "b", 1 } } }, { "l", new System.Collections.ArrayList { "x", null, "y" } }, { "n", null } };
            // Nested keys are joined with '_', non-null list items are joined with '\r', and a
            // null value becomes "".
            Assert.Equal(new[] { new KeyValuePair<string, string>("a_b", "1"), new KeyValuePair<string, string>("l", "x\ry"), new KeyValuePair<string, string>("n", "") }, SF.ConvertToFlatList(d));
            Assert.Equal("a_b\t1\r\nl\tx\ry\r\nn\t\r\n", SF.ToTabbedString(d, true, true));
            // With false as the last argument the result is a row of names and a row of values,
            // with no trailing CRLF. With true it is one name<TAB>value line per key, each ending
            // in CRLF.
            Assert.Equal("k\tv\r\n1.5\tz", SF.ToTabbedString(new Dictionary<string, object> { { "k", 1.5 }, { "v", "z" } }, true, false));

            byte[] gz = SF.CompressString("héllo");
            // The output starts with the two gzip header bytes and decompresses as UTF-8 back to
            // the same non-ASCII text.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, new[] { gz[0], gz[1] });
            using (var zip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                Assert.Equal("héllo", new StreamReader(zip, Encoding.UTF8).ReadToEnd());
        }
    }
}
