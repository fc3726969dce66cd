/*
 * An immutable record of a subnet together with the server address and port, all set once in the
 * constructor.
 */
namespace FennoNo.SmartJobManager.Library
{
  public class ServerInfo
  {
    public ServerInfo(string subnet, string serverAddress, int serverPort)
    {
      Subnet = subnet;
      ServerAddress = serverAddress;
      ServerPort = serverPort;
    }

    public string Subnet { get; }

    public string ServerAddress { get; }
    public int ServerPort { get; }
  }
}
