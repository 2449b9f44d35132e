/*
 * Drives the remote-control servers end to end against a fake probe that answers every command.
 * One test uses a TCP client on loopback. The GPIB tests use the in-memory bus's static controller
 * calls. The buses are static and outlive Board objects, so each GPIB test takes its own board
 * number. That way no test's leftover messages or conditions reach another.
 */
using NationalInstruments.NI4882;
using SolsaRel.Instrument;
using SolsaRel.Interfaces;
using SolsaRel.Model;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SolsaRel.Tests
{
    /// <summary>
    /// The probe's side of the serial link: answers each command and records it.
    /// </summary>
    class FakeProbe : IOInterface
    {
        /// <summary>
        /// Locked because the server's thread adds to the list while the test thread reads it.
        /// </summary>
        public List<string> Commands = new List<string>();
        /// <summary>
        /// Milliseconds that Query sleeps before answering, to make the probe slow.
        /// </summary>
        public int Delay;

        public string Query(string cmd)
        {
            lock (Commands)
            {
                Commands.Add(cmd);
            }
            Thread.Sleep(Delay);
            // The instrument appends a carriage return to each command (the tests expect "H5\r").
            // Trim drops it, so the reply echoes the bare command.
            return "answer to " + cmd.Trim() + "\r";
        }

        public string Read()
        {
            return "";
        }

        public void Write(string cmd)
        {
        }
    }

    public class RemoteControlTests
    {
        /// <summary>
        /// Port 0 lets the system choose a free port. Stopping the listener releases it for the
        /// instrument to bind.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TcpClientCommandsReachTheProbeAndItsRepliesComeBack()
        {
            int port = FreePort();
            var probe = new FakeProbe();
            // The address picks the transport: host:port here, GPIB0::10 in the GPIB test.
            var instrument = new MyScpiInstrument { IOInterface = probe, Address = "127.0.0.1:" + port };
            var responses = new List<string>();
            instrument.ResponseEvent += (ts, resp) => { lock (responses) responses.Add(resp); };
            bool stopped = false;
            instrument.ServerStoppedEvent += sender => stopped = true;

            Assert.True(instrument.StartServer(), instrument.ErrorMessage);
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var writer = new StreamWriter(stream) { AutoFlush = true };
                var reader = new StreamReader(stream);
                // One line carries two commands split by ';'. Each must reach the probe separately
                // and come back as its own line, in order.
                writer.Write("H5;*IDN?\n");
                Assert.Equal("answer to H5", reader.ReadLine());
                Assert.Equal("answer to *IDN?", reader.ReadLine());
            }
            // ResponseEvent is raised off the test thread, so the test waits up to 5 s for both
            // responses.
            Assert.True(SpinWait.SpinUntil(() => { lock (responses) return responses.Count == 2; }, 5000));
            Assert.Equal(new[] { "H5\r", "*IDN?\r" }, probe.Commands);
            Assert.Equal(new[] { "answer to H5", "answer to *IDN?" }, responses);

            instrument.StopServer();
            // Checked without waiting, so ServerStoppedEvent must fire before StopServer returns.
            Assert.True(stopped);
            Assert.False(instrument.IsRunning);
        }

        [Fact]
        public void GpibControllerCommandIsAnsweredByTheProbe()
        {
            var probe = new FakeProbe();
            var instrument = new MyScpiInstrument { IOInterface = probe, Address = "GPIB0::10" };
            Assert.True(instrument.StartServer(), instrument.ErrorMessage);
            try
            {
                Board.ControllerWrite(0, "H5");
                // ControllerRead sets Talker and waits up to 5000 ms for the device's reply. It
                // returns null if none comes, which fails the assertion.
                Assert.Equal("answer to H5", Board.ControllerRead(0, 5000));
                Assert.Equal(new[] { "H5\r" }, probe.Commands);

                // Stopping waits for a probe that is slow to answer.
                probe.Delay = 2000;
                Board.ControllerWrite(0, "*IDN?");
                // Once the probe has the second command, it is asleep inside Query when StopServer
                // is called.
                Assert.True(SpinWait.SpinUntil(() => { lock (probe.Commands) return probe.Commands.Count == 2; }, 5000));
                instrument.StopServer();
                Assert.False(instrument.IsRunning);
            }
            finally
            {
                // On the normal path this is a second stop, so StopServer must not throw on a
                // stopped server.
                instrument.StopServer();
            }
        }

        [Fact]
        public void GpibServerStillBusyAfterStopsWaitDoesNotStartAgain()
        {
            var server = new GPIBServer();
            server.InboundQueue.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // Blocks the thread that added the item, so the server's loop stays busy for
                    // longer than stopping waits.
                    Thread.Sleep(6500);
                }
            };
            Assert.True(server.Start(2, 5));
            try
            {
                Board.ControllerWrite(2, "H5");
                // Count is already 1 while the handler sleeps, because the item is added before
                // the event is raised.
                Assert.True(SpinWait.SpinUntil(() => server.InboundQueue.Count == 1, 5000));
                // A second Start has to stop the busy loop first. Since the loop outlasts the
                // wait, Start fails and the server keeps running.
                Assert.False(server.Start(2, 5));
                Assert.True(server.IsRunning);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TcpAddressWhosePortIsTakenDoesNotStart()
        {
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                int port = ((IPEndPoint)taken.LocalEndpoint).Port;
                var instrument = new MyScpiInstrument { IOInterface = new FakeProbe(), Address = "127.0.0.1:" + port };
                // The taken port makes the bind fail. StartServer reports this through its result
                // and ErrorMessage instead of throwing.
                Assert.False(instrument.StartServer());
                Assert.False(string.IsNullOrEmpty(instrument.ErrorMessage));
                Assert.False(instrument.IsRunning);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void GpibDeviceClearEmptiesTheQueues()
        {
            var server = new GPIBServer();
            bool cleared = false;
            server.DeviceClearEvent += sender => cleared = true;
            Assert.True(server.Start(1, 5));
            try
            {
                // A command in InboundQueue shows the loop has started and will not clear it itself.
                Board.ControllerWrite(1, "ZERO");
                Assert.True(SpinWait.SpinUntil(() => server.InboundQueue.Count == 1, 5000));
                // Puts a response in OutboundQueue, so the clear has something in both queues to
                // drop.
                server.SendToClient(new OutboundResponse(null, "OK", null), false);

                // ControllerClear sets the bus's DeviceClear condition. The server handles it on
                // its own thread, and both queues are expected to be empty by the time
                // DeviceClearEvent fires.
                Board.ControllerClear(1);
                Assert.True(SpinWait.SpinUntil(() => cleared, 5000));
                Assert.Empty(server.InboundQueue);
                Assert.Empty(server.OutboundQueue);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
