using System;
using System.Xml;
using System.Text;

namespace com.cylavex.Client
{
	/// <summary>
	/// HandLe version-information of this payment integration library
	///  - append the version-information to the xml request message objects
	/// 
	/// <b>ProtocolVersion</b> 2.2
	/// according protocol version implementation 2.2
	/// 
	/// <b>Language CSharp</b> 
	/// language dependend payment integration library (.NET)
	/// 
	/// <b>OSVersion and CLRVersion</b>
	/// operation system and .NET framework version
	/// 
	/// </summary>
	public static class ClientVersion
	{
		public static readonly String ProtocolVersion = "2.2";
		public static readonly String Language = "C#";
		
		// appends client version infos to an xml request
		// 
		// <seealso cref="ProtocolVersion"/>
		// <seealso cref="Language"/>  
		public static void AddClientMetaInformation (ref MessageObject xmlRequest) 
		{
			if (xmlRequest != null)
			{
				// Passing the field by ref means a document replaced by the overload is also seen
				// through the message object.
				AddClientMetaInformation(ref xmlRequest.xml);
			}
		}
		// appends client version infos to an xml request
		// 
		// <seealso cref="ProtocolVersion"/>
		// <seealso cref="Language"/>  
		public static void AddClientMetaInformation (ref System.Xml.XmlDocument xmlRequest)
		{
			// Any failure is swallowed, so the request goes out without some or all of these
			// attributes rather than failing.
			try
			{
				if (xmlRequest != null && xmlRequest.DocumentElement != null)
				{
					// This is set on every request and overwrites any CLIENTVERSION already
					// present.
					xmlRequest.DocumentElement.SetAttribute("CLIENTVERSION", ProtocolVersion);

					// The match ignores case, and only setup requests also get the language and
					// environment.
					if (xmlRequest.DocumentElement.GetAttribute("MSGTYPE")!=null && xmlRequest.DocumentElement.GetAttribute("MSGTYPE").ToLower().Equals("setuprequest") )  
					{
						xmlRequest.DocumentElement.SetAttribute("CLIENTLANG", Language);
						
						OperatingSystem os = System.Environment.OSVersion;

						StringBuilder sb= new StringBuilder();						
						// The value has the form
						// "Platform=Win32NT&OSVersionString=...&DotNetVersion=...", in
						// query-string style.
						sb.Append("Platform=" + os.Platform.ToString() );
						sb.Append("&OSVersionString=" + os.VersionString );
						sb.Append("&DotNetVersion=").Append(System.Environment.Version.ToString());

						xmlRequest.DocumentElement.SetAttribute("CLIENTENV",sb.ToString());							
					}					
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
