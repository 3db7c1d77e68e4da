// Stand-in for the BranoTor back-end server: one client connection, its length-prefixed frames and their XML.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using BranoTor.Utilities;

namespace BranoTor.ServerStandIn
{
	/// <summary>Ends an exchange: the text goes to the client as a message, then the connection closes.</summary>
	public class Refusal : Exception
	{
		public Refusal(string message) : base(message)
		{
		}
	}

	/// <summary>XML the way the app writes and reads it: XmlSerializer, UTF-8, no BOM.</summary>
	public static class Xml
	{
		public static string Write(object data)
		{
			var writer = new Utf8StringWriter();
			new XmlSerializer(data.GetType()).Serialize(writer, data);
			return writer.ToString();
		}

		public static T Parse<T>(string text)
		{
			// Job's field initialiser asks Globals for the app's preferences; leave no Globals behind that the app did not make.
			var before = Globals.mInstance;
			try
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(text.TrimStart('\uFEFF')));
			}
			finally
			{
				var made = Globals.mInstance;
				if (before == null && made != null)
					Interlocked.CompareExchange(ref Globals.mInstance, null, made);
			}
		}
	}

	/// <summary>
	/// Client frame: int32 LE length, 0x00, user length + UTF-8 user, password length + UTF-8 password, UTF-8 XML.
	/// Server frame: int32 LE length L, a 0x00 pad, L-1 payload bytes (plain text for messages, XML for objects).
	/// </summary>
	public class Connection : IDisposable
	{
		const int MaxFrame = 64 << 20;
		readonly Socket socket;
		public readonly BackEnd BackEnd;
		/// <summary>The user and password of the last frame, and the account they log in to (null if they don't).</summary>
		public string UserName { get; private set; } = "";
		public Account Account { get; private set; }
		/// <summary>ANDROID BUILD's answer for the last frame: the server version, -1 unknown user, -2 wrong password.</summary>
		public int LoginCode { get; private set; }

		public Connection(BackEnd backEnd, Socket socket)
		{
			BackEnd = backEnd;
			this.socket = socket;
			socket.NoDelay = true;
			socket.ReceiveTimeout = (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
			socket.SendTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
		}

		public State State
		{
			get { return BackEnd.State; }
		}

		/// <summary>Reads the next frame and returns its XML, or null when the client has closed. Refuses a bad login unless told not to check.</summary>
		public string ReadFrame(bool authenticate = true)
		{
			byte[] head = ReadBytes(4, true);
			if (head == null)
				return null;
			int length = BinaryPrimitives.ReadInt32LittleEndian(head);
			if (length < 3 || length > MaxFrame)
				throw new Refusal("Bad frame");
			byte[] body = ReadBytes(length, false);
			int at = 1;
			string user = Field(body, ref at), password = Field(body, ref at);
			Login(user, password);
			if (authenticate && Account == null)
				throw new Refusal("Invalid login");
			return Encoding.UTF8.GetString(body, at, body.Length - at);
		}

		static string Field(byte[] body, ref int at)
		{
			if (at >= body.Length || at + 1 + body[at] > body.Length)
				throw new Refusal("Bad frame");
			string s = Encoding.UTF8.GetString(body, at + 1, body[at]);
			at += 1 + body[at];
			return s;
		}

		void Login(string user, string password)
		{
			UserName = user;
			Account account = State.FindAccount(user);
			LoginCode = account == null ? -1 : account.password != password ? -2 : BackEnd.ServerVersion;
			Account = LoginCode > 0 ? account : null;
		}

		byte[] ReadBytes(int count, bool endAllowed)
		{
			byte[] bytes = new byte[count];
			for (int done = 0; done < count; )
			{
				int n = socket.Receive(bytes, done, count - done, SocketFlags.None);
				if (n <= 0)
				{
					if (endAllowed && done == 0)
						return null;
					throw new EndOfStreamException();
				}
				done += n;
			}
			return bytes;
		}

		/// <summary>Reads the next frame as an object of the app's classes (or string, int, bool, ...); the client closing here ends the exchange.</summary>
		public T ReadObject<T>(bool authenticate = true)
		{
			string xml = ReadFrame(authenticate);
			if (xml == null)
				throw new EndOfStreamException();
			try
			{
				return Xml.Parse<T>(xml);
			}
			catch (InvalidOperationException)
			{
				throw new Refusal("Expected " + typeof(T).Name);
			}
		}

		public string ReadString()
		{
			return ReadObject<string>();
		}

		public void SendMessage(string text)
		{
			Send(Encoding.UTF8.GetBytes(text));
		}

		/// <summary>Sends an object as the app's XmlSerializer writes it; serialised under the state lock so a reply is one consistent snapshot.</summary>
		public void SendObject(object data)
		{
			string xml;
			lock (State)
				xml = Xml.Write(data);
			SendMessage(xml);
		}

		/// <summary>Sends the prompt the client checks before going on ("SEND ID", "OK", ...).</summary>
		public void Gate(string prompt)
		{
			SendMessage(prompt);
		}

		/// <summary>"SEND ID": the client names its module; refused when enforced and the login lacks it.</summary>
		public string Identify(bool enforce)
		{
			Gate("SEND ID");
			string module = ReadString();
			if (enforce && !Account.Allows(module))
				throw new Refusal("No " + module + " permission");
			return module;
		}

		/// <summary>The usual close: the client says "OK" (or just hangs up) and gets a last message.</summary>
		public void Finish(string text = "OK")
		{
			if (ReadFrame() != null)
				SendMessage(text);
		}

		/// <summary>Sends raw bytes (pictures).</summary>
		public void SendBytes(byte[] payload)
		{
			Send(payload);
		}

		void Send(byte[] payload)
		{
			byte[] frame = new byte[5 + payload.Length];
			BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length + 1);
			payload.CopyTo(frame, 5);
			socket.Send(frame);
		}

		/// <summary>Sends a message if the client still listens.</summary>
		public void TrySend(string text)
		{
			try
			{
				SendMessage(text);
			}
			catch (Exception)
			{
			}
		}

		public void Dispose()
		{
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception)
			{
			}
			socket.Close();
		}
	}
}
