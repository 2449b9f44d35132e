using ETS.Base.Extensions;
using SolsaRel.Collection;
using SolsaRel.Instrument;
using SolsaRel.Interfaces;
using SolsaRel.Tcp;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SolsaRel.Model {
    /// <summary>
    /// Remote instrument for one probe: serves it over TCP or GPIB and passes every command a
    /// client sends to the probe through IOInterface, sending the probe's reply back.
    /// </summary>
    public class MyScpiInstrument {
        public delegate void Response(double ts, string resp);
        /// <summary>
        /// Raised for each reply, with the seconds since StartServer.
        /// </summary>
        public event Response ResponseEvent;

        public event ServerStoppedListener ServerStoppedEvent;

        /// <summary>
        /// "GPIB&lt;board&gt;::&lt;primary&gt;[::INSTR]" for GPIB, otherwise "ip:port" for TCP.
        /// </summary>
        private static readonly Regex GpibAddress = new Regex(@"^GPIB(\d+)::(\d+)(::INSTR)?$", RegexOptions.IgnoreCase);

        private readonly ScpiParser _parser = new ScpiParser();
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly object _lock = new object();
        private TcpServer _tcpServer;
        private GPIBServer _gpibServer;
        private bool _isGpib;

        public MyScpiInstrument() {
            // No command tree: every command is unknown to the parser and goes to the probe as
            // written.
            _parser.UnknownCommand += ExecuteOnProbe;
            _parser.ExecutionHandler += ExecuteOnProbe;
        }

        /// <summary>
        /// Channel to the probe that answers the commands.
        /// </summary>
        public IOInterface IOInterface { get; set; }

        public string Address { get; set; } = "0.0.0.0:5025";

        public bool IsLocal { get; set; } = true;

        public string ErrorMessage { get; set; } = "";

        public bool IsRunning {
            get {
                return (_tcpServer.IsNotNull() && _tcpServer.IsRunning) || (_gpibServer.IsNotNull() && _gpibServer.IsRunning);
            }
        }

        /// <summary>
        /// Starts a GPIB server for a GPIB address, otherwise a TCP server. Returns false with the
        /// server's error in ErrorMessage when it cannot start; a malformed TCP address throws.
        /// </summary>
        public bool StartServer() {
            StopServer();
            ErrorMessage = "";
            _stopwatch.Restart();
            _parser.ClearQueues();
            Match gpib = GpibAddress.Match(Address.Trim());
            _isGpib = gpib.Success;
            if (_isGpib) {
                if (_gpibServer.IsNull()) {
                    _gpibServer = new GPIBServer();
                    _gpibServer.InboundQueue.CollectionChanged += InboundQueue_CollectionChanged;
                    _gpibServer.ServerStoppedEvent += Server_ServerStoppedEvent;
                }
                if (_gpibServer.Start(int.Parse(gpib.Groups[1].Value), int.Parse(gpib.Groups[2].Value)))
                    return true;
                ErrorMessage = _gpibServer.ErrorMessage;
                return false;
            }
            var address = new NetworkAddress(Address.Trim());
            if (_tcpServer.IsNull()) {
                _tcpServer = new TcpServer();
                _tcpServer.InboundQueue.CollectionChanged += InboundQueue_CollectionChanged;
                _tcpServer.ServerStoppedEvent += Server_ServerStoppedEvent;
            }
            if (_tcpServer.Start(address))
                return true;
            ErrorMessage = _tcpServer.ErrorMessage;
            return false;
        }

        /// <summary>
        /// Stops whichever server runs; its ServerStoppedEvent is passed on as this instrument's.
        /// </summary>
        public void StopServer() {
            if (_tcpServer.IsNotNull())
                _tcpServer.Stop();
            if (_gpibServer.IsNotNull())
                _gpibServer.Stop();
        }

        private void Server_ServerStoppedEvent(object sender) {
            ServerStoppedEvent?.Invoke(this);
        }

        /// <summary>
        /// Runs on the thread that queued the request (a TCP reader or the GPIB loop). Each request
        /// is popped, so it is handled once; the lock keeps one command at a time on the probe.
        /// The handler must be the queue's only CollectionChanged listener, since ObservableCollection
        /// refuses changes from inside the event when several listen.
        /// </summary>
        private void InboundQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            var queue = (ThreadSafeObservableCollection<InboundRequest>)sender;
            lock (_lock) {
                InboundRequest request;
                while ((request = queue.Pop()).IsNotNull())
                    _parser.Process(request, request.Data);
            }
        }

        /// <summary>
        /// Sends the command to the probe, CR-terminated like ProbeItem's own, and returns the
        /// trimmed reply to the client. A probe that fails to answer leaves its exception's message
        /// in ErrorMessage and gives false. Empty commands, such as after a trailing ';', are not
        /// sent.
        /// </summary>
        private bool ExecuteOnProbe(ScpiCommandItem sci) {
            string text = sci.CommandString.Trim();
            string reply = null;
            try {
                if (text.IsValid()) {
                    reply = IOInterface.Query(text + "\r").Trim();
                    var request = sci.ID as InboundRequest;
                    sci.Response = new OutboundResponse(request?.NetworkStream, reply, sci);
                    // Truncating drops a GPIB reply the controller never read, so it cannot answer
                    // a later query.
                    if (_isGpib)
                        _gpibServer.SendToClient(sci.Response, true);
                    else
                        _tcpServer.SendToClient(sci.Response);
                }
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
                reply = null;
            }
            _parser.ExecutionQueue.Remove(sci);
            _parser.ProcessedQueue.Add(sci);
            if (reply.IsNull()) return false;
            ResponseEvent?.Invoke(_stopwatch.Elapsed.TotalSeconds, reply);
            return true;
        }
    }
}
