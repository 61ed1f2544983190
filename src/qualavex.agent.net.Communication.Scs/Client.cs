/*
 * Opens a client connection to a TCP endpoint. The factory wraps the endpoint in ScsTcpClient. Its
 * Connect opens the socket and hands it to the inherited ScsTcpConnection, which then reads,
 * sends, raises the events and reports the state.
 */
using System;
using System.Net.Sockets;
using qualavex.agent.net.Communication.Scs.Communication;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp;
using qualavex.agent.net.Communication.Scs.Communication.Messages;

namespace qualavex.agent.net.Communication.Scs.Client
{
    public interface IScsClient
    {
        CommunicationStates CommunicationState { get; }
        event EventHandler<MessageEventArgs> MessageReceived;
        event EventHandler Disconnected;
        void Connect();
        void Disconnect();
        void SendMessage(IScsMessage message);
    }

    public static class ScsClientFactory
    {
        public static IScsClient CreateClient(ScsEndPoint endPoint)
        {
            // Only a ScsTcpEndPoint is accepted; any other endpoint type fails this cast with
            // InvalidCastException.
            return new ScsTcpClient((ScsTcpEndPoint)endPoint);
        }
    }

    internal class ScsTcpClient : ScsTcpConnection, IScsClient
    {
        private readonly ScsTcpEndPoint endPoint;

        public ScsTcpClient(ScsTcpEndPoint endPoint)
        {
            this.endPoint = endPoint;
        }

        public void Connect()
        {
            TcpClient tcpClient = new TcpClient();
            // Blocks until the socket connects or throws; StartReading runs only after success, so
            // a failed Connect leaves the state Disconnected.
            tcpClient.Connect(endPoint.IpAddress, endPoint.TcpPort);
            StartReading(tcpClient);
        }
    }
}
