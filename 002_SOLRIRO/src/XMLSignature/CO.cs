/*
 * Declares the COM contracts of the library. ISigning signs and checks files and encrypts data,
 * and ICOLib gathers string, encoding, CAD import and upload helpers. IRestRequest makes HTTP
 * calls whose content type, encoding, authentication and timeout are set through separate setters.
 * Many calls return only a bool, with errors and results read through separate getters.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using SOLRIRO;
using Newtonsoft.Json;

namespace XMLSignature {
	/// <summary>
	/// Each Guid fixes the interface identity that COM clients bind to, so changing it breaks
	/// clients registered against the old one.
	/// </summary>
	[Guid( "34B6D511-7C39-4ACC-AEC4-014E36C08863" )]
	[ComVisible( true )]
	public interface ISigning {
		bool SignFile( string fpath );
		bool SignDataFile( string fpath, int encodingmode, string maintag, string datatag, string destpath );
		bool CheckFileSignature( string fpath );
        string Encrypt(string data, string xmlKey);
        string Decrypt(string base64data, string xmlKey);
    }
}

namespace SOLRIRO {

	[Guid("797ECFC0-4FD3-4F46-8AC2-847912CF6999")]
	[ComVisible(true)]
	public interface ICOLib {
		string BasicAuthorizationID( string username, string password );
		string UrlEncode( string toEncode );
        string RegexMatch(string input, string pattern, bool bIgnoreCase );
        string RegexReplace(string input, string pattern, string replace, bool bIgnoreCase );
        string Spline(string inputcoord, int numOfPoints);
		string EncryptXPRG2CPRG( string xprgXmlPath, string outputFullFilename);
		bool ImportCAD( string fpath, string ftemplpath, string resultfolder );
		string GetErrors();
		string GetResult();
		string GetTemplateCAD( string ext );
		string DeserializeJson( string json, string mainentity, bool bFlat );
        string AESBase64Encode(string s, string iv, string psw, string salt, int nIterations);
        string AESBase64Decode(string s, string iv, string psw, string salt, int nIterations);
		string GetVersion();
        string MD5Base64(string s, bool bFile);
        bool PutFile2Azure(string uri, string fpath, string clientid, string jobid, string username, string psw);
    }

	/// <summary>
	/// Without explicit values, SUCCESS is 0 and ERROR is 1.
	/// </summary>
	public enum PingResult { SUCCESS, ERROR };
	/// <summary>
	/// Raw is 0, Hierarchy 1 and Flat 2, the values an int such as the one SetResultFormat takes
	/// can be cast to.
	/// </summary>
	public enum ResultFormatMode { Raw, Hierarchy, Flat };
	[Guid("F698000F-7A4A-4CF6-8D31-E82B1EAB03EB")]
	[ComVisible(true)]
	public interface IRestRequest {
		bool Get( string URI );
		bool GetToFile( string URI, string fpath );
		bool PostToFile( string uri, string fpath, string requestdata );
		bool Post( string uri, string requestdata );
		bool PutFile( string uri, string fpath );
		bool PostFile( string uri, string fpath );
		/// <summary>
		/// The request methods return only a bool, so HasError, GetErrorMessage, GetResult and
		/// GetHttpStatus are the members left for reading more of a call's outcome.
		/// </summary>
		bool HasError();
		string GetErrorMessage();
		string GetResult();
		string SetContentType( string contenttype );
		string SetAcceptType( string accepttype );
		string SetAcceptContentType( string actype );
		string SetEncoding( string encodingstr );
		string SetDestionationPath( string fpath );
		string SetJsonMain( string mainentityname );
		void SetResultFormat( int resultformat );
		bool FeedProject( string uri, string r41xml );
		int GetHttpStatus();
		string GetHeaderLocation();
		bool SetBasicAuthentication( string username, string password );
		/// <summary>
		/// Request takes the HTTP method as a string, so it can issue methods beyond the fixed Get,
		/// Post and Put members.
		/// </summary>
		bool Request( string method, string uri, string fpath, string requestdata, int RequestDataMode );

		bool AddResponseHeader( string key );
		string GetResponseHeader( string key );
		
		bool AddMultiPart( string key, string v );
		void SetTimeout( int timeoutinsecs );
		void SetAuthorization(string auth);
		void DoUseRestSharp();
	}
}
