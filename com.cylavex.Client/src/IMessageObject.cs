/*
 * Declares the dual COM interface of a message object: named attributes, URL and post data access,
 * request creation, and loading from XML text or a file.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace com.cylavex.Client
{
	/// <summary>
	/// Interface 
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsDual),
	 Guid("97FB3C8F-92C0-495e-BE24-C5399B96D6FF")]
	public interface IMessageObject
	{
		void SetAttribute (string name, string content);
		string GetAttribute (string name);
		string GetUrl ();
		string GetPostData ();
		string GetPostUrl ();
		string GetPostSignature ();
		void CreateRequest (string msgType);
		/// <summary>
		/// Capture and Execute return the concrete MessageObject class rather than this interface.
		/// </summary>
		MessageObject Capture ();
		MessageObject Execute ();
		string Xml ();
		string Signature{get;}
	    void LoadXml (string xml);
		void Load (string filename);
	}
}
