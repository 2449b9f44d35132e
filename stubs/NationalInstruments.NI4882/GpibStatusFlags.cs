// Stand-in for the GPIB board library's status and timeout values: used by the in-memory bus, no hardware.
using System;

namespace NationalInstruments.NI4882
{
    /// <summary>
    /// Status conditions a board reports for its device side.
    /// </summary>
    [Flags]
    public enum GpibStatusFlags
    {
        None = 0,
        /// <summary>Defined for callers; the in-memory bus never raises it.</summary>
        Error = 0x1,
        /// <summary>A device read or write gave up waiting; stays set until Wait(Timeout).</summary>
        Timeout = 0x2,
        /// <summary>The controller sent a device clear; stays set until Wait(DeviceClear).</summary>
        DeviceClear = 0x4,
        /// <summary>The controller has sent text the device has not read yet.</summary>
        Listener = 0x8,
        /// <summary>The controller is waiting to read from the device.</summary>
        Talker = 0x10,
        /// <summary>No I/O is in progress.</summary>
        IOComplete = 0x20,
    }

    /// <summary>
    /// How long a device read or write waits for the controller. Each value is its length in
    /// milliseconds.
    /// </summary>
    public enum TimeoutValue
    {
        T300ms = 300,
        T3s = 3000,
    }
}
