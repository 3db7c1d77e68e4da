using System.IO;
using System.Threading.Tasks;

namespace BranoTor
{
	// Platform TCP socket, resolved by Session through DependencyService (one per connection).
	public interface ISocket
	{
		Stream WriteStream { get; }
		Stream ReadStream { get; }
		Task<bool> ConnectAsync(string host, int port, int timeoutSec);
		void Send(byte[] data);
		bool CheckConnected();
		void Disconnect();
	}
}
