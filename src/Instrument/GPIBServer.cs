/*
 * Runs a device-side GPIB server on a background worker. Start opens the board and launches
 * ServerLoop, which polls the board status on every pass. When the bus controller addresses the
 * board to listen, the loop reads command text into InboundQueue; when addressed to talk, it
 * writes the reply that OutboundQueue.Current returns, and SendToClient adds replies to that
 * queue. A read containing '?' sets WaitingToWrite, which holds off further reads until the board
 * talks or WriteTimeout passes. Stop sets a flag the loop checks each pass, and the loop's exit
 * disposes the board and raises ServerStoppedEvent.
 */
using ETS.Base.VM;
using ETS.Base.Utils;
using NationalInstruments.NI4882;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolsaRel.Collection;
using ETS.Base.Extensions;
using ETS.Extensions;

namespace SolsaRel.Instrument
{
    public class GPIBServer : BaseVM
    {
        /// <summary>
        /// Created fresh by each Start and never cleared. So IsRunning reads false only before the
        /// first Start, and afterwards follows _isRunning, which ServerLoop sets.
        /// </summary>
        BackgroundWorker _serverWorker;
        /// <summary>
        /// Filled by the worker thread with each non-empty text read from the bus. These requests
        /// carry a null network stream, since a bus read has no socket.
        /// </summary>
        public ThreadSafeObservableCollection<InboundRequest> InboundQueue = new ThreadSafeObservableCollection<InboundRequest>();
        /// <summary>
        /// Replies waiting for the board to be addressed as talker. The loop removes a reply only
        /// after its write succeeds, so a failed write leaves it queued for the next talker pass.
        /// </summary>
        public ThreadSafeObservableCollection<OutboundResponse> OutboundQueue = new ThreadSafeObservableCollection<OutboundResponse>();
        Object _lockObject = new Object();
        /// <summary>
        /// Set by Stop and cleared by Start before the new worker runs. The loop checks it once per
        /// pass, so a pass that is blocked in a board call finishes before the loop exits.
        /// </summary>
        bool _stop;
        bool _isRunning;
        public bool ShowTrace = true;
        /// <summary>
        /// Only matters when Sync is false. True polls a BeginRead result inside the loop and
        /// writes with blocking calls; false uses the ReadComplete and WriteComplete callbacks.
        /// </summary>
        bool AsyncSyncMode = true;
        /// <summary>
        /// When true, reads and writes are blocking calls on the worker thread, and AbortIO has no
        /// asynchronous transfer to cancel.
        /// </summary>
        private bool Sync = true;
        /// <summary>
        /// Set after a read containing '?'. The Listener branch is then skipped until the board is
        /// addressed to talk or WriteTimeout passes, so no new read starts while the reply to a
        /// query is pending.
        /// </summary>
        private bool WaitingToWrite;
        /// <summary>
        /// Milliseconds after the last query read before WaitingToWrite is dropped. For example, a
        /// query read at 0 ms with no talker addressing by 1,000 ms lets listener reads resume on
        /// the next pass.
        /// </summary>
        private int WriteTimeout = 1000;
        Stopwatch _writeTimer = new Stopwatch();

        /// <summary>
        /// Byte count handed to each blocking ReadString call.
        /// </summary>
        private int _maximumCommandSize = 100;

        public GPIBServer(int boardIndex = 0, int primaryAddress = 10)
        {
            BoardIndex = boardIndex;
            PrimaryAddress = primaryAddress;
            Timeout = TimeoutValue.T3s;
            ResponseTimeoutMS = 10000;
        }

        /// <summary>
        /// Raised from the worker thread once the loop has exited and the board is closed.
        /// </summary>
        public event ServerStoppedListener ServerStoppedEvent;
        /// <summary>
        /// Raised on the worker thread when the bus controller sends a device clear.
        /// </summary>
        public event DeviceClearListener DeviceClearEvent;
        public bool IsRunning
        {
            get
            {
                if (_serverWorker.IsNull())
                {
                    return false;
                }
                return _isRunning;
            }
            set
            {
                _isRunning = value;
                OnPropertyChanged("IsRunning");
            }
        }

        /// <summary>
        /// Replaced by each Open and disposed by Close when the loop ends.
        /// </summary>
        private Board Board { get; set; }
        Stopwatch _stopwatch = new Stopwatch();

        public int PrimaryAddress { get; set; }

        public int BoardIndex { get; set; }

        public TimeoutValue Timeout { get; set; }

        /// <summary>
        /// Queries the board on every access, so each flag test in one loop pass sees a fresh
        /// status.
        /// </summary>
        GpibStatusFlags GpibStatus
        {
            get
            {
                return Board.GetCurrentStatus();
            }
        }

        Exception _exception;
        public Exception Exception
        {
            get
            {
                return _exception;
            }
            set
            {
                _exception = value;
                // ErrorMessage is updated only for a non-null exception, so assigning null keeps
                // the last message.
                if (_exception.IsNotNull())
                {
                    ErrorMessage = _exception.Message;
                }
                OnPropertyChanged("Exception");
            }
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Records which transfer the loop has started, so that when the controller switches
        /// addressing, the other direction's transfer is aborted first.
        /// </summary>
        enum GpibDeviceStates
        {
            None,
            Writing,
            Reading,
        }

        GpibDeviceStates GpibState { get; set; }

        public long ResponseTimeoutMS { get; set; }

        /// <summary>
        /// Stops any running loop first so that only one worker owns the board, then reopens it.
        /// Returns false and sets Exception if the earlier loop does not stop, or if opening or
        /// starting throws.
        /// </summary>
        public bool Start(int board, int primaryAddress)
        {
            try
            {
                if (!Stop())
                {
                    throw new Exception("The GPIB server is still busy and has not stopped");
                }
                BoardIndex = board;
                PrimaryAddress = primaryAddress;
                // Opening before the worker exists means that a board which cannot be created
                // throws into the catch, and no loop starts.
                Open();
                // Stop left this true; without clearing it, the new loop would exit on its first
                // check.
                _stop = false;
                _serverWorker = new BackgroundWorker();
                _serverWorker.WorkerSupportsCancellation = true;
                _serverWorker.DoWork += (sender, e) =>
                {
                    ServerLoop(sender, e);
                };
                _serverWorker.RunWorkerAsync();
                return true;
            }
            catch (Exception exception)
            {
                Exception = exception;
            }
            return false;
        }

        /// <summary>
        /// Asks the loop to end and waits up to about five seconds for it; returns false if the loop
        /// is still running then.
        /// </summary>
        public bool Stop()
        {
            _stop = true;
            if (_serverWorker.IsNull())
            {
                // With no worker ever started there is nothing to wait for. _stop stays true until
                // the next Start clears it.
                return true;
            }
            var sw = new Stopwatch();
            sw.Start();
            while (IsRunning)
            {
                // Polling in one-second steps means Stop returns at most about six seconds after
                // being called. A loop that ends after 1.2 s is seen on the second poll, about two
                // seconds in.
                Thread.Sleep(1000);
                if (sw.ElapsedMilliseconds > 5000)
                {
                    break;
                }
            }
            return !IsRunning;
        }

        /// <summary>
        /// Disposes any earlier board before creating a new one; a failure is kept in Exception
        /// and thrown on.
        /// </summary>
        private void Open()
        {
            try
            {
                Close();
                Board = new Board(BoardIndex);
            }
            catch (Exception e)
            {
                Exception = e;
                throw;
            }
        }

        private void Close()
        {
            // Dispose errors are swallowed so that Close can run from Open and from the loop's
            // finally block without throwing.
            try
            {
                if (Board.IsNotNull())
                {
                    Board.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }
        private void ClearQueues()
        {
            // Called at loop start and on a device clear, so requests and replies from before
            // either event are dropped.
            OutboundQueue.Clear();
            InboundQueue.Clear();
        }
        private void AbortIO(string msg)
        {
            try
            {
                // Only an asynchronous transfer can be cancelled; in Sync mode this call just
                // resets the state.
                if (!Sync)
                {
                    Board.AbortAsynchronousIO();
                }
                GpibState = GpibDeviceStates.None;
                TraceState(msg);
            }
            catch (Exception e1)
            {
                TraceState("    Abort Error : " + e1.Message);
            }
        }

        private void TraceState(string name)
        {
        }
        public int MaximumCommandSize
        {
            get { return _maximumCommandSize; }
            set { _maximumCommandSize = value; }
        }

        /// <summary>
        /// Body of the background worker. It returns null and reports failures through the
        /// Exception property rather than through the worker's completion arguments.
        /// </summary>
        private object ServerLoop(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Raised before anything else so that Stop's wait sees the loop as running during
                // its setup.
                IsRunning = true;
                ClearQueues();
                InitializeBoard();
                InitializeStatistics();
                // _stopwatch supplies the tick timestamps for all statistics. _writeTimer is reset
                // here and stays at zero until a query restarts it.
                _stopwatch.Reset();
                _stopwatch.Start();
                _writeTimer.Reset();
                int trcCount = 0;
                WaitingToWrite = false;
                IAsyncResult iResult = null;
                GpibState = GpibDeviceStates.None;
                while (!_stop)
                {
                    try
                    {
                        // Exceptions from the wait are ignored so that a failed status poll does
                        // not end the loop; the branches below then test GpibStatus.
                        Board.Wait(GpibStatusFlags.None);
                    }
                    catch (Exception)
                    {
                    }

                    // Only the first matching branch runs per pass, in the order Error,
                    // DeviceClear, Timeout, Listener, Talker. An error or a clear therefore takes
                    // precedence over any transfer.
                    if (((int)(GpibStatus & GpibStatusFlags.Error)).ToBool())
                    {
                        AbortIO("ABORT Error");
                    }
                    else if (((int)(GpibStatus & GpibStatusFlags.DeviceClear)).ToBool())
                    {
                        AbortIO("ABORT DeviceClear");
                        ClearQueues();
                        // Handlers run on the worker thread after both queues have been emptied,
                        // so they see no stale items.
                        OnDeviceClear();
                        Board.Wait(GpibStatusFlags.DeviceClear);
                    }
                    else if (((int)(GpibStatus & GpibStatusFlags.Timeout)).ToBool())
                    {
                        AbortIO("ABORT Timeout");
                        Board.Wait(GpibStatusFlags.Timeout);
                    }
                    else if (((int)(GpibStatus & GpibStatusFlags.Listener)).ToBool() && !WaitingToWrite)
                    {
                        // Addressed to listen: a write still in progress is abandoned before
                        // reading.
                        if (GpibState == GpibDeviceStates.Writing)
                        {
                            AbortIO("* Listener: ABORT Write");
                        }
                        // In Sync mode a read runs on every listener pass; otherwise a read
                        // already pending is not started twice.
                        if (GpibState != GpibDeviceStates.Reading || Sync)
                        {
                            try
                            {
                                GpibState = GpibDeviceStates.Reading;
                                ReadStartTime = _stopwatch.ElapsedTicks;
                                if (Sync)
                                {
                                    TraceState("SYNC Read");
                                    // Blocks until data arrives or the board's I/O timeout
                                    // expires. The state is left at Reading afterwards, so the
                                    // next talker pass calls AbortIO, which in Sync mode only
                                    // resets it to None.
                                    string readString = Board.ReadString(MaximumCommandSize);
                                    CheckWriteFlag(ref readString);
                                    if (readString.IsValid())
                                    {
                                        InboundQueue.Add(new InboundRequest(null, readString));
                                    }
                                    // Timing is recorded even when the read yields no valid text.
                                    SnapReadEndTime();
                                }
                                else
                                {
                                    TraceState("BeginRead");
                                    if (AsyncSyncMode)
                                    {
                                        // The result is polled by the IOComplete check at the end
                                        // of each pass.
                                        iResult = Board.BeginRead();
                                    }
                                    else
                                    {
                                        // ReadComplete then runs as the callback, instead of the
                                        // loop polling.
                                        Board.BeginRead(ReadComplete, null);
                                    }
                                }
                            }
                            catch (Exception x2)
                            {
                                TraceState("  BeginRead Error : " + x2.Message);
                                if (Sync)
                                {
                                    // Resetting the state lets the next listener pass start a
                                    // fresh read.
                                    GpibState = GpibDeviceStates.None;
                                    TraceState("  SYNC Read Error : " + x2.Message);
                                }
                                else
                                {
                                    TraceState("  BeginRead Error : " + x2.Message);
                                }
                            }
                        }
                    }
                    else if (((int)(GpibStatus & GpibStatusFlags.Talker)).ToBool())
                    {
                        if (GpibState == GpibDeviceStates.Reading)
                        {
                            AbortIO("* Talker: ABORT Read");
                        }
                        if (GpibState != GpibDeviceStates.Writing || Sync)
                        {
                            // Being addressed to talk answers any pending query, so listener reads
                            // are allowed again.
                            WaitingToWrite = false;
                            try
                            {
                                // When Current returns null, nothing is written and the state is
                                // left as it was.
                                OutboundResponse response = OutboundQueue.Current();
                                if (response.IsNotNull())
                                {
                                    GpibState = GpibDeviceStates.Writing;
                                    WriteStartTime = _stopwatch.ElapsedTicks;
                                    if (Sync || AsyncSyncMode)
                                    {
                                        // Write is blocking, and the response is removed only once
                                        // it returns. If it throws, the response stays queued for
                                        // the next talker pass.
                                        Board.Write(response.Data);
                                        TraceState("SYNC Write");
                                        OutboundQueue.Remove(response);
                                        SnapWriteEndTime();
                                    }
                                    else
                                    {
                                        Board.BeginWrite(response.Data, WriteComplete, null);
                                        TraceState("BeginWrite");
                                    }
                                }
                            }
                            catch (Exception x3)
                            {
                                if (Sync)
                                {
                                    TraceState("  SYNC Write Error : " + x3.Message);
                                    GpibState = GpibDeviceStates.None;
                                }
                                else
                                {
                                    TraceState("  BeginWrite Error : " + x3.Message);
                                }
                            }
                        }
                    }
                    // _writeTimer keeps running after each restart. Once a second has passed since
                    // the last query read, this clears WaitingToWrite on every pass.
                    if (_writeTimer.ElapsedMilliseconds > WriteTimeout)
                    {
                        WaitingToWrite = false;
                    }
                    if (((int)(GpibStatus & GpibStatusFlags.IOComplete)).ToBool())
                    {
                        // Only a polled BeginRead result is collected here. iResult is nulled in
                        // finally, so the same result is never ended twice.
                        if (iResult.IsNotNull() && iResult.IsCompleted)
                        {
                            try
                            {
                                TraceState("Read IOComplete");
                                string result = Board.EndReadString(iResult);
                                CheckWriteFlag(ref result);
                                if (result.IsValid())
                                {
                                    InboundQueue.Add(new InboundRequest(null, result));
                                }
                                SnapReadEndTime();
                            }
                            catch (Exception)
                            {
                                AbortIO("  ABORT Read IOComplete");
                            }
                            finally
                            {
                                iResult = null;
                            }
                        }
                    }

                    if (++trcCount >= 20)
                    {
                        trcCount = 0;
                    }
                }
                return null;
            }
            catch (Exception e1)
            {
                this.Exception = e1;
            }
            finally
            {
                // Whatever ends the loop, the board is released, the running flag drops and
                // listeners are told.
                Close();
                IsRunning = false;
                OnServerStopped();
            }
            return null;
        }
        private void InitializeBoard()
        {
            // As a non-controller, the board answers the bus controller as a device at
            // PrimaryAddress.
            Board.IsSystemController = false;
            // A PrimaryAddress outside 0 to 255 makes Convert.ToByte throw, which ends the loop
            // through its catch and finally blocks.
            Board.PrimaryAddress = Convert.ToByte(PrimaryAddress);
            // Asserting END on the last byte lets the controller detect where each reply ends.
            Board.SetEndOnWrite = true;
            // Blocking reads and writes give up after about 300 ms, so a partner that never
            // responds holds the loop only that long.
            Board.IOTimeout = TimeoutValue.T300ms;
        }
        /// <summary>
        /// All counters restart from zero with each loop run, so the statistics cover only the
        /// current run.
        /// </summary>
        private void InitializeStatistics()
        {
            ReadStartTime = 0;
            ReadEndTime = 0;
            ReadDelay = 0;
            TotalReadDelay = 0;
            TotalReads = 0;

            WriteStartTime = 0;
            WriteEndTime = 0;
            WriteDelay = 0;
            TotalWriteDelay = 0;
            TotalWrites = 0;

            ResponseStartTime = 0;
            ResponseEndTime = 0;
            ResponseDelay = 0;
            TotalResponseDelay = 0;
            TotalResponses = 0;

            TotalInstrumentDelay = 0;
        }
        private void CheckWriteFlag(ref string data)
        {
            // Any '?' in the text counts. "*IDN?" sets the flag and restarts the one-second
            // window, while "VOLT 5" clears it.
            this.WaitingToWrite = data.Contains("?");
            if (this.WaitingToWrite)
            {
                _writeTimer.Restart();
            }
        }

        public delegate void DeviceClearListener(object sender);

        private void OnDeviceClear()
        {
            if (DeviceClearEvent.IsNotNull())
            {
                DeviceClearEvent(this);
            }
        }

        /// <summary>
        /// Callback for BeginRead, used only when Sync and AsyncSyncMode are both false.
        /// </summary>
        private void ReadComplete(IAsyncResult result)
        {
            try
            {
                var count = 0;
                if (result.IsNotNull())
                {
                    SnapReadEndTime();
                    var response = Board.EndReadString(result);
                    // Text is cut at the first NUL, so "ABC\0\0" is queued as "ABC"; the traced
                    // byte count is the trimmed length.
                    int ndx = response.IndexOf('\0');
                    if (ndx >= 0)
                    {
                        response = response.Substring(0, ndx);
                    }
                    if (response.IsValid())
                    {
                        count = response.Length;
                        InboundQueue.Add(new InboundRequest(null, response));
                    }
                }
                // The state is reset only if no other transfer has replaced it in the meantime.
                if (GpibState == GpibDeviceStates.Reading)
                {
                    GpibState = GpibDeviceStates.None;
                }
                TraceState("ReadComplete : bytes = " + count);
            }
            catch (Exception exception)
            {
                if (GpibState == GpibDeviceStates.Reading)
                {
                    AbortIO("  ABORT ReadComplete Exception : " + exception.Message);
                }
                else
                {
                    TraceState("  ReadComplete Exception : " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Delays are Stopwatch ticks, not milliseconds. The read end also starts the response
        /// interval that SnapWriteEndTime measures.
        /// </summary>
        private void SnapReadEndTime()
        {
            ReadEndTime = _stopwatch.ElapsedTicks;
            ReadDelay = ReadEndTime - ReadStartTime;
            TotalReadDelay += ReadDelay;
            TotalReads++;
            ResponseStartTime = ReadEndTime;
        }

        /// <summary>
        /// Write callback, used only when Sync and AsyncSyncMode are both false. The response is
        /// popped from OutboundQueue after EndWrite returns.
        /// </summary>
        private void WriteComplete(IAsyncResult result)
        {
            try
            {
                SnapWriteEndTime();
                TraceState("WriteComplete");
                if (result.IsCompleted.IsNotNull())
                {
                    Board.EndWrite(result);
                }
                OutboundQueue.Pop();
                if (GpibState == GpibDeviceStates.Writing)
                {
                    GpibState = GpibDeviceStates.None;
                }
            }
            catch (Exception exception)
            {
                if (GpibState == GpibDeviceStates.Writing)
                {
                    AbortIO("  ABORT WriteComplete Exception : " + exception.Message);
                }
                else
                {
                    TraceState("  WriteComplete Exception : " + exception.Message);
                }
            }
        }

        private void SnapWriteEndTime()
        {
            WriteEndTime = _stopwatch.ElapsedTicks;
            WriteDelay = WriteEndTime - WriteStartTime;
            TotalWriteDelay += WriteDelay;
            TotalWrites++;
            ResponseEndTime = WriteEndTime;
            // Response delay runs from the end of the last read to the end of this write. A read
            // ending at 5,000 ticks and a write ending at 12,000 give 7,000.
            ResponseDelay = ResponseEndTime - ResponseStartTime;
            TotalResponseDelay += ResponseDelay;
            TotalResponses++;
        }

        private void OnServerStopped()
        {
            if (this.ServerStoppedEvent.IsNotNull())
            {
                ServerStoppedEvent(this);
            }
        }

        /// <summary>
        /// Adds the ticks since the last read ended to TotalInstrumentDelay, which is the time
        /// spent producing this reply. With truncate set, replies still queued are discarded, so
        /// only this one is sent next.
        /// </summary>
        internal void SendToClient(OutboundResponse response, bool truncate)
        {
            TotalInstrumentDelay += (_stopwatch.ElapsedTicks - ResponseStartTime);
            if (truncate)
            {
                OutboundQueue.Clear();
            }
            OutboundQueue.Add(response);
        }

        // diagnostic performance counters
        public long ReadStartTime { get; set; }
        public long ReadEndTime { get; set; }
        public long ReadDelay { get; set; }
        /// <summary>
        /// All timing values are _stopwatch ticks. Divide by Stopwatch.Frequency for seconds, and
        /// divide a total by its count for an average, such as TotalReadDelay / TotalReads.
        /// </summary>
        public long TotalReadDelay { get; set; }
        public int TotalReads { get; set; }


        public long WriteStartTime { get; set; }
        public long WriteEndTime { get; set; }
        public long WriteDelay { get; set; }
        public long TotalWriteDelay { get; set; }
        public int TotalWrites { get; set; }

        /// <summary>
        /// Set at the end of each read, so it marks when a request became available; SendToClient
        /// and SnapWriteEndTime measure from it.
        /// </summary>
        public long ResponseStartTime { get; set; }
        public long ResponseEndTime { get; set; }
        public long ResponseDelay { get; set; }
        public long TotalResponseDelay { get; set; }
        public int TotalResponses { get; set; }

        /// <summary>
        /// Sum, over all SendToClient calls, of the ticks between the last read end and the call.
        /// </summary>
        public long TotalInstrumentDelay { get; set; }
    }
}
