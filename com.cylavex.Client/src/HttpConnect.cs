using System;
using System.IO;		// streamreader
using System.Net;		// HTTP Web Request / Response
using System.Text;

using com.cylavex.Client.Utilities;

namespace com.cylavex.Client
{
	/// <summary>
	/// Summary description for HttpConnect.
	/// </summary>
	internal class HttpConnect
	{
		private const string FallbackCharset = "iso-8859-1";

		private Configuration configuration;

		/// <summary>
		/// The SSA Proxy Util - Holds the Proxy-Data for Connecting via the SSA with proxy
		/// </summary>
		private SSAProxyUtil proxyUtil;

		public HttpConnect()
		{
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="configuration">The configuration</param>
		public HttpConnect(Configuration configuration)
		{
			this.configuration = configuration;
			proxyUtil = new SSAProxyUtil();
		}

		public bool PolicyValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
				return true;
			else
				return false;
		}

		public string ReadFromUrl (string url, string postData, string getData, string username, string password, string signature) {
			
			// The callback is process-wide through ServicePointManager, so it affects every HTTPS
			// request in the AppDomain. It accepts only certificates with no policy errors.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(PolicyValidation);
			
			// DATA=<xxx string from payment provider>
			// SIGNATURE=<yyy signature from payment provider>
			string dataExchange = "DATA=" + Codec.UrlEncodeIso8859(postData);
			string signatureExchange = "";
			
			if (signature != null && signature.Length > 0) {
				signatureExchange = "&SIGNATURE=" + Codec.UrlEncodeIso8859(signature);
			}
			
			// Prepare to encode with UTF-8
			UTF8Encoding utf8Encoding = new UTF8Encoding();

			// Encode the data string into an a byte array.
			byte[] encodedData = utf8Encoding.GetBytes(dataExchange + signatureExchange);

			// Sets HTTP_USER_AGENT
			System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo (System.Reflection.Assembly.GetExecutingAssembly().Location);

			// Prepare web request...
			HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create(url + getData);
			// FileVersion comes from this assembly's file, so the agent string changes with the
			// deployed build.
			request.UserAgent = "Cylavex Component .Net " + info.FileVersion;
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = encodedData.Length;
			// The timeout is in milliseconds: 100000 is 100 seconds.
			request.Timeout = 100000;
			request.KeepAlive = false; //This is a recommendation (new TCP connection is made for each request)

			// Get proxy from the configuration.
			WebProxy proxy = this.proxyUtil.GetProxy(this.configuration);
			if (proxy != null)
			{
				request.Proxy = proxy;
			}


			// Basic Authorization (Server-to-Server mode)
			if (username != null && username.Length > 0 && password != null && password.Length > 0)
			{
				// Basic authentication is only added when both the user name and the password are
				// non-empty.
				string auth = username + ":" + password;  
				ASCIIEncoding encoding = new ASCIIEncoding();  
				string base64Auth = Convert.ToBase64String(encoding.GetBytes(auth));
				request.Headers.Set("Authorization", "Basic " + base64Auth);
			}

			Stream stream = null; 
			try {
				stream = request.GetRequestStream ();
				stream.Write (encodedData, 0, encodedData.Length);
			}
			catch (Exception ex) {
				proxyUtil.ReportError(ex);
				// The cause is folded into the message text, not kept as an inner exception.
				throw new Exception ("Error in setting post data to stream" + ex.Message);
			} finally {
				if (stream != null) {
					stream.Close ();
				}
			}

			// Collect request headers for the trace, without credentials
			StringBuilder loggedHeaders = new StringBuilder();
			// The Authorization header is left out so credentials never reach the trace.
			foreach (string headerName in request.Headers.AllKeys) {
				if (String.Compare(headerName, "Authorization", StringComparison.OrdinalIgnoreCase) != 0) {
					loggedHeaders.Append(headerName).Append(": ").Append(request.Headers[headerName]).Append("\r\n");
				}
			}
			loggedHeaders.Append("\r\n");

			// Write request as trace
			Trace.WriteLine(
				"--> Request [" + DateTime.Now + "]\r\n" + loggedHeaders.ToString() + url
				);

			// Get response
			HttpWebResponse response;
			try {
				response = (HttpWebResponse) request.GetResponse();
			}
			catch (Exception ex) {
				proxyUtil.ReportError(ex);
				throw;
			}

			// Data
			string charset = String.IsNullOrEmpty(response.CharacterSet) ? FallbackCharset : response.CharacterSet;
			StreamReader sr = new StreamReader (response.GetResponseStream(), Encoding.GetEncoding(charset));
			string result;
			try {
				result = sr.ReadToEnd();
			} finally {
				sr.Close();
			}
			
			// Write response as trace
			Trace.WriteLine (
				"<-- Response [" + DateTime.Now + "]\r\n" + response.Headers.ToString() + result 
				);
			return result;
		}
	}
}
