/*
 * Keeps one serial connection to a USB bridge alive on a background worker thread and sends all
 * port traffic through that thread. Callers hand work to the worker through Run, CheckNow and
 * RebootBridgeAsync, which put jobs on a blocking queue. When idle, the worker checks that the
 * port still exists and sends a periodic HELLO. While disconnected it scans candidate ports and
 * probes each with a HELLO, with a per-port exponential backoff. Each register operation goes
 * through Exchange, which sends one sequenced frame and waits for the matching response, retrying
 * once after a resync and then trying a HELLO before declaring the link lost. The ILinkOps methods
 * expect to run inside worker jobs, where they share the port, frame parser and sequence counter
 * without locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SigLink
{
    /// <summary>
    /// Serial transport for the SigLink USB bridge (VID_303A&amp;PID_1001).
    /// One frame per command, strict stop-and-wait, one outstanding op.
    /// The worker connects when a device appears, detects unplug (port
    /// disappears / OPEN fails / IO error) and reconnects with backoff.
    /// </summary>
    public sealed class SerialLinkTransport : ILinkTransport, IDisposable, ILinkOps
    {
        /// <summary>
        /// Used only in the Start log message; the WMI query in FindCandidatePorts spells the same
        /// ID out in its own pattern, so the two must change together.
        /// </summary>
        private const string UsbId = "VID_303A&PID_1001";

        /// <summary>Candidate COM names for the bridge VID/PID: the matching
        /// COM ports that are present right now (re-queried on every scan
        /// for hot-plug).</summary>
        private static List<string> FindCandidatePorts()
        {
            try
            {
                var found = new List<string>();
                // Selects Plug and Play entities whose device ID starts with the bridge's USB ID;
                // the trailing % is the WQL wildcard and the doubled backslash is WQL escaping for
                // one literal backslash.
                using (var searcher = new ManagementObjectSearcher(
                    @"SELECT Name FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\VID_303A&PID_1001%'"))
                {
                    foreach (var mo in searcher.Get())
                    {
                        // The COM name comes from the friendly Name, e.g. "USB Serial Device
                        // (COM7)" yields COM7; a name without a parenthesised COMn is skipped, and
                        // a null Name becomes empty so the match simply fails.
                        var m = Regex.Match(mo["Name"] as string ?? "", @"\((COM\d+)\)");
                        if (m.Success) found.Add(m.Groups[1].Value);
                    }
                }
                // An empty list is the normal result when nothing is plugged in, and TryConnect
                // then has nothing to probe.
                return found;
            }
            catch (Exception ex)
            {
                // WMI unavailable (impersonation, service stopped): scan every
                // COM port and let the hello exchange decide.
                Log.Info("transport: WMI failed (" + ex.Message + "), trying every COM port");
                // Distinct drops duplicate names, so each port is probed at most once per scan.
                return SerialPort.GetPortNames().Distinct().ToList();
            }
        }

        /// <summary>
        /// When set, only this port is probed and IdleCheck skips the system port-name listing.
        /// </summary>
        private readonly string _fixedPort;
        private Thread _thread;
        /// <summary>
        /// Set once by Dispose and read by the worker and by Run on other threads, hence volatile.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// Written by the worker in Probe and Lost, and read by callers through IsConnected and
        /// Run.
        /// </summary>
        private volatile bool _connected;
        private volatile string _deviceName;
        private SerialPort _port;            // null unless open
        /// <summary>
        /// ExchangeOnce increments it just before the write, so an exchange whose write fails still
        /// uses up a value.
        /// </summary>
        private byte _seq;                   // incremented by exactly one when a COMMAND frame is transmitted (wraps 0-255)
        private ushort _caps;                // capability bits from HELLO
        private const int HelloTimeoutMs = 300;
        private const int ScanIntervalMs = 1000;
        private const int MaxBackoffSeconds = 30;
        // Per port kill/reconnect backoff (port -> next eligible attempt, fails).
        private readonly Dictionary<string, Backoff> _backoff = new Dictionary<string, Backoff>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fails counts consecutive failed probes of one port, capped at 10; Next is the UTC time
        /// before which TryConnect skips that port.
        /// </summary>
        private struct Backoff { public DateTime Next; public int Fails; }

        private const int IdleCheckMs = 500;   // worker wake: USB presence check
        private const int HeartbeatMs = 2000;  // hello exchange proves L2 liveness
        private volatile bool _kick;           // CheckNow(): full presence check on the next loop turn
        /// <summary>
        /// Unbounded work queue for the worker; after Dispose calls CompleteAdding, further Add
        /// calls throw InvalidOperationException, which Run and CheckNow catch.
        /// </summary>
        private readonly BlockingCollection<Action> _jobs = new BlockingCollection<Action>();
        /// <summary>
        /// Holds complete frames until they are taken, so frames left over from one exchange are
        /// seen by the next unless Resync clears the parser.
        /// </summary>
        private readonly FrameParser _parser = new FrameParser();
        /// <summary>
        /// Reused read buffer; Feed receives only the n bytes that each Read actually returned.
        /// </summary>
        private readonly byte[] _rx = new byte[16384];
        // HELLO reports max_payload = the device RX buffer; the wire format
        // allows up to 8192 and the actual chunk size is min of the two.
        private int _maxPayload = LinkProto.MaxPayload;
        /// <summary>
        /// TickCount of the last heartbeat HELLO; IdleCheck compares against it with int
        /// subtraction, which stays correct when TickCount wraps.
        /// </summary>
        private int _lastHeartbeat = Environment.TickCount;

        /// <summary>
        /// Null selects auto-detection by USB ID; a port name pins the transport to that single
        /// port.
        /// </summary>
        public SerialLinkTransport(string fixedPort = null)
        {
            _fixedPort = fixedPort;
        }

        public event Action<bool, string> ConnectionChanged;

        public bool IsConnected { get { return _connected; } }
        /// <summary>
        /// Returns null while disconnected, even though the field still holds the last name.
        /// </summary>
        public string DeviceName { get { return _connected ? _deviceName : null; } }
        /// <summary>
        /// Callers must size their chunks by this: Write accepts a count up to MaxPayload-3, and
        /// Read accepts n up to MaxPayload-1.
        /// </summary>
        public int MaxPayload { get { return _maxPayload; } }
        /// <summary>
        /// Bit 0 enables DspReset and bit 1 enables SetEepromWriteProtect; no other bits are
        /// examined here.
        /// </summary>
        public ushort Caps { get { return _caps; } }

        public void Start()
        {
            // A second Start is ignored, and so is a Start after Dispose; the thread is a
            // background thread, so it does not keep the process alive.
            if (_thread != null) return;
            _thread = new Thread(WorkerLoop) { IsBackground = true, Name = "SigLink transport" };
            _thread.Start();
            Log.Info("transport: started (" + (_fixedPort ?? "auto-detect " + UsbId) + ")");
        }

        /// <summary>Client API: run a job on the worker thread (the only
        /// thread that talks to the port). The job sees ILinkOps and gets
        /// LinkLostException when anything goes wrong mid-job.</summary>
        public Task<T> Run<T>(Func<ILinkOps, T> job)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline on the worker
            // thread when the task completes, so a caller's continuation cannot hold up port work.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Fails fast when not connected. A job queued while connected can still find the link
            // gone when it runs; its ops then throw LinkLostException from ExchangeOnce.
            if (!_connected || _stopping)
            {
                tcs.SetException(new LinkLostException("SigLink bridge not connected"));
                return tcs.Task;
            }
            try
            {
                // The wrapper turns the job's result or exception into the task outcome, so a
                // throwing job never reaches the worker loop's catch.
                _jobs.Add(() =>
                {
                    try { tcs.TrySetResult(job(this)); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
            catch (InvalidOperationException)
            {
                // Add throws here once Dispose has called CompleteAdding.
                tcs.TrySetException(new LinkLostException("SigLink transport closed"));
            }
            return tcs.Task;
        }

        public void Dispose()
        {
            if (_stopping) return;          // re-entrant / second Dispose is a no-op
            _stopping = true;
            // No new work is accepted; the worker drains what is still queued.
            _jobs.CompleteAdding();
            var t = _thread;
            if (t != null && t != Thread.CurrentThread)
                t.Join(HeartbeatMs);
            // Closes the port whether or not the worker ended within the wait.
            ClosePort();
            Log.Info("transport: disposed");
        }

        private void WorkerLoop()
        {
            // Each turn does one of three things: reconnects, runs one job, or performs an idle
            // check.
            while (!_stopping)
            {
                try
                {
                    if (!_connected)
                    {
                        TryConnect();       // also enforces the per port reconnect backoff
                        if (!_connected)
                        {
                            // Disconnected and no port is openable right now:
                            // block between scans instead of busy-retrying, but
                            // stay responsive to queued callers.
                            Action wait;
                            // Jobs taken here run while disconnected, so their ops find _port null
                            // and fail with LinkLostException; CheckNow's empty job just ends the
                            // wait early.
                            if (_jobs.TryTake(out wait, ScanIntervalMs)) wait();
                            continue;
                        }
                    }
                    Action job;
                    // IdleCheck runs only after IdleCheckMs pass with no job, so a steady stream
                    // of jobs postpones the presence check and the heartbeat.
                    if (_jobs.TryTake(out job, IdleCheckMs))
                        job();
                    else
                        IdleCheck();
                }
                catch (InvalidOperationException) when (_jobs.IsAddingCompleted)
                {
                    break;                 // CompleteAdding during the blocking Take
                }
                catch (Exception ex)
                {
                    // TryConnect and friends must not be able to end the worker thread.
                    Log.Info("transport: worker error " + ex.GetType().Name + ": " + ex.Message);
                    // Lost raises the disconnect event only if the link was up; the pause keeps a
                    // repeating failure from spinning the loop.
                    Lost("worker error");
                    Thread.Sleep(200);
                }
            }
            // Run whatever is still queued so every Run caller is completed.
            Action rest;
            while (_jobs.TryTake(out rest))
                rest();
        }

        /// <summary>Force an immediate, throttle-free hello: the next worker
        /// turn runs the full presence check on the open port (or falls
        /// through to a rescan when the port is gone).</summary>
        public void CheckNow()
        {
            // The empty job wakes a worker blocked in TryTake. When disconnected, TryConnect
            // consumes the flag and clears the backoff. When connected, the empty job uses up the
            // current turn, so the next IdleCheck consumes the flag on a later idle timeout.
            _kick = true;
            try { _jobs.Add(() => { }); }
            catch (InvalidOperationException) { /* worker gone */ }
        }

        /// <summary>Pulse RTS for 100 ms with DTR held low. Runs on the worker
        /// thread (the port's only user), so it is serialized with every
        /// transfer.</summary>
        internal Task RebootBridgeAsync()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Unlike Run, this does not check the connection, and after Dispose the exception from
            // Add reaches the caller directly rather than through the task.
            _jobs.Add(() =>
            {
                try
                {
                    var port = _port;
                    // With no open port the pulse is skipped, and the task still completes
                    // successfully.
                    if (port != null)
                    {
                        // Raises RTS with DTR low for 100 ms, then drops both, leaving the lines
                        // as Probe opened them.
                        port.RtsEnable = true;
                        port.DtrEnable = false;
                        Thread.Sleep(100);
                        port.RtsEnable = false;
                        port.DtrEnable = false;
                    }
                    tcs.TrySetResult(true);
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
            return tcs.Task;
        }

        /// <summary>Worker timeout turn: USB presence (mid-transfer disappearance
        /// is caught by the op's own IO error path; this catches idle unplug)
        /// and the heartbeat hello.</summary>
        private void IdleCheck()
        {
            if (!_connected) return;
            var port = _port;
            var portName = port?.PortName;
            // The link is lost when the port object is gone or closed, or, in auto-detect mode,
            // when the system no longer lists its name.
            if (portName == null || !port.IsOpen ||
                (_fixedPort == null && !SerialPort.GetPortNames()
                    .Contains(portName, StringComparer.OrdinalIgnoreCase)))
            {
                Lost("port " + portName + " disappeared");
                return;
            }
            // Sends a heartbeat at most every HeartbeatMs, unless CheckNow has set _kick.
            if (!_kick && Environment.TickCount - _lastHeartbeat < HeartbeatMs) return;
            _kick = false;
            _lastHeartbeat = Environment.TickCount;
            try
            {
                // Tries HELLO twice with a resync in between; success needs status Ok and a
                // well-formed HELLO, but the reported caps and payload size are not applied again.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (attempt > 0) Resync();
                    byte[] rsp;
                    byte proto; ushort fw; int max; ushort caps;
                    if (ExchangeOnce(LinkProto.CmdHello, new byte[0], HelloTimeoutMs, out rsp) == LinkStatus.Ok
                        && TryParseHello(rsp, out proto, out fw, out max, out caps))
                        return;
                }
                Lost("heartbeat: no HELLO");
            }
            catch (LinkLostException) { /* already logged via Lost() */ }
        }

        /// <summary>One connect attempt across all candidates, honoring the
        /// per port backoff. On success the transport becomes connected.
        /// Candidates are tried in enumeration order.</summary>
        private void TryConnect()
        {
            // CheckNow() clears the backoff so every candidate is probed right away.
            if (_kick) { _kick = false; _backoff.Clear(); }

            // A fixed port skips WMI; otherwise the candidates are queried again on every scan.
            var ports = _fixedPort != null ? new List<string> { _fixedPort } : FindCandidatePorts();
            // Forgets the backoff of ports no longer present, so a port that reappears after a
            // replug is probed at once.
            foreach (var stale in _backoff.Keys.Where(k => !ports.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                _backoff.Remove(stale);
            foreach (var name in ports)
            {
                if (_stopping) return;
                Backoff b;
                // A port still inside its backoff window is skipped this scan without a probe.
                if (_backoff.TryGetValue(name, out b) && DateTime.UtcNow < b.Next)
                    continue;
                // The first port that accepts the HELLO wins, and later candidates are not probed.
                if (Probe(name))
                {
                    _backoff.Remove(name);
                    return;
                }
                // A new entry starts from the default Fails of 0. The delay is 2^(Fails-1) seconds
                // capped at MaxBackoffSeconds: failures 1 to 5 wait 1, 2, 4, 8 and 16 s, and the
                // sixth and later wait 30 s. Capping Fails at 10 keeps the shift small.
                b.Fails = Math.Min(b.Fails + 1, 10);
                b.Next = DateTime.UtcNow.AddSeconds(Math.Min(MaxBackoffSeconds, 1 << (b.Fails - 1)));
                _backoff[name] = b;
            }
        }

        /// <summary>Open the port at 115200 8N1, fresh parser; send HELLO.
        /// Any mismatch -> close and report false.</summary>
        private bool Probe(string name)
        {
            SerialPort port = null;
            try
            {
                // Both modem lines start low. ExchangeOnce replaces this ReadTimeout before every
                // read, and WriteTimeout bounds a stuck write.
                port = new SerialPort(name, 115200)
                {
                    DtrEnable = false,
                    RtsEnable = false,
                    Handshake = Handshake.None,
                    ReadTimeout = HelloTimeoutMs,
                    WriteTimeout = ScanIntervalMs,
                    ReadBufferSize = 65536,
                    WriteBufferSize = 65536
                };
                // Throws when the port is missing or already in use; the catch below handles that.
                port.Open();
                // Drops whatever arrived before the probe, so the HELLO reply is read from a fresh
                // stream.
                port.DiscardInBuffer();
                // ExchangeOnce takes the port from _port, so it is set before the HELLO; every
                // rejected path below sets it back to null.
                _port = port;
                _parser.Clear();

                byte[] rsp;
                var st = ExchangeOnce(LinkProto.CmdHello, new byte[0], HelloTimeoutMs, out rsp);
                byte proto; ushort fw; int max; ushort caps;
                if (st == LinkStatus.Ok && TryParseHello(rsp, out proto, out fw, out max, out caps))
                {
                    // Only protocol version 1 is accepted; any other version is logged and the
                    // port is closed.
                    if (proto != LinkProto.ProtoVersion)
                    {
                        Log.Info("transport: " + name + ": incompatible firmware (proto " + proto + ")");
                        // falls through to close
                    }
                    else
                    {
                        // The chunk limit is the smaller of the wire limit and the device buffer:
                        // a device reporting 4096 gives 4096, and one reporting 16384 gives 8192.
                        _maxPayload = Math.Min(LinkProto.MaxPayload, max);
                        _caps = caps;
                        // The firmware word is shown as major.minor from its high and low bytes,
                        // e.g. 0x0103 becomes "1.3".
                        _deviceName = string.Format("SigLink fw {0}.{1} ({2})", fw >> 8, fw & 0xFF, name);
                        // The flag is set before Raise, so handlers already see IsConnected true
                        // and a DeviceName.
                        _connected = true;
                        Log.Info("transport: connected " + _deviceName
                                 + " max_payload=" + _maxPayload + " caps=0x" + caps.ToString("X4"));
                        Raise(true, _deviceName);
                        return true;
                    }
                }
                else
                    Log.Info("transport: " + name + ": no SigLink HELLO (" + st + ")");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is InvalidOperationException || ex is ArgumentException
                                       || ex is TimeoutException || ex is LinkLostException)
            {
                // Includes the LinkLostException that ExchangeOnce throws when the port errors
                // during the HELLO; its Lost call raises no event because the link was not yet up.
                Log.Info("transport: " + name + ": " + ex.GetType().Name + " " + ex.Message);
            }
            // close without ever holding _port when the probe is not accepted
            _port = null;
            // Lost may already have closed the port, and any exception from this second Close is
            // ignored.
            try { port?.Close(); } catch { /* closing a failed port */ }
            return false;
        }

        /// <summary>Parse a HELLO response payload [status][S G L K][proto]
        /// [fw_hi][fw_lo][max_hi][max_lo], with optional capabilities.
        /// False unless the magic matches and max_payload is positive.</summary>
        internal static bool TryParseHello(byte[] rsp, out byte proto, out ushort fw, out int max, out ushort caps)
        {
            // All outputs are zeroed first, so a false result still leaves defined values.
            proto = 0; fw = 0; max = 0; caps = 0;
            // Ten bytes cover the status, four magic bytes, proto, firmware and max. The status in
            // rsp[0] is not checked here, because callers already require status Ok.
            if (rsp == null || rsp.Length < 10) return false;
            if (rsp[1] != 'S' || rsp[2] != 'G'
                || rsp[3] != 'L' || rsp[4] != 'K')
                return false;
            proto = rsp[5];
            fw = (ushort)((rsp[6] << 8) | rsp[7]);
            // Big-endian fields: bytes 0x20 and 0x00 at indexes 8 and 9 give a max of 8192.
            max = (rsp[8] << 8) | rsp[9];
            // Capabilities are optional; a 10- or 11-byte reply leaves caps at 0, which disables
            // DspReset and the write-protect command.
            if (rsp.Length >= 12) caps = (ushort)((rsp[10] << 8) | rsp[11]);
            return max > 0;
        }

        private void Raise(bool connected, string name)
        {
            // A throwing handler is logged and swallowed so it cannot end the worker. Handlers run
            // on the worker thread, since Probe and Lost are called there, so a slow handler
            // delays all port work.
            try { if (ConnectionChanged != null) ConnectionChanged(connected, name); }
            catch (Exception ex) { Log.Info("transport: ConnectionChanged handler threw " + ex.Message); }
        }

        /// <summary>Mark the link dead and close the port; report the
        /// disconnect once.</summary>
        private void Lost(string why)
        {
            // Reading the old flag first means repeated calls report the disconnect only once,
            // while ClosePort runs every time.
            bool was = _connected;
            _connected = false;
            ClosePort();
            if (was)
            {
                Log.Info("transport: disconnected (" + why + ")");
                Raise(false, "");
            }
        }

        /// <summary>Close and forget the port.</summary>
        private void ClosePort()
        {
            // The field is cleared before closing, so ExchangeOnce sees null rather than a port
            // being closed; exceptions from Close are ignored.
            var p = _port;
            _port = null;
            if (p == null) return;
            try { p.Close(); } catch { /* closing a failed port, or a reentrant close */ }
        }

        // ---------------- ILinkOps (worker thread only) ---------------

        public LinkStatus Write(byte dev, ushort addr, byte[] data, int offset, int count)
        {
            // The payload is dev, address high byte, address low byte, then data, so count is
            // limited to _maxPayload-3 (8189 when the limit is 8192). A zero-length write is
            // rejected without sending anything.
            if (count < 1 || count + 3 > _maxPayload)
                return LinkStatus.BadLen;
            var req = new byte[3 + count];
            req[0] = dev;
            req[1] = (byte)(addr >> 8);
            req[2] = (byte)addr;
            Buffer.BlockCopy(data, offset, req, 3, count);
            // The deadline covers the whole payload: count 100 gives OpTimeoutMs(103) = 100 +
            // ceil(2575/1000) = 103 ms. Exchange throws LinkLostException instead of returning
            // when the link dies.
            var st = Exchange(LinkProto.CmdWrite, req, OpTimeoutMs(count + 3), out _);
            if (st != LinkStatus.Ok)
                Log.Info(string.Format("L2 WRITE dev=0x{0:X2} addr=0x{1:X4} n={2} failed: {3}", dev, addr, count, st));
            return st;
        }

        public LinkStatus Read(byte dev, ushort addr, int n, out byte[] data)
        {
            data = null;
            // The response carries a status byte plus n data bytes, so n may be at most
            // _maxPayload-1; n goes big-endian into the last two request bytes.
            if (n < 1 || n > _maxPayload - 1) return LinkStatus.BadLen;
            var req = new byte[5];
            req[0] = dev;
            req[1] = (byte)(addr >> 8);
            req[2] = (byte)addr;
            req[3] = (byte)(n >> 8);
            req[4] = (byte)n;
            byte[] rsp;
            // The deadline is based on n+4 bytes; n = 8191 gives 100 + (204875+999)/1000 = 100 +
            // 205 = 305 ms.
            var st = Exchange(LinkProto.CmdRead, req, OpTimeoutMs(n + 4), out rsp);
            if (st == LinkStatus.Ok)
            {
                // make the expected size explicit instead of indexing blindly
                if (rsp.Length != 1 + n) st = LinkStatus.BadResponse;
                else { data = new byte[n]; Buffer.BlockCopy(rsp, 1, data, 0, n); }
            }
            if (st != LinkStatus.Ok)
                Log.Info(string.Format("L2 READ dev=0x{0:X2} addr=0x{1:X4} n={2} failed: {3}", dev, addr, n, st));
            return st;
        }

        /// <summary>Fast quiet presence check: a one-byte read at address 0,
        /// a single exchange attempt, no retry and no HELLO recovery.</summary>
        public LinkStatus Poll(byte dev)
        {
            // Uses the same request layout as Read with n = 1, with a deadline of OpTimeoutMs(5) =
            // 101 ms. A timeout only resyncs; the link is declared lost only by a port error
            // inside ExchangeOnce or Resync.
            var st = ExchangeOnce(LinkProto.CmdRead, new byte[] { dev, 0, 0, 0, 1 }, OpTimeoutMs(5), out _);
            if (st == LinkStatus.LinkTimeout) Resync();
            return st;
        }

        // ---------------- L2 capabilities (gated by HELLO caps) ---------------

        public LinkStatus DspReset()
        {
            // Without capability bit 0, the call is answered locally with UnknownCmd and nothing
            // is sent.
            if ((_caps & LinkProto.CapDspReset) == 0) return LinkStatus.UnknownCmd;
            // Uses the fixed 300 ms HELLO deadline along with Exchange's full retry and HELLO
            // recovery.
            var st = Exchange(LinkProto.CmdDspReset, new byte[0], HelloTimeoutMs, out _);
            Log.Info("L2 DSP_RESET: " + st);
            return st;
        }

        public LinkStatus SetEepromWriteProtect(bool protect, out int pinLevel)
        {
            pinLevel = -1;
            // Capability bit 1 gates this command the same way.
            if ((_caps & LinkProto.CapEepromWp) == 0) return LinkStatus.UnknownCmd;
            byte[] rsp;
            var st = Exchange(LinkProto.CmdEepromWp, new byte[] { (byte)(protect ? 1 : 0) }, HelloTimeoutMs, out rsp);
            // pinLevel stays -1 unless an Ok reply carries a second byte after the status.
            if (st == LinkStatus.Ok && rsp.Length >= 2) pinLevel = rsp[1];
            Log.Info("L2 EEPROM_WP " + (protect ? "protect" : "WRITABLE") + ": " + st + " pin=" + pinLevel);
            return st;
        }

        /// <summary>Size scaled response deadline: ~25 µs per byte on the I2C
        /// bus plus a fixed 100 ms floor.</summary>
        internal static int OpTimeoutMs(int bytesOnI2c)
        {
            // Adding 999 before dividing rounds the per-byte microseconds up to whole
            // milliseconds: 5 bytes give 125 µs, rounded up to 1 ms, so 101 ms.
            return 100 + ((bytesOnI2c * 25 + 999) / 1000);
        }

        /// <summary>One operation: exchange + status, one retry after a
        /// resync, then HELLO recovery before the link is declared lost.</summary>
        private LinkStatus Exchange(byte cmd, byte[] payload, int timeoutMs, out byte[] rsp)
        {
            LinkStatus st = LinkStatus.LinkTimeout;
            rsp = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (attempt > 0) Resync();
                st = ExchangeOnce(cmd, payload, timeoutMs, out rsp);
                // Ok, UnknownCmd and BadLen are final answers from the device and are not retried;
                // any other status, or a timeout, gets one more attempt after a Resync.
                if (st == LinkStatus.Ok || st == LinkStatus.UnknownCmd || st == LinkStatus.BadLen) return st;
            }
            // HELLO itself gets no recovery step. For other commands, an Ok status to HELLO keeps
            // the link up and the failed status is returned; no HELLO means Lost plus a
            // LinkLostException, which ends the current job.
            if (cmd != LinkProto.CmdHello)
            {
                // HELLO recovery before the link is considered lost.
                Resync();
                byte[] hello;
                if (ExchangeOnce(LinkProto.CmdHello, new byte[0], HelloTimeoutMs, out hello) != LinkStatus.Ok)
                {
                    Lost("no HELLO after " + st);
                    throw new LinkLostException("SigLink bridge stopped responding");
                }
            }
            return st;
        }

        /// <summary>Discard buffered old-seq frames and partial bytes. A failed
        /// discard means the port is gone.</summary>
        private void Resync()
        {
            // If DiscardInBuffer throws, PortFailed throws before the parser is cleared; by then
            // Lost has already closed the port.
            try { var p = _port; if (p != null) p.DiscardInBuffer(); }
            catch (Exception ex) { PortFailed(ex); }
            _parser.Clear();
        }

        /// <summary>One attempt: send one command, read until the matching
        /// response (seq, cmd, at least a status byte). Other-seq frames and
        /// noise are discarded. Timeout -> LinkTimeout.</summary>
        private LinkStatus ExchangeOnce(byte cmd, byte[] payload, int timeoutMs, out byte[] rsp)
        {
            rsp = null;
            var port = _port;
            // A null port means Lost has already closed it, so the job ends with LinkLostException
            // before any write.
            if (port == null) throw new LinkLostException("SigLink bridge not connected");
            // As a byte, the pre-increment wraps 255 to 0; the new value tags both the request and
            // the response being waited for.
            var seq = ++_seq;            // +1 regardless of the op outcome
            var req = LinkProto.Encode(seq, cmd, payload);
            int deadline, remain;
            LinkFrame frame;
            try
            {
                port.Write(req, 0, req.Length);
                // The deadline starts after the write, so time spent writing does not count
                // against timeoutMs.
                deadline = Environment.TickCount + timeoutMs;
                for (;;)
                {
                    // Frames already parsed are checked before reading more; stale responses from
                    // earlier timed-out attempts fail the seq or cmd test and are dropped.
                    while (_parser.TryTake(out frame))
                    {
                        if (frame.Seq != seq || frame.Cmd != cmd) continue; // not ours / not this op
                        if (frame.Payload.Length < 1) continue;             // a response always carries a status byte
                        rsp = frame.Payload;
                        // The first payload byte is the status, and rsp returns the whole payload
                        // with the status included, which is why Read copies from index 1.
                        return (LinkStatus)frame.Payload[0];
                    }
                    // Unchecked int subtraction keeps this correct when TickCount wraps.
                    remain = deadline - Environment.TickCount;
                    if (remain <= 0)
                        return LinkStatus.LinkTimeout;
                    // Each read waits only for the time left, so the whole exchange stays within
                    // timeoutMs.
                    port.ReadTimeout = remain;
                    int n;
                    try { n = port.Read(_rx, 0, _rx.Length); }
                    catch (TimeoutException) { return LinkStatus.LinkTimeout; }
                    _parser.Feed(_rx, 0, n);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is InvalidOperationException || ex is TimeoutException)
            {
                // PortFailed marks the link lost and throws LinkLostException in place of the
                // original error; a TimeoutException here is a write stuck past WriteTimeout.
                PortFailed(ex);
                throw;
            }
        }

        private void PortFailed(Exception e)
        {
            // Always throws, so callers never continue past it; Lost closes the port first, so
            // later exchanges see null.
            Lost("port error: " + e.GetType().Name + " " + e.Message);
            throw new LinkLostException("SigLink bridge lost: " + e.Message);
        }

    }
}
