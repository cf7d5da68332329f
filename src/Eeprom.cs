/*
 * Backs up, restores and verifies a 24Cxx-type EEPROM at bus address 0x50 through an
 * ILinkTransport, whose Run is given a delegate over ILinkOps and awaited for its result.
 * ReadAsync underlies all three operations. BackupAsync reads the whole 64 kB address space and
 * trims it to the chip's apparent size with DetectSize. RestoreAsync reads the current content,
 * uses DirtyPages to pick the 32-byte pages that differ, writes only those through WritePage with
 * write protect lifted, then reads everything back to verify. LoadImage supplies the image from a
 * file, and failures surface as InvalidOperationException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SigLink
{
    /// <summary>24Cxx EEPROM on the serial bus at 0x50: 32-byte pages, read in 4 kB
    /// requests, a bounded poll for the write cycle.</summary>
    internal static class Eeprom
    {
        public const byte Dev = 0x50;
        public const int AddressSpace = 0x10000;   // full 16-bit 24Cxx address space
        public const int PageSize = 32;
        private const int ReadChunk = 4096;        // READBUFFER_SIZE of the firmware
        private const int WriteCycleMaxMs = 100;   // poll budget

        /// <summary>The logical size of a read-back image: the smallest power of two from
        /// 4 kB up whose content repeats over the whole image (mirroring detection), or the
        /// whole image when none does.</summary>
        public static int DetectSize(byte[] all)
        {
            // Mirroring: when the chip is smaller than the address space, the read repeats its
            // content. Example: an 8 kB chip whose two 4 kB halves differ fails at n = 4096 and
            // matches at n = 8192, which is returned. Content that repeats every 4 kB, such as a
            // uniformly filled chip, yields 4096. n never reaches all.Length, so the loop tests
            // 4096..32768 on a 64 kB read.
            for (int n = ReadChunk; n < all.Length; n *= 2)
            {
                bool mirrored = true;
                for (int i = n; i < all.Length && mirrored; i++)
                    mirrored = all[i] == all[i % n];
                if (mirrored) return n;
            }
            return all.Length;
        }

        /// <summary>Page bases (multiples of PageSize) whose bytes differ between current
        /// and image; a short current counts as differing.</summary>
        public static List<int> DirtyPages(byte[] current, byte[] image)
        {
            List<int> dirty = new List<int>();
            // Example: a 70-byte image gives page bases 0, 32 and 64, the last page covering only
            // 6 bytes; with current null all three are listed.
            for (int off = 0; off < image.Length; off += PageSize)
            {
                int n = Math.Min(PageSize, image.Length - off);
                for (int i = 0; i < n; i++)
                {
                    if (current == null || off + i >= current.Length || current[off + i] != image[off + i])
                    {
                        dirty.Add(off);
                        break;
                    }
                }
            }
            return dirty;
        }

        /// <summary>Reads the image to program: a ".hex" file holds "0xNN" byte values,
        /// anything else is raw binary.</summary>
        public static byte[] LoadImage(string path)
        {
            if (!path.EndsWith(".hex", StringComparison.OrdinalIgnoreCase))
                return System.IO.File.ReadAllBytes(path);
            List<byte> bytes = new List<byte>();
            // Only tokens with exactly two hex digits followed by a word boundary count, so
            // "0x1F," yields 0x1F while "0x123" yields nothing; all other text is ignored.
            foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(path), @"0x([0-9A-Fa-f]{2})\b"))
                bytes.Add(Convert.ToByte(m.Groups[1].Value, 16));
            return bytes.ToArray();
        }

        /// <summary>Reads length bytes in requests of at most 4 kB each. Progress is
        /// reported as the given text followed by the percentage done.</summary>
        public static async Task<byte[]> ReadAsync(ILinkTransport t, int length, IProgress<string> progress, string what)
        {
            byte[] buf = new byte[length];
            int off = 0;
            while (off < length)
            {
                // The lambda captures these per-iteration copies, so it sees this chunk's offset
                // and size.
                int o = off;
                int n = Math.Min(ReadChunk, length - off);
                byte[] data = await t.Run(ops =>
                {
                    byte[] d;
                    // Callers pass at most 0x10000 bytes, so every offset here fits the 16-bit
                    // address.
                    return ops.Read(Dev, (ushort)o, n, out d) == LinkStatus.Ok ? d : null;
                }).ConfigureAwait(false);
                if (data == null)
                    throw new InvalidOperationException("EEPROM read failed at 0x" + o.ToString("X4") + " (no EEPROM at 0x50?)");
                Buffer.BlockCopy(data, 0, buf, o, n);
                // Example: a 65536-byte read reports 6% after the first 4 kB request
                // (4096*100/65536, integer division) and 100% after the sixteenth.
                if (progress != null) progress.Report(what + " " + ((o + n) * 100 / length) + "%");
                off += ReadChunk;
            }
            return buf;
        }

        /// <summary>Reads the full address space, then trims it to its logical
        /// size.</summary>
        public static async Task<byte[]> BackupAsync(ILinkTransport t, IProgress<string> progress)
        {
            // The full 64 kB is read even from a smaller chip, so that DetectSize can see the
            // mirroring.
            byte[] all = await ReadAsync(t, AddressSpace, progress, "Backup").ConfigureAwait(false);
            int size = DetectSize(all);
            byte[] img = new byte[size];
            Buffer.BlockCopy(all, 0, img, 0, size);
            Log.Info("eeprom: backup " + size + " bytes");
            return img;
        }

        /// <summary>
        /// Restore: reads the current content, then every dirty page is written with write
        /// protect disabled around the loop and polled until the write cycle is done (up
        /// to 100 ms), then the image is read back and verified byte for byte. A failed
        /// page write is retried once; if it still fails the message says that rerunning
        /// finishes the job (only the pages that still differ are rewritten). Returns the
        /// number of pages written.
        /// </summary>
        public static async Task<int> RestoreAsync(ILinkTransport t, byte[] image, IProgress<string> progress)
        {
            // The image must fit the 16-bit address space; a null or empty image is refused before
            // any device access.
            if (image == null || image.Length == 0 || image.Length > AddressSpace)
                throw new ArgumentException("image must be 1.." + AddressSpace + " bytes");

            byte[] cur = await ReadAsync(t, image.Length, progress, "Restore: reading").ConfigureAwait(false);
            // Only differing pages are written, so rerunning after a partial failure picks up
            // where it stopped, and an identical image writes nothing but is still verified.
            List<int> pages = DirtyPages(cur, image);
            Log.Info("eeprom: restore " + image.Length + " bytes, " + pages.Count + " page(s) differ");
            if (pages.Count > 0)
            {
                // Write protect is lifted once for the whole loop, and only when at least one page
                // differs.
                LinkStatus wp = await t.Run(ops => { int pinLevel; return ops.SetEepromWriteProtect(false, out pinLevel); }).ConfigureAwait(false);
                if (wp != LinkStatus.Ok)
                    throw new InvalidOperationException("cannot disable EEPROM write protect (" + wp + "); firmware ≥ 1.2 with a WP GPIO is required");
                try
                {
                    for (int i = 0; i < pages.Count; i++)
                    {
                        int off = pages[i];
                        // When the image length is not a multiple of 32, the last page is written
                        // short, e.g. 6 bytes at 0x0040 for a 70-byte image.
                        int n = Math.Min(PageSize, image.Length - off);
                        string err = await t.Run(ops => WritePage(ops, off, image, n)).ConfigureAwait(false);
                        if (err != null)
                        {
                            Log.Info("eeprom: " + err + ", retrying the page");
                            // One retry of the same page; a second failure ends the restore,
                            // leaving the earlier pages already written.
                            err = await t.Run(ops => WritePage(ops, off, image, n)).ConfigureAwait(false);
                        }
                        if (err != null)
                            throw new InvalidOperationException(err + ".\nThe EEPROM is only partly written: run the same operation again (only the pages that still differ are rewritten).");
                        if (progress != null) progress.Report("Restore: writing " + ((i + 1) * 100 / pages.Count) + "%");
                    }
                }
                finally
                {
                    // Always re-enable write protect, even after a failure.
                    try { await t.Run(ops => { int pinLevel; return ops.SetEepromWriteProtect(true, out pinLevel); }).ConfigureAwait(false); }
                    catch (Exception ex) { Log.Info("eeprom: re-protect failed " + ex.Message); }
                }
            }

            // Verification reads back every image byte, not just the written pages, so any address
            // that does not hold the image, e.g. on a chip smaller than the image, is reported
            // here.
            byte[] back = await ReadAsync(t, image.Length, progress, "Restore: verifying").ConfigureAwait(false);
            for (int i = 0; i < image.Length; i++)
            {
                if (back[i] != image[i])
                    throw new InvalidOperationException(string.Format(
                        "verify failed at 0x{0:X4} (wrote {1:X2}, read {2:X2}). Is the EEPROM smaller than the image, or WP not wired?",
                        i, image[i], back[i]));
            }
            Log.Info("eeprom: restore verified");
            return pages.Count;
        }

        /// <summary>One page write plus a bounded poll until the write cycle is done.
        /// Returns an error message, or null on success.</summary>
        private static string WritePage(ILinkOps ops, int off, byte[] image, int n)
        {
            // Writes image bytes off..off+n-1 to the same EEPROM addresses, so image offsets and
            // EEPROM addresses coincide.
            LinkStatus w = ops.Write(Dev, (ushort)off, image, off, n);
            if (w != LinkStatus.Ok)
                return "EEPROM write failed at 0x" + off.ToString("X4") + ": " + w;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls until the device answers Ok and gives up once more than 100 ms have passed.
            // Elapsed time is checked only after a failed poll, so an Ok on the first poll returns
            // at once.
            while (ops.Poll(Dev) != LinkStatus.Ok)
                if (sw.ElapsedMilliseconds > WriteCycleMaxMs)
                    return "EEPROM write cycle did not finish at 0x" + off.ToString("X4");
            return null;
        }
    }
}
