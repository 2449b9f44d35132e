// Stand-in for the GPIB board library's board: an in-memory bus per board number, no hardware.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NationalInstruments.NI4882
{
    /// <summary>
    /// A GPIB interface board used as a device. Each board number has one in-memory bus that
    /// outlives the Board objects opened on it; the static Controller calls play the bus
    /// controller on the other side, e.g. from a test.
    /// </summary>
    public class Board : IDisposable
    {
        /// <summary>
        /// What is on one bus: messages sent by the controller and not yet read by the device, the
        /// device's reply for a waiting controller read, and the sticky conditions.
        /// </summary>
        private class Bus
        {
            public readonly List<string> ToDevice = new List<string>();
            public string FromDevice;
            public bool Talk;
            public bool Clear;
            public bool TimedOut;
        }

        /// <summary>
        /// Guards every bus and is the monitor readers and writers wait on.
        /// </summary>
        private static readonly object BusLock = new object();
        private static readonly Dictionary<int, Bus> Buses = new Dictionary<int, Bus>();

        private readonly Bus _bus;
        private GpibAsyncResult _pending;

        public Board(int boardNumber)
        {
            _bus = BusOf(boardNumber);
            IOTimeout = TimeoutValue.T3s;
        }

        public bool IsSystemController { get; set; }

        public byte PrimaryAddress { get; set; }

        public bool SetEndOnWrite { get; set; }

        public TimeoutValue IOTimeout { get; set; }

        /// <summary>
        /// Every call completes before it returns, so IOComplete is always set.
        /// </summary>
        public GpibStatusFlags GetCurrentStatus()
        {
            lock (BusLock)
            {
                var status = GpibStatusFlags.IOComplete;
                if (_bus.ToDevice.Count > 0)
                {
                    status |= GpibStatusFlags.Listener;
                }
                if (_bus.Talk)
                {
                    status |= GpibStatusFlags.Talker;
                }
                if (_bus.Clear)
                {
                    status |= GpibStatusFlags.DeviceClear;
                }
                if (_bus.TimedOut)
                {
                    status |= GpibStatusFlags.Timeout;
                }
                return status;
            }
        }

        /// <summary>
        /// With None, sleeps a few milliseconds to pace a polling loop. With DeviceClear or
        /// Timeout, clears that condition.
        /// </summary>
        public void Wait(GpibStatusFlags mask)
        {
            if (mask == GpibStatusFlags.None)
            {
                Thread.Sleep(5);
                return;
            }
            lock (BusLock)
            {
                if ((mask & GpibStatusFlags.DeviceClear) != 0)
                {
                    _bus.Clear = false;
                }
                if ((mask & GpibStatusFlags.Timeout) != 0)
                {
                    _bus.TimedOut = false;
                }
            }
        }

        /// <summary>
        /// Returns the oldest message from the controller, up to maximum characters; a longer
        /// message keeps its rest for the next read. Waits up to IOTimeout for a message, then sets
        /// Timeout and throws.
        /// </summary>
        public string ReadString(int maximum)
        {
            lock (BusLock)
            {
                DeviceWaitFor(() => _bus.ToDevice.Count > 0);
                string text = _bus.ToDevice[0];
                if (text.Length <= maximum)
                {
                    _bus.ToDevice.RemoveAt(0);
                    return text;
                }
                _bus.ToDevice[0] = text.Substring(maximum);
                return text.Substring(0, maximum);
            }
        }

        /// <summary>
        /// Hands the text to the controller's waiting read, which drops Talker. Waits up to
        /// IOTimeout for the controller to read, then sets Timeout and throws.
        /// </summary>
        public void Write(string data)
        {
            lock (BusLock)
            {
                DeviceWaitFor(() => _bus.Talk);
                _bus.FromDevice = data;
                _bus.Talk = false;
                Monitor.PulseAll(BusLock);
            }
        }

        public IAsyncResult BeginRead()
        {
            return BeginRead(null, null);
        }

        /// <summary>
        /// Reads the whole oldest message at once and calls the callback before returning.
        /// </summary>
        public IAsyncResult BeginRead(AsyncCallback callback, object state)
        {
            return Begin(() => ReadString(int.MaxValue), callback, state);
        }

        public string EndReadString(IAsyncResult asyncResult)
        {
            return End(asyncResult).Text;
        }

        /// <summary>
        /// Writes at once and calls the callback before returning.
        /// </summary>
        public IAsyncResult BeginWrite(string data, AsyncCallback callback, object state)
        {
            return Begin(() => { Write(data); return null; }, callback, state);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            End(asyncResult);
        }

        /// <summary>
        /// Drops the result of a Begin call that has not been ended; its End call then throws.
        /// </summary>
        public void AbortAsynchronousIO()
        {
            if (_pending != null)
            {
                _pending.Error = new OperationCanceledException("GPIB I/O aborted");
                _pending = null;
            }
        }

        /// <summary>
        /// Drops pending I/O only; the bus and anything on it stay for the next Board on this
        /// number.
        /// </summary>
        public void Dispose()
        {
            AbortAsynchronousIO();
        }

        /// <summary>
        /// Controller side: addresses the device to listen and sends one message. Listener stays
        /// set until the device has read every message sent.
        /// </summary>
        public static void ControllerWrite(int board, string text)
        {
            lock (BusLock)
            {
                BusOf(board).ToDevice.Add(text);
                Monitor.PulseAll(BusLock);
            }
        }

        /// <summary>
        /// Controller side: addresses the device to talk and returns what it writes, or null if it
        /// writes nothing within timeoutMs. Talker is set while this waits.
        /// </summary>
        public static string ControllerRead(int board, int timeoutMs)
        {
            lock (BusLock)
            {
                Bus bus = BusOf(board);
                bus.FromDevice = null;
                bus.Talk = true;
                Monitor.PulseAll(BusLock);
                WaitFor(() => bus.FromDevice != null, timeoutMs);
                bus.Talk = false;
                string text = bus.FromDevice;
                bus.FromDevice = null;
                return text;
            }
        }

        /// <summary>
        /// Controller side: sends a device clear. Messages the device has not read yet are
        /// discarded and DeviceClear is set.
        /// </summary>
        public static void ControllerClear(int board)
        {
            lock (BusLock)
            {
                Bus bus = BusOf(board);
                bus.ToDevice.Clear();
                bus.Clear = true;
                Monitor.PulseAll(BusLock);
            }
        }

        private static Bus BusOf(int board)
        {
            lock (BusLock)
            {
                if (!Buses.TryGetValue(board, out Bus bus))
                {
                    Buses[board] = bus = new Bus();
                }
                return bus;
            }
        }

        /// <summary>
        /// Device side of WaitFor, bounded by IOTimeout: on timeout sets the Timeout condition and
        /// throws.
        /// </summary>
        private void DeviceWaitFor(Func<bool> condition)
        {
            int timeoutMs = (int)IOTimeout;
            if (!WaitFor(condition, timeoutMs))
            {
                _bus.TimedOut = true;
                throw new TimeoutException("GPIB I/O timed out after " + timeoutMs + " ms");
            }
        }

        /// <summary>
        /// Waits on the bus, with BusLock held, until the condition holds or timeoutMs has passed;
        /// returns whether the condition holds.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (left <= 0)
                {
                    return false;
                }
                Monitor.Wait(BusLock, left);
            }
            return true;
        }

        /// <summary>
        /// Does the work now, keeping its text or exception for the End call, then calls back.
        /// </summary>
        private IAsyncResult Begin(Func<string> work, AsyncCallback callback, object state)
        {
            var result = new GpibAsyncResult(state);
            try
            {
                result.Text = work();
            }
            catch (Exception e)
            {
                result.Error = e;
            }
            _pending = result;
            callback?.Invoke(result);
            return result;
        }

        private GpibAsyncResult End(IAsyncResult asyncResult)
        {
            var result = (GpibAsyncResult)asyncResult;
            if (result == _pending)
            {
                _pending = null;
            }
            if (result.Error != null)
            {
                throw result.Error;
            }
            return result;
        }
    }
}
