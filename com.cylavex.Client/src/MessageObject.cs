/*
 * Holds one IDP XML message and moves it between signing, sending and verification through a
 * Context. Outgoing messages are serialized with Xml, signed with the key named in keys\current,
 * and either returned as URL and post fields (GetUrl, with the GetPost methods calling it lazily)
 * or posted to CAPTUREURL by Capture and Execute. Those two parse the server's reply into a new
 * MessageObject. Incoming data is loaded first and then checked against the key named in its own
 * KEYID attribute.
 */
using System;
using System.Xml;
using System.Windows.Forms;	// used for debugging only
using System.Runtime.InteropServices;	// used for registering this object

using com.cylavex.Client;
using com.cylavex.Client.Cryptography;
using com.cylavex.Client.Utilities;

using com.cylavex;
using System.IO;

namespace com.cylavex.Client
{
	/// <summary>
	/// Summary description for MessageObject.
	/// </summary>
	[Guid("561ADF25-390D-47b3-89C3-8D2D8C5CF713"), ProgId("Cylavex.MessageObject")]
	public class MessageObject : IMessageObject
	{
		#region members
		
		// Context
		private Context ctx = new Context();
		
		// Message
		internal XmlDocument xml = new XmlDocument();
		
		// Internal
		internal string keyId = "";
		
		// POST
		private string signature;
		/// <summary>
		/// data, signature and url are filled only by GetUrl; CheckPostData takes empty data to
		/// mean GetUrl has not run yet.
		/// </summary>
		private string data;
		private string url;

		// Meta-Information for message
		private string objectId;
		
		/// <summary>
		/// GetUrl throws unless this flag is set, so only messages from the MessageFactory create
		/// methods that set it can produce post data.
		/// </summary>
		internal bool outgoing;
		
		#endregion
		
		#region constructor
		
		/// <summary>
		/// The document stays empty with no root element, so SetAttribute and GetAttribute fail
		/// until CreateRequest, LoadXml or Load has run.
		/// </summary>
		public MessageObject () {
		}
		
		/// <summary>
		/// This keeps the field-initialized Context, and no KEYID is written into the message.
		/// </summary>
		internal MessageObject (string msgType)
		{
			CreateRequest (msgType);
		}
		
		/// <summary>
		/// CreateRequest runs before ctx is assigned because it only builds XML. The key id is the
		/// content of the keys\current file, and empty content counts as a missing key.
		/// </summary>
		internal MessageObject (Context ctx, string msgType) {
			
			if (msgType == null || msgType.Length == 0) {
				throw new Exception ("MessageObject: missing message type");
			}
			
			CreateRequest (msgType);
			this.ctx = ctx;
			this.keyId = ctx.LoadFile ("keys\\current");
			if (this.keyId.Length == 0) {
				throw new Exception ("MessageObject: could not find current key, check configuration path!");
			}
			
			xml.DocumentElement.SetAttribute ("KEYID", keyId);
			
			// Only PayComplete messages record the configuration path.
			if (msgType.CompareTo ("PayComplete") == 0) {
				xml.DocumentElement.SetAttribute ("CONFIGPATH", ctx.config.Path);
			}
		}
		
		#endregion
		
		#region message manipulation

		/// <summary>
		/// Both accessors work on the root element; reading an absent attribute returns an empty
		/// string.
		/// </summary>
		public void SetAttribute (string name, string content) {
			xml.DocumentElement.SetAttribute (name, content);
		}
		
		public string GetAttribute (string name) {
			return xml.DocumentElement.GetAttribute (name);
		}
		
		#endregion
		
		#region method http post processes
		
		/// <summary>
		/// Each call serializes and signs the current XML again, so attributes set after an earlier
		/// call change both data and signature.
		/// </summary>
		public string GetUrl () {
			
			// check that this message is an out-going message, that means it originally
			// was created by the MessageFactory.CreateXXX methods
			if (outgoing == false) {
				throw new Exception ("MessageObject.GetUrl: not possible");
			}
			
			if (ctx == null) {
				throw new Exception ("MessageObject.GetUrl: missing configuration");
			}
			if (xml == null) {
				throw new Exception ("MessageObject.GetUrl: missing message data");
			}
							
			// Read URL attribute
			url = ctx.config.GetAttribute ("VTURL");
			// The URL comes from the VTURL configuration attribute, and an empty value stops the
			// method before anything is signed.
			if (url.Length == 0) {
				throw new Exception ("MessageObject.GetUrl: missing VTURL in " + ctx.config.Filename);
			}

			// Create XML message
			data = Xml();

			// Create signature
			signature = ctx.SignData (data, this.keyId);

			// Store all data in url form
			return ctx.RequestToUrl (url, data, signature);
		}

		
		/// <summary>
		/// Make sure the post data is present.
		/// In a way, this function is an "asynchronous"
		/// constructor, because the constructor cannot call it.		
		/// </summary>
		private void CheckPostData()
		{
			// Calling GetUrl here fills data, signature and url together, so the checks in the
			// callers only fail if GetUrl itself produced empty values.
			if (String.IsNullOrEmpty(this.data))
			{
				GetUrl();
			}
		}
			
		public string GetPostData () {
			CheckPostData ();

			if (String.IsNullOrEmpty(this.signature)) {
				throw new Exception ("MessageObject.GetPostData: missing signature value");
			}
			if (String.IsNullOrEmpty(this.data)) {
				throw new Exception ("MessageObject.GetPostData: missing data value");
			}
			return data;
		}
		
		public string GetPostSignature () {
			CheckPostData ();
			
			if (String.IsNullOrEmpty(this.signature)) {
				throw new Exception ("MessageObject.GetPostSignature: missing signature value");
			}
			if (String.IsNullOrEmpty(this.data)) {
				throw new Exception ("MessageObject.GetPostSignature: missing data value");
			}
			return signature;
		}

		public string GetPostUrl () {
			CheckPostData ();
			
			if (String.IsNullOrEmpty(this.url)) {
				throw new Exception ("MessageObject.Verify: GetPostUrl Url value");
			}
			return url;
		}
		
		#endregion
		
		#region verification and http mapping

		/**
		 * internal method since it's called from the MessageFactory, but
		 * should not be called by any other component !!!
		 */
		internal void Verify (string data, string signature) {
			
			// The signature is checked over the exact received string, not a re-serialization, so
			// any change to its text makes verification fail.
			if (signature == null || signature.Length == 0) {
				throw new Exception ("MessageObject.Verify: missing signature value");
			}		
			if (data == null || data.Length == 0) {
				throw new Exception ("MessageObject.Verify: missing data value");
			}
			LoadXml (data);

			// The key is chosen by the KEYID inside the loaded data, which is why the XML must be
			// loaded before verifying.
			keyId = GetAttribute ("KEYID");
			if (keyId.Length == 0) {
				throw new Exception ("MessageObject.Verify: missing KEYID attribute");
			}
			if (!ctx.VerifyData (data, keyId, signature))
			{
				throw new Exception ("MessageObject.Verify: signature verification failed");
			}
			// CONFIGPATH is added only after verification succeeds, so it is not part of the
			// signed content.
			if (GetAttribute ("MSGTYPE").CompareTo ("PayConfirm") == 0) {
				SetAttribute ("CONFIGPATH", ctx.config.Path);
			}
		}
		
		#endregion
		
		#region CreateRequest()

		/// <summary>
		/// RemoveAll discards any earlier document, and every call draws a new MSG_GUID. GetInfo
		/// sends that same id in the query string.
		/// </summary>
		public void CreateRequest (string msgType) {
			
			objectId = System.Guid.NewGuid().ToString().Replace ("-", "");
			xml.RemoveAll();
			
			XmlElement idp = xml.CreateElement ("IDP");
			idp.SetAttribute ("MSGTYPE", msgType);
			xml.AppendChild (idp);

			// meta informations od IDP message
			xml.DocumentElement.SetAttribute ("MSG_GUID", objectId);
			
			ClientVersion.AddClientMetaInformation (ref xml);
		}
		
		#endregion
		
		#region Capture()		
		
		public MessageObject Capture () {
			
			if (ctx == null) {
				throw new Exception ("MessageObject.Capture: missing context");
			}
			if (xml == null) {
				throw new Exception ("MessageObject.Capture: missing xml data");
			}
			
			// If CAPTUREURL is empty, ExchangeData throws before sending anything.
			string url = ctx.config.GetAttribute ("CAPTUREURL");
			
			MessageObject responseMsg = ExchangeData (url, this);
			ctx.CheckResponseMsgType (responseMsg, "PayConfirm");
			return responseMsg;
		}

		#endregion

		#region Execute()

		public MessageObject Execute () {
			
			if (ctx == null) {
				throw new Exception ("MessageObject.Execute: missing context");
			}
			if (xml == null) {
				throw new Exception ("MessageObject.Execute: missing xml data");
			}

			string url = ctx.config.GetAttribute ("CAPTUREURL");
			string msgType = GetAttribute ("MSGTYPE");
			// The type change stays on this message: "X" is sent as "XRequest" and the reply must
			// be of type "XResponse".
			SetAttribute ("MSGTYPE", msgType + "Request");
			
			MessageObject responseMsg = ExchangeData (url, this);
			ctx.CheckResponseMsgType (responseMsg, msgType + "Response");
			return responseMsg;
		}
		
		#endregion
		
		#region ExchangeData()
		
		private MessageObject ExchangeData (string url, MessageObject request) {
			
			if (url == null || url.Length == 0) {
				throw new Exception ("MessageObject.ExchangeData: missing url");
			}
			if (xml == null) {
				throw new Exception ("MessageObject.ExchangeData: missing xml data");
			}
			if (keyId == null || keyId.Length == 0) {
				throw new Exception ("MessageObject.ExchangeData: missing KEYID");
			}
			string data = Xml ();
			// Both callers pass this message as request, so the signed body and the query string
			// from GetInfo describe the same message.
			string signature = ctx.SignData (data, this.keyId);

			string xmlResponse = ctx.connect.ReadFromUrl (url, data, request.GetInfo(), ctx.Username, ctx.Password, signature);
			// Everything up to and including the first "</XMP>" is dropped, so
			// "<XMP>...</XMP><IDP/>" becomes "<IDP/>". A match at index 0 is kept as is.
			int pos = xmlResponse.IndexOf ("</XMP>");
			if (pos > 0) {
				xmlResponse = xmlResponse.Substring (pos + "</XMP>".Length);
			}
			
			// The reply shares this context; its XML replaces the ERROR document without any
			// signature check.
			MessageObject responseMsg = new MessageObject (ctx, "ERROR");
			responseMsg.LoadXml (xmlResponse);
			
			return responseMsg;
		}
		
		#endregion
		
		#region Util
		
		/// <summary>
		/// This string is what gets signed and sent, so signing and posting must use the same
		/// call's output.
		/// </summary>
		public string Xml () {
			
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlTextWriter = new XmlTextWriter (stringWriter);
			xml.WriteTo (xmlTextWriter);
			xmlTextWriter.Flush();
			
			return stringWriter.ToString();
		}
		
		/// <summary>
		/// With no ACCOUNTID this yields "?MSGTYPE=...&amp;MSG_GUID=...&amp;USERNAME=...". Only the
		/// account or user value is URL encoded, and MSG_GUID is the id from the last
		/// CreateRequest.
		/// </summary>
		public string GetInfo () {
			
			string accountId = xml.DocumentElement.GetAttribute ("ACCOUNTID");
			string msgType = xml.DocumentElement.GetAttribute ("MSGTYPE");
			string username = xml.DocumentElement.GetAttribute ("USERNAME");
			
			string requestUrl = null;
			
			// The query string uses ACCOUNTID when there is one and falls back to USERNAME
			// otherwise. The values are URL encoded.
			if (String.IsNullOrEmpty(accountId)) {
				requestUrl = String.Format("?MSGTYPE={0}&MSG_GUID={1}&USERNAME={2}", msgType, objectId, Codec.UrlEncode(username));
			}
			else {
				requestUrl = String.Format("?MSGTYPE={0}&MSG_GUID={1}&ACCOUNTID={2}", msgType, objectId, Codec.UrlEncode(accountId));
			}
			return requestUrl;
		}

		public override string ToString () {
			return Xml ();
		}
		
		#endregion
		
		#region debugging
		
		/// <summary>
		/// This stays null until GetUrl has signed the message.
		/// </summary>
		public string Signature {
			get {
				return signature;
			}
		}

		#endregion
		
		#region xml
		
		/// <summary>
		/// Replacing the document also replaces the KEYID and MSG_GUID set by the constructor,
		/// while objectId and keyId keep their old values.
		/// </summary>
		public void LoadXml (string xml) {
			this.xml.LoadXml (xml);
		}
		
		public void Load (string filename) {
			xml.Load (filename);
		}

		#endregion
	}
}
