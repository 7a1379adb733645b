/*
 * Finds the client's data directory (registry value Path, then Install, then the current
 * directory) and loads config.xml from it once into an XmlDocument that GetAttribute reads. The
 * loaded flag guards that single load. Reload clears the flag so a rewritten file is read again,
 * and an unreadable file leaves an empty IDP root so lookups return empty strings.
 */
using System;
using System.IO;
using System.Xml;

using Microsoft.Win32;

namespace com.cylavex.Client
{
	internal class Configuration
	{
		private string path = System.IO.Directory.GetCurrentDirectory();
		public string Filename { get { return "config.xml"; } }
		public void Reload()
		{
			loaded = false;
			OpenConfiguration();
		}
		private XmlDocument xml = new XmlDocument();
		private bool loaded;

		public Configuration() 
		{
			// Replaces the field initializer's current directory with the registry lookup.
			path = GetDefaultPath();
		}

		private string GetDefaultPath()
		{
			// check registry for Path and Install (old)
			string path = "";

			try 
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Cylavex\\Client");
				if (key != null)
				{
					path = (string)key.GetValue("Path", "");
				}
				// not found, try old Install key
				if (path.Length==0 && key!=null)
				{
					path = (string)key.GetValue("Install", "");
				}
				if (key != null)
				{
					key.Close();
				}

			} 
			catch (Exception) 
			{
				path = System.IO.Directory.GetCurrentDirectory(); 
			}
			// nothing found, use current dir
			if (path.Length==0) 
			{
				path=System.IO.Directory.GetCurrentDirectory();
			}
			return path;
		}

		public string Path { get { return path; } 
			// Null or empty falls back to the registry/current-directory lookup rather than
			// storing an empty path.
			set { path = value; if (String.IsNullOrEmpty(path)) { path=GetDefaultPath(); }}}

		public void OpenConfiguration()
		{
			//check directory
			if (path.Length>0 && !Directory.Exists(path)) 
			{
				Directory.CreateDirectory(path);
			}

			// load XML if not already loaded 
			if (!loaded)
			{
				try
				{
					xml.Load(path + "\\" + Filename);
				}
				catch
				{
					xml.LoadXml("<IDP/>");
				}
				loaded = true;
			}

			// load and set new trace configuration
			Trace.SetTraceOptions(path);
		}

		public string GetAttribute(string name)
		{
			try
			{
				if (!loaded) 
				{
					OpenConfiguration();
				}
				return xml.DocumentElement.GetAttribute(name);
			}
			catch
			{
				// Also catches failures of OpenConfiguration, so callers get an empty string for
				// any error.
				return "";
			}
		}
	}
}
