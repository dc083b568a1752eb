/*
 * Declares a COM-visible interface for reading a license XML document: Load takes a file path, and
 * the other members query nodes, customer, product licenses, modules, keys, languages and dates by
 * license and module IDs.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace SOLRIRO {
	[Guid("929542FC-6A56-4DA3-868E-D04818A6333E")]
	[ComVisible(true)]
	public interface ILicenseCheck {
		int Load( string xmlpath );
		XmlElement GetNode( string nodepath );
		string GetNodeText( string nodepath );
		string ModuleLicense( string licid, string modid, bool bTrial );
		int ModuleLicenseQty( string licid, string modid );
		string Customer();
		string ExpDate( string licid, string dateid );
		string ProdLicList( string appid );
		string KeyList( string licid );
		string LanguageList( string licid );
		string ProdLicField( string licid, string fieldid );
		string TrialDate( string licid );
		string LicenseDate( string licid );
		string SupportDate( string licid );
		bool IsValidTrialDate( string licid );
		bool IsValidLicenseDate( string licid );
	}
}
