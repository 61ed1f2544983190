/*
 * Runs one TCP connection. StartReading stores the socket and starts a background thread that
 * turns incoming frames into ScsTextMessage events, while SendMessage writes frames on the
 * caller's thread. All of them share the closed flag: 1 before StartReading and after Disconnect,
 * 0 in between. Disconnect is reached either from a caller or from the reader when the stream ends
 * or fails; it closes the socket and raises Disconnected once.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using qualavex.agent.net.Communication.Scs.Communication.Messages;

namespace qualavex.agent.net.Communication.Scs.Communication
{
    public enum CommunicationStates
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// One TCP connection carrying text messages. Each message is a frame: the four bytes "SCSM",
    /// the payload length as a little-endian Int32, then the payload (message id, replied message
    /// id and text as length-prefixed UTF-8 strings). A frame that does not start with "SCSM" or is
    /// longer than MaxMessageLength closes the connection.
    /// </summary>
    public abstract class ScsTcpConnection
    {
        private static readonly byte[] FrameMark = Encoding.ASCII.GetBytes("SCSM");
        private const int MaxMessageLength = 64 * 1024 * 1024;

        private TcpClient tcpClient;
        private NetworkStream stream;
        private readonly object sendLock = new object();
        private int closed = 1;

        public event EventHandler<MessageEventArgs> MessageReceived;
        public event EventHandler Disconnected;

        public CommunicationStates CommunicationState
        {
            get { return closed == 0 ? CommunicationStates.Connected : CommunicationStates.Disconnected; }
        }

        protected void StartReading(TcpClient connectedClient)
        {
            tcpClient = connectedClient;
            stream = connectedClient.GetStream();
            // Set before the reader starts, so a message handler may reply at once without
            // SendMessage throwing.
            closed = 0;
            Thread reader = new Thread(ReadLoop);
            reader.IsBackground = true;
            reader.Start();
        }

        public void SendMessage(IScsMessage message)
        {
            // A message that is not a ScsTextMessage goes out with empty text. Null ids and text
            // go out as empty strings, and the reader turns an empty replied id back into null.
            ScsTextMessage textMessage = message as ScsTextMessage;
            MemoryStream payload = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(payload, Encoding.UTF8);
            writer.Write(message.MessageId ?? "");
            writer.Write(message.RepliedMessageId ?? "");
            writer.Write(textMessage == null ? "" : textMessage.Text ?? "");
            writer.Flush();

            byte[] frame = new byte[8 + payload.Length];
            Buffer.BlockCopy(FrameMark, 0, frame, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((int)payload.Length), 0, frame, 4, 4);
            // GetBuffer returns the whole internal buffer, which may be longer than the payload,
            // so only payload.Length bytes are copied. For example, a 40-byte payload makes a
            // 48-byte frame.
            Buffer.BlockCopy(payload.GetBuffer(), 0, frame, 8, (int)payload.Length);
            // The frame is built outside the lock and written whole inside it, so frames from
            // concurrent senders do not interleave.
            lock (sendLock)
            {
                if (closed != 0)
                {
                    throw new InvalidOperationException("The connection is closed.");
                }
                stream.Write(frame, 0, frame.Length);
            }
        }

        public void Disconnect()
        {
            // Only the first caller swaps closed from 0 to 1 and goes on. Later calls return here,
            // and so does a call before StartReading, while tcpClient is still null.
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            // Closing the socket ends the reader's blocked Read. Its catch sees closed already at
            // 1 and stays quiet, and its own Disconnect returns at the check above.
            tcpClient.Close();
            EventHandler handler = Disconnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ReadLoop()
        {
            try
            {
                byte[] head;
                while ((head = ReadExactly(8)) != null)
                {
                    int length = BitConverter.ToInt32(head, 4);
                    if (head[0] != FrameMark[0] || head[1] != FrameMark[1] || head[2] != FrameMark[2] || head[3] != FrameMark[3]
                        || length < 0 || length > MaxMessageLength)
                    {
                        break;
                    }
                    byte[] body = ReadExactly(length);
                    if (body == null)
                    {
                        break;
                    }
                    BinaryReader reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
                    string messageId = reader.ReadString();
                    string repliedMessageId = reader.ReadString();
                    // MessageId is overwritten next because the constructor just made a new one. A
                    // malformed body makes ReadString throw, ending the loop and the connection.
                    // So does a zero length, whose empty body holds no string.
                    ScsTextMessage message = new ScsTextMessage(reader.ReadString(), repliedMessageId == "" ? null : repliedMessageId);
                    message.MessageId = messageId;
                    OnMessageReceived(message);
                }
            }
            catch (Exception ex)
            {
                if (closed == 0)
                {
                    Console.WriteLine("Connection closed: " + ex.Message);
                }
            }
            Disconnect();
        }

        private void OnMessageReceived(IScsMessage message)
        {
            // Copied to a local, so a handler removed between the null check and the call cannot
            // leave a null delegate.
            EventHandler<MessageEventArgs> handler = MessageReceived;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this, new MessageEventArgs(message));
            }
            catch (Exception ex)
            {
                // A failing handler loses its message, not the connection.
                Console.WriteLine("Message handler failed: " + ex.Message);
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so the loop runs until count is reached;
                // 0 means the peer closed, and the partial data is dropped.
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }
}
