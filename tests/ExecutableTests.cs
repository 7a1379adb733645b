/*
 * Runs the command line in this process for its help, version, usage errors and COM registration,
 * and checks the printed text and exit code. Parallel runs are switched off for the assembly
 * because these tests share the console, Environment.ExitCode and the registry.
 */
using System;

using com.cylavex.Client;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cylavex.Tests
{
	public class ExecutableTests
	{
		[Fact]
		public void HelpPrintsTheUsage()
		{
			string output = Cli.Run("-h");
			Assert.Contains("syntax: cylavex option [arguments]", output);
			Assert.Contains("cylavex -attr --path { --attribute AttributeName DefaultValue }", output);
		}

		[Fact]
		public void VersionShowsTheLibrary()
		{
			string output = Cli.Run("-version");
			Assert.Contains("ClientProtocolVersion = 2.2", output);
			Assert.Contains("Assembly = Cylavex.Client,", output);
		}

		[Fact]
		public void WrongUsageAndErrorsSetTheExitCode()
		{
			int exitCode;
			Assert.Contains("Error: not enough parameters specified;", Cli.Run(out exitCode));
			Assert.Equal(1, exitCode);

			string output = Cli.Run(out exitCode, "-bogus", "-p", "x");
			Assert.Contains("unknown option -bogus", output);
			Assert.Contains("type cylavex -h to view usage", output);
			Assert.Equal(1, exitCode);

			// A known option without its required --path counts as a job error with exit code 2,
			// unlike the usage errors above, which give 1.
			output = Cli.Run(out exitCode, "-payinit");
			Assert.StartsWith("Error: Cylavex.ParseArguments(5): required parameter --path is missing", output);
			Assert.Equal(2, exitCode);
		}

		[Fact]
		public void RegisterWritesAndUnregisterRemovesTheComClasses()
		{
			Type[] classes = { typeof(ConfigurationSetup), typeof(MessageFactory), typeof(MessageObject) };
			// For each class, -register must write the ProgId key Cylavex.<class name> pointing at
			// the upper-case braced GUID, and the code base as well.
			Cli.Run("-register");
			foreach (Type type in classes)
			{
				string clsid = type.GUID.ToString("B").ToUpper();
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("Cylavex." + type.Name + "\\CLSID"))
				{
					Assert.Equal(clsid, key.GetValue(""));
				}
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\InprocServer32"))
				{
					Assert.Equal(type.FullName, key.GetValue("Class"));
					Assert.Equal(type.Assembly.CodeBase, key.GetValue("CodeBase"));
				}
			}

			// -unregister must remove both the ProgId key and the CLSID tree of each class.
			Cli.Run("-unregister");
			foreach (Type type in classes)
			{
				Assert.Null(Registry.ClassesRoot.OpenSubKey("Cylavex." + type.Name));
				Assert.Null(Registry.ClassesRoot.OpenSubKey("CLSID\\" + type.GUID.ToString("B")));
			}
		}
	}
}
