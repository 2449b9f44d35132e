// Stand-in for the GPIB board library's asynchronous I/O result: the in-memory bus completes every call at once.
using System;
using System.Threading;

namespace NationalInstruments.NI4882
{
    /// <summary>
    /// Result of a Board Begin call. The work is already done when the caller gets it; the text
    /// read, or the exception the work threw, is handed out by the matching End call.
    /// </summary>
    internal class GpibAsyncResult : IAsyncResult
    {
        public GpibAsyncResult(object state)
        {
            AsyncState = state;
        }

        public string Text { get; set; }

        public Exception Error { get; set; }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => new ManualResetEvent(true);

        public bool CompletedSynchronously => true;

        public bool IsCompleted => true;
    }
}
