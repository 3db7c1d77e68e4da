using System;
using System.IO;
using System.Linq;
using BranoTor.ServerStandIn;

namespace BranoTor.Tests
{
	/// <summary>The back-end stand-in on a free loopback port with its own copy of the seed data, and a device whose app data folder is set up to reach it.</summary>
	public sealed class ServerRun : IDisposable
	{
		public readonly DeviceRun Device = new DeviceRun();
		public readonly BackEnd Server;

		public ServerRun()
		{
			// Each run copies the seed data so one test's writes never reach another test's data.
			// The relative paths keep subfolders.
			var data = Path.Combine(Device.DataHome, "server-data");
			foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
			{
				var copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			// Port 0 lets the system pick a free port. Server.Port holds the actual one
			// afterwards.
			Server = new BackEnd(0, data);
			Server.Start();
		}

		/// <summary>Stores the device's preferences as Settings saves them after a good login (or, with validSetup false, as typed only).</summary>
		public void SetUp(string user, string password, bool validSetup = true, params (string key, string value)[] more)
		{
			var prefs = new[] { ("ServerIP", "127.0.0.1"), ("SERVER_PORT", Server.Port.ToString()), ("USERNAME", user), ("PASSWORD", password), ("ValidSetup", validSetup.ToString()) }.Concat(more);
			File.WriteAllText(Device.DataFile("preferences.xml"), "<preferences>" + string.Concat(prefs.Select(p => $"<pref key=\"{p.Item1}\" value=\"{p.Item2}\" />")) + "</preferences>");
		}

		public string Run(params string[] actions)
		{
			return Device.Run(actions);
		}

		public void Dispose()
		{
			// The server is stopped before the device folder that holds its data is disposed.
			Server.Stop();
			Device.Dispose();
		}
	}
}
