/*
 * Builds the message objects for a payment flow, all sharing one Context. Open stores the
 * configuration path in that context and opens the configuration, and each create or verify method
 * reopens it before building a message. CreatePayInit and CreatePayComplete mark their messages as
 * outgoing so they can later be signed and turned into post data. VerifyPayConfirm goes the other
 * way: it loads received data into a message and checks its signature.
 */
using System;
using System.Xml;
using System.IO;	// (...)Writer, DateTime
using System.Runtime.InteropServices;
using System.Windows.Forms; // message boxes, debugging only

using com.cylavex.Client.Cryptography;
using com.cylavex.Client.Utilities;

using com.cylavex;
namespace com.cylavex.Client {
	/// <summary>
	/// Summary description for MessageFactory.
	/// </summary>
	[Guid("32CD73D7-63BF-48cd-A356-8B7E95A1207E"), ProgId("Cylavex.MessageFactory")]
	public class MessageFactory : IMessageFactory {
		
		/// <summary>
		/// Every MessageObject created here gets this same instance, so configuration and key
		/// lookups all go through one context.
		/// </summary>
		private Context ctx = new Context();
		
		public MessageFactory () {
		}
	
		public void Open (string path) {
			ctx.config.Path = path;
			ctx.config.OpenConfiguration();
		}
		
		/**
		 * Initialize the payment
		 */
		private String[] myDefaultAttributeNames = { "ALLOWCOLLECT", "DELIVERY", "LANGID", 
														"SUCCESSLINK", "BACKLINK", "FAILLINK", 
														"NOTIFYADDRESS", "DEFAULTVALIDITY" };
		
		public MessageObject CreatePayInit () {
			
			ctx.config.OpenConfiguration();
			
			MessageObject msg = new MessageObject (this.ctx, "PayInit");
			// The token is a new GUID with its hyphens removed, which leaves 32 hex digits.
			msg.SetAttribute ("TOKEN", System.Guid.NewGuid().ToString().Replace("-", ""));
			msg.outgoing = true;
			
			XmlDocument xmlDefault = new XmlDocument();
			xmlDefault.LoadXml (ctx.LoadFile ("default.xml"));

			// A missing attribute in default.xml reads as an empty string, so only defaults that
			// are actually set are copied onto the message.
			for (int i=0; i < myDefaultAttributeNames.Length; i++) {
				string newValue = xmlDefault.DocumentElement.GetAttribute (myDefaultAttributeNames [i]);
				if (newValue.Length > 0) {
					msg.SetAttribute (myDefaultAttributeNames [i], newValue);
				}
			}
			
			string payInitTtl = ctx.config.GetAttribute ("PAYINITTTL");
			if (payInitTtl == null || payInitTtl.Length == 0) {
				// The offer's lifetime in seconds when the configuration sets none.
				payInitTtl = "84600";
			}
			// For example, a PAYINITTTL of "3600" moves the expiration one hour past the current
			// local time; a non-numeric value makes Double.Parse throw.
			DateTime expirationDate = DateTime.Now;
			// The expiration lies PAYINITTTL seconds ahead, local time written as
			// "yyyyMMdd HH:mm:ss".
			TimeSpan expirationOffset = TimeSpan.FromSeconds(Double.Parse(payInitTtl));
			expirationDate = expirationDate + expirationOffset;
			msg.SetAttribute ("EXPIRATION", expirationDate.ToString("yyyyMMdd HH:mm:ss"));
			
			return msg;
		}
		
		/**
		 * Receive the answer from the server
		 */
		public MessageObject VerifyPayConfirm (string data, string signature) {

			ctx.config.OpenConfiguration();
			
			// Verify replaces this ERROR document with the received XML, so the returned message
			// carries the sender's MSGTYPE.
			MessageObject msg = new MessageObject (this.ctx, "ERROR");
			// Text without "<IDP " is taken as URL encoded, so "%3CIDP+..." is decoded to "<IDP
			// ..." before verification.
			if (data.IndexOf ("<IDP ") == -1) {
				data = Codec.UrlDecode (data);
			}
			msg.Verify (data, signature);
			return msg;
		}
		
		public MessageObject CreatePayComplete (string id, string token) {
			
			ctx.config.OpenConfiguration();

			MessageObject msg = new MessageObject (this.ctx, "PayComplete");
			msg.SetAttribute ("ID", id);
			// A null token is written as "(not used)", so the TOKEN attribute is always present.
			msg.SetAttribute ("TOKEN", token == null ? "(not used)" : token);
			msg.outgoing = true;
			return msg;
		}
		
		public MessageObject CreatePayComplete(string id) 
		{
			return CreatePayComplete(id, null); 
		}

		public MessageObject CreateRequest (string msgType)
		{
			ctx.config.OpenConfiguration();

			// Unlike the PayInit and PayComplete builders, this leaves outgoing unset, so GetUrl
			// refuses the result.
			MessageObject msg = new MessageObject (this.ctx, msgType);
			return msg;
		}
	}
}
