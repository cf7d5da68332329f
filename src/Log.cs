/*
 * Writes timestamped diagnostic lines to a file under the user's local application data folder,
 * and records DSP downloads for building a boot image. Log.Info appends one line under a lock and
 * ignores any file error. Once and FirstSeen build on Info and share one set of keys, so a
 * repeated message or call pattern is logged the first time only unless Verbose is set.
 * DownloadCapture receives named register writes through OnWrite and keeps copies of the core
 * register, program, parameter and hardware configuration blocks. BuildImage passes them to
 * SelfBoot.Build once the required parts are present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Analog.BaseLib.IC;

namespace SigLink
{
    /// <summary>File logging to %LocalAppData%\SigLink\log.txt.</summary>
    internal static class Log
    {
        /// <summary>Logs every call in FirstSeen, not only the first of each kind.</summary>
        public static bool Verbose = false;

        /// <summary>File logging, on by default.</summary>
        public static bool ToFile = true;

        /// <summary>
        /// One lock guards both the Seen set and the file append, so lines written through Info
        /// never mix within a line.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SigLink", "log.txt");

        public static void Info(string msg)
        {
            // The timestamp is taken when Info is called, before any wait on the lock; with ToFile
            // off nothing further happens.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg;
            if (!ToFile) return;
            lock (Lock)
            {
                try
                {
                    // The folder is created on every call, so logging resumes if it is removed;
                    // any failure here is ignored and the line is lost.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch {}
            }
        }

        public static void Once(string key, string msg)
        {
            bool first;
            // The "once|" prefix marks these keys within the set shared with FirstSeen.
            lock (Lock) first = Seen.Add("once|" + key);
            if (first) Info(msg);
        }

        /// <summary>Logs a method call the first time it is seen (method name +
        /// parameterName + package type + package count), so a steady stream of calls
        /// does not flood the file. Verbose mode logs every call.</summary>
        public static void FirstSeen(string method, params Package[] packs)
        {
            // A null array cannot form a key, so it is logged on every call.
            if (packs == null) { Info(method + " packs=null"); return; }
            Package p = packs.Length > 0 ? packs[0] : null;
            // The key uses only the first package's name and type plus the count, so calls that
            // differ only in later packages, addresses or data count as already seen. Example: a
            // call with one package named "Gain" logs once, and the same call with two packages
            // logs again.
            string key = method + "|" + (p != null ? p.parameterName : null) + "|" + (p != null ? p.GetType().Name : null)
                + "|" + packs.Length;
            bool first;
            lock (Lock) first = Seen.Add(key);
            if (!first && !Verbose) return;
            StringBuilder sb = new StringBuilder();
            sb.Append(method).Append(" n=").Append(packs.Length);
            for (int i = 0; i < packs.Length; i++)
                sb.Append(Environment.NewLine).Append("    [").Append(i).Append("] ").Append(Describe(packs[i]));
            Info(sb.ToString());
        }

        /// <summary>The properties of a Package plus up to the first 16 data bytes in
        /// hex.</summary>
        public static string Describe(Package p)
        {
            if (p == null) return "null";
            byte[] v = p.values;
            int n = v != null ? v.Length : 0;
            StringBuilder data = new StringBuilder();
            // At most 16 bytes are shown in hex; longer values end in "...", while len still gives
            // the full count.
            for (int k = 0; k < Math.Min(n, 16); k++)
                data.Append(v[k].ToString("X2")).Append(' ');
            if (n > 16) data.Append("...");
            return string.Format("{0} name='{1}' addr=0x{2:X4} len={3} read={4} mode={5} rw={6} dev={7} sender={8} data={9}",
                p.GetType().Name, p.parameterName, p.address, n, p.read, p.mode, p.readwrite,
                p.deviceAddress, p.sender != null ? p.sender.GetType().Name : null,
                data.ToString().TrimEnd());
        }
    }

    /// <summary>Capture of a DSP download for SelfBoot.Build: the core register writes,
    /// the "Program Data", the "Param" and the "HWConFiguration" writes.</summary>
    internal sealed class DownloadCapture
    {
        private readonly object _lock = new object();
        private byte[] _coreFirst, _program, _param, _hwConfig, _coreLast;
        /// <summary>Set by a HWConFiguration write: the next core register write is stored
        /// as the last one instead of refilling _coreFirst.</summary>
        private bool _afterHw;

        /// <summary>Stores the writes the boot image needs; writes into ParamRAM after the
        /// "Param" block update the captured parameters.</summary>
        public void OnWrite(string name, uint address, byte[] values, int mode)
        {
            if (values == null || values.Length == 0) return;
            name = name ?? "";
            // Every block below keeps its own copy of the values, never a shared
            // reference to the caller's buffer.
            lock (_lock)
            {
                // Checked first because the HWConFiguration write shares address 0x081C, and only
                // a 2-byte value there with a name ending in CoreRegister counts. Until a
                // HWConFiguration write arrives, each such value replaces _coreFirst; right after
                // one, exactly the next value is kept as _coreLast.
                if (name.EndsWith("CoreRegister") && address == Adau1701.CoreControl && values.Length == 2)
                {
                    if (_afterHw) { _coreLast = (byte[])values.Clone(); _afterHw = false; }
                    else _coreFirst = (byte[])values.Clone();
                    return;
                }
                if (name == "Program Data" && address == Adau1701.ParamEnd)
                {
                    _program = (byte[])values.Clone();
                    // _coreFirst is not cleared here, so a core register value seen before the
                    // program stays in use.
                    _param = null; _hwConfig = null; _coreLast = null; _afterHw = false;   // a new sequence restarts everything
                    return;
                }
                if (name == "Param" && address == 0x0000)
                {
                    // Always 4096 bytes, 4 per word for addresses 0x0000..0x03FF; a shorter Param
                    // block is zero-padded and a longer one is cut.
                    _param = new byte[4096];
                    Buffer.BlockCopy(values, 0, _param, 0, Math.Min(values.Length, _param.Length));
                    return;
                }
                if (name.EndsWith("HWConFiguration") && address == Adau1701.CoreControl)
                {
                    _hwConfig = (byte[])values.Clone();
                    _afterHw = true;
                    return;
                }
                // ParamRAM writes that arrive before the Param block are dropped, since there is
                // nothing to patch yet.
                if (_param != null && address < Adau1701.ParamEnd)
                {
                    if (mode == 1)
                    {
                        // Safeload write into ParamRAM: the last up to 4 bytes fill the
                        // low end of the 4-byte word, the rest of the word is zeroed.
                        byte[] full = new byte[4];
                        int width = Math.Min(4, values.Length);
                        // Example: a 5-byte safeload value {0x00, 0x01, 0x02, 0x03, 0x04} at
                        // address 0x0010 stores {0x01, 0x02, 0x03, 0x04} at bytes 64..67.
                        Buffer.BlockCopy(values, values.Length - width, full, 4 - width, width);
                        Buffer.BlockCopy(full, 0, _param, (int)address * 4, 4);
                    }
                    else
                    {
                        int off = (int)address * 4;
                        // Copied from the word's byte offset and clipped at the end of the
                        // 4096-byte buffer, so a long write near 0x03FF cannot run past it.
                        Buffer.BlockCopy(values, 0, _param, off, Math.Min(values.Length, _param.Length - off));
                    }
                }
            }
        }

        /// <summary>
        /// _coreLast is not required; BuildImage substitutes a value derived from the hw config.
        /// </summary>
        public bool IsComplete { get { lock (_lock) return _program != null && _param != null && _hwConfig != null && _coreFirst != null; } }

        /// <summary>Program segment trimmed by SelfBoot.TrimProgram; null until a program
        /// has been captured.</summary>
        public byte[] ProgramForCheck()
        {
            lock (_lock)
            {
                if (_program == null) return null;
                // Same trimmed length that SelfBoot.Build writes into the image.
                byte[] r = new byte[SelfBoot.TrimProgram(_program)];
                Buffer.BlockCopy(_program, 0, r, 0, r.Length);
                return r;
            }
        }

        /// <summary>The boot image, or null before program, param, hw config and the first
        /// core register value have arrived. Without a captured last core register value,
        /// the hw config's first two bytes with bit 2 set are used.</summary>
        public byte[] BuildImage()
        {
            lock (_lock)
            {
                // IsComplete takes _lock again; C# locks are reentrant, so this nested acquire on
                // the same thread does not block.
                if (!IsComplete) return null;
                // Example: a hw config that starts {0x00, 0x18} gives {0x00, 0x1C} as the last
                // core register value.
                byte[] last = _coreLast ?? new byte[] { _hwConfig[0], (byte)(_hwConfig[1] | 4) };
                return SelfBoot.Build(_coreFirst, _program, _param, _hwConfig, last);
            }
        }
    }
}
