/*
 * Frames request and response exchanges with a server over an ISocket from the dependency service,
 * with objects sent as UTF-8 XML. A session connects lazily: sending or receiving first calls
 * CheckConnected, which calls Connect once, and a successful connect adds the session to
 * Server.OpenConnections until Disconnect removes it. Outgoing frames carry the stored user name
 * and password ahead of the XML, while incoming frames hold a length, one marker byte and the
 * payload. HandleException decides whether failures are rethrown or reported through
 * ValnebexErrorHandling and replaced by fallback results.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Threading.Tasks;
using BranoTor.Utilities;

namespace BranoTor
{
	public class Session : IDisposable
	{
		public static int DefaultTimeout = 15;

		/// <summary>
		/// Set on the first Connect and never cleared, so CheckConnected connects at most once and
		/// afterwards only tests the socket, which stays null after a failed attempt.
		/// </summary>
		private bool _triedConnection;

		public bool isOpen;

		public bool hasTimedOut;

		public Exception storedException;

		private ISocket _valnebexSocket;

		private Stream WriteStream
		{
			get { return this._valnebexSocket.WriteStream; }
		}

		private Stream ReadStream
		{
			get { return this._valnebexSocket.ReadStream; }
		}

		/// <summary>
		/// When false, Dispose leaves the connection open and the caller must call Disconnect
		/// itself.
		/// </summary>
		private bool _autoDispose = true;

		public Session()
		{
		}

		public Session(bool autoDispose)
		{
			this._autoDispose = autoDispose;
		}

		public void Dispose()
		{
			if (this._autoDispose)
				this.Disconnect();
		}

		public async Task<bool> Connect(float timeout)
		{
			try
			{
				this._triedConnection = true;

				// A repeat call opens no second socket; it only reports whether the current one is
				// still connected.
				if (this._valnebexSocket != null)
				{
					return await this.CheckConnected();
				}

				this._valnebexSocket = DependencyService.Get<ISocket>(DependencyFetchTarget.NewInstance);
				bool connected = await this._valnebexSocket.ConnectAsync(Globals.GetPreferences().serverAddress,
					Globals.GetPreferences().serverPort, (int) timeout);

				this.isOpen = connected;

				if (!this.isOpen)
				{
					this._valnebexSocket = null;
				}
				else
				{
					Server.OpenConnections.Add(this);
				}

				return connected;
			}
			catch (Exception e)
			{
				this.storedException = e;
				this.Disconnect();
				this._valnebexSocket = null;
				if(!_handleException)
					throw e;
				return false;
			}
		}

		public async Task<int> CheckLogin()
		{
			var cancelSource = new CancellationTokenSource();

			try
			{
				// The deadline is _timeout seconds; the catch sets hasTimedOut from whether that
				// deadline had passed when the failure happened.
				cancelSource.CancelAfter(TimeSpan.FromSeconds(this._timeout));

				// First send version string

				await this.SendObjectAsXML("ANDROID BUILD", cancelSource.Token);

				int result = await this.ReceiveObjectAsXML<int>();

				// When exceptions are handled, unreadable XML makes result 0. A positive result
				// continues the exchange with OK and one more framed message, which is read and
				// discarded so the next receive starts on a fresh frame.
				if (result > 0)
				{
					await this.SendObjectAsXML("OK", cancelSource.Token);

					string msg = await this.ReceiveMessage();
				}

				int fittingEntryWizardLimit = Server.fittingEntryWizardLimit;

				return result;
			}
			catch (Exception e)
			{
				this.storedException = e;
				this.hasTimedOut = cancelSource.IsCancellationRequested;
				if(!_handleException)
					throw e;
				return -3; 
			}
		}

		private bool _handleException = true;

		public async Task SendObjectAsXML(object o, CancellationToken token = default(CancellationToken))
		{
			if (!await this.CheckConnected())
				return;

			// Each length byte adds 1. For user "abc" (3 bytes), password "pw" (2) and 100 XML
			// bytes, bytesToSend is 4+3+100=107 and the prefix is 108, which also counts the zero
			// byte.
			int bytesToSend = 0;

			byte[] userBytes = Encode(Globals.GetPreferences().userName);
			// A null user name makes UTF-8 encoding throw. The length byte written below keeps
			// only the low 8 bits, so the name and the password must each stay under 256 bytes.
			bytesToSend = bytesToSend + userBytes.Length + 1;

			byte[] passBytes = Encode(Globals.GetPreferences().password);
			bytesToSend = bytesToSend + passBytes.Length + 1;

			byte[] xmlBytes = Serialize(o);
			bytesToSend = bytesToSend + xmlBytes.Length;

			// Send 4 bytes for length of bytes. Add 1 for login. 
			await WriteInt(bytesToSend + 1, token);
			this._valnebexSocket.Send(new byte[] {0}); // This is for backwards compatibility

			// Send 1 byte of user length, then user.
			WriteByte((byte) userBytes.Length);
			await WriteAllBytes(userBytes, token);

			// Send 1 byte of password length, then password.
			WriteByte((byte) passBytes.Length);
			await WriteAllBytes(passBytes, token);

			// Send the xml payload.
			await WriteAllBytes(xmlBytes, token);
		}

		private float _timeout = DefaultTimeout;

		public float Timeout
		{
			get { return this._timeout; }
			// Only a socket that exists now gets the new value, in milliseconds (15 becomes
			// 15000); Connect does not apply it to a socket opened later.
			set
			{
				this._timeout = value;
				if (this._valnebexSocket != null)
				{
					this.WriteStream.WriteTimeout = (int) TimeSpan.FromSeconds(this._timeout).TotalMilliseconds;
					this.ReadStream.ReadTimeout = (int) TimeSpan.FromSeconds(this._timeout).TotalMilliseconds;
				}
			}
		}

		public bool HandleException
		{
			get { return this._handleException; }
			set
			{
				this._handleException = value; 
			}
		}

		public async Task<T> ReceiveObjectAsXML<T>()
		{
			return DeSerialize<T>(await this.ReceiveBytes());
		}

		private async Task WriteAllBytes(byte[] bytes, CancellationToken token = default(CancellationToken))
		{
			try
			{
				// With HandleException true, a failed write is reported and swallowed, and
				// SendObjectAsXML carries on with the remaining pieces.
				this._valnebexSocket.Send(bytes);
			}
			catch (Exception e)
			{
				if(!_handleException)
					throw e;
				ValnebexErrorHandling.HandleError(e, false);
			}
		}

		public async Task<bool> CheckConnected()
		{
			try
			{
				if (!this._triedConnection && this._valnebexSocket == null)
				{
					return await this.Connect(this._timeout);
				}

				return this._valnebexSocket != null && this._valnebexSocket.CheckConnected();
			}
			catch (Exception e)
			{
				ValnebexErrorHandling.HandleError(e, false);
				return false;
			}
		}


		/// <summary>
		/// Reads the bytes from stream.
		/// Expects that data is behind four byte indicating length.
		/// </summary>
		/// <returns>The bytes from stream.</returns>
		public async Task<byte[]> ReceiveBytes()
		{
			var cancelSource = new CancellationTokenSource();

			try
			{
				if (!await this.CheckConnected())
				{
					throw new Exception("Remote connection was unexpectedly closed.");
				}

				var stream = this.ReadStream;

				// Receiving allows twice the session timeout, which is 30 s at the default of 15.
				cancelSource.CancelAfter(TimeSpan.FromSeconds(this._timeout * 2));

				// Start by reading bytes from server that represent the length of the incoming data.
				byte[] buffer = new byte[4];
				int bytesToReceive = 4;
				int readResult;

				// ReadAsync can return fewer bytes than asked for, so the offset advances until
				// all four arrive; a result of 0 means the peer closed.
				while (bytesToReceive > 0)
				{
					if ((readResult = await stream.ReadAsync(buffer, 4 - bytesToReceive, bytesToReceive, cancelSource.Token)) <= 0)
						throw new Exception("Remote connection was unexpectedly closed.");
					
					bytesToReceive -= readResult;
				}

				// The prefix is read in the machine's byte order, as WriteInt sends it, and counts
				// the marker byte plus the payload: 108 gives one marker then 107 payload bytes,
				// and 1 gives an empty array.
				int lenPrefix = BitConverter.ToInt32(buffer, 0);
				
				byte[] temp = new byte[1];
				await stream.ReadAsync(temp, 0, 1);

				int zero = Convert.ToInt32(temp[0]);
		
				lenPrefix -= 1;

				buffer = new byte[lenPrefix];

				bytesToReceive = lenPrefix;

				while (bytesToReceive > 0)
				{
					if ((readResult = await stream.ReadAsync(buffer, lenPrefix - bytesToReceive, bytesToReceive, cancelSource.Token)) <= 0)
						throw new Exception("Remote connection was unexpectedly closed.");
					
					bytesToReceive -= readResult;
				}

				if (cancelSource.IsCancellationRequested)
				{
					Popup.ShowMessage("Timed out", "", "Ok");
				}

				return buffer;
			}
			catch (Exception e)
			{
				if(!_handleException)
					throw e;
				
				await ValnebexErrorHandling.HandleErrorAsync(e, false);
				
				// Even when handled, a failure ends in an exception, so callers never receive a
				// partial buffer.
				throw new Exception("Remote connection was unexpectedly closed.");
			}
		}

		public async Task<string> ReceiveMessage()
		{
			return Decode(await this.ReceiveBytes());
		}

		/// <summary>
		/// Encodes a C# string into a byte[] using a UTF-8 encoding.
		/// </summary>
		public byte[] Encode(string value)
		{
			return System.Text.Encoding.UTF8.GetBytes(value);
		}

		/// <summary>
		/// Decodes a byte[] into a string using a UTF-8 encoding.
		/// </summary>
		public string Decode(byte[] array)
		{
			return System.Text.Encoding.UTF8.GetString(array, 0, array.Length);
		}

		public byte[] Serialize(object o)
		{
			var sw = new Utf8StringWriter();
			var x = new XmlSerializer(o.GetType());

			x.Serialize(sw, o);

			return this.Encode(sw.ToString());
		}

		public T DeSerialize<T>(byte[] array)
		{
			try
			{
				var sr = new StringReader(this.Decode(array));
				var x = new XmlSerializer(typeof (T));
				return (T) x.Deserialize(sr);
			}
			catch (Exception e)
			{
				if(!_handleException)
					throw e;
				
				ValnebexErrorHandling.HandleError(e, false);
				// When handled, bad XML yields default(T): 0 for int, null for a class.
				return default(T);
			}
		}

		public void Disconnect()
		{
			// The socket reference is kept, so later CheckConnected calls query it instead of
			// reconnecting.
			Server.OpenConnections.Remove(this);
			// Init connection into data routine
			if (this._valnebexSocket != null)
				this._valnebexSocket.Disconnect();
		}

		private async Task WriteInt(int value, CancellationToken token = default(CancellationToken))
		{
			try
			{
				await WriteAllBytes(BitConverter.GetBytes(value), token);
			}
			catch (Exception e)
			{
				if(!_handleException)
					throw e;
				ValnebexErrorHandling.HandleError(e, false);
			}
		}

		private void WriteByte(byte value)
		{
			this._valnebexSocket.Send(new byte[] {value});
		}
	}
}
