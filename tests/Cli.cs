using System;
using System.IO;

using com.cylavex.Client.Executable;

namespace Cylavex.Tests
{
	/// <summary>
	/// Runs the cylavex program in this process, as its Main is started, and returns what it
	/// printed and its exit code.
	/// </summary>
	internal static class Cli
	{
		public static string Run(out int exitCode, params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			Environment.ExitCode = 0;
			try
			{
				Executable.Main(args);
			}
			finally
			{
				Console.SetOut(console);
				exitCode = Environment.ExitCode;
				Environment.ExitCode = 0;
			}
			return output.ToString();
		}

		public static string Run(params string[] args)
		{
			int exitCode;
			string output = Run(out exitCode, args);
			if (exitCode != 0)
			{
				throw new Exception("cylavex " + String.Join(" ", args) + " ended with " + exitCode + ": " + output);
			}
			return output;
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "cylavex-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
	}
}
