/*
 * Sends UDP datagrams to the service's discovery port and reads each reply as ASCII. A three-byte
 * probe is answered with "ACK", an address, the TCP port, the host name and "^", separated by
 * spaces. Any other datagram gets "NAK ^".
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    public class DiscoveryTests
    {
        private static string Ask(RunningService service, byte[] request)
        {
            using (UdpClient udp = new UdpClient())
            {
                // Without a reply within 10 seconds, Receive throws a SocketException instead of
                // blocking the test.
                udp.Client.ReceiveTimeout = 10000;
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, service.UdpPort));
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                return Encoding.ASCII.GetString(udp.Receive(ref from));
            }
        }

        [Fact]
        public void AnswersTheClientsProbeWithAnAddressAndPortThatAcceptConnections()
        {
            using (RunningService service = new RunningService())
            {
                string answer = Ask(service, new byte[] { 0x01, 0x02, 0x03 });

                // As the client reads it: "^" somewhere, "ACK", then address, TCP port and host name.
                string[] words = answer.Split(' ');
                // The address in words[1] is not compared as text. Instead, connecting to it below
                // proves it is reachable on the announced port.
                Assert.Equal(new[] { "ACK", service.TcpPort.ToString(), Dns.GetHostEntry(Dns.GetHostName()).HostName, "^" }, new[] { words[0], words[2], words[3], words[4] });
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Parse(words[1]), int.Parse(words[2]));
                }
            }
        }

        [Fact]
        public void AnswersAnyOtherDatagramWithNak()
        {
            using (RunningService service = new RunningService())
            {
                Assert.Equal("NAK ^", Ask(service, Encoding.ASCII.GetBytes("hello")));
            }
        }
    }
}
