/*
 * Runs the client's enrollment with the setup server and the file-based key handling that follows
 * it, sharing one Configuration between this object and its HttpConnect. Reconfigure drives the
 * order: resolve the URL, check credentials, create the keys folders, then Setup rewrites
 * config.xml from the server. LoadDefaults then writes default.xml unless it is marked valid,
 * ImportKey stores the server key named by VTKEYID, and a new host key pair is generated, stored
 * and published. Every file path is built under config.Path, and SignData and VerifyData later
 * read the stored keys back for Crypto.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using com.cylavex.Client.Cryptography;
using com.cylavex.Client.Utilities;

namespace com.cylavex.Client
{
	internal class Context 
	{
		// communication data
		string username = "";
		string password = "";
		string VTAutoUrl = "";

		public string Username { get { return username; } set { username = value; }}
		public string Password { get { return password; } set { password = value; }}
		public string SetupUrl { get { return VTAutoUrl; } set { VTAutoUrl = value; }}

		internal HttpConnect connect = new HttpConnect();
		public Configuration config = new Configuration();
		public System.Windows.Forms.ProgressBar pBar;

		public Context()
		{
			// Replaces the field initializer's connection with one bound to config; field
			// initializers run before this body, so config already exists.
			connect = new HttpConnect(config);

		}


		//
		// SetOption: Username, Password, VTAutoUrl
		//
		public void SetOption(string name, string content)
		{
			// Option names match case-insensitively; anything else throws.
			if (name.ToUpper().CompareTo("USERNAME") == 0)
			{
				username = content;
			}
			else if (name.ToUpper().CompareTo("PASSWORD") == 0)
			{
				password = content;
			}
			else if (name.ToUpper().CompareTo("VTAUTOURL") == 0)
			{
				VTAutoUrl = content;
			}
			else
			{
				throw new Exception("invalid option " + name);
			}
		}

		//
		// RequestToUrl: baseUrl, request, signature
		// baseUrl + DATA + request + SIGNATURE + signature
		// 
		public string RequestToUrl(string baseUrl, string request, string signature)
		{
			string url = baseUrl;
			// Only DATA is URL-encoded; the signature is appended as given, e.g. signature "AB"
			// ends the URL with &SIGNATURE=AB, and a null or empty signature adds nothing.
			url = url + "?DATA=" + Codec.UrlEncodeIso8859(request);
			if (signature != null && signature.Length>0)
			{
				url = url + "&SIGNATURE=" + signature;
			}
			return url;
		}

		//
		// UpdateFile: filename, data)
		// creates path\\filename (overwrites if exists)
		//
		public void UpdateFile(string filename, string data)
		{
			// Creates or truncates the file, but its folder must exist, which is why Reconfigure
			// creates the keys folders first.
			StreamWriter writer = new StreamWriter(config.Path + "\\" + filename);
			try
			{
				writer.Write(data);
			}
			finally
			{
				writer.Close();
			}
		}

		//
		// LoadFile: filename
		// loads path\\filename and returns content
		//
		public string LoadFile(string filename)
		{
			StreamReader reader = null;
			try
			{
				if (filename==null || filename.Length==0) 
				{
					throw new Exception("missing filename");
				}
				reader = new StreamReader(config.Path + "\\" + filename);
				return reader.ReadToEnd();
			}
			catch
			{
				// Any failure, including a missing filename, yields an empty string that callers
				// treat as a missing file.
				return "";
			}
			finally 
			{
				if (reader != null) 
				{
					reader.Close();
				}
			}
		}

		//
		// QueryValue: filename, attributeName
		// load path\\filename and get a value for the requested attribute
		//
		public string QueryValue(string filename, string attributeName)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(config.Path + "\\" + filename);
				return xmlDoc.DocumentElement.GetAttribute(attributeName);

			}
			catch
			{
				// A missing file, bad XML or missing attribute all return an empty string.
				return "";
			}
		}
		//
		// SetValue: filename, attributeName, attributeValue
		// loads path\\filename and set the specified attribute. The file will
		// then be saved. If attribute does not exist, it will be inserted
		//
		public void SetValue(string filename, string attributeName, string attributeValue)
		{
			// Unlike QueryValue, errors propagate: the file must already exist with a root
			// element.
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(config.Path + "\\" + filename);
			xmlDoc.DocumentElement.SetAttribute(attributeName, attributeValue);
			xmlDoc.Save(config.Path + "\\" + filename);
		}


		public void CheckResponseMsgType(MessageObject message, string msgType)
		{
			// check message type
			string receivedType = message.GetAttribute("MSGTYPE");
			if (receivedType == null) receivedType="";
			if (receivedType.Length == 0) 
			{
				throw new Exception("missing message type");
			}
			// ERROR matches in any case and carries the server text in MESSAGE; the expected type
			// must match exactly, case included.
			if (receivedType.ToUpper().CompareTo("ERROR")==0)
			{
				throw new Exception(message.GetAttribute("MESSAGE"));
			}
			if (receivedType.CompareTo(msgType)!=0)
			{
				throw new Exception("Received MSGTYPE='" + receivedType + "'" +
					", expected '" + msgType + "'");
			}
		}

		public void InitVTAutoUrl()
		{
			// url not set, get it from config
			if (VTAutoUrl.Length == 0)
			{
				// A URL set by the caller takes precedence over the configured VTAUTOURL.
				VTAutoUrl = config.GetAttribute("VTAUTOURL");
			}
			if (VTAutoUrl.Length == 0)
			{
				throw new Exception("Missing VTAUTOURL attribute in configuration file.");
			}
		}


		//
		// Setup
		//
		public void Setup()
		{
			// create request
			MessageObject request = new MessageObject("SetupRequest");

			// set VERSION
			string version = config.GetAttribute("VERSION");
			version = (version.Length>0)?version:"0"; // new setup: version 0
			request.SetAttribute("VERSION", version);
			request.SetAttribute("USERNAME", username);


			// send request and read response
			string receivedMessage;
			receivedMessage = connect.ReadFromUrl(VTAutoUrl, request.Xml(), request.GetInfo(), username, password,"");
			MessageObject response = new MessageObject();
			response.LoadXml(receivedMessage);
			// Throws before anything is saved, so a rejected setup leaves config.xml unchanged.
			CheckResponseMsgType(response, "SetupResponse");

			// restore Proxy settings (see bug #3917)
			response = RestoreAttributeFromConfig ("PROXYADDRESS", response);
			response = RestoreAttributeFromConfig ("USEDEFAULTCREDENTIALS", response);
			response = RestoreAttributeFromConfig ("USEPROXY", response);
			response = RestoreAttributeFromConfig ("PROXYUSERNAME", response);
			response = RestoreAttributeFromConfig ("PROXYPASSWORD", response);

			// update (=save) configuration
			UpdateFile(config.Filename, response.Xml());
			// Reload makes later GetAttribute calls, such as VTKEYID in Reconfigure, see the file
			// just written.
			config.Reload();
		}

		/// <summary>
		/// Copies a non-empty value from the current configuration over the response, so locally
		/// set proxy values survive the server's replacement file; empty or missing local values
		/// leave the response as sent.
		/// </summary>
		private MessageObject RestoreAttributeFromConfig (string attributeName, MessageObject xmlResponseToRestore) 
		{
			string attributeValue = config.GetAttribute(attributeName);
			if (!string.IsNullOrEmpty(attributeValue)) 
			{
				xmlResponseToRestore.SetAttribute(attributeName, attributeValue);
			}
			return xmlResponseToRestore;
		}

		//
		// LoadDefaults
		//
		public void LoadDefaults()
		{
			// create request
			MessageObject request = new MessageObject("LoadDefaultsRequest");
			request.SetAttribute("USERNAME", username);

			// send request and read response
			string receivedMessage;
			receivedMessage = connect.ReadFromUrl(VTAutoUrl, request.Xml(), request.GetInfo(), username, password,"");
			MessageObject response = new MessageObject();
			response.LoadXml(receivedMessage);
			CheckResponseMsgType(response, "LoadDefaultsResponse");

			// default.xml (all defaults)
			UpdateFile("default.xml", response.Xml());
		}

		//
		// ImportKey
		// 
		public void ImportKey(string keyId)
		{
			// create request
			MessageObject request = new MessageObject("KeyQueryRequest");
			request.SetAttribute("KEYID", keyId);
			request.SetAttribute("USERNAME", username);

			// send request and read response
			string receivedMessage;
			receivedMessage = connect.ReadFromUrl(VTAutoUrl, request.Xml(), request.GetInfo(), username, password, "");
			MessageObject response = new MessageObject();
			response.LoadXml(receivedMessage);
			// After this check keyId is replaced by the KEYID the server returns, so the saved
			// file is named by the server's id, which may differ from the one requested.
			CheckResponseMsgType(response, "KeyQueryResponse");

			// get keyBlob
			keyId = response.GetAttribute("KEYID");
			string keyBlob = response.GetAttribute("KEYBLOB");

			// save  "keys/public/keyid"
			string keyFileName = @"keys\public\" + keyId;
			UpdateFile(keyFileName, keyBlob);
		}

		private void GenerateKey(string keyId)
		{
			Crypto cryptoObj = new Crypto();
			cryptoObj.GenerateKey();
			string keyPublic = cryptoObj.GetPublicKey();
			// Both halves are stored under the same key id; PublishKey later reads the public half
			// back from that file.
			string keyPrivate = cryptoObj.GetPrivateKey();

			// save "keys/public/keyid"
			UpdateFile(@"keys\public\" + keyId, keyPublic);

			// save "keys/private/keyid"
			UpdateFile(@"keys\private\" + keyId, keyPrivate);
		}

		private void PublishKey(string keyId)
		{
			// load public key from "keys/public/keyid"
			string keyPublic = LoadFile(@"keys\public\" + keyId);
			if (keyPublic.Length==0) 
			{
				throw new Exception("Cylavex.net.Context: Cannot load public key " + keyId);
			}

			// create request
			MessageObject request = new MessageObject("KeyExportRequest");
			request.SetAttribute("KEYID", keyId);
			request.SetAttribute("KEYBLOB", keyPublic);
			request.SetAttribute("USERNAME", username);

			// send request and read response
			string receivedMessage;
			receivedMessage = connect.ReadFromUrl(VTAutoUrl, request.Xml(), request.GetInfo(), username, password,"");
			MessageObject response = new MessageObject();
			response.LoadXml(receivedMessage);
			// A rejected export throws here, so keys\current, a file holding only the latest
			// published host key id, changes only after the server accepts the key.
			CheckResponseMsgType(response, "KeyExportResponse");

			// save "keys/current/keyid"
			UpdateFile("keys\\current", keyId);
		}

		public void Reconfigure()
		{
			UpdateProgressBar(5);
			InitVTAutoUrl();

			if (username.Length == 0) 
			{
				throw new Exception("Reconfigure: Missing Username");
			}
			if (password.Length == 0) 
			{
				throw new Exception("Reconfigure: Missing Password");
			}
			if (VTAutoUrl.Length == 0) 
			{
				throw new Exception("Reconfigure: Missing Setup URL (VTAutoUrl)");
			}

			// create directories for keys
			Directory.CreateDirectory(config.Path + "\\keys");
			Directory.CreateDirectory(config.Path + "\\keys\\public");
			Directory.CreateDirectory(config.Path + "\\keys\\private");

			config.OpenConfiguration();
										
			UpdateProgressBar(20);

			// QueryValue returns an empty string when default.xml is absent, so a first run takes
			// the else branch and downloads defaults.
			string valid = this.QueryValue("default.xml","ISVALID");
			if (valid.CompareTo("yes")==0)
			{
				Setup();
				UpdateProgressBar(60);
			} 
			else 
			{
				Setup();
				UpdateProgressBar(40);
				LoadDefaults();
				UpdateProgressBar(60);
			}

			// Read after Setup, so the value comes from the server's new configuration.
			string keyId = config.GetAttribute("VTKEYID");
			if (keyId.Length==0) 
			{
				throw new Exception("Reconfigure: Missing config value VTKEYID");
			}
			ImportKey(keyId);
			UpdateProgressBar(80);

			string CID = config.GetAttribute("CUSTOMERID");

			// E.g. CUSTOMERID 42 gives 0-42- followed by the GUID's 32 hex digits; an empty
			// CUSTOMERID gives 0-- and the digits.
			string hostKeyId = "0-" + CID + "-" + 
				System.Guid.NewGuid().ToString().Replace("-","");
			GenerateKey(hostKeyId);
			// Publishing must follow generation since it loads the public key from the file just
			// written.
			PublishKey(hostKeyId);

			UpdateProgressBar(100);
		}

		private void UpdateProgressBar (int percent)
		{
			if (pBar != null)
			{
				// Update repaints at once so each step shows while the calling thread is busy with
				// network requests.
				pBar.Value = percent;
				pBar.Update();
			}
		}
		/// <summary>
		/// Loads keys\private\keyId and signs with it; an empty or unreadable file throws rather
		/// than signing with no key.
		/// </summary>
		public string SignData (string data, string keyId)
		{
			// key is located in keys/private/KEYID
			string keyFileName = @"keys\private\" + keyId;
			string keyPrivate = LoadFile(keyFileName);
			if (keyPrivate.Length==0)
			{
				throw new Exception("SignData: Cannot load private key " + keyId);
			}
			Crypto cryptoObj = new Crypto();
			return cryptoObj.Sign(data, keyPrivate);
		}

		/// <summary>
		/// Throws when the public key file is missing or empty, so a false result comes only from a
		/// signature that did not match.
		/// </summary>
		public bool VerifyData(string data, string keyId, string signature)
		{
			// key is located in keys/public/KEYID
			string keyFileName = @"keys\public\" + keyId;
			string keyPublic = LoadFile(keyFileName);
			if (keyPublic.Length==0)
			{
				throw new Exception("VerifyData: Cannot load public key " + keyId);
			}
			Crypto cryptoObj = new Crypto();
			return cryptoObj.Verify(data, keyPublic, signature);
		}



	}
}
