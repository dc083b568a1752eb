/*
 * Declares two COM-visible interfaces and one plain .NET interface. The first opens or builds help
 * URLs from user details and takes encryption settings. The second sends print data to a service
 * set by machine IP and port.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLRIRO {
	[Guid("F60EEA81-29E9-4514-ACF3-3F97146EFDD2")]
	[ComVisible(true)]
	public interface ISydevanHelpWrapper {
		bool DoHelp( string URL, string wibu, int CompanyId, string email, string firstname, string lastname, int languageId, string topic );
		bool DoXHelp( string URL, string wibu, string Company, string email, string firstname, string lastname, string language, string topic );
        void SetEncryptionProps(string iv, string psw, string salt, int nIterations);
        string BuildHelpURL( string URL, string wibu, string Company, string email, string firstname, string lastname, string language, string topic );
    }
	
	[Guid("1C3D1258-4F6B-4D0C-A459-E45442A19722")]
	[ComVisible(true)]
	public interface ISydevanPrintService {
		void SetServiceUrl( string machineip, int port );
		string Print( string dataxpath );
        string Ping();
    }
}

namespace OnlineHelp {
	/// <summary>
	/// This interface is not COM-visible, and its DoHelp has the same signature as the wrapper's.
	/// </summary>
	public interface ISydevanHelp {
		bool DoHelp( string URL, string wibu, int CompanyId, string email, string firstname, string lastname, int languageId, string topic );
	}
}
