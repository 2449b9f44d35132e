/*
 * A view model that holds serial port settings as strings for binding and pushes them onto a
 * wrapped SerialPort. Each setter stores its value, raises property change and calls OnSave.
 * Unless a load is running or there is no port, OnSave runs Configure, which closes the port,
 * applies every setting and raises ConfigurationChangeEvent. _init fills the choice lists, copies
 * the port's current settings in under the _isLoading guard, then sets Timeout. Refresh reruns
 * _init, but the parameterless constructor does not call it.
 */
using ETS.Base.Extensions;
using ETS.Base.Utils;
using ETS.Base.VM;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;

namespace SolsaRel.VM
{
    public class SerialPortVM : BaseVM
    {
        #region static
        /// <summary>
        /// Baud rates are offered as strings, and Configure parses the chosen one with int.Parse,
        /// so "9600" becomes 9600.
        /// </summary>
        public static readonly List<string> sSupportedBaudRates = new List<string>() { "300", "600", "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600" };
        public static readonly List<string> sDataBits = new List<string>() { "5", "6", "7", "8" };
        #endregion

        #region Vars

        private SerialPort _serialPort;
        private string _portName;
        /// <summary>
        /// True while _init copies the port's values in, so the setters skip OnSave.
        /// </summary>
        private bool _isLoading;
        private string _baudrate = "115200";
        private string _stopbit = "1";
        private string _databit = "8";
        private string _handshake;
        private string _parity;
        /// <summary>
        /// Read and write timeout in milliseconds; _init replaces it with 5000.
        /// </summary>
        private int _timeout = 100;

        #endregion

        #region ctor

        public SerialPortVM()
        {
        }
        public SerialPortVM(SerialPort serialPort)
        {
            _serialPort = serialPort;

            _init();
        }

        #endregion

        #region Public/Override methods 

        public override void Refresh()
        {
            _init();
        }

        #endregion

        #region Private methods


        private void _init()
        {
            // The command and every list are rebuilt on each Refresh.
            SaveConfigurationCommand = new RelayCommand<object>(o => OnSave());

            BaudRateList = sSupportedBaudRates;
            DataBitList = sDataBits;
            ParityList = EnumUtils.ToStrings<Parity>();
            StopBitList = EnumUtils.ToStrings<StopBits>();
            HandshakeList = EnumUtils.ToStrings<Handshake>();

            if (_serialPort.Exists())
            {
                // Without this guard, each of the six assignments below would call Configure with
                // a mix of loaded and earlier values, closing the port each time.
                _isLoading = true;
                Port = _serialPort.PortName;
                BaudRate = _serialPort.BaudRate.ToString();
                // Enum settings arrive as their names through ToString and are turned back into
                // enums through EnumUtils.ToEnum in Configure.
                StopBit = _serialPort.StopBits.ToString();
                DataBit = _serialPort.DataBits.ToString();
                Handshake = _serialPort.Handshake.ToString();
                Parity = _serialPort.Parity.ToString();
                _isLoading = false;
            }

            // This runs after _isLoading is cleared, so the assignment goes through OnSave and
            // applies the full configuration to the port, if there is one.
            Timeout = 5000;
        }


        #endregion

        #region Public Properties

        public delegate void ConfigurationChange(object item);
        /// <summary>
        /// Subscribe to this event to receive data from device.
        /// </summary>
        public event ConfigurationChange ConfigurationChangeEvent;

        /// <summary>
        /// This is rescanned through GetPortNames on every read, so the list reflects the ports
        /// present at that moment.
        /// </summary>
        public List<string> PortList => SerialPort.GetPortNames().ToList();
        public List<string> BaudRateList { get; set; }
        public List<string> StopBitList { get; set; }
        public List<string> DataBitList { get; set; }
        public List<string> HandshakeList { get; set; }
        public List<string> ParityList { get; set; }

        public string Port
        {
            get { return _portName; }
            set { _portName = value; OnPropertyChanged(nameof(Port)); OnSave(); }
        }

        void OnSave()
        {
            // Returns early during loading or when there is no port; otherwise every setting is
            // written again, not only the one that changed.
            if (_isLoading || _serialPort.IsNull())
                return;
            Configure(_serialPort);
        }

        public string BaudRate
        {
            get { return _baudrate; }
            set { _baudrate = value; OnPropertyChanged(nameof(BaudRate)); OnSave(); }
        }
        public string StopBit
        {
            get { return _stopbit; }
            set { _stopbit = value; OnPropertyChanged(nameof(StopBit)); OnSave(); }
        }
        public string DataBit
        {
            get { return _databit; }
            set { _databit = value; OnPropertyChanged(nameof(DataBit)); OnSave(); }
        }
        public string Handshake
        {
            get { return _handshake; }
            set { _handshake = value; OnPropertyChanged(nameof(Handshake)); OnSave(); }
        }


        public string Parity
        {
            get { return _parity; }
            set { _parity = value; OnPropertyChanged(nameof(Parity)); OnSave(); }
        }

        public int Timeout
        {
            get => _timeout;
            set
            {
                _timeout = value;
                // Zero or negative values become -1, which SerialPort treats as an infinite
                // timeout; for example, 0 is stored as -1.
                if (_timeout <= 0)
                    _timeout = -1;
                OnPropertyChanged(nameof(Timeout));
                OnSave();
            }
        }


        public ICommand SaveConfigurationCommand { get; set; }

        #endregion

        #region Public methods

        public void Configure(SerialPort sp)
        {
            // The port is closed before its settings change and is not reopened here, so the
            // caller has to open it again.
            if (sp.IsOpen)
                sp.Close();
            sp.PortName = this.Port;
            // int.Parse throws on text that is not a number, leaving the port closed with only the
            // settings before this line applied.
            sp.BaudRate = int.Parse(this.BaudRate);
            sp.DataBits = int.Parse(this.DataBit);
            sp.Parity = EnumUtils.ToEnum<Parity>(this.Parity);
            sp.StopBits = EnumUtils.ToEnum<StopBits>(this.StopBit);
            sp.Handshake = EnumUtils.ToEnum<Handshake>(this.Handshake);
            sp.ReadTimeout = Timeout;
            sp.WriteTimeout = Timeout;

            // This is raised only after all values are applied, and it passes this view model as
            // the item.
            if (ConfigurationChangeEvent != null)
                ConfigurationChangeEvent(this);
        }

        #endregion

    }
}
