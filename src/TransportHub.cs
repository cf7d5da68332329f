/*
 * Holds the state shared by every channel block in the process. That is the reference-counted
 * transport, the LongOp gate for long jobs, and which driver's program the DSP currently runs,
 * with an event fired when that changes.
 */
using System;
using System.Threading;

namespace SigLink
{
    /// <summary>
    /// One transport per process, shared by every channel block. Reference-counted: the transport is
    /// created on the first Acquire and disposed when the last holder releases it.
    /// </summary>
    internal static class TransportHub
    {
        private static readonly object Lock = new object();
        private static SerialLinkTransport _transport;
        private static int _refs;

        public static ILinkTransport Acquire()
        {
            lock (Lock)
            {
                if (_transport == null)
                {
                    // Created and started under the lock, so concurrent first Acquires cannot make
                    // two transports.
                    _transport = new SerialLinkTransport(null);
                    _transport.Start();
                }
                _refs++;
                return _transport;
            }
        }

        public static void Release(ILinkTransport t)
        {
            lock (Lock)
            {
                // A null or no-longer-current transport is ignored, so it cannot lower the current
                // transport's count.
                if (t == null || t != _transport)
                    return;
                _refs--;
                if (_refs > 0)
                    return;
                _transport = null;
            }
            // Disposed outside the lock, after the field is cleared, so a new Acquire can start a
            // fresh transport at once.
            t.Dispose();
        }

        /// <summary>
        /// Serializes every long-running EEPROM/reset job across all channel instances of the process:
        /// each block's RunBusy first tries a non-blocking Wait on this gate.
        /// </summary>
        public static readonly SemaphoreSlim LongOp = new SemaphoreSlim(1, 1);

        // ------------------------------------------------------------------ DSP ownership
        //
        // Owner = the driver of the last completed program download; null = none (or the DSP was reset).

        private static object _dspOwner;

        public static object DspOwner { get { return Volatile.Read(ref _dspOwner); } }

        /// <summary>Fired whenever the owner changes.</summary>
        public static event Action DspOwnerChanged;

        /// <summary>Sets the owner and notifies listeners if it changed.</summary>
        public static void SetDspOwner(object driver)
        {
            // Exchange returns the previous owner, so handlers run only on a real change and on
            // the caller's thread. A handler that throws stops the rest of the invocation list;
            // the exception is logged.
            if (Interlocked.Exchange(ref _dspOwner, driver) == driver)
                return; // the same owner again — no state change
            try { DspOwnerChanged?.Invoke(); }
            catch (Exception ex) { Log.Info("DspOwnerChanged handler threw " + ex.Message); }
        }
    }
}
