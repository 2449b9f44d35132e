/*
 * Drives a measurement probe over a serial port. It sends "H5" queries, parses ":H" replies into
 * x, y, z and i Datapoints, and timestamps them in seconds since StartSerialPort. Each point is
 * appended to Datapoints and raised through NewPointEvent. The probe also acts as the IOInterface
 * of its MyScpiInstrument, whose responses go through the same AddData parsing. Methods that use
 * the _serialPort field directly need the port to exist first, and only the SerialPort getter
 * creates it. That getter is also reached through Realize or the SerialConfig getter. Every query
 * is timed and recorded in a log capped at MaxLogCount entries.
 */
using SolsaRel.Collections;
using SolsaRel.Extensions;
using SolsaRel.Interfaces;
using ETS.Base.Extensions;
using ETS.Base.Utils;
using ETS.Collections;
using ETS.Extensions;
using SolsaRel.VM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;

namespace SolsaRel.Model {
    public class ProbeItem : IOInterface {

        public delegate void NewPoint(Datapoint dp);
        public event NewPoint NewPointEvent;

        public delegate void NewDiagnostics(ProbeDiagItem dp);
        public event NewDiagnostics NewDiagnosticsEvent;

        public delegate void NewLogItem(string msg);
        public event NewLogItem NewLogItemEvent;

        private SerialPort _serialPort;

        public string Name { get; set; } = "none";

        private ConfigurationDictionary _serialConfigList;
        private int _sampleRate = 100;      //samples per second
        [XmlIgnore]
        public string ErrorMessage { get; set; } = "";

        [XmlIgnore]
        public MTObservableCollection<Datapoint> Datapoints { get; set; } = new MTObservableCollection<Datapoint>();

        /// <summary>
        /// Most recent point, set just before it is appended to Datapoints.
        /// </summary>
        public Datapoint CurrentDatapoint;
        /// <summary>
        /// Selects the "TC" or "TF" temperature command in QueryDiagnostics.
        /// </summary>
        public bool TemperatureCelcius;
        /// <summary>
        /// _stopWatch times a single query for the log, while _threadStopWatch supplies datapoint
        /// timestamps from the last StartSerialPort.
        /// </summary>
        Stopwatch _stopWatch = new Stopwatch();
        Stopwatch _threadStopWatch = new Stopwatch();

        /// <summary>
        /// When the log exceeds this count, the oldest entries are dropped first.
        /// </summary>
        public int MaxLogCount { get; set; } = 1000;
        public int DiagSampleRate { get; set; } = 30;

        /// <summary>
        /// Not used.
        /// </summary>
        char[] _buffer = new char[100];
        List<string> _log = new List<string>();

        public SeriesStyle XLineStyle { get; set; } = new SeriesStyle();
        public SeriesStyle YLineStyle { get; set; } = new SeriesStyle();
        public SeriesStyle ZLineStyle { get; set; } = new SeriesStyle();
        public SeriesStyle ILineStyle { get; set; } = new SeriesStyle();
        [XmlIgnore]
        public MyScpiInstrument ScpiInstrument { get; set; } = new MyScpiInstrument();

        public ProbeItem() {
            _init();
        }

        /// <summary>
        /// Routes instrument reads and writes through this probe's serial port and feeds instrument
        /// responses into AddData, using the instrument's own timestamp.
        /// </summary>
        private void _init() {
            ScpiInstrument.IOInterface = this;   //set to the current io
            ScpiInstrument.ResponseEvent += ScpiInstrument_ResponseEvent;
        }

        private void ScpiInstrument_ResponseEvent(double ts, string resp) {
            AddData(resp, ts);
        }

        private void ScpiInstrument_ServerStoppedEvent(object sender) {
        }

        /// <summary>
        /// Negative values are clamped, so setting -5 stores 0.
        /// </summary>
        public int SampleRate {
            get { return _sampleRate; }
            set {
                _sampleRate = value;
                if (_sampleRate < 0) _sampleRate = 0;
            }
        }

        /// <summary>
        /// A new port starts at the probe's 115200 baud; a saved configuration replaces it.
        /// </summary>
        [XmlIgnore]
        public SerialPort SerialPort { get => _serialPort = _serialPort ?? new SerialPort { BaudRate = 115200 }; set => _serialPort = value; }
        /// <summary>
        /// Reading this replaces the stored dictionary with one built from the live port. A
        /// dictionary assigned here is therefore applied only if Realize runs before the next read.
        /// </summary>
        public ConfigurationDictionary SerialConfig { get => _serialConfigList = SerialPort.ToConfiguration(); set => _serialConfigList = value; }

        public Stopwatch ThreadStopWatch {
            get {
                return _threadStopWatch;
            }
        }

        /// <summary>
        /// Replies containing "ERROR" are stored in ErrorMessage and produce no point.
        /// </summary>
        internal void Query() {
            string resp = Query(_serialPort, "H5\r");
            if (resp.IsValid()) {
                if (resp.Contains("ERROR")) {
                    ErrorMessage = resp;
                    return;
                }
                double time = _threadStopWatch.Elapsed.TotalSeconds;
                AddData(resp, time);
            }
        }

        /// <summary>
        /// Apply the configuration
        /// </summary>
        internal void Realize() {
            SerialPort.FromConfiguration(_serialConfigList);
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
        }

        /// <summary>
        /// Example: ":H1.5;2;-0.3;0.8" has ":H" and "_V_" removed, is trimmed and is split on ';'
        /// into four fields, which become x=1.5, y=2, z=-0.3 and i=0.8. Any other field count is
        /// ignored silently. Invariant culture means a comma decimal fails to parse, and the parse
        /// error lands in ErrorMessage.
        /// </summary>
        private void AddData(string val, double time) {
            try {
                if (!val.IsValid()) return;
                if (val.Contains(":H")) {
                    string[] h5 = val.Replace(":H", "").Replace("_V_", "").Trim().Split(';');
                    if (h5.Length == 4) {
                        double x = double.Parse(h5[0], CultureInfo.InvariantCulture);
                        double y = double.Parse(h5[1], CultureInfo.InvariantCulture);
                        double z = double.Parse(h5[2], CultureInfo.InvariantCulture);
                        double i = double.Parse(h5[3], CultureInfo.InvariantCulture);
                        AddDataPoint(new Datapoint(x, y, z, i, time));
                    }
                }
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
            }
        }
        /// <summary>
        /// CurrentDatapoint is updated before the add and the event, so handlers already see the
        /// new point there.
        /// </summary>
        private void AddDataPoint(Datapoint datapoint) {
            this.CurrentDatapoint = datapoint;
            Datapoints.Add(datapoint);
            NewPointEvent?.Invoke(datapoint);
        }
        /// <summary>
        /// Writes the command and then blocks in ReadLine until a line arrives or the port's
        /// ReadTimeout expires. The log line reads "query &lt;Name&gt; &lt;ms&gt;ms:
        /// &lt;command&gt; -&gt; &lt;response&gt;". On failure, the exception is logged with
        /// "&lt;no response&gt;" as the response and then rethrown to the caller.
        /// </summary>
        private string Query(SerialPort port, string q) {
            _stopWatch.Reset();
            _stopWatch.Start();
            string ret = "<no response>";
            try {
                port.Write(q);
                ret = port.ReadLine();
                if (!ret.IsValid()) ret = "<no response>";
            } catch (Exception ex) {
                _stopWatch.Stop();
                long time = _stopWatch.ElapsedMilliseconds;
                string msgz = string.Format("query {0} {3}ms: {1} -> {2}", Name, q.Trim(), ret.Trim(), time);
                AddLog(msgz);
                throw ex;
            }

            _stopWatch.Stop();
            long t = _stopWatch.ElapsedMilliseconds;
            string msg = string.Format("query {0} {3}ms: {1} -> {2}", Name, q.Trim(), ret.Trim(), t);
            AddLog(msg);
            return ret;
        }
        /// <summary>
        /// With MaxLogCount 1000 and a 1001st entry, the first entry is removed. With 0, the list
        /// stays empty but NewLogItemEvent still fires.
        /// </summary>
        public void AddLog(string msg) {
            msg = msg.Trim();
            _log.Add(msg);
            while (_log.Count > MaxLogCount)
                _log.RemoveAt(0);
            NewLogItemEvent?.Invoke(msg);
        }

        /// <summary>
        /// Drops the first two characters of the reply before parsing, so "ab12.5" yields 12.5. Any
        /// failure, including a reply shorter than two characters, records ErrorMessage and returns
        /// 0, so a true 0 cannot be told apart from an error.
        /// </summary>
        private double QueryDouble(SerialPort port, string v) {
            try {
                string retval = Query(port, v);
                if (!retval.IsValid()) return 0;
                retval = retval.Substring(2);
                return double.Parse(retval, CultureInfo.InvariantCulture);
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
            }
            return 0;
        }

        public string ActualFrequency { get; set; }

        /// <summary>
        /// Runs five blocking queries in turn. Temperature and voltage failures become 0 through
        /// QueryDouble. A failure in the "*IDN?", "freq?" or "ID_NUMBER?" query escapes to the
        /// caller before Diagnostics is updated. The laser fields are always 0.
        /// </summary>
        public void QueryDiagnostics() {
            var dg = new ProbeDiagItem();
            dg.Name = Name;
            dg.ID = Query(_serialPort, "*IDN?\r").Trim();
            string cmd = TemperatureCelcius ? "TC\r" : "TF\r";
            dg.Temperature = QueryDouble(_serialPort, cmd);
            dg.Voltage = QueryDouble(_serialPort, "B\r");
            ActualFrequency= dg.Frequency = Query(_serialPort, "freq?\r").Trim();
            dg.SerialNumber = Query(_serialPort, "ID_NUMBER?\r").Trim();
            dg.Points = Datapoints.Count;
            dg.SampleRate = this.SampleRate;
            dg.LaserCurrent = 0;
            dg.LaserTemperature = 0;
            Diagnostics = dg;
            NewDiagnosticsEvent?.Invoke(dg);
        }

        /// <summary>
        /// Start the serial port and clean everything up to get ready
        /// </summary>
        internal void StartSerialPort() {
            // Clearing the points and restarting _threadStopWatch makes new timestamps start near
            // 0. The port is closed and reopened so changed settings take effect, and the handler
            // is removed before it is added so it is attached only once.
            _log.Clear();
            this.Datapoints.Clear();
            _threadStopWatch.Reset();
            _threadStopWatch.Start();
            _serialPort.Close();
            if (!_serialPort.IsOpen) {
                _serialPort.DataReceived -= _serialPort_DataReceived;
                _serialPort.DataReceived += _serialPort_DataReceived;
                _serialPort.Open();
            }
        }

        /// <summary>
        /// Opens the port only if it is closed, then starts the SCPI server. It returns false with
        /// ErrorMessage set if the server refuses or anything throws.
        /// </summary>
        internal bool StartScpi() {
            bool ret = false;
            try {
                if (!_serialPort.IsOpen)
                    StartSerialPort();
                ret = ScpiInstrument.StartServer();                
                if (!ret)
                    this.ErrorMessage = ScpiInstrument.ErrorMessage;
            } catch (Exception ex) {
                this.ErrorMessage = ex.Message;
            }
            return ret;
        }

        internal void StopScpi() {
            ScpiInstrument.StopServer();
        }

        /// <summary>
        /// Shut it all down
        /// </summary>
        internal void Stop() {
            // Freezes the timestamp clock; a failure while closing the port is kept in
            // ErrorMessage.
            _threadStopWatch.Stop();
            try {
                _serialPort.Close();
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
            }
        }
        /// <summary>
        /// The reply is only written to the log.
        /// </summary>
        internal void ZeroProbe() {
            this.Query("ZERO\r");
        }

        public ProbeDiagItem Diagnostics { get; set; }

        public Color XColor {
            get { return this.XLineStyle.LineStyle.Color; }
            set { XLineStyle.LineStyle.Color = value; }
        }

        public Color YColor {
            get { return this.YLineStyle.LineStyle.Color; }
            set { YLineStyle.LineStyle.Color = value; }
        }

        public Color ZColor {
            get { return this.ZLineStyle.LineStyle.Color; }
            set { ZLineStyle.LineStyle.Color = value; }
        }

        public Color IColor {
            get { return this.ILineStyle.LineStyle.Color; }
            set { ILineStyle.LineStyle.Color = value; }
        }

        /// <summary>
        /// Removes from the front until the first point with time at or after minimumValue,
        /// assuming time order. With times 0.1, 0.2 and 0.5 and a minimum of 0.3, two points go.
        /// </summary>
        internal void RemovePoints(double minimumValue) {
            while (Datapoints.Count > 0 && Datapoints[0].time < minimumValue)
                Datapoints.RemoveAt(0);
        }

        public string SCPIAddress { get => this.ScpiInstrument.Address; set => this.ScpiInstrument.Address = value; }
        public bool AutoStartScpi { get; set; }

        [XmlIgnore]
        public bool IsLocal { get => ScpiInstrument.IsLocal; set => ScpiInstrument.IsLocal = value; }
        [XmlIgnore]
        public bool IsScpiRunning { get => ScpiInstrument.IsRunning; }

        internal string Query(string v) {
            return Query(_serialPort, v);
        }

        /// <summary>
        /// The instrument's queries pass through the timed, logged Query.
        /// </summary>
        string IOInterface.Query(string cmd) {
            return Query(_serialPort, cmd);
        }

        /// <summary>
        /// Reads and writes by the instrument bypass timing and logging.
        /// </summary>
        string IOInterface.Read() {
            return _serialPort.ReadLine();
        }

        void IOInterface.Write(string cmd) {
            _serialPort.Write(cmd);
        }
    }
}
