/*
 * Checks serial port settings two ways. SerialPortVM has string-valued properties that write to
 * the wrapped SerialPort and raise ConfigurationChangeEvent. The ToConfiguration and
 * FromConfiguration extensions save settings to a ConfigurationDictionary and restore them.
 * ConfiguredPort supplies a port with every tested setting off its default, so restored values can
 * be told apart.
 */
using ETS.Base.Utils;
using SolsaRel.Collections;
using SolsaRel.Extensions;
using SolsaRel.VM;
using System.IO.Ports;
using Xunit;

namespace SolsaRel.Tests
{
    public class SerialSettingsTests
    {
        [Fact]
        public void SerialPortVMConfiguresThePort()
        {
            var port = new SerialPort();
            var vm = new SerialPortVM(port);
            int changes = 0;
            vm.ConfigurationChangeEvent += item => changes++;

            // Each setter parses its string and raises one change event, hence two changes after
            // two sets.
            vm.BaudRate = "9600";
            vm.Parity = "Even";
            Assert.Equal(9600, port.BaudRate);
            Assert.Equal(Parity.Even, port.Parity);
            Assert.Equal(2, changes);

            // A timeout of 0 maps to -1, the SerialPort infinite timeout, on both read and write.
            vm.Timeout = 0;
            Assert.Equal(-1, port.ReadTimeout);
            Assert.Equal(-1, port.WriteTimeout);

            Assert.Equal("19200", new SerialPortVM(ConfiguredPort()).BaudRate);
            // The parameterless constructor and Refresh only need to run without throwing.
            new SerialPortVM().Refresh();
        }

        static SerialPort ConfiguredPort()
        {
            return new SerialPort
            {
                PortName = "COM7",
                BaudRate = 19200,
                DataBits = 7,
                StopBits = StopBits.Two,
                Handshake = Handshake.XOnXOff,
                Parity = Parity.Odd,
                ReadTimeout = 250,
                WriteTimeout = 300,
            };
        }

        [Fact]
        public void SavedConfigurationRestoresThePortSettings()
        {
            // Round-trips through XML, so the dictionary must survive serialization.
            string xml = XmlUtils.Serialize(ConfiguredPort().ToConfiguration());
            var port = new SerialPort();
            port.FromConfiguration(XmlUtils.Deserialize<ConfigurationDictionary>(xml));

            Assert.Equal("COM7", port.PortName);
            Assert.Equal(19200, port.BaudRate);
            Assert.Equal(7, port.DataBits);
            Assert.Equal(StopBits.Two, port.StopBits);
            Assert.Equal(Handshake.XOnXOff, port.Handshake);
            Assert.Equal(Parity.Odd, port.Parity);
            Assert.Equal(250, port.ReadTimeout);
            Assert.Equal(300, port.WriteTimeout);
        }

        [Fact]
        public void ConfigurationMissingAKeyLeavesTheLaterSettings()
        {
            var config = ConfiguredPort().ToConfiguration();
            // With StopBits missing, BaudRate and DataBits are still restored, but StopBits,
            // Handshake and Parity keep the new port's defaults, so restoring stops at the first
            // absent key.
            config.Remove("StopBits");
            var port = new SerialPort();
            port.FromConfiguration(config);

            Assert.Equal(19200, port.BaudRate);
            Assert.Equal(7, port.DataBits);
            Assert.Equal(StopBits.One, port.StopBits);
            Assert.Equal(Handshake.None, port.Handshake);
            Assert.Equal(Parity.None, port.Parity);
        }
    }
}
