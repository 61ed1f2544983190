/*
 * Listens on a UDP port on every local address and, on a background thread, answers each datagram
 * to its sender's address and port until Stop closes the socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.logging;

namespace qualavex.agent.net.service
{
    /// <summary>
    /// Answers the clients' auto-discovery broadcast (the bytes 01 02 03 on the UDP port) with
    /// "ACK &lt;address&gt; &lt;TCP port&gt; &lt;host name&gt; ^", and anything else with "NAK ^".
    /// </summary>
    public class DiscoveryResponder
    {
        private static readonly byte[] discoveryRequest = { 0x01, 0x02, 0x03 };
        private readonly UdpClient udp;
        private readonly int tcpPort;
        private volatile bool stopped;

        public DiscoveryResponder(int udpPort, int tcpPort)
        {
            this.tcpPort = tcpPort;
            // Binding throws SocketException when the port cannot be used, so no responder is
            // created.
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
            udp.EnableBroadcast = true;
        }

        public void Start()
        {
            // Runs before the listener thread starts, so it has finished before any ACK reads
            // ConfigClass.ipAddress.
            ConfigClass.setLocalIPAddress();
            Thread listener = new Thread(answerRequests);
            listener.IsBackground = true;
            listener.Start();
        }

        public void Stop()
        {
            // Set before Close, so the Receive that Close interrupts meets the stopped filter and
            // the thread returns without logging; volatile makes the listener thread see the
            // change.
            stopped = true;
            udp.Close();
        }

        private void answerRequests()
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = udp.Receive(ref sender);
                }
                catch (Exception) when (stopped)
                {
                    return;
                }
                catch (SocketException e)
                {
                    EventLoggingClass.LogMsg("Auto-discovery receive error: " + e.Message, "W", "S");
                    continue;
                }
                // Matches only the exact three bytes: a longer or shorter datagram gets NAK. With
                // tcpPort 62500 the port field of the ACK reads 62500.
                string answer = request.SequenceEqual(discoveryRequest)
                    ? "ACK " + ConfigClass.ipAddress + " " + tcpPort + " " + ConfigClass.hostName + " ^"
                    : "NAK ^";
                byte[] reply = Encoding.ASCII.GetBytes(answer);
                try
                {
                    udp.Send(reply, reply.Length, sender);
                }
                catch (Exception e)
                {
                    EventLoggingClass.LogMsg("Auto-discovery reply error: " + e.Message, "W", "S");
                }
            }
        }
    }
}
