/*
 * Starts an SCS server on a free loopback port whose handler echoes every text message back as a
 * reply, then checks two things in order. First, a raw TCP client that writes plain text instead
 * of a framed message gets its connection closed. Second, a proper SCS client connecting
 * afterwards still gets an echo whose RepliedMessageId matches its request. The server is stopped
 * in the finally block, so the port is released even when an assertion fails.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading;
using qualavex.agent.net.Communication.Scs.Client;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp;
using qualavex.agent.net.Communication.Scs.Communication.Messages;
using qualavex.agent.net.Communication.Scs.Server;
using Xunit;

namespace qualavex.agent.net.service.Tests
{
    public class CommunicationTests
    {
        [Fact]
        public void ClosesAConnectionThatSendsNoMessageAndKeepsServing()
        {
            int port = RunningService.FreeTcpPort();
            IScsServer server = ScsServerFactory.CreateServer(new ScsTcpEndPoint(port));
            int disconnected = 0;
            server.ClientDisconnected += (sender, e) => Interlocked.Increment(ref disconnected);
            // The echo passes the request's MessageId as the replied id, which is what the final
            // assertions compare against the request.
            server.ClientConnected += (sender, e) => e.Client.MessageReceived += (client, m) =>
                ((IScsServerClient)client).SendMessage(new ScsTextMessage("echo " + ((ScsTextMessage)m.Message).Text, m.Message.MessageId));
            server.Start();
            try
            {
                using (TcpClient probe = new TcpClient("127.0.0.1", port))
                {
                    byte[] text = Encoding.ASCII.GetBytes("hello there, this is not a message\r\n");
                    probe.GetStream().Write(text, 0, text.Length);
                    // Read returning 0 bytes means the server closed the connection; with this
                    // timeout, a server that keeps it open makes Read throw instead of hanging the
                    // test.
                    probe.ReceiveTimeout = 10000;
                    Assert.Equal(0, probe.GetStream().Read(new byte[16], 0, 16));
                }

                IScsClient client = ScsClientFactory.CreateClient(new ScsTcpEndPoint("127.0.0.1", port));
                ScsTextMessage reply = null;
                ManualResetEvent replied = new ManualResetEvent(false);
                client.MessageReceived += (sender, e) => { reply = (ScsTextMessage)e.Message; replied.Set(); };
                client.Connect();
                // The non-ASCII character checks that the text arrives unchanged in the echo, not
                // only the ASCII part.
                ScsTextMessage request = new ScsTextMessage("{\"é\":1}");
                client.SendMessage(request);
                Assert.True(replied.WaitOne(10000));
                Assert.Equal("echo {\"é\":1}", reply.Text);
                Assert.Equal(request.MessageId, reply.RepliedMessageId);
                Assert.Equal("Connected", client.CommunicationState.ToString());
                client.Disconnect();
                Assert.Equal("Disconnected", client.CommunicationState.ToString());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
