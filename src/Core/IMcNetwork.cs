using System.IO;
using System.Net.Sockets;

namespace EvvoNia.SyteRix.Core
{
    /// <summary>Abre a conexao de um link com um modulo.</summary>
    public interface IMcNetwork
    {
        /// <summary>Conecta e devolve o fluxo; lanca quando nao conecta.</summary>
        Stream Connect(string ip, int port);
    }

    /// <summary>Conexoes TCP reais.</summary>
    public sealed class TcpMcNetwork : IMcNetwork
    {
        public Stream Connect(string ip, int port)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                socket.Connect(ip, port);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            return new NetworkStream(socket, true);
        }
    }
}
