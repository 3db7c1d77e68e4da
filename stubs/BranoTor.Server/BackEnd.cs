// Stand-in for the BranoTor back-end server: listens on 127.0.0.1 and hands each connection's command to its handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BranoTor.ServerStandIn
{
	/// <summary>
	/// The server. new BackEnd(port, dataFolder).Start() serves until Stop(); port 0 takes any free port (read Port after Start).
	/// One TCP connection per command: the first frame names it, Handlers[command] runs the exchange, then the server closes.
	/// </summary>
	public class BackEnd : IDisposable
	{
		/// <summary>What ANDROID BUILD reports: at or above every version limit of the client.</summary>
		public const int ServerVersion = 5057;
		public readonly State State;
		public readonly Dictionary<string, Action<Connection>> Handlers = new Dictionary<string, Action<Connection>>();
		/// <summary>Where a line per command and per error goes (nothing when null).</summary>
		public Action<string> Log;
		readonly int requestedPort;
		readonly HashSet<Connection> open = new HashSet<Connection>();
		TcpListener listener;
		Thread acceptor;

		public BackEnd(int port = 2181, string dataFolder = null)
		{
			requestedPort = port;
			State = new State(dataFolder ?? DefaultDataFolder);
			Commands.Register(this);
		}

		public static string DefaultDataFolder
		{
			get { return Path.Combine(AppContext.BaseDirectory, "data"); }
		}

		public int Port { get; private set; }

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, requestedPort);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			acceptor = new Thread(Accept) { IsBackground = true, Name = "BranoTor.Server:" + Port };
			acceptor.Start();
		}

		public void Stop()
		{
			if (listener == null)
				return;
			listener.Stop();
			listener = null;
			lock (open)
			{
				foreach (var c in open)
					c.Dispose();
			}
			acceptor.Join(2000);
		}

		public void Dispose()
		{
			Stop();
		}

		void Accept()
		{
			var l = listener;
			while (true)
			{
				Socket socket;
				try
				{
					socket = l.AcceptSocket();
				}
				catch (Exception)
				{
					return;
				}
				new Thread(() => Serve(socket)) { IsBackground = true }.Start();
			}
		}

		void Serve(Socket socket)
		{
			var c = new Connection(this, socket);
			lock (open)
				open.Add(c);
			try
			{
				// A connection may close without a word (the client testing the line).
				string command = c.ReadObject<string>(false);
				Log?.Invoke((c.UserName ?? "") + ": " + command);
				if (!Handlers.TryGetValue(command ?? "", out var handler))
					throw new Refusal("Unknown command: " + command);
				if (c.Account == null && command != "ANDROID BUILD")
					throw new Refusal("Invalid login");
				handler(c);
			}
			catch (Refusal r)
			{
				Log?.Invoke("  refused: " + r.Message);
				c.TrySend(r.Message);
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Log?.Invoke("  error: " + e);
				c.TrySend("Server error: " + e.Message);
			}
			finally
			{
				lock (open)
					open.Remove(c);
				c.Dispose();
			}
		}
	}
}
