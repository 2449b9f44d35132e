/*
 * Wraps one probe item for a WPF view: it exposes the item's settings as bindable properties,
 * mirrors datapoints into four chart series (x, y, z and i) and runs a background thread that
 * polls the probe over its serial port. Points arrive through the item's NewPointEvent, which
 * updates the current and peak values and forwards them to listeners. AddSeriesData and
 * RemovePoints grow and trim the plotted history by time. StartMonitoring and StartTcp clear the
 * chart, data and log before starting either the polling thread or the SCPI server, and
 * StopMonitoring or StopTcp end both. Logging is armed by EnableLogging and counted per sample by
 * TickLogSamples.
 */
using Infragistics.Controls.Charts;
using System;
using System.Collections.Generic;
using System.Windows;
using SolsaRel.Model;
using SolsaRel.Tcp;
using System.Threading;
using System.Windows.Input;
using static ETS.Base.Extensions.BaseExtensions;
using static ETS.Base.Utils.EnumUtils;
using static ETS.Base.Utils.ConvertUtils;
using System.Diagnostics;
using ETS.Base.VM;
using ETS.Base.Utils;
using System.Windows.Media;
using ETS.Translate;
using System.IO;
using SolsaRel.Instrument;
using ETS.Collections;
using System.Collections.ObjectModel;

namespace SolsaRel.VM
{
    class ProbeItemVM : BaseVM
    {
        ProbeItem _item;
        /// <summary>
        /// Written by the LineType setter but never read back; the getter reads the X style
        /// instead.
        /// </summary>
        string _lineType = "Line";
        bool _showPort;
        bool _showColor;
        ProbeDiagItem _diag;
        SerialPortVM _serialPortVM;
        bool _reset;
        bool _zero;
        bool _isChecked = false;
        /// <summary>
        /// Replaced by a fresh instance on each incoming point and on each StartMonitoring.
        /// </summary>
        private Datapoint _currentDataPoint = new Datapoint();
        /// <summary>
        /// Accumulates the peak through Datapoint.Max; StartMonitoring resets it to a fresh point.
        /// </summary>
        private Datapoint _maxDataPoint = new Datapoint();
        /// <summary>
        /// Identity matters: the loop and the finish handler compare this field with
        /// Thread.CurrentThread, so reassigning it tells an older thread to stop.
        /// </summary>
        Thread _monitorThread;
        bool _isLogging = false;
        string _logPath = "";
        string _logFilePath = "";

        public delegate void ConfigurationChanged(ProbeItemVM sender);
        public event ConfigurationChanged ConfigurationChangedEvent;

        public delegate void RemoveLines(ProbeItemVM sender, List<Series> l);
        public event RemoveLines RemoveLinesEvent;

        public delegate void NewPoint(ProbeItemVM sender, Datapoint dp);
        public event NewPoint NewPointEvent;

        public delegate void UpdateLines(ProbeItemVM dp);
        public event UpdateLines UpdateLinesEvent;


        public delegate void LoggingFinished(ProbeItemVM sender);
        public event LoggingFinished LoggingFinishedEvent;

        public ObservableCollection<string> Log { get; set; } = new ObservableCollection<string>();



        private List<Datapoint> _importantPoints = new List<Datapoint>();
        /// <summary>
        /// Time of the first point logged since logging was armed; FormatLogLine subtracts it so
        /// the logged time column starts at zero.
        /// </summary>
        private double _offset;

        public ObservableCollection<LogItem> LogItems { get; set; } = new ObservableCollection<LogItem>();

        public ProbeItemVM() { }
        /// <summary>
        /// Binds the view model to its item, then wires the commands and the item's point,
        /// diagnostics, log and SCPI-stopped events. Only the log handler marshals onto the UI
        /// dispatcher; the other handlers set properties directly.
        /// </summary>
        public ProbeItemVM(ProbeItem probeItem)
        {
            DataContext = _item = probeItem;
            SerialPortVM = new SerialPortVM (_item.SerialPort);
            SerialPortVM.ConfigurationChangeEvent += SerialPortVM_ConfigurationChangeEvent;

            // The command ignores its parameter and restarts monitoring with the current
            // SampleRate.
            StartMonitoringCommand = new RelayCommand<object>(o => { StartMonitoring(SampleRate); });
            StopMonitoringCommand = new RelayCommand<object>(o => { StopMonitoring(o); });
            SaveConfigurationCommand = new RelayCommand<object>(o => { OnSave(); });
            PortFocusCommand = new RelayCommand<object>(o => { OnPortFocus(o); });
            ColorFocusCommand = new RelayCommand<object>(o => { OnColorFocus(o); });
        

            probeItem.NewPointEvent += ProbeItem_NewPointEvent;
            probeItem.NewDiagnosticsEvent += ProbeItem_NewDiagnosticsEvent;
            probeItem.NewLogItemEvent += ProbeItem_NewLogItemEvent;

            LineTypes = EnumUtils.ToStrings<LineTypes>();

            probeItem.ScpiInstrument.ServerStoppedEvent += ScpiInstrument_ServerStoppedEvent;

        }

        /// <summary>
        /// When the SCPI server stops, the view returns to local mode; assigning IsRunning only
        /// raises notifications, and the running state is recomputed from the thread and the item.
        /// </summary>
        private void ScpiInstrument_ServerStoppedEvent(object sender)
        {
            IsRunning = false;
            IsLocal = true;          
        }



        public MTObservableCollection<Datapoint> Datapoints => _item.Datapoints;

        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has run the update. The oldest
        /// entries are trimmed while the count exceeds MaxLogCount and then one entry is added, so
        /// the log can hold MaxLogCount + 1 entries: with a limit of 100, a log of 101 entries
        /// trims to 100 and grows back to 101.
        /// </summary>
        private void ProbeItem_NewLogItemEvent(string msg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                while (Log.Count > _item.MaxLogCount)
                {
                    Log.RemoveAt(0);
                }
                Log.Add(msg);
            });
        }

        private void ProbeItem_NewDiagnosticsEvent(ProbeDiagItem diag)
        {
            Diagnostics = diag; 
        }

        public List<string> LineTypes { get; set; }

        /// <summary>
        /// The getter reports only the X style's type; the setter applies one type to all four
        /// channels.
        /// </summary>
        public string LineType
        {
            get
            {
                return Enum.GetName(typeof(LineTypes), _item.XLineStyle.LineType);
            }
            set
            {
                _lineType = value;
                _item.XLineStyle.LineType = ToEnum<LineTypes>(_lineType);
                _item.YLineStyle.LineType = ToEnum<LineTypes>(_lineType);
                _item.ZLineStyle.LineType = ToEnum<LineTypes>(_lineType);
                _item.ILineStyle.LineType = ToEnum<LineTypes>(_lineType);
                // Existing series are detached and dropped so that listeners of UpdateLinesEvent
                // can fetch Lines, which rebuilds them with the new type.
                ClearLines();
                UpdateLinesEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Like LineType, the width is read from X and written to all four styles. Existing series
        /// are restyled in place instead of being rebuilt.
        /// </summary>
        public int LineWidth
        {
            get
            {
                return _item.XLineStyle.LineStyle.Width;
            }
            set
            {
                _item.XLineStyle.LineStyle.Width = value;
                _item.YLineStyle.LineStyle.Width = value;
                _item.ZLineStyle.LineStyle.Width = value;
                _item.ILineStyle.LineStyle.Width = value;
                OnPropertyChanged("LineWidth");
                UpdateLineProperties();

            }
        }
        public List<Datapoint> ImportantPoints
        {
            get { return _importantPoints; }
            set
            {
                _importantPoints = value;
                OnPropertyChanged("ImportantPoints");
            }
        }

        public bool ShowPort
        {
            get
            {
                return _showPort;
            }
            set
            {
                _showPort = value;
                OnPropertyChanged("ShowPort");
            }
        }
        public bool ShowColor
        {
            get
            {
                return _showColor;
            }
            set
            {
                _showColor = value;
                OnPropertyChanged("ShowColor");
            }
        }

        /// <summary>
        /// Port and color editors are mutually exclusive: each focus command hides both before
        /// showing its own.
        /// </summary>
        private void OnPortFocus(object o)
        {
            HideEditors();
            ShowPort = true;
        }
        private void OnColorFocus(object o)
        {
            HideEditors();
            ShowColor = true;
        }

        void HideEditors()
        {
            ShowPort = false;
            ShowColor = false;
        }


        public ProbeDiagItem Diagnostics
        {
            get
            {
                return _diag;
            }
            set
            {
                _diag = value;
                OnPropertyChanged("Diagnostics");
            }
        }

        void OnSave()
        {
            ConfigurationChangedEvent?.Invoke(this);
        }
        public ICommand SaveConfigurationCommand { get; set; }


        private void SerialPortVM_ConfigurationChangeEvent(object item)
        {
            OnPropertyChanged("PortName");
        }

        public SerialPortVM SerialPortVM
        {
            get
            {
                return _serialPortVM;
            }
            set
            {
                _serialPortVM = value;
                OnPropertyChanged("SerialPortVM");
            }
        }

        /// <summary>
        /// A new list is built on every point so the ImportantPoints binding sees a new reference
        /// and refreshes. Titles are reassigned each time because both points may be new instances.
        /// </summary>
        void ProbeItem_NewPointEvent(Datapoint dp)
        {
            CurrentDataPoint = dp;

            // Max(dp) folds dp into the peak point and reports whether it changed; when
            // it did, a copy is assigned so the property notifies with a new reference.
            if (MaxDataPoint.Max(dp))
            {
                MaxDataPoint = new Datapoint(MaxDataPoint);
            }
            List<Datapoint> points = new List<Datapoint>();

            CurrentDataPoint.Title = TranslationManager.Translate("Current");
            MaxDataPoint.Title = TranslationManager.Translate("Max");
            points.Add(CurrentDataPoint);
            points.Add(MaxDataPoint);
            ImportantPoints = points;
            NewPointEvent?.Invoke(this, dp);
        }

        public Datapoint CurrentDataPoint
        {
            get
            {
                return _currentDataPoint;

            }
            set
            {
                _currentDataPoint = value;
                OnPropertyChanged("CurrentDataPoint");
            }
        }

        public Datapoint MaxDataPoint
        {
            get
            {
                return _maxDataPoint;
            }
            set
            {
                _maxDataPoint = value;
                OnPropertyChanged("MaxDataPoint");
            }
        }

        public MTObservableCollection<XyPoint> Xdata = new MTObservableCollection<XyPoint>();
        public MTObservableCollection<XyPoint> Ydata = new MTObservableCollection<XyPoint>();
        public MTObservableCollection<XyPoint> Zdata = new MTObservableCollection<XyPoint>();
        public MTObservableCollection<XyPoint> Idata = new MTObservableCollection<XyPoint>();


        /// <summary>
        /// Each sample adds one point to every channel with the same X value, so the four
        /// collections stay equal in length and aligned by time.
        /// </summary>
        public void AddSeriesData(double totalTime, Datapoint dp)
        {
            Xdata.Add(new XyPoint(totalTime, dp.x));
            Ydata.Add(new XyPoint(totalTime, dp.y));
            Zdata.Add(new XyPoint(totalTime, dp.z));
            Idata.Add(new XyPoint(totalTime, dp.i));
        }

        /// <summary>
        /// Drops history older than minimumValue from all four plotted collections and from the
        /// item's own data.
        /// </summary>
        internal void RemovePoints(double minimumValue)
        {
            RemovePoints(Xdata, minimumValue);
            RemovePoints(Ydata, minimumValue);
            RemovePoints(Zdata, minimumValue);
            RemovePoints(Idata, minimumValue);
            _item.RemovePoints(minimumValue);
        }

        /// <summary>
        /// Trims only from the front and stops at the first point at or after the cutoff, so it
        /// relies on X rising. For example, X values 0, 1, 2, 3 with a cutoff of 2 leave 2 and 3.
        /// </summary>
        private void RemovePoints(MTObservableCollection<XyPoint> xdata, double minimumValue)
        {
            while(xdata.Count > 0 && xdata[0].X < minimumValue)
                xdata.RemoveAt(0);
        }

        /// <summary>
        /// A request flag: the monitor loop sends a reset command on its next pass and clears the
        /// flag.
        /// </summary>
        public bool Reset
        {
            get { return _reset; }
            set
            {
                _reset = value;
                OnPropertyChanged("Reset");
            }
        }

        /// <summary>
        /// A request flag, consumed by the monitor loop after its next regular query.
        /// </summary>
        public bool Zero
        {
            get { return _zero; }
            set
            {
                _zero = value;
                OnPropertyChanged("Zero");
            }
        }

        public string SCPIAddress
        {
            get
            {
                return _item.SCPIAddress;
            }
            set
            {
                _item.SCPIAddress = value;
                OnPropertyChanged("SCPIAddress");
            }
        }

        public bool AutoStartScpi
        {
            get
            {
                return _item.AutoStartScpi;
            }
            set
            {
                _item.AutoStartScpi = value;
                OnPropertyChanged("AutoStartScpi");
            }
        }

        public Color XColor
        {
            get
            {
                return _item.XColor;
            }
            set
            {
                _item.XColor = value;

                UpdateLineProperties();
            }
        }

        public Color YColor
        {
            get
            {
                return _item.YColor;
            }
            set
            {
                _item.YColor = value;
                UpdateLineProperties();
            }
        }
        public Color ZColor
        {
            get
            {
                return _item.ZColor;
            }
            set
            {
                _item.ZColor = value;
                UpdateLineProperties();

            }
        }
        public Color IColor
        {
            get
            {
                return _item.IColor;
            }
            set
            {
                _item.IColor = value;
                UpdateLineProperties();

            }
        }

        /// <summary>
        /// Restyles the existing series from their styles and raises ConfigurationChangedEvent so
        /// listeners can save the change.
        /// </summary>
        void UpdateLineProperties()
        {
            XLine.UpdateLine(XLineStyle);
            YLine.UpdateLine(YLineStyle);
            ZLine.UpdateLine(ZLineStyle);
            ILine.UpdateLine(ILineStyle);
            ConfigurationChangedEvent?.Invoke(this);
        }

        /// <summary>
        /// UpdateLinesEvent fires before the visibility is applied. Only XLine's existence is
        /// checked before all four are set, and an unchecked probe uses Hidden rather than
        /// Collapsed.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
                UpdateLinesEvent?.Invoke(this);
                if (Exists(XLine))
                {
                    Visibility visible = value == true ? Visibility.Visible : Visibility.Hidden;
                    XLine.Visibility = visible;
                    YLine.Visibility = visible;
                    ZLine.Visibility = visible;
                    ILine.Visibility = visible;
                }
            } 
        }

        public void DoRemove()
        {
            ClearLines();
        }

        /// <summary>
        /// Lines builds any missing series before they are handed to the listeners, so the event
        /// always receives the full set; all four references are then dropped so the next Lines
        /// call creates new ones.
        /// </summary>
        private void ClearLines()
        {
            RemoveLinesEvent?.Invoke(this, Lines);
            XLine=null;
            YLine=null;
            ZLine=null;
            ILine=null;
        }

        public SeriesStyle XLineStyle { get => _item.XLineStyle; set => _item.XLineStyle = value; }
        public SeriesStyle YLineStyle { get => _item.YLineStyle; set => _item.YLineStyle=value; }
        public SeriesStyle ZLineStyle { get => _item.ZLineStyle; set => _item.ZLineStyle = value; }
        public SeriesStyle ILineStyle { get => _item.ILineStyle; set => _item.ILineStyle = value; }

        public string Name
        {
            get
            {
                return _item.Name;
            }
            set
            {
                _item.Name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Reads as an empty string when the item has no serial port.
        /// </summary>
        public string PortName
        {
            get
            {
                if (IsNull(_item.SerialPort))
                    return "";
                return _item.SerialPort.PortName;
            }
            set
            {
                _item.SerialPort.PortName = value;
                OnPropertyChanged("PortName");
            }
        }

        /// <summary>
        /// Set when logging is armed and cleared by the first FormatLogLine call, which captures
        /// the time offset.
        /// </summary>
        public bool IsFirstLogItem { get; set; }
        /// <summary>
        /// Item stopwatch time at which logging was enabled.
        /// </summary>
        public TimeSpan LogStartTime { get; private set; }

        public int SampleRate
        {
            get { return _item.SampleRate; }
            set
            {
                _item.SampleRate = value;
                OnPropertyChanged("SampleRate");
            }
        }
        public int DiagSampleRate
        {
            get { return _item.DiagSampleRate; }
            set
            {
                _item.DiagSampleRate = value;
                OnPropertyChanged("DiagSampleRate");
            }
        }

        public ICommand PortFocusCommand { get; set; }
        public ICommand ColorFocusCommand { get; set; }

        public ICommand StartMonitoringCommand { get; set; }
        public ICommand StopMonitoringCommand { get; set; }
        /// <summary>
        /// Running means either the polling thread is alive or the SCPI server runs. The setter's
        /// value reaches only setters that raise notifications, so it never changes the state.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return IsMonitorRunning || IsScpiRunning;
            }
            set
            {
                IsMonitorRunning = value;
                IsScpiRunning = value;
                OnPropertyChanged("IsRunning");
                OnPropertyChanged("Mode");
            }
        }


        /// <summary>
        /// Live state of the polling thread; false before the first start.
        /// </summary>
        public bool IsMonitorRunning
        {
            get
            {
                if (!Exists(_monitorThread))
                    return false;
                return _monitorThread.IsAlive;
            }
            set
            {
                OnPropertyChanged("IsMonitorRunning");
                OnPropertyChanged("Mode");
            }
        }

        public bool IsScpiRunning
        {
            get { return _item.IsScpiRunning; }
            set
            {
                OnPropertyChanged("IsScpiRunning");
                OnPropertyChanged("Mode");
            }
        }

        public bool StopThread { get; set; }


        public int MaxLogSamples { get; set; }
        public int CurrentLogSamples { get; set; }
        /// <summary>
        /// The getter has a side effect: once CurrentLogSamples reaches MaxLogSamples it turns
        /// logging off, which raises LoggingFinishedEvent.
        /// </summary>
        public bool IsStillLogging
        {
            get
            {
                if (IsLogging)
                {
                    if (CurrentLogSamples < MaxLogSamples) return true;
                    IsLogging = false;
                }

                return false;
            }
        }
        public bool IsAutoStop { get; set; }

        /// <summary>
        /// Counts one logged sample and lets IsStillLogging end logging at the limit. With
        /// MaxLogSamples 3, the calls return 1, 2 and 3, and the third call turns logging off.
        /// </summary>
        public int TickLogSamples()
        {
            var r = ++CurrentLogSamples;
            var e = IsStillLogging;
            return r;
        }

        /// <summary>
        /// Logging is armed only for a non-empty path naming an existing directory. Otherwise
        /// IsLogging is set false, which also raises LoggingFinishedEvent if logging was on.
        /// </summary>
        public void EnableLogging(string logPath, int maxLogSamples, bool autoStop)
        {
            if (!string.IsNullOrEmpty(logPath) && Directory.Exists(logPath))
            {
                LogPath = logPath;
                // The file name must be created before the path because CreateLogPathName combines
                // LogPath with LogFileName.
                LogFileName = CreateLogFileName();
                LogFilePath = CreateLogPathName();
                LogStartTime = _item.ThreadStopWatch.Elapsed;
                
                MaxLogSamples = maxLogSamples;
                CurrentLogSamples = 0;
                IsLogging = true;
                IsAutoStop = autoStop;   
            }
            else
            {
                IsLogging = false;
            }
        }

        private string CreateLogPathName()
        {
            return Path.Combine(LogPath, LogFileName);
        }

        /// <summary>
        /// Resets the chart, data, log and peak values before starting a new polling thread.
        /// IsChecked = true raises UpdateLinesEvent, which lets listeners fetch series rebuilt over
        /// the now empty collections.
        /// </summary>
        public void StartMonitoring(int sampleRate)
        {
            ClearLines();
            ClearData();
            ClearLog();
            SampleRate = sampleRate;
            CurrentDataPoint = new Datapoint();
            MaxDataPoint = new Datapoint();
            IsChecked = true;
            StopThread = false;
            // MonitorThreadFinished runs after MonitorThread in every case, because MonitorThread
            // catches its own exceptions. An earlier thread ends once it is no longer
            // _monitorThread, and the new one waits for it, so one thread at a time uses the port.
            Thread previous = _monitorThread;
            _monitorThread = new Thread(() =>
            {
                previous?.Join();
                MonitorThread();
                MonitorThreadFinished();
            });
            _monitorThread.Start();
            IsRunning = true;
        }


        /// <summary>
        /// LoggingFinishedEvent fires only on a true to false change. Setting true arms
        /// IsFirstLogItem so that the next logged line resets the time offset.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                return _isLogging;
            }
            set
            {
                if (_isLogging && !value)
                    LoggingFinishedEvent?.Invoke(this);
                _isLogging = value;
                if (value)
                    IsFirstLogItem = true;
                OnPropertyChanged("IsLogging");
                OnPropertyChanged("Mode");
            }
        }

        /// <summary>
        /// Writes a CSV line of relative time, actual frequency and the four channels in invariant
        /// culture. With a first point at time 12.5, that line prints ".000" (the # pattern drops
        /// the leading zero) and a later point at 12.6 prints ".100".
        /// </summary>
        internal string FormatLogLine(Datapoint dp)
        {
            if (IsFirstLogItem)
            {
                IsFirstLogItem = false;
                _offset = dp.time;
            }
            return FormattableString.Invariant($"{dp.time - _offset:#.000},{ActualFrequency},{dp.x},{dp.y},{dp.z},{dp.i}");
        }

        public string LogPath
        {
            get
            {
                return _logPath;
            }
            set
            {
                _logPath = value;
                OnPropertyChanged("LogPath");
            }
        }

        public string LogFileName { get; set; }
        /// <summary>
        /// Also records StartTime. The pattern's empty quoted literals yield yyMMdd_HHmmss, so a
        /// probe named P1 gets P1_yyMMdd_HHmmss.csv.
        /// </summary>
        private string CreateLogFileName()
        {
            StartTime = DateTime.Now;
            return $"{Name}_{StartTime.ToString("yy''MM''dd'_'HH''mm''ss")}.csv";
        }
        public DateTime StartTime { get; set; }


        public string LogFilePath
        {
            get
            {
                return _logFilePath;
            }
            set
            {
                _logFilePath = value;
                OnPropertyChanged("LogFilePath");
            }
        }
        /// <summary>
        /// Starts the SCPI server instead of the polling thread. On failure, IsRunning is not
        /// touched and the item's error message is shown.
        /// </summary>
        public void StartTcp()
        {
            ClearLines();
            ClearData();
            ClearLog();
            StopThread = false;
            IsLocal = false;
            ErrorMessage = "";
            if (_item.StartScpi())
            {               
                IsRunning = true;
            }
            else
            {
                ErrorMessage = _item.ErrorMessage;
            }
        }

        public bool IsLocal
        {
            get
            {
                return _item.IsLocal;
            }
            set
            {
                _item.IsLocal = value;
                OnPropertyChanged("IsLocal");
            }
        }

        void ClearLog()
        {
            Log.Clear();
        }

        void ClearData()
        {
            Xdata.Clear();
            Ydata.Clear();
            Zdata.Clear();
            Idata.Clear();
        }

        /// <summary>
        /// Both stop paths set StopThread, so the polling loop exits at its next check after the
        /// current sleep, and both stop the SCPI server.
        /// </summary>
        public void StopMonitoring(object o)
        {
            StopThread = true;
            StopTcp(o);
        }
        public void StopTcp(object o)
        {
            StopThread = true;          
            _item.StopScpi();
        }

        void MonitorThreadFinished()
        {
            // A thread replaced by a restart leaves the running and logging state to the new one.
            if (_monitorThread != Thread.CurrentThread)
                return;
            IsRunning = false;
            IsLogging = false;
        }

        public string Frequency { get; set; }
        public string ActualFrequency => _item.ActualFrequency;

        /// <summary>
        /// SCPI takes priority over the polling thread; Logging is reported only while the polling
        /// thread is alive.
        /// </summary>
        public string Mode
        {
            get
            {
                if (IsScpiRunning)
                    return "SCPI";
                if (IsMonitorRunning)
                    return IsLogging ? "Logging" : "Monitoring" ;
                return "Stopped";
            }
            set
            {
                OnPropertyChanged("Mode");
            }
        }

        /// <summary>
        /// Polls the probe once every SampleRate milliseconds until stopped or replaced. While the
        /// SCPI server is running, the loop only sleeps.
        /// </summary>
        private void MonitorThread()
        {
            try
            {
                ErrorMessage = "";
                // DiagSampleRate is in seconds: a value of 5 gives a 5000 ms interval between
                // diagnostics queries.
                Countdown countdown = new Countdown(DiagSampleRate * 1000);
                // Starts empty, so any non-empty Frequency is sent on the first pass.
                string lastFreq = "";
                bool firstTime = true;
                _item.StartSerialPort();
                while (!StopThread && _monitorThread == Thread.CurrentThread)
                {
                    Thread.Sleep(SampleRate);
                    if (!IsScpiRunning)
                    {
                        // A pending reset replaces the regular query for that pass.
                        if (Reset)
                        {
                            _item.Query("reset\r");
                            Reset = false;
                        }
                        else
                        {
                            _item.Query();
                            if (Zero)
                            {
                                Zero = false;
                                _item.ZeroProbe();                          
                            }

                            // The countdown is not running until its first Restart, so diagnostics
                            // are queried on the first pass and then whenever the interval has
                            // passed.
                            if (countdown.IsExpired || !countdown.IsRunning || firstTime)
                            {
                                _item.QueryDiagnostics();
                                countdown.Restart();
                                firstTime = false;
                            }

                            // lastFreq is updated even when the value does not parse, so an
                            // invalid entry is not resent until it changes.
                            if (lastFreq != Frequency)
                            {
                                if (Frequency.IsValid() && Frequency.Length > 0)
                                {
                                    double freq = 0;
                                    if (FreqToDouble(Frequency, out freq))
                                    {
                                        string cmd = FormattableString.Invariant($"FREQ {freq}\r");
                                        string ret = _item.Query(cmd).Trim();
                                        // Forces a diagnostics query on the next pass so the new
                                        // frequency's effect is read back.
                                        firstTime = true;
                                        // Any trimmed reply other than "OK" is shown and added to
                                        // the log.
                                        if (ret != "OK")
                                        {
                                            ErrorMessage = ret;
                                            _item.AddLog(ErrorMessage);
                                        }
                                    }
                                }
                                lastFreq = Frequency;
                            }
                        }
                    }
                }

                // On a normal stop, an error left from a frequency command is cleared.
                _item.Stop();

                if (ErrorMessage.IsValid())
                    ErrorMessage = "";
            }
            catch (Exception ex)
            {
                // Exceptions end the loop; the message is shown and logged, and the item is
                // stopped.
                ErrorMessage = ex.Message;
                _item.AddLog(ErrorMessage);
                _item.Stop();
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public Series XLine { get; set; }
        public Series YLine { get; set; }
        public Series ZLine { get; set; }
        public Series ILine { get; set; }

        string _errorMessage = "";

        /// <summary>
        /// Alias of IsChecked, so it shares its events and series visibility.
        /// </summary>
        public bool IsVisible 
        {
            get { return IsChecked; }
            set { IsChecked = value; }
        }



        static string MakeLineTitle(string name, string sub)
        {
            return $"{name}_{sub}";
        }
        
        /// <summary>
        /// Builds each missing series, or all four when force is true, over the matching data
        /// collection. Titles join the name and channel: a probe named P1 gets P1_x, P1_y, P1_z and
        /// P1_c for the current channel.
        /// </summary>
        public void CreateLineSeries(bool force=false)
        {
            if(IsNull(XLine) | force)
                XLine = XLineStyle.CreateLineSeries(MakeLineTitle(Name, "x"), Xdata);
            if(IsNull(YLine) | force)
                YLine = YLineStyle.CreateLineSeries(MakeLineTitle(Name, "y"), Ydata);
            if(IsNull(ZLine) | force)
                ZLine = ZLineStyle.CreateLineSeries(MakeLineTitle(Name, "z"), Zdata);
            if (IsNull(ILine) | force)
                ILine = ILineStyle.CreateLineSeries(MakeLineTitle(Name, "c"), Idata);
        }

        /// <summary>
        /// Builds any missing series first, so it returns all four unless a style's factory returns
        /// null.
        /// </summary>
        public List<Series> Lines {
            get
            {
                CreateLineSeries();
                var l = new List<Series>();
                if(Exists(XLine)) l.Add(XLine);
                if(Exists(YLine)) l.Add(YLine);
                if(Exists(ZLine)) l.Add(ZLine);
                if(Exists(ILine)) l.Add(ILine);
                return l;
            }
        }
    }

    /// <summary>
    /// A stopwatch with a threshold. It reports expiry once elapsed time is strictly greater than
    /// the given milliseconds and stays idle until started.
    /// </summary>
    class Countdown : Stopwatch
    {
        int _ms;

        public Countdown(int ms)
        {
            _ms = ms;
        }


        public bool IsExpired { get { return Elapsed.TotalMilliseconds > _ms; } }
    }

}
