/*
 * Accepts TCP connections on one endpoint and tracks each one as a numbered client until it
 * disconnects. Start opens the listener and hands it to a background accept loop. For each
 * connection that loop assigns an id, registers the client in a locked dictionary, raises
 * ClientConnected, and only then starts the client reading. A client's Disconnected event removes
 * it and raises ClientDisconnected. Stop closes the listener, which ends the accept loop, and then
 * disconnects a snapshot of the registered clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using qualavex.agent.net.Communication.Scs.Communication;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints;
using qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp;
using qualavex.agent.net.Communication.Scs.Communication.Messages;

namespace qualavex.agent.net.Communication.Scs.Server
{
    public interface IScsServerClient
    {
        long ClientId { get; }
        CommunicationStates CommunicationState { get; }
        event EventHandler<MessageEventArgs> MessageReceived;
        event EventHandler Disconnected;
        void SendMessage(IScsMessage message);
        void Disconnect();
    }

    public interface IScsServer
    {
        event EventHandler<ServerClientEventArgs> ClientConnected;
        event EventHandler<ServerClientEventArgs> ClientDisconnected;
        void Start();
        void Stop();
    }

    public class ServerClientEventArgs : EventArgs
    {
        public IScsServerClient Client { get; private set; }

        public ServerClientEventArgs(IScsServerClient client)
        {
            Client = client;
        }
    }

    public static class ScsServerFactory
    {
        public static IScsServer CreateServer(ScsEndPoint endPoint)
        {
            // Only TCP endpoints work here: any other ScsEndPoint subclass fails the cast with an
            // InvalidCastException.
            return new ScsTcpServer((ScsTcpEndPoint)endPoint);
        }
    }

    internal class ScsServerClient : ScsTcpConnection, IScsServerClient
    {
        public long ClientId { get; private set; }

        public ScsServerClient(long clientId)
        {
            ClientId = clientId;
        }

        /// <summary>
        /// The accept loop calls this only after the client is registered and ClientConnected has
        /// run, so handlers attached in ClientConnected are in place before reading begins.
        /// </summary>
        public void Start(TcpClient connectedClient)
        {
            StartReading(connectedClient);
        }
    }

    internal class ScsTcpServer : IScsServer
    {
        private readonly ScsTcpEndPoint endPoint;
        /// <summary>
        /// Connected clients keyed by id, guarded by locking the dictionary itself, because the
        /// accept thread, Stop and the Disconnected handler all touch it.
        /// </summary>
        private readonly Dictionary<long, ScsServerClient> clients = new Dictionary<long, ScsServerClient>();
        private TcpListener listener;
        /// <summary>
        /// Incremented atomically for each accepted connection, so ids start at 1 and are not
        /// repeated within one server.
        /// </summary>
        private long lastClientId;

        public event EventHandler<ServerClientEventArgs> ClientConnected;
        public event EventHandler<ServerClientEventArgs> ClientDisconnected;

        public ScsTcpServer(ScsTcpEndPoint endPoint)
        {
            this.endPoint = endPoint;
        }

        public void Start()
        {
            IPAddress address = endPoint.IpAddress == null ? IPAddress.Any : IPAddress.Parse(endPoint.IpAddress);
            listener = new TcpListener(address, endPoint.TcpPort);
            listener.Start();
            Thread acceptThread = new Thread(AcceptLoop);
            // A background thread does not keep the process alive once the foreground threads end.
            acceptThread.IsBackground = true;
            // The listener is passed as the thread's state, so the loop keeps the instance it
            // started with even after Stop sets the field to null.
            acceptThread.Start(listener);
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Stop();
                listener = null;
            }
            List<ScsServerClient> connected;
            lock (clients)
            {
                // A copy is taken under the lock and Disconnect is called outside it, because
                // Client_Disconnected removes entries from the dictionary as clients disconnect.
                connected = new List<ScsServerClient>(clients.Values);
            }
            foreach (ScsServerClient client in connected)
            {
                client.Disconnect();
            }
        }

        private void AcceptLoop(object state)
        {
            TcpListener acceptingListener = (TcpListener)state;
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = acceptingListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stopping the listener makes AcceptTcpClient throw, which ends this thread;
                    // any other accept failure also ends accepting.
                    return;
                }

                ScsServerClient client = new ScsServerClient(Interlocked.Increment(ref lastClientId));
                // The client is subscribed and stored before its Start, so a disconnect raised
                // once reading begins finds it registered.
                client.Disconnected += Client_Disconnected;
                lock (clients)
                {
                    clients[client.ClientId] = client;
                }
                // Copying the delegate first stops a concurrent unsubscribe from leaving null
                // between the check and the call.
                EventHandler<ServerClientEventArgs> handler = ClientConnected;
                if (handler != null)
                {
                    handler(this, new ServerClientEventArgs(client));
                }
                client.Start(tcpClient);
            }
        }

        private void Client_Disconnected(object sender, EventArgs e)
        {
            ScsServerClient client = (ScsServerClient)sender;
            lock (clients)
            {
                // Removing an id that is already gone just returns false, so a repeated
                // Disconnected does not throw here.
                clients.Remove(client.ClientId);
            }
            EventHandler<ServerClientEventArgs> handler = ClientDisconnected;
            if (handler != null)
            {
                handler(this, new ServerClientEventArgs(client));
            }
        }
    }
}
