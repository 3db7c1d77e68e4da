using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BranoTor.Tests
{
	/// <summary>Runs the example device as README starts it, on its own app data folder, with a script of user actions.</summary>
	public sealed class DeviceRun : IDisposable
	{
		/// <summary>
		/// A fresh temporary folder for each run, so no two runs share app data. Dispose deletes
		/// it.
		/// </summary>
		public string DataHome { get; } = Directory.CreateTempSubdirectory("branotor-").FullName;

		/// <summary>Starts the device, performs the actions one a line, quits, and returns all it printed.</summary>
		public string Run(params string[] actions)
		{
			// The working directory is the test output folder, because the example DLL and the
			// runtimeconfig are given there by bare file name.
			var start = new ProcessStartInfo("dotnet", "exec --runtimeconfig BranoTor.Tests.runtimeconfig.json BranoTor.Example.dll") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			// On Linux, .NET takes the local application data folder from XDG_DATA_HOME. This
			// points the device's files into DataHome.
			start.Environment["XDG_DATA_HOME"] = DataHome;
			using var process = Process.Start(start);
			// Both streams are read asynchronously before any input is written. Otherwise a child
			// that fills its output pipe would block while this side still writes.
			var output = process.StandardOutput.ReadToEndAsync();
			var errors = process.StandardError.ReadToEndAsync();
			// "quit" always comes last, so the device ends even if the script doesn't end it.
			foreach (var action in actions.Append("quit"))
				process.StandardInput.WriteLine(action);
			process.StandardInput.Close();
			// A run hung past 180 s is killed with its whole process tree. The output read so far
			// is still returned.
			if (!process.WaitForExit(180000))
				process.Kill(true);
			return output.Result + errors.Result;
		}

		public string DataFile(string name)
		{
			return Path.Combine(DataHome, name);
		}

		public void Dispose()
		{
			Directory.Delete(DataHome, true);
		}
	}
}
