// Stand-in for the BranoTor back-end server: the console program (arguments: port, default 2181; data folder, default ./data).
using System;
using System.Threading;

namespace BranoTor.ServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 2181;
			string data = args.Length > 1 ? args[1] : BackEnd.DefaultDataFolder;
			var quit = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
			using (var server = new BackEnd(port, data) { Log = Console.WriteLine })
			{
				server.Start();
				Console.WriteLine("BranoTor server stand-in on 127.0.0.1:" + server.Port + ", data " + server.State.Folder);
				quit.Wait();
			}
			return 0;
		}
	}
}
