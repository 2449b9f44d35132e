/*
 * Holds an IP address and port, parsed from text of the form address:port when built from a
 * string. The address defaults to IPAddress.Any and the port to 0.
 */
using System;
using System.Net;

namespace SolsaRel.Instrument
{
    public class NetworkAddress
    {
        public NetworkAddress()
        {
        }
        public NetworkAddress(string networkAddress)
        {
            this.ParseAddress(networkAddress);
        }

        private int _port;
        private IPAddress _ipAddress = IPAddress.Any;

        public IPAddress IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private void ParseAddress(string addr)
        {
            var parts = addr.Split(':');
            if (parts.Length > 0)
            {
                IPAddress = IPAddress.Parse(parts[0]);
            }
            if (parts.Length > 1)
            {
                Port = int.Parse(parts[1]);
            }
        }
    }
}
