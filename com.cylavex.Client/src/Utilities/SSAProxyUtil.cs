using System;
using System.Net;
using System.Text;

namespace com.cylavex.Client.Utilities
{
	/// <summary> This class is able to create a Proxy. This proxy is based on configured data in the config.xml.
	/// This class is also able to report exceptions:
	/// With the reportError method, the class can react on problems on a proxy.
	/// </summary>
	internal class SSAProxyUtil
	{
		/// <summary>
		/// Stays null when the configuration disables the proxy, and ReportError then does nothing.
		/// </summary>
		private WebProxy proxy;
		/// <summary>
		/// Set once GetProxy has run, even when it returned null. ReportError checks this flag to
		/// tell "never asked" apart from "no proxy configured".
		/// </summary>
		private bool proxyIsSet;


		public SSAProxyUtil()
		{
			this.proxy = null;
			this.proxyIsSet = false;
		}

		/// <summary> 
		/// This function creates a proxy based on the data in the config.xml.
		/// The config.xml attributes needed by this function:
		///   USEPROXY - boolean: "true" or "false"
		///	  PROXYADDRESS - string: ex. "http://proxy.example:8080"
		///   PROXYUSERNAME - string: Proxy username
		///   PROXYPASSWORD - string: Proxy password
		///   USEDEFAULTCREDENTIALS - boolean: "true" or "false" (For ISA-Server Tunneling)
		///   
		/// Note: 
		///   When USEPROXY = false, all attributes above may be omited.
		///   When USEPROXY = true then either all attributes above but USEDEFAULTCREDENTIALS must be filled, or
		///   PROXYADDRESS and USEDEFAULTCREDENTIALS has to be filled.
		///   If USEDEFAULTCREDENTIALS = "true" then the whole user data is taken from the application's thread, i.e. user-specific and ignores PROXYUSERNAME/PROXYPASSWORD. This is true on WinNT, Win2k, WinXP. This mechanism allows the user to utilitze the full power of selective authentication that seems inaccessible to ordinary applications. This mechanism requires that the applicaion be running a thread under the user identity that is intended by the application when contacting the ISA-Server. That implies anonymous access is prohibited because by definition it has no concept of user identity. Clients must be Win2K or higher system programs cannot not use the "current accout" - i.e. a service's context is SYSTEM or sterile. 
		/// </summary>
		/// <param name="conf">Reference to the Cylavex configuration</param>
		/// <returns>A WebProxy instance or null if no proxy due to configuration</returns>
		public WebProxy GetProxy(Configuration conf)
		{
			if(conf == null)
			{
				// A null configuration means no proxy, and proxyIsSet stays false.
				return null;
			}

			string addr = null;
			string username = null;
			string pw = null;
			bool useDefaultCredentials = false;
			bool useProxy = false;

			addr = conf.GetAttribute("PROXYADDRESS");
			username = conf.GetAttribute("PROXYUSERNAME");
			pw = conf.GetAttribute("PROXYPASSWORD");
			string useProxyStr = conf.GetAttribute("USEPROXY");
			string useDefaultCredStr = conf.GetAttribute("USEDEFAULTCREDENTIALS");
			try
			{
				// Empty or missing flags count as false. Convert.ToBoolean only accepts "true" or
				// "false", ignoring case, and any other text lands in the FormatException handler.
				if (useProxyStr != null && useProxyStr.Length > 0) { useProxy = Convert.ToBoolean(useProxyStr); }
				if (useDefaultCredStr != null && useDefaultCredStr.Length > 0) { useDefaultCredentials = Convert.ToBoolean(useDefaultCredStr); }
			}
			catch (FormatException fe)
			{
				string errorMessage = "Illegal USEPROXY or USEDEFAULTCREDENTIALS parameter in config.xml.";
				throw new ApplicationException(errorMessage, fe);
			}

			if (useProxy)
			{		
				// The field is assigned before the address check, so after a missing address has
				// thrown, the field holds a proxy with no address.
				proxy = new WebProxy();

				if (addr == null || addr.Length == 0)
				{
					string errorMessage = "No proxy address in config.xml."; 
					throw new ApplicationException(errorMessage);
				}
				// A malformed address throws UriFormatException here, and that exception is not
				// wrapped in ApplicationException.
				proxy.Address = new Uri (addr); 
				proxy.UseDefaultCredentials = useDefaultCredentials; 
				// Explicit credentials are only attached when default credentials are off and both
				// name and password are non-empty; otherwise the proxy is used without
				// credentials.
				if (!useDefaultCredentials && (username != null && username.Length > 0 && pw != null && pw.Length > 0))
				{ 
					NetworkCredential credentials = new NetworkCredential(username, pw);
					proxy.Credentials = credentials; 
				} 
				proxy.BypassProxyOnLocal = true; 
			}
			// Reached on both paths, so a later ReportError knows GetProxy was consulted.
			proxyIsSet = true;
			return proxy;
		}


		/// <summary>
		/// This function handles problems or errors which occur on a proxy.
		/// Proxy related errors are written to the trace. If the problem
		/// or error is not related to the proxy, no action is taken.
		/// </summary>
		/// <param name="ex">The exception to handle</param>
		public void ReportError(Exception ex)
		{
			string debugMessage;
			string proxyResponseContent = null;
			try
			{
				//check if GetProxy was called at least once
				if (!proxyIsSet)
				{
					debugMessage = string.Format("A component wanted to report a proxy error, but GetProxy was never called. GetProxy must be called when using the ReportError function.{0}The following is the exception that was tried to be reported:{0}{1}", Environment.NewLine, ex);

					Trace.WriteLine(debugMessage);
					return;
				}
				if (this.proxy == null)
					return; 


				// The WebException may be wrapped, so the inner-exception chain is walked to the
				// first one found.
				WebException firstWe = GetFirstWebException(ex); 
				if(firstWe == null)
				{ 
					return; 
				} 
				debugMessage = string.Format("A Error on the Proxy occurred: {0}.", firstWe.Message ); 
				bool isProxyError = false; 
				//Proxy
				switch (firstWe.Status)
				{
					case WebExceptionStatus.ProtocolError:
						if(firstWe.Response != null)
						{
							// The cast assumes the HTTP stack returned an HttpWebResponse. Any
							// failure in this block is swallowed by the outer catch.
							HttpWebResponse wr = (HttpWebResponse)firstWe.Response;
							debugMessage = string.Format("{0} Target Host: {1}", debugMessage, wr.ResponseUri.ToString());
							if (wr.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
							{ 
								isProxyError = true; 
							} 
							else 
							{ 
								// A non-empty X-Error-Name header on a non-407 protocol error is
								// treated as a refusal by the proxy's content filter.
								string errorName = wr.Headers.Get("X-Error-Name"); 
								if (errorName != null && errorName.Length > 0) 
								{ 
									isProxyError = true; 
									debugMessage = string.Format("{0} (Request denied by Mc Afee Web Gateway (Content Filter). 'X-Error-Name' HTTP Header Field: '{1}')", debugMessage, errorName); 
								} 
							}
							// The body is read for every protocol error with a response, but it is
							// only written to the trace when the error was judged to come from the
							// proxy.
							System.IO.StreamReader sr = new System.IO.StreamReader(wr.GetResponseStream());
							proxyResponseContent = sr.ReadToEnd();
						}
						break;
					case WebExceptionStatus.ProxyNameResolutionFailure: 
						isProxyError = true; //Inside Web 'Your proxy more than likely is not configured correctly/responding.' 
						break; 
					case WebExceptionStatus.RequestProhibitedByProxy: 
						isProxyError = true;  
						break; 
				} //case
					
				// Errors that do not come from the proxy are dropped silently.
				if(isProxyError)
				{
					StringBuilder sb = new StringBuilder(debugMessage); 
					sb.Append(" ResponseContent: ").Append(proxyResponseContent); 
					sb.Append(" ProxInfo: ").Append(GetProxyInfo()); 
					sb.Append(" Webexception: ").Append(firstWe.ToString()); 
					Trace.WriteLine(sb.ToString()); 
				}
				
			} //try
			catch(Exception)
			{
				//ignore, since we are looping through exceptions, and may find an exception which is not based on webexceptions etc.
			}
		}

		/// <summary>
		/// This function creates a string collecting all data given to the webproxy instance. This function must be called after the 
		/// GetProxy-function or this function may throw a NullReferenceException.
		/// </summary>
		/// <returns>A string with all fields in WebProxy instance collated.</returns>
		private string GetProxyInfo() 
		{ 
			string user = null; 
			if(this.proxy.Credentials != null) 
			{ 
				// The credential is looked up for the proxy address; the password is never part of
				// the output.
				NetworkCredential cred = this.proxy.Credentials.GetCredential(proxy.Address, null); 
				if(cred != null) 
				{ 
					string userFormat = string.IsNullOrEmpty(cred.Domain) ? "{0}{1}" : "{0}\\{1}"; 
					user = string.Format(userFormat, cred.Domain, cred.UserName); 
				} 
			} 
			// Needs a proxy with an address. It is only called after the null check on proxy in
			// ReportError.
			return string.Format("Proxy Information: Host '{0}', Port '{1}', UserName '{2}', UseDefaultCredentials '{3}', ByPassOnLocal '{4}'{5}The Password is not logged for security reasons.", this.proxy.Address.Host, this.proxy.Address.Port, user, this.proxy.UseDefaultCredentials, this.proxy.BypassProxyOnLocal, Environment.NewLine); 
		}
		
		/// <summary>
		/// This function returns the first webexception of an Exception chain or null
		/// if no webexception is contained in this exceptio chain.
		/// </summary>
		/// <param name="e">The exception</param>
		/// <returns>A WebException or null</returns>
		private WebException GetFirstWebException(Exception e) 
		{ 
			if ((e as WebException) != null) 
			{ 
				return (WebException) e; 
			} 
			else if (e.InnerException != null) 
			{ 
				// Recursion depth equals the length of the inner-exception chain.
				return GetFirstWebException(e.InnerException); 
			} 
			else 
			{ 
				return null; 
			} 
		}
	}
}
