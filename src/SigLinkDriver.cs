/*
 * Turns the framework's package writes and reads into I2C operations run on the shared transport's
 * worker. Package writes and ReadWrite batches block the caller through RunSync, with a timeout
 * that grows with the data. A single read returns an empty result at once and delivers the data
 * later through the registered async read handler. Successful writes are recorded in Capture for
 * Write Program, and a successful single-package "Program Data" write makes this driver the DSP
 * owner in TransportHub. The DSP's I2C address is resolved from ChipAddress once and then cached.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;

namespace SigLink
{
    /// <summary>
    /// The SigLink hardware driver: bridges SigmaStudio's Package read/write protocol to SigLink link frames.
    /// </summary>
    [PCprotocol(SigLinkChannel.Protocol)]
    [PartProtocol("I2C")]
    [PartNumber(SigLinkChannel.DriverPartNumber)]
    public class SigLinkDriver : BaseHWdriver, IAsyncRead
    {
        /// <summary>7-bit I2C address of a default ADAU1701 (0x34). Used only if ChipAddress is unknown.</summary>
        public const byte DefaultDev = 0x34;

        /// <summary>Set by the channel when the USB link comes up / goes down. Nulled => every op fails fast.</summary>
        private volatile ILinkTransport _transport;

        /// <summary>
        /// A multicast delegate guarded by _cbLock, because handlers are registered and dispatched
        /// from different threads.
        /// </summary>
        private AsyncReadHandler _asyncRead;
        private readonly object _cbLock = new object();

        /// <summary>7-bit I2C address of the DSP, resolved lazily from ChipAddress (-1 = unresolved).</summary>
        private int _dev = -1;

        /// <summary>What has been written through this link since the last download (for Write-Program).</summary>
        internal readonly DownloadCapture Capture = new DownloadCapture();

        /// <summary>No-arg ctor required by the framework's serialization/copy machinery.</summary>
        public SigLinkDriver() { }

        /// <summary>Called by the channel for this driver instance (null = transport gone).</summary>
        internal void Attach(ILinkTransport transport)
        {
            _transport = transport;
            Log.Info("driver: transport " + (transport == null ? "detached" : "attached"));
        }

        /// <summary>
        /// Returns true whatever the link state.
        /// </summary>
        public override bool DoCommunicationInit()
        {
            // Never fail the probe here: a dead link simply makes the operations fail.
            return true;
        }

        /// <summary>
        /// The 7-bit I2C address of the DSP, resolved lazily from ChipAddress on the first I2C operation.
        /// An 8-bit address in 0x68–0x6F is shifted down; a value in 0x34–0x37 is taken as is;
        /// anything else falls back to DefaultDev.
        /// </summary>
        private byte Dev
        {
            get
            {
                // The first resolved value is cached, so later changes to ChipAddress are not
                // seen.
                if (_dev >= 0)
                    return (byte)_dev;
                int chip = 0;
                // If ChipAddress throws, chip stays 0, which falls through to DefaultDev.
                try { chip = ChipAddress; }
                catch { /* keep the default */ }
                int dev;
                // For example, 0x68 becomes 0x34 and 0x6A becomes 0x35, while 0x36 stays 0x36 and
                // 0 gives 0x34.
                if (chip >= 0x68 && chip <= 0x6F) dev = chip >> 1;
                else if (chip >= 0x34 && chip <= 0x37) dev = chip;
                else dev = DefaultDev;
                _dev = dev;
                Log.Info(string.Format("driver: ChipAddress=0x{0:X2} -> I2C dev 0x{1:X2}", chip, dev));
                return (byte)dev;
            }
        }

        /// <summary>The resolved 7-bit I2C address of the DSP (for the channel's EEPROM / state operations).</summary>
        internal byte I2cDev { get { return Dev; } }

        private static WriteItem Item(Package p)
        {
            return new WriteItem(p.address, p.values, p.mode, p.parameterName);
        }

        /// <summary>Generous watchdog for a synchronous operation, scaled to the amount of data.</summary>
        private static int SyncTimeoutMs(System.Collections.Generic.IEnumerable<Package> packs)
        {
            // A base of 3000 ms, plus 1500 ms per package, plus one millisecond per ten value
            // bytes. For example, packages of 100 and 0 bytes give 3000 + 1510 + 1500 = 6010 ms. A
            // null package counts 1500.
            return 3000 + packs.Sum(p => 1500 + (p?.values?.Length ?? 0) / 10);
        }

        /// <summary>Run an operation on the serialized USB worker and block (bounded) for the result.</summary>
        private bool RunSync(string what, Func<ILinkOps, bool> job, int timeoutMs)
        {
            // A local copy of the volatile field, so a concurrent Attach(null) cannot change it
            // partway through.
            var t = _transport;
            if (t == null || !t.IsConnected)
            {
                Log.Info(what + ": not connected");
                return false;
            }
            var task = t.Run(job);
            try
            {
                // On timeout only the caller stops waiting; the job is not cancelled and may still
                // run on the worker.
                if (!task.Wait(timeoutMs))
                {
                    Log.Info(what + ": timed out after " + timeoutMs + " ms");
                    return false;
                }
                if (!task.Result)
                    Log.Info(what + ": failed");
                return task.Result;
            }
            catch (AggregateException ex)
            {
                // A job that throws faults the task, and Wait surfaces that as an
                // AggregateException.
                Log.Info(what + ": " + ex.InnerException?.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------ writes

        public override bool Write(Package pack)
        {
            Log.FirstSeen("Write(Package)", new[] { pack });
            if (pack == null)
                return false;
            // The address is resolved on the calling thread before the job, so the job only
            // captures a byte.
            byte dev = Dev;
            WriteItem[] items = { Item(pack) };
            bool ok = RunSync("Write(Package) '" + pack.parameterName + "'",
                              ops => Adau1701.WriteItems(ops, dev, items),
                              SyncTimeoutMs(new[] { pack }));
            if (ok)
            {
                // The write is recorded only after it succeeds, so the captured image matches what
                // reached the DSP.
                Capture.OnWrite(pack.parameterName, pack.address, pack.values, pack.mode);
                if (pack.parameterName == "Program Data")
                    TransportHub.SetDspOwner(this);
            }
            return ok;
        }

        public override bool Write(Package[] packs)
        {
            Log.FirstSeen("Write(Package[])", packs);
            // An empty or null batch counts as success without touching the device.
            if (packs == null || packs.Length == 0)
                return true;
            byte dev = Dev;
            // Null packages are skipped here. The timeout and the log line still count the whole
            // array.
            var items = packs.Where(p => p != null).Select(Item).ToList();
            bool ok = RunSync("Write(Package[]) n=" + packs.Length,
                              ops => Adau1701.WriteItems(ops, dev, items),
                              SyncTimeoutMs(packs));
            if (ok)
            {
                // Capture is updated only when the whole batch succeeded.
                foreach (var i in items)
                    Capture.OnWrite(i.Name, i.Address, i.Values, i.Mode);
            }
            return ok;
        }

        // ------------------------------------------------------------------ reads

        /// <summary>
        /// Single read. Returns an empty PackageReturn immediately; the result is reported later through
        /// DispatchRead to the handler registered via RegisterAsyncReadCallback.
        /// </summary>
        public override PackageReturn Read(Package pack)
        {
            Log.FirstSeen("Read(Package)", new[] { pack });
            var t = _transport;
            // The length of the values array is the number of bytes to read; zero is treated as a
            // failed read.
            int n = pack?.values?.Length ?? 0;
            if (t == null || !t.IsConnected || n == 0)
            {
                if (n == 0 && pack != null)
                    Log.Info("Read(Package): no length (values empty)");
                // Even a failure is dispatched as (null, null), so the registered handler still
                // hears back.
                DispatchRead(null, null);
                return new PackageReturn();
            }
            byte dev = Dev;
            uint addr = pack.address;
            // The read runs on the worker. ContinueWith on the default scheduler keeps filling and
            // dispatching off that thread.
            t.Run(ops =>
                {
                    var data = Adau1701.ReadSplit(ops, dev, addr, n);
                    Adau1701.Mask28(addr, data);          // 28-bit hardware regs come back in 32-bit slots
                    return data;
                })
             .ContinueWith(task =>
                {
                    // A faulted task and a null result are both reported as one failed dispatch.
                    if (task.Status != TaskStatus.RanToCompletion || task.Result == null)
                    {
                        Log.Info("Read(Package) '" + pack.parameterName + "' failed: " +
                                 task.Exception?.InnerException?.Message);
                        DispatchRead(null, null);
                        return;
                    }
                    PackageReturn ret;
                    try { ret = Fill(pack, task.Result); }
                    catch (Exception ex)
                    {
                        Log.Info("Read(Package): fill failed " + ex.Message);
                        DispatchRead(null, null);
                        return;
                    }
                    DispatchRead(pack, ret);
                }, TaskScheduler.Default);
            return new PackageReturn();
        }

        /// <summary>Fill a Package from the bytes read for it and return the prepared return object.</summary>
        private static PackageReturn Fill(Package pack, byte[] bytes)
        {
            // Updates the caller's package in place and also builds the return object.
            var ret = new PackageReturn { Name = pack.parameterName, ReadAddress = pack.address };
            pack.status = ComStatus.OK;
            // A fixed-point package gets the raw bytes through Values and reports one double from
            // TruncatedValue; any other package returns the raw bytes.
            if (pack is FixInt32Package fp)
            {
                fp.Values = bytes;
                ret.ReturnData = new double[] { fp.TruncatedValue };
            }
            else
            {
                pack.values = bytes;
                ret.ReturnData = bytes;
                ret.ReturnBytes = bytes;
            }
            return ret;
        }

        /// <summary>
        /// Performs the whole ordered batch of writes and reads in one job on the transport worker,
        /// then fills and reports every read package.
        /// </summary>
        public override PackageReturn ReadWrite(Package[] packs)
        {
            Log.FirstSeen("ReadWrite(Package[])", packs);
            if (packs == null || packs.Length == 0)
                return null;
            byte dev = Dev;
            // Read flags, items and lengths are copied out before the job, so the worker never
            // touches the Package objects.
            var steps = packs.Select(p => new
            {
                Read = p.read,
                Item = Item(p),
                N = p.values?.Length ?? 0
            }).ToArray();
            // Write slots stay null, which later marks them as having nothing to fill.
            var results = new byte[packs.Length][];
            if (!RunSync("ReadWrite n=" + packs.Length, ops =>
                {
                    // Stops at the first failing write or read; anything done earlier in the batch
                    // stays applied on the device.
                    for (int idx = 0; idx < steps.Length; idx++)
                    {
                        var o = steps[idx];
                        if (!o.Read)
                        {
                            if (!Adau1701.WriteItems(ops, dev, new[] { o.Item }))
                                return false;
                            continue;
                        }
                        byte[] data = Adau1701.ReadSplit(ops, dev, o.Item.Address, o.N);
                        if (data == null)
                            return false;
                        Adau1701.Mask28(o.Item.Address, data);
                        results[idx] = data;
                    }
                    return true;
                }, SyncTimeoutMs(packs)))
            {
                // Any failure is reported as a single (null, null) dispatch with no per-package
                // results.
                DispatchRead(null, null);
                return null;
            }
            // As in Write(Package[]), the batch's writes are recorded once the whole batch succeeded.
            foreach (var o in steps)
                if (!o.Read) Capture.OnWrite(o.Item.Name, o.Item.Address, o.Item.Values, o.Item.Mode);
            // Returns the fill of the last read package, or null if the batch held only writes.
            PackageReturn last = null;
            for (int i = 0; i < packs.Length; i++)
            {
                if (results[i] == null)
                    continue;
                try { last = Fill(packs[i], results[i]); }
                catch (Exception ex)
                {
                    Log.Info("ReadWrite: fill failed " + ex.Message);
                    DispatchRead(null, null);
                    return null;
                }
                if (Log.Verbose)
                    Log.Info("ReadWrite '" + packs[i].parameterName + "' -> " +
                             BitConverter.ToString(results[i]) +
                             (last.ReturnData is double[] d && d.Length > 0 ? " = " + d[0].ToString("G6") : ""));
                // Each read package gets its own dispatch. Each is queued separately to the thread
                // pool.
                DispatchRead(packs[i], last);
            }
            return last;
        }

        /// <summary>Not supported: logs the call and returns null.</summary>
        public override PackageReturn Read(Package[] packs)
        {
            Log.Info("UNSUPPORTED Read(Package[]) n=" + (packs != null ? packs.Length : 0));
            Log.FirstSeen("Read(Package[])", packs);
            return null;
        }

        // ------------------------------------------------------------------ async read plumbing

        public void RegisterAsyncReadCallback(AsyncReadHandler handler)
        {
            // Handlers accumulate, so registering the same handler twice makes it run twice for
            // each result.
            lock (_cbLock) { _asyncRead += handler; }
            Log.Info("driver: async read callback registered");
        }

        private void DispatchRead(Package pack, PackageReturn ret)
        {
            AsyncReadHandler h;
            // The delegate is read under the lock and invoked outside it, so a handler cannot
            // block registration.
            lock (_cbLock) { h = _asyncRead; }
            if (h == null)
                return;
            // Don't run the handler on the worker thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The sender is always null. A handler's exception is logged rather than lost on
                // the pool thread.
                try { h(null, new AsyncReadArgs(pack, ret)); }
                catch (Exception ex) { Log.Info("async read handler threw " + ex.GetType().Name + ": " + ex.Message); }
            });
        }
    }
}
