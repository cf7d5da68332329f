/*
 * Defines what the channel and driver need from the USB side: status codes, device operations that
 * can only be called inside a transport job, and the transport that runs those jobs one at a time
 * on a single thread and reports connection changes.
 */
using System;
using System.Threading.Tasks;

namespace SigLink
{
    /// <summary>Per-frame status codes returned by the SigLink device.</summary>
    public enum LinkStatus : byte
    {
        /// <summary>
        /// Backed by a byte. The channel compares DspReset results with Ok and UnknownCmd, and
        /// shows any other value by name.
        /// </summary>
        Ok          = 0,
        UnknownCmd  = 1,
        BadLen      = 2,
        I2cNack     = 16,  // 0x10
        I2cTimeout  = 17,  // 0x11
        I2cBus      = 18,  // 0x12
        LinkTimeout = 240, // 0xF0
        NotConnected = 241, // 0xF1
        BadResponse = 242  // 0xF2
    }

    /// <summary>
    /// Device operations, to be called from inside the job given to ILinkTransport.Run().
    /// </summary>
    public interface ILinkOps
    {
        /// <summary>Largest data payload per chunk.</summary>
        int MaxPayload { get; }

        /// <summary>Device capability bits.</summary>
        ushort Caps { get; }

        /// <summary>I2C write of `count` bytes from `data` (starting at `offset`) to 7-bit dev `dev`, register `addr`.</summary>
        LinkStatus Write(byte dev, ushort addr, byte[] data, int offset, int count);

        /// <summary>I2C read of `n` bytes from 7-bit dev `dev`, register `addr`.</summary>
        LinkStatus Read(byte dev, ushort addr, int n, out byte[] data);

        /// <summary>I2C address probe.</summary>
        LinkStatus Poll(byte dev);

        /// <summary>Pulse the DSP's /RESET line.</summary>
        LinkStatus DspReset();

        /// <summary>Drive the EEPROM's /WP pin; returns the status and the measured pin level.</summary>
        LinkStatus SetEepromWriteProtect(bool protect, out int pinLevel);
    }

    /// <summary>
    /// Owns the USB device: opening, the frame protocol, reconnect. Start() begins the connection loop.
    /// </summary>
    public interface ILinkTransport : IDisposable
    {
        /// <summary>Raised when a device is opened (connected=true, name=device name) or closed (false).</summary>
        event Action<bool, string> ConnectionChanged;

        /// <summary>
        /// The channel's status display treats a non-null DeviceName as connected, while RunBusy
        /// and the driver check IsConnected before starting work.
        /// </summary>
        bool IsConnected { get; }
        string DeviceName { get; }

        /// <summary>Start the background connection loop.</summary>
        void Start();

        /// <summary>Signal that the set of USB devices probably changed.</summary>
        void CheckNow();

        /// <summary>
        /// Run a job on the single transaction thread and complete with its result, so calls from
        /// several threads are serialized. An exception thrown by the job faults the task.
        /// </summary>
        Task<T> Run<T>(Func<ILinkOps, T> job);
    }
}
