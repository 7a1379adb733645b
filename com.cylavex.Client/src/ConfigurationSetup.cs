using System;
using System.Runtime.InteropServices;

namespace com.cylavex.Client
{
	
	/// <summary>
	/// Configuration Setup Object.
	/// </summary>
	[Guid("FDBCD04E-944B-4682-99CE-071BF56AE9F6")]
	[ProgId("Cylavex.ConfigurationSetup")]
	public class ConfigurationSetup : IConfigurationSetup
	{
		internal Context ctx = new Context();

		public ConfigurationSetup()
		{
		}

		public ConfigurationSetup(System.Windows.Forms.ProgressBar bar)
		{
			// A null bar leaves whatever progress bar the context already holds.
			if (bar != null)  
			{
				ctx.pBar = bar;
			}
		}

		public void SetConfiguration(string path)
		{
			ctx.config.Path = path;
			ctx.config.OpenConfiguration();
		}

		public void Reconfigure(string setupUrl, string username, string password)
		{
			// A null or empty URL keeps the current setup URL, while username and password are
			// always overwritten, even with null.
			if (setupUrl!=null && setupUrl.Length>0)
			{
				ctx.SetupUrl = setupUrl;
			}
			ctx.Username = username;
			ctx.Password = password;
			ctx.Reconfigure();
		}

		// filename is null, "" or config.xml: the attribute from the configuration is returned
		// name is null or "": the whole content of the file is returned (default.xml, keys/current)
		// otherwise: the attribute value from the file is returned (default.xml: VERSION, PAYCONFIRMURL)
		//
		public string GetAttribute(string filename, string name)
		{
			string result="";
			// Passing the configuration's own filename is treated the same as passing no filename.
			if (filename==null || filename.Length==0 || filename.CompareTo(ctx.config.Filename)==0)
			{
				result = ctx.config.GetAttribute(name);
			}
			else if (name==null || name.Length==0)
			{
				result = ctx.LoadFile(filename);
			} 
			else 
			{
				result = ctx.QueryValue(filename, name);
			}
			return result;
		}
		public void SetAttribute(string filename, string name, string content)
		{
			// Null content is ignored, so a null cannot clear a value; an empty string is still
			// written.
			if (content != null) 
			{
				ctx.SetValue(filename, name, content);
			}
		}
	}
}
