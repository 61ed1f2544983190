namespace qualavex.agent.net.Communication.Scs.Communication.EndPoints
{
    /// <summary>
    /// The address a server listens on or a client connects to.
    /// </summary>
    public abstract class ScsEndPoint
    {
    }
}

namespace qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp
{
    public class ScsTcpEndPoint : ScsEndPoint
    {
        /// <summary>
        /// Null for a server endpoint: the server listens on every local address.
        /// </summary>
        public string IpAddress { get; private set; }
        public int TcpPort { get; private set; }

        public ScsTcpEndPoint(int tcpPort)
        {
            TcpPort = tcpPort;
        }

        public ScsTcpEndPoint(string ipAddress, int tcpPort)
        {
            IpAddress = ipAddress;
            TcpPort = tcpPort;
        }
    }
}
