/*
 * Carries one reply, either as text or as raw bytes, together with the stream to send it on and
 * the request it answers. IsDataBytes records which constructor was used, and so whether Data or
 * DataBytes holds the payload.
 */
using System.Net.Sockets;

namespace SolsaRel.Instrument
{
    public class OutboundResponse
    {
        private string _data;
        byte[] _dataBytes;
        object _request;
        private NetworkStream _networkStream;
        /// <summary>
        /// Fixed by the constructor. Setting Data or DataBytes afterwards does not change it, so a
        /// sender that checks IsDataBytes still reads the original field.
        /// </summary>
        bool _isDataBytes;

        public OutboundResponse(NetworkStream networkStream, string data, object request)
        {
            _networkStream = networkStream;
            _data = data;
            _isDataBytes = false;
            _request = request;
        }

        public OutboundResponse(NetworkStream networkStream, byte[] dataBytes, object request)
        {
            _networkStream = networkStream;
            _dataBytes = dataBytes;
            _isDataBytes = true;
            _request = request;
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

        public byte[] DataBytes
        {
            get { return _dataBytes; }
            set { _dataBytes = value; }
        }

        public object Request
        {
            get { return _request; }
            set { _request = value; }
        }
        public bool IsDataBytes
        {
            get { return _isDataBytes; }
        }
    }
}
