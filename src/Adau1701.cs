/*
 * Maps ADAU1701 word addresses to their byte widths and turns batches of register writes into link
 * requests. WriteItems walks a batch in order. It queues safeload-eligible ParamRAM writes and
 * hands them to Safeload in groups of up to five, and sends everything else through WriteSplit,
 * which cuts oversize payloads into chunks of whole register words. ReadSplit chunks reads the
 * same way, and Mask28 clears the top four bits of each ParamRAM word's first byte in readbacks.
 * All device access goes through the ILinkOps passed in, and false or null means a request did not
 * return LinkStatus.Ok.
 */
using System;
using System.Collections.Generic;

namespace SigLink
{
    /// <summary>One (address, values) write with its package mode and its register name
    /// for logs.</summary>
    struct WriteItem
    {
        public uint Address;
        public byte[] Values;
        public int Mode;       // 1 safeload, 0/3/-1 normal write
        public string Name;

        public WriteItem(uint address, byte[] values, int mode, string name = null)
        {
            Address = address;
            Values = values;
            Mode = mode;
            Name = name;
        }
    }

    /// <summary>ADAU1701 memory layout and write rules.</summary>
    internal static class Adau1701
    {
        /// <summary>
        /// Addresses are word addresses, not byte offsets: 0x0000..0x03FF is ParamRAM,
        /// 0x0400..0x07FF is program RAM, and 0x0800 and above fall outside both.
        /// </summary>
        public const uint ParamEnd = 0x0400;    // Param[] ends, Program[] starts (words)
        public const uint ProgramEnd = 0x0800;  // end of Program RAM (words)

        // Register block: five safeload data slots, five safeload address slots, then
        // the DSP core control register.
        public const ushort SafeloadData = 0x0810;      // 5 consecutive 5-byte words
        public const ushort SafeloadAddr = 0x0815;      // the following 5: target addresses
        public const ushort CoreControl = 0x081C;       // DSP core control register
        /// <summary>
        /// Also used as the byte width of a safeload data slot: LeftPad5 sizes its result with it
        /// and Safeload writes that many data bytes per slot.
        /// </summary>
        public const int SafeloadSlots = 5;
        private const byte BitCoreLoadIst = 0x20;       // bit 5 (DSP Core Control)

        /// <summary>Word size of a register, by range: Param words are 4 bytes wide,
        /// program words are 5 bytes wide. 0 = outside these memories.</summary>
        public static int WordSize(uint addr)
        {
            // Example: 0x03FF gives 4, 0x0400 gives 5, and the core control register 0x081C gives
            // 0, which WriteSplit and ReadSplit treat as a register they cannot split.
            if (addr < ParamEnd) return 4;
            if (addr < ProgramEnd) return 5;
            return 0;
        }

        /// <summary>
        /// Downloads a batch of write requests honouring the package mode:
        ///   1 (safeload) - eligible ParamRAM words are grouped five at a time into the five
        ///     safeload slots and committed together in one core control write. Anything
        ///     safeload cannot carry is written as a normal write, with a log line, after
        ///     the pending group has been committed.
        ///   0, 3 and -1 - a normal write; any other mode is logged once and written
        ///     normally.
        /// FALSE = a device write failed.
        /// </summary>
        public static bool WriteItems(ILinkOps ops, byte dev, IList<WriteItem> items)
        {
            // Holds queued safeload writes; it never passes five entries, because a full group is
            // committed as soon as the fifth is added.
            List<WriteItem> slots = new List<WriteItem>(SafeloadSlots);
            foreach (WriteItem it in items)
            {
                // Example: small ParamRAM items with modes 1, 1, 0, 1 queue the first two. The
                // mode-0 item commits them as one group of two and is then written normally. The
                // last item is queued and committed by the final return.
                if (it.Mode == 1 && CanSafeload(it))
                {
                    slots.Add(it);
                    if (slots.Count == SafeloadSlots)
                    {
                        if (!Safeload(ops, dev, slots)) return false;
                        slots.Clear();
                    }
                    continue;
                }

                // Program order: commits the slots queued so far, before this write.
                if (slots.Count > 0)
                {
                    if (!Safeload(ops, dev, slots)) return false;
                    slots.Clear();
                }

                // Reaching here with mode 1 means CanSafeload refused the item, e.g. a program RAM
                // address or more than five bytes.
                if (it.Mode == 1)
                    Log.Info(string.Format("safeload not possible for '{0}' addr=0x{1:X4} len={2}: normal write",
                        it.Name, it.Address, it.Values != null ? it.Values.Length : 0));
                else if (it.Mode != 0 && it.Mode != 3 && it.Mode != -1)
                    Log.Once("mode" + it.Mode, "unexpected Package.mode=" + it.Mode + " ('" + it.Name + "'), treated as a normal write");

                if (!WriteSplit(ops, dev, it.Address, it.Values)) return false;
            }

            // Commits a partial group left over at the end; an empty batch or nothing queued
            // returns true.
            return slots.Count == 0 || Safeload(ops, dev, slots);
        }

        /// <summary>Address in ParamRAM and 1..5 bytes.</summary>
        public static bool CanSafeload(WriteItem it)
        {
            // Length counts bytes, so two ParamRAM words sent together (8 bytes) are refused and
            // go out as a normal write.
            return it.Values != null && it.Values.Length >= 1
                && it.Values.Length <= SafeloadSlots && it.Address < ParamEnd;
        }

        /// <summary>
        /// Up to five ParamRAM words into the safeload slots (target address first, then
        /// data), then a read-modify-write of the core control register with the load bit
        /// forced high, so the other bits of the register are kept. FALSE = a device write
        /// failed.
        /// </summary>
        public static bool Safeload(ILinkOps ops, byte dev, IList<WriteItem> group)
        {
            // Throws rather than returning false; WriteItems only ever passes groups of one to
            // five.
            if (group.Count < 1 || group.Count > SafeloadSlots)
                throw new ArgumentException("safeload group size " + group.Count);

            for (int i = 0; i < group.Count; i++)
            {
                // Slot i pairs address register SafeloadAddr+i with data register SafeloadData+i;
                // the target address goes out as two bytes, high byte first, so only its low 16
                // bits are used.
                uint a = group[i].Address;
                if (ops.Write(dev, (ushort)(SafeloadAddr + i), new byte[] { (byte)(a >> 8), (byte)a }, 0, 2) != LinkStatus.Ok) return false;
                byte[] data = LeftPad5(group[i].Values);
                if (ops.Write(dev, (ushort)(SafeloadData + i), data, 0, SafeloadSlots) != LinkStatus.Ok) return false;
            }

            byte[] ctl;
            // The load bit is written only after every slot is filled, so the whole group is
            // committed by one write; if this read fails, false is returned and the load bit is
            // never set.
            if (ops.Read(dev, CoreControl, 2, out ctl) != LinkStatus.Ok) return false;
            return ops.Write(dev, CoreControl, new byte[] { ctl[0], (byte)(ctl[1] | BitCoreLoadIst) }, 0, 2) == LinkStatus.Ok;
        }

        /// <summary>Pads a 1..5-byte safeload value with leading zeros to the five bytes of
        /// the slot (highest byte first).</summary>
        public static byte[] LeftPad5(byte[] v)
        {
            byte[] data = new byte[SafeloadSlots];
            // Example: {0x12, 0x34} becomes {0, 0, 0, 0x12, 0x34}. A value longer than five bytes
            // makes the destination offset negative and BlockCopy throws, so callers keep to 1..5
            // bytes.
            Buffer.BlockCopy(v, 0, data, SafeloadSlots - v.Length, v.Length);
            return data;
        }

        /// <summary>
        /// Writes in one request when the data fits the payload, otherwise in chunks of
        /// whole register words, each at its own register address.
        /// </summary>
        public static bool WriteSplit(ILinkOps ops, byte dev, uint addr, byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                Log.Info(string.Format("empty write at 0x{0:X4} skipped", addr));
                return true;
            }
            // Up to MaxPayload-3 data bytes fit in one request; larger data needs a known word
            // width so that no chunk ends in the middle of a word.
            int maxBytes = ops.MaxPayload - 3;
            if (data.Length <= maxBytes)
                return ops.Write(dev, (ushort)addr, data, 0, data.Length) == LinkStatus.Ok;
            int word = WordSize(addr);
            if (word == 0)
            {
                // Unknown word mapping: writing chunks smaller than a word would corrupt the
                // register, so nothing is written.
                Log.Info(string.Format("register write at 0x{0:X4} len={1} exceeds MAX_PAYLOAD", addr, data.Length));
                return false;
            }
            // Largest multiple of the word width that fits. Example: if MaxPayload were 35,
            // maxBytes is 32, and for 5-byte program words unit is 30 bytes (6 words), so the second chunk
            // carries bytes 30..59 to addr+6.
            int unit = (maxBytes / word) * word;
            for (int off = 0; off < data.Length; off += unit)
            {
                int n = Math.Min(unit, data.Length - off);
                // off is always a multiple of unit, and so of word, which makes off / word the
                // exact word offset of the chunk.
                if (ops.Write(dev, (ushort)(addr + off / word), data, off, n) != LinkStatus.Ok)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// One request when n fits, otherwise chunks of whole register words of at most
        /// MaxPayload-1 bytes; null on a device error or an unmappable register.
        /// </summary>
        public static byte[] ReadSplit(ILinkOps ops, byte dev, uint addr, int n)
        {
            // n counts bytes; zero or a negative count returns null without touching the link.
            if (n < 1) return null;
            // Reads keep MaxPayload-1 bytes per request against MaxPayload-3 for writes, so read
            // chunks can be larger than write chunks for the same MaxPayload.
            int maxBytes = ops.MaxPayload - 1;
            if (n <= maxBytes)
            {
                byte[] one;
                return ops.Read(dev, (ushort)addr, n, out one) == LinkStatus.Ok ? one : null;
            }
            int word = WordSize(addr);
            // Addresses from 0x0800 up can only be read in one request; a larger n there gives
            // null.
            if (word == 0) return null;
            int unit = (maxBytes / word) * word;
            byte[] res = new byte[n];
            for (int off = 0; off < n; )
            {
                int m = Math.Min(unit, n - off);
                byte[] part;
                // Example: with maxBytes 64 over ParamRAM, unit is 64 bytes, so a 100-byte read
                // takes 64 bytes at addr and then 36 bytes at addr+16.
                if (ops.Read(dev, (ushort)(addr + off / word), m, out part) != LinkStatus.Ok) return null;
                Buffer.BlockCopy(part, 0, res, off, m);
                off += unit;
            }
            return res;
        }

        /// <summary>ParamRAM readbacks keep only the low nibble of each word's first byte
        /// (28-bit parameters).</summary>
        public static void Mask28(uint addr, byte[] bytes)
        {
            // Only reads that start below ParamEnd are masked; program RAM reads, register reads
            // and null pass through unchanged.
            if (bytes == null || addr >= ParamEnd) return;
            if (bytes.Length % 4 != 0)
            {
                Log.Info(string.Format("Mask28: param read at 0x{0:X4} len={1} not a multiple of 4, not masked", addr, bytes.Length));
                return;
            }
            // Stops at the ParamRAM boundary. Example: a 12-byte read at 0x03FE masks the words at
            // 0x03FE and 0x03FF but leaves the third word, at 0x0400, untouched; a first byte of
            // 0xF1 becomes 0x01.
            for (int i = 0; i < bytes.Length / 4 && addr + i < ParamEnd; i++)
                bytes[4 * i] &= 0x0F;
        }
    }
}
