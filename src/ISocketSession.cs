using System.Security.Cryptography;

namespace Dratavo.SocketInterface
{
	/// <summary>
	/// Implemented by the library's caller; its algorithm is handed to each IContract.ToMessage.
	/// </summary>
	public interface ISocketSession
	{
		SymmetricAlgorithm EncryptionAlgorithm { get; }
	}
}
