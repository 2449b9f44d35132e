/*
 * Holds one received command text together with the network stream it came from. The GPIB server
 * creates these with a null stream, since bus reads have no socket.
 */
using System.Net.Sockets;

namespace SolsaRel.Instrument
{
    public class InboundRequest
    {
        private NetworkStream _networkStream;
        private string _data;
        public InboundRequest(NetworkStream networkStream, string data)
        {
            _networkStream = networkStream;
            _data = data;
        }

        public NetworkStream NetworkStream
        {
            get { return _networkStream; }
            set { _networkStream = value; }
        }

        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }
    }
}
