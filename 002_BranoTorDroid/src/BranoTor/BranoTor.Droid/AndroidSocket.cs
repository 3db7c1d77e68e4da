/*
 * Implements ISocket on one TcpClient. ConnectAsync gives up after timeoutSec seconds, and both
 * stream properties and Send use the client's single NetworkStream, which is only available once
 * connected.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using BranoTor.Utilities;
using Xamarin.Forms;

[assembly: Dependency(typeof(BranoTor.Droid.AndroidSocket))]
namespace BranoTor.Droid
{
    // The Android head's TCP socket that Session talks to the back-end through (ISocket, a new one per DependencyService fetch).
    public class AndroidSocket : ISocket
    {
        private readonly TcpClient _client = new TcpClient();

        public Stream WriteStream => _client.GetStream();

        public Stream ReadStream => _client.GetStream();

        public async Task<bool> ConnectAsync(string host, int port, int timeoutSec)
        {
            try
            {
                var connect = _client.ConnectAsync(host, port);
                // On timeout the client is closed and false is returned; with timeoutSec 10 and an
                // unreachable host, that takes about 10 seconds.
                if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(timeoutSec))) != connect)
                {
                    _client.Close();
                    return false;
                }
                // Awaiting the finished task rethrows any connect failure, which the catch turns
                // into false.
                await connect;
                return _client.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Send(byte[] data)
        {
            _client.GetStream().Write(data, 0, data.Length);
        }

        public bool CheckConnected()
        {
            return _client.Connected;
        }

        public void Disconnect()
        {
            _client.Close();
        }
    }
}
