using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Xunit;

namespace Cylavex.Tests
{
	/// <summary>
	/// Starts the stand-in host stubs/cylavex_host.py on a free port of 127.0.0.1 for the tests
	/// of a class, and configures merchant folders against it.
	/// </summary>
	public class HostFixture : IDisposable
	{
		public const string Username = "merchant";
		public const string Password = "secret";

		private Process host;
		public string SetupUrl;

		public HostFixture()
		{
			string stubs = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(stubs, "stubs", "cylavex_host.py")))
			{
				stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();

			ProcessStartInfo start = new ProcessStartInfo("python3", Path.Combine(stubs, "stubs", "cylavex_host.py") + " " + port + " " + Username + " " + Password);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			host = Process.Start(start);
			host.ErrorDataReceived += (sender, e) => { };
			host.BeginErrorReadLine();
			// The host prints one line once it listens.
			host.StandardOutput.ReadLine();
			SetupUrl = "http://127.0.0.1:" + port + "/setup";
		}

		/// <summary>
		/// A new folder configured with cylavex -conf.
		/// </summary>
		public string Configure()
		{
			string folder = Cli.NewFolder();
			Cli.Run("-conf", "-p", folder, "-r", SetupUrl, "-u", Username, "-w", Password);
			return folder;
		}

		/// <summary>
		/// Opens the offer of cylavex -payinit at the host, as the customer's browser does, and
		/// returns the host's answer: DATA=...&amp;SIGNATURE=...
		/// </summary>
		public string[] Confirmation(string folder)
		{
			string url = Cli.Run("-payinit", "-p", folder, "-a", "AMOUNT", "1560", "-a", "CURRENCY", "EUR");
			string answer = new WebClient().DownloadString(url);
			Assert.StartsWith("DATA=", answer);
			string[] parts = answer.Split('&');
			return new string[] { parts[0].Substring("DATA=".Length), parts[1].Substring("SIGNATURE=".Length) };
		}

		public void Dispose()
		{
			host.Kill();
			host.WaitForExit();
		}
	}
}
