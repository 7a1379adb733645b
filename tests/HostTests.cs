/*
 * Runs the jobs that talk to the host through the command line, against one host process that the
 * class fixture starts and shares across these tests. Each test configures its own fresh folder,
 * runs a job, and checks what it printed or wrote, parsing XML output with Element. Failing cases
 * expect an error line and exit code 2.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

using com.cylavex.Client;
using Xunit;

namespace Cylavex.Tests
{
	/// <summary>
	/// The jobs that talk to the Cylavex host, run against the stand-in host.
	/// </summary>
	public class HostTests : IClassFixture<HostFixture>
	{
		private HostFixture host;

		public HostTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Parses an XML string and returns its root element; malformed text throws XmlException.
		/// </summary>
		private static XmlElement Element(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void ConfWritesConfigurationKeysAndAttributes()
		{
			string folder = Cli.NewFolder();
			// The -a pair goes into default.xml, while config.xml holds the host's SetupResponse.
			Cli.Run("-conf", "-p", folder, "-r", host.SetupUrl, "-u", HostFixture.Username, "-w", HostFixture.Password, "-a", "LANGID", "de");

			XmlElement config = Element(File.ReadAllText(Path.Combine(folder, "config.xml")));
			Assert.Equal("SetupResponse", config.GetAttribute("MSGTYPE"));
			// VTKEYID names the host's public key file, while keys/current holds the ID of the
			// merchant's own pair, stored under both public and private.
			Assert.True(File.Exists(Path.Combine(folder, "keys", "public", config.GetAttribute("VTKEYID"))));
			string keyId = File.ReadAllText(Path.Combine(folder, "keys", "current"));
			Assert.True(File.Exists(Path.Combine(folder, "keys", "public", keyId)));
			Assert.True(File.Exists(Path.Combine(folder, "keys", "private", keyId)));
			XmlElement defaults = Element(File.ReadAllText(Path.Combine(folder, "default.xml")));
			Assert.Equal("yes", defaults.GetAttribute("ISVALID"));
			Assert.Equal("de", defaults.GetAttribute("LANGID"));

			int exitCode;
			// The host refuses a wrong password with HTTP 401, which the job reports as an error
			// with exit code 2.
			string output = Cli.Run(out exitCode, "-conf", "-p", Cli.NewFolder(), "-r", host.SetupUrl, "-u", HostFixture.Username, "-w", "wrong");
			Assert.Contains("(401) Unauthorized", output);
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void PayInitGivesAUrlThatTheHostAcceptsWithinPayInitTtl()
		{
			string folder = host.Configure();
			string url = Cli.Run("-payinit", "-p", folder, "-a", "AMOUNT", "1560", "-a", "CURRENCY", "EUR");
			// The DATA parameter is the URL-encoded offer XML, so the text after DATA= up to the
			// next & is decoded and parsed.
			XmlElement offer = Element(WebUtility.UrlDecode(url.Substring(url.IndexOf("DATA=") + 5).Split('&')[0]));
			DateTime expiration = DateTime.ParseExact(offer.GetAttribute("EXPIRATION"), "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
			// An expiration about 30 minutes ahead passes: truncation to whole seconds keeps it at
			// or below 1800, and the lower bound leaves 100 seconds for the time spent since the
			// offer was made.
			Assert.InRange((expiration - DateTime.Now).TotalSeconds, 1700, 1800);

			Assert.StartsWith("DATA=", new WebClient().DownloadString(url));
			// In the encoded offer = and " appear as %3d and %22, so this changes AMOUNT from 1560
			// to 1561, and the host must reject the signature that no longer matches.
			string refused = new WebClient().DownloadString(url.Replace("AMOUNT%3d%221560", "AMOUNT%3d%221561"));
			Assert.Contains("signature verification failed", refused);
		}

		[Fact]
		public void GetPayInitPostGivesTheFormThatTheHostAccepts()
		{
			string folder = host.Configure();
			XmlElement post = Element(Cli.Run("-getpayinitpost", "-p", folder, "-a", "AMOUNT", "7", "-a", "CURRENCY", "CHF"));
			Assert.Equal("PayInitPost", post.Name);
			Assert.Equal("CHF", Element(post.GetAttribute("Data")).GetAttribute("CURRENCY"));

			// Data is URL-encoded for the form body, while Signature is appended as it stands; the
			// form goes to the Url the job printed.
			string form = "DATA=" + WebUtility.UrlEncode(post.GetAttribute("Data")) + "&SIGNATURE=" + post.GetAttribute("Signature");
			WebClient client = new WebClient();
			client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
			Assert.StartsWith("DATA=", client.UploadString(post.GetAttribute("Url"), form));
		}

		[Fact]
		public void PayConfirmAcceptsTheHostsConfirmationOnly()
		{
			string folder = host.Configure();
			string[] confirmation = host.Confirmation(folder);
			string file = Path.Combine(folder, "confirmed.xml");
			// confirmation holds the DATA and SIGNATURE values as the host returned them, and -of
			// writes the checked PayConfirm message to the file.
			Cli.Run("-payconfirm", "-p", folder, "-d", confirmation[0], "-s", confirmation[1], "-of", file);
			XmlElement confirmed = Element(File.ReadAllText(file));
			Assert.Equal("PayConfirm", confirmed.GetAttribute("MSGTYPE"));
			Assert.Equal("1560", confirmed.GetAttribute("AMOUNT"));
			Assert.Equal(folder, confirmed.GetAttribute("CONFIGPATH"));

			// The sixth character becomes '1' if it is '0' and '0' otherwise, so it always
			// differs; verification then fails in the padding check and the job ends with exit
			// code 2.
			string changed = (confirmation[1][5] == '0' ? "1" : "0");
			int exitCode;
			string output = Cli.Run(out exitCode, "-payconfirm", "-p", folder, "-d", confirmation[0], "-s", confirmation[1].Substring(0, 5) + changed + confirmation[1].Substring(6));
			Assert.StartsWith("Error: Crypto.CheckPKCS1PaddingType1", output);
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void CaptCapturesTheConfirmedReservation()
		{
			string folder = host.Configure();
			string[] confirmation = host.Confirmation(folder);
			string file = Path.Combine(folder, "confirmed.xml");
			Cli.Run("-payconfirm", "-p", folder, "-d", confirmation[0], "-s", confirmation[1], "-of", file);

			// -capt reads the confirmation from the file, and the host answers with the same ID
			// and STATUS captured.
			XmlElement captured = Element(Cli.Run("-capt", "-p", folder, "-if", file));
			Assert.Equal("PayConfirm", captured.GetAttribute("MSGTYPE"));
			Assert.Equal(Element(File.ReadAllText(file)).GetAttribute("ID"), captured.GetAttribute("ID"));
			Assert.Equal("captured", captured.GetAttribute("STATUS"));

			int exitCode;
			string output = Cli.Run(out exitCode, "-capt", "-p", folder, "-i", captured.GetAttribute("ID"), "-t", "wrong");
			Assert.StartsWith("Error: unknown reservation ID", output);
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void ExecExchangesAnyMessage()
		{
			string folder = host.Configure();
			// The host's DATA is URL-encoded, so it is decoded before the ID is read; no
			// PayConfirm is run here, and the reservation still shows as reserved.
			XmlElement confirmed = Element(WebUtility.UrlDecode(host.Confirmation(folder)[0]));
			XmlElement response = Element(Cli.Run("-exec", "-p", folder, "-m", "Status", "-a", "ID", confirmed.GetAttribute("ID")));
			Assert.Equal("StatusResponse", response.GetAttribute("MSGTYPE"));
			Assert.Equal("reserved", response.GetAttribute("STATUS"));
		}

		[Fact]
		public void AttrSetsADefaultThatThePayInitCarries()
		{
			string folder = host.Configure();
			Cli.Run("-attr", "-p", folder, "-a", "DELIVERY", "no");
			// The default written by -attr shows up, encoded, as DELIVERY="no" in the next offer.
			Assert.Contains("DELIVERY%3d%22no%22", Cli.Run("-payinit", "-p", folder, "-a", "AMOUNT", "1", "-a", "CURRENCY", "EUR"));

			int exitCode;
			// A folder never set up with -conf makes -attr fail with exit code 2.
			Assert.StartsWith("Error: ", Cli.Run(out exitCode, "-attr", "-p", Cli.NewFolder(), "-a", "DELIVERY", "no"));
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void ProxyFailureReachesTheTrace()
		{
			string folder = host.Configure();
			// The listener on a free loopback port acts as the proxy: its thread reads the first
			// request once, up to 64 KiB, and answers 407 with the body denied before closing.
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			Thread answer = new Thread(() => {
				try
				{
					using (TcpClient client = proxy.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						stream.Read(new byte[65536], 0, 65536);
						byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 6\r\nConnection: close\r\n\r\ndenied");
						stream.Write(reply, 0, reply.Length);
					}
				}
				catch (SocketException)
				{
					// Stopped before the request came: the assertions below tell.
				}
			});
			answer.Start();

			ConfigurationSetup setup = new ConfigurationSetup();
			setup.SetConfiguration(folder);
			setup.SetAttribute("config.xml", "USEPROXY", "true");
			setup.SetAttribute("config.xml", "PROXYADDRESS", "http://127.0.0.1:" + ((IPEndPoint) proxy.LocalEndpoint).Port);
			setup.SetAttribute("config.xml", "PROXYUSERNAME", "proxyuser");
			setup.SetAttribute("config.xml", "CAPTUREURL", "http://cylavex.example/capture");
			// With TRACEOPT RAWHTTP the job prints the proxy information and the raw response,
			// which the assertions below look for.
			File.WriteAllText(Path.Combine(folder, "settings.xml"), "<IDP TRACEOPT=\"RAWHTTP\"/>");

			// Trace reads settings.xml once a process: let it read this folder's, then the next one's.
			FieldInfo loaded = typeof(ConfigurationSetup).Assembly.GetType("com.cylavex.Client.Trace").GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static);
			loaded.SetValue(null, false);
			int exitCode;
			string output;
			try
			{
				output = Cli.Run(out exitCode, "-exec", "-p", folder, "-m", "Status");
			}
			finally
			{
				// This runs even if the job throws; stopping the listener also ends a thread still
				// waiting in AcceptTcpClient, through the SocketException it catches.
				loaded.SetValue(null, false);
				proxy.Stop();
			}
			Assert.Contains("ProxInfo: Proxy Information: Host '127.0.0.1'", output);
			Assert.Contains("ResponseContent: denied", output);
			Assert.Contains("Error: The remote server returned an error: (407) Proxy Authentication Required.", output);
			Assert.Equal(2, exitCode);
		}
	}
}
