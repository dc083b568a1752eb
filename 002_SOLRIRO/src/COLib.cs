/*
 * A COM-visible facade that exposes string-based helpers to COM clients: regex matching and
 * replacing, URL encoding, spline fitting over delimited coordinates, AES with Base64, MD5
 * digests, JSON flattening, and a file upload. Most methods are stateless and return their value
 * directly. The Errors and Result properties are the only shared state. They hold the outcome of
 * the last HTTP step of PutFile2Azure, which runs a metadata POST, a PUT of the file, and a
 * finalizing PUT, each only when the previous step succeeded.
 */
using CONETLIB;
using LibSpline;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;

namespace SOLRIRO {
    /// <summary>
    /// The fixed Guid is the identity COM clients register and bind to, so changing it breaks
    /// existing registrations.
    /// </summary>
    [ComVisible(true)]
    [System.Runtime.InteropServices.Guid("8B32C04F-28D2-42B4-AC65-7465197FD852")]
    public class COLib : ICOLib
    {
        //errors
        public string Errors { get; private set; }
        /// <summary>
        /// Written by CheckResult and by the finalization step of PutFile2Azure; COM clients read
        /// it, and Errors, through the Get methods below.
        /// </summary>
        public string Result { get; private set; }

        public string GetErrors() { return Errors; }
        public string GetResult() { return Result; }

        // ---------

        //REGEX
        public string RegexMatch(string input, string pattern, bool bIgnoreCase)
        {
            // Matches are joined with ';', so "a1b2" with pattern "\d" gives "1;2". No match gives
            // the empty string, and a match that itself contains ';' reads like two.
            string sresult = "";
            // Multiline lets ^ and $ match at every line boundary, not just at the ends of input.
            System.Text.RegularExpressions.RegexOptions opt = System.Text.RegularExpressions.RegexOptions.Multiline | (bIgnoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(input, pattern, opt))
            {
                if (sresult.Length > 0)
                    sresult += ";";
                sresult = sresult + m.Value;
            }
            return sresult;
        }
        public string RegexReplace(string input, string pattern, string replace, bool bIgnoreCase)
        {
            System.Text.RegularExpressions.RegexOptions opt = System.Text.RegularExpressions.RegexOptions.Multiline | (bIgnoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
            System.Text.RegularExpressions.Regex rg = new System.Text.RegularExpressions.Regex(pattern, opt);
            var mg = rg.Matches(input);
            if (mg != null)
            {
                // Regex.Replace returns the input unchanged when nothing matches, so both exits
                // give the same text in that case.
                return rg.Replace(input, replace);
            }
            return input;       
        }

        // ---------
        //Url encode
        public string UrlEncode(string toEncode)
        {
            // HttpUtility.UrlEncode turns spaces into '+' and percent-encodes other reserved
            // characters.
            return HttpUtility.UrlEncode(toEncode);
        }
        // ---------

        public string BasicAuthorizationID(string username, string password)
        {
            return SF.BasicAuthorizationID(username, password);
        }

        // Spline
        public string Spline(string inputcoord, int numOfPoints)
        {
            float[] xIn;
            float[] yIn;

            // The input alternates x and y values ("x1;y1;x2;y2"). Input that can't be parsed
            // makes Spline return null rather than an empty string.
            if (StringToCoordArray(inputcoord, out xIn, out yIn, ';'))
            {
                float[] xOut;
                float[] yOut;
                CubicSpline.FitParametric(xIn, yIn, numOfPoints, out xOut, out yOut);

                // The fitted points are written back in the same alternating x;y layout that was
                // read.
                return ToString(xOut, yOut,';');
            }
            return null;
        }  
        /// <summary>
        /// Reads values in pairs, so an odd trailing value is dropped: "1;2;3" gives n = 1, x =
        /// {1}, y = {2}. Empty input or a single field returns false. Any exception thrown while
        /// converting a field is swallowed, and the method then returns false with both arrays
        /// null.
        /// </summary>
        public static bool StringToCoordArray(string s, out float[] x, out float[] y,char delim = ';')
        {
            try
            {
                if (!string.IsNullOrEmpty(s))
                {
                    string[] cs = s.Split(delim);
                    if(cs != null && cs.Length >1)
                    {
                        int n = cs.Length / 2;
                        x = new float[n];
                        y = new float[n];
                        for (int i = 0; i < n; i++)
                        {
                            x[i] = SF.Float(cs[i * 2]);
                            y[i] = SF.Float(cs[i * 2 + 1]);
                        }
                        return true;
                    }                    
                }
            }
            catch (Exception)
            {
            }
            // Out parameters must be assigned on every path, and reaching here always means
            // failure.
            x = null;
            y = null;
            return false;
        }
        /// <summary>
        /// Interleaves the arrays: x = {1,2}, y = {3,4} gives "1;3;2;4". Output stops at the
        /// shorter array, and a null array gives "". Numbers use the current culture's float
        /// formatting.
        /// </summary>
        public static string ToString(float[] x, float[] y,char delim = ';')
        {
            string sresult = "";
            if (x != null && y != null)
            {
                for (int i = 0, n = Math.Min(x.Length, y.Length); i < n; i++)
                {
                    if (i > 0)
                        sresult += delim.ToString();
                    sresult += x[i].ToString();
                    sresult += delim.ToString() + y[i].ToString();
                }
            }
            return sresult;
        }

        //CPRG
        public string EncryptXPRG2CPRG(string xprgXmlPath, string outputFullFilename)
        {
            return SolriRoLib.EncryptXPRG2CPRG(xprgXmlPath, outputFullFilename);
        }

        //CAD
        public bool ImportCAD(string fpath, string ftemplpath, string resultfolder)
        {
            //not supported
            return false;
        }

        /// <summary>
        /// Always returns null, like ImportCAD, which always returns false.
        /// </summary>
        public string GetTemplateCAD(string ext)
        {
            return null;
        }  

        //Json deserialization
        public string DeserializeJson(string json, string mainentity, bool bFlat)
        {
            // bFlat picks the Flat result mode, otherwise Hierarchy.
            return SF.DeserializeJson(json, mainentity, bFlat ? ResultFormatMode.Flat : ResultFormatMode.Hierarchy);
        }

        //AEs
        public string AESBase64Encode(string s, string iv, string psw, string salt, int nIterations)
        {
            // A missing IV, password or salt returns a message string in place of ciphertext
            // without building the wrapper; s itself is not checked.
            if (string.IsNullOrEmpty(iv))
                return ("Invalid IV");
            if (string.IsNullOrEmpty(psw))
                return ("Invalid password");
            if (string.IsNullOrEmpty(salt))
                return ("Invalid salt");

            AesBase64Wrapper w = new AesBase64Wrapper();
            w.SetProps(iv, psw, salt, nIterations);

            return w.EncryptAndEncode(s);
        }

        public string AESBase64Decode(string s, string iv, string psw, string salt, int nIterations)
        {
            if (string.IsNullOrEmpty(iv))
                return ("Invalid IV");
            if (string.IsNullOrEmpty(psw))
                return ("Invalid password");
            if (string.IsNullOrEmpty(salt))
                return ("Invalid salt");

            AesBase64Wrapper w = new AesBase64Wrapper();
            w.SetProps(iv, psw, salt, nIterations);

            return w.DecodeAndDecrypt(s);
        }

        public string GetVersion()
        {
            // Reports the version of the assembly holding this class, not of the COM caller.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// With bFile, s is a path: a missing file or a read error gives null. Otherwise s is
        /// hashed as ASCII bytes, and an empty s gives null. An empty file also gives null, because
        /// the byte overload refuses zero-length input.
        /// </summary>
        public string MD5Base64(string s, bool bFile)
        {
            if(bFile)
            {
                try
                {
                    if(File.Exists(s))
                        return MD5Base64(File.ReadAllBytes(s));
                }
                catch(Exception)
                {
                }
            }
            else if(!string.IsNullOrEmpty(s))
            {
                return MD5Base64(System.Text.Encoding.ASCII.GetBytes(s));
            }
            return null;
        }
        
        /// <summary>
        /// The 16-byte MD5 digest encodes to 24 Base64 characters ending in "==". Null or empty
        /// input gives null.
        /// </summary>
        internal string MD5Base64(byte[] bytes)
        {
            string result = null;
            if (bytes != null && bytes.Length > 0)
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(bytes);
                    result = Convert.ToBase64String(hash);
                }
            }
            return result;
        }

        //azure upload
        public bool PutFile2Azure(string uri, string fpath, string clientid, string jobid, string username, string psw)
        {
            bool bResult = false;
            FileInfo fi = new FileInfo(fpath);
            string result = null;
            string signed_id = null;
            if(fi.Exists)
            {
                // The checksum is the Base64 MD5 of the file contents, so an empty file sends a
                // null checksum.
                var b2up = new { filename = fi.Name, byte_size = fi.Length, checksum = MD5Base64(fpath, true) };
               
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(b2up, Newtonsoft.Json.Formatting.None);
                RestRequest rq = new RestRequest { ContentType = "application/json" };
                rq.SetBasicAuthentication(username, psw);
                
                bResult = rq.Post(uri, json);
                result = rq.Result;
                
                CheckResult(bResult, rq);
                
                if (string.IsNullOrEmpty(jobid))
                    jobid = Path.GetFileNameWithoutExtension(fpath);
            }

            if(bResult)
            {
                var definition = new { signed_id = "", url = "", headers = new Dictionary<string,string>() };
                // The anonymous template fixes the expected field names, and fields absent from
                // the reply stay at their template defaults.
                var retresult = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(result, definition);
                bResult = false;
                signed_id = retresult?.signed_id;
                if (retresult != null)
                {
                    RestRequest rq = new RestRequest();
                    //upload
                    foreach (var v in retresult.headers)
                    {
                        // Content-Type from the reply goes to the ContentType property, and every
                        // other header goes into the header list.
                        if (v.Key == "Content-Type")
                            rq.ContentType = v.Value;
                        else
                            rq.AddHeader(v.Key, v.Value);
                    }

                    bResult = rq.Request("PUT", retresult.url, null, fpath, 2);
                    CheckResult(bResult, rq);
                    if (bResult)
                        bResult = rq.HttpStatus == 201;
                }
            }

            if(bResult)
            {
                bResult = false;
                //Finalization (signed_id deve essere in json {"signed_id":...})
                if (!string.IsNullOrEmpty(signed_id) && !string.IsNullOrEmpty(jobid))
                {
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject( new { signed_id = signed_id }, Newtonsoft.Json.Formatting.None);
                    RestRequest rq = new RestRequest { ContentType = "application/json" };
                    // For example, clientid "c1" and jobid "report" give uri + "/c1/report".
                    string puturl = uri +"/"+clientid+"/"+jobid;
                    rq.SetBasicAuthentication(username, psw);
                    bResult = rq.Request("PUT", puturl, null, json, 0);
                    CheckResult(bResult, rq);
                    //presente solo se aggiungo nuovi pdf
                    Result = rq.Result;
                }
            }
         return bResult;
        }
        /// <summary>
        /// On success, stores "(201) body" in Result and clears Errors. On failure, stores "(404)
        /// message" in Errors and clears Result.
        /// </summary>
        private void CheckResult(bool bOK, RestRequest r)
        {
            if (bOK)
            {
                Result = string.Format("({0}) {1}", r.HttpStatus, r.Result);
                Errors = null;
            }
            else
            {
                Errors = string.Format("({0}) {1}", r.HttpStatus, r.Error);
                Result = null;
             }
        }
    }
}
