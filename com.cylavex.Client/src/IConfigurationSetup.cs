/*
 * Declares a dual COM interface, fixed by GUID, for setting a configuration path, reconfiguring
 * from a setup URL with credentials, and reading or writing named attributes per file.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace com.cylavex.Client
{
	[GuidAttribute("B3BB7207-878C-41ed-85B6-432D2C8773DB"),
		InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IConfigurationSetup
	{
		void SetConfiguration (string path);
		void Reconfigure (string setupUrl, string username, string password);
		string GetAttribute(string filename, string name);
		void SetAttribute(string filename, string name, string content);
	}
}
