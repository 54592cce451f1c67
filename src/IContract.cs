using System.Security.Cryptography;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Implemented by the library's caller: turns itself into a message for the wire.
	/// </summary>
	public interface IContract
	{
		Message ToMessage(int clientID, SymmetricAlgorithm encryptionAlgorithm);
	}
}
