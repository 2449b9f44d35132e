using SolsaRel.Collection;
using SolsaRel.Instrument;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolsaRel.Tcp
{
    /// <summary>
    /// Line-based TCP server for remote commands. Each line a client sends (ended by CR, LF or
    /// CRLF; empty lines are skipped) is put in InboundQueue with that client's stream; replies go
    /// back through SendToClient.
    /// </summary>
    public class TcpServer
    {
        public ThreadSafeObservableCollection<InboundRequest> InboundQueue = new ThreadSafeObservableCollection<InboundRequest>();
        private readonly object _lock = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private volatile bool _isRunning;

        public event ServerStoppedListener ServerStoppedEvent;

        public string ErrorMessage { get; set; } = "";

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// Listens on the address and accepts clients on a background thread. Returns false with
        /// ErrorMessage when the listener cannot start, for example when the port is taken.
        /// </summary>
        public bool Start(NetworkAddress address)
        {
            Stop();
            var listener = new TcpListener(address.IPAddress, address.Port);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
            ErrorMessage = "";
            lock (_lock)
            {
                _listener = listener;
                _isRunning = true;
            }
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Closes the listener and every client; ServerStoppedEvent is raised once, only when the
        /// server was running.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;
            List<TcpClient> clients;
            lock (_lock)
            {
                if (!_isRunning)
                {
                    return;
                }
                _isRunning = false;
                listener = _listener;
                _listener = null;
                clients = new List<TcpClient>(_clients);
                _clients.Clear();
            }
            listener.Stop();
            foreach (var client in clients)
            {
                client.Close();
            }
            ServerStoppedEvent?.Invoke(this);
        }

        /// <summary>
        /// Writes the reply's Data and "\n", or its DataBytes as they are, to the response's stream.
        /// </summary>
        public void SendToClient(OutboundResponse response)
        {
            byte[] bytes = response.IsDataBytes ? response.DataBytes : Encoding.ASCII.GetBytes(response.Data + "\n");
            response.NetworkStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs until the listener is closed; if it fails for another reason the server stops.
        /// </summary>
        private void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        if (_listener != listener)
                        {
                            client.Close();
                            return;
                        }
                        _clients.Add(client);
                    }
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stop closes the listener, which ends AcceptTcpClient with an exception.
            }
            bool current;
            lock (_lock)
            {
                current = _listener == listener;
            }
            if (current)
            {
                Stop();
            }
        }

        /// <summary>
        /// Reads the client's lines into InboundQueue until it disconnects or is closed.
        /// </summary>
        private void ReadLoop(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var buffer = new byte[1024];
                var line = new StringBuilder();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int n = 0; n < count; n++)
                    {
                        char c = (char)buffer[n];
                        if (c == '\r' || c == '\n')
                        {
                            if (line.Length > 0)
                            {
                                InboundQueue.Add(new InboundRequest(stream, line.ToString()));
                            }
                            line.Clear();
                        }
                        else
                        {
                            line.Append(c);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client went away or Stop closed it.
            }
            lock (_lock)
            {
                _clients.Remove(client);
            }
            client.Close();
        }
    }
}
