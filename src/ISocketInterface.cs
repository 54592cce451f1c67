/*
 * The two send calls: one for an IContract and one for a string.
 */
namespace Dratavo.SocketInterface
{
	public interface ISocketInterface
	{
		void SendContract(IContract contract);
		void SendString(string serializedMessage);
	}
}
