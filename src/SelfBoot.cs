/*
 * Builds and parses a self-boot script, a byte stream of messages that each start with a type
 * byte. Build lays out the captured core register, parameter, program and hardware configuration
 * data as write messages in a fixed order, with NOP padding and a closing end message. It trims
 * the parameter and program blocks to their used length through TrimParam and TrimProgram. Parse
 * reads the write messages of such a stream back into (address, data) pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SigLink
{
    /// <summary>
    /// In-memory self-boot script: a sequence of write, NOP and end messages.
    /// </summary>
    internal static class SelfBoot
    {
        public const byte MsgWrite = 1;
        public const byte MsgNop = 3;
        public const byte MsgEnd = 6;

        /// <summary>NOP messages after the first core-register write.</summary>
        private const int NopsAfterFirstCore = 18;

        /// <summary>Program segments are padded to whole 64-word program RAM
        /// blocks.</summary>
        private const int ProgramRoundWords = 64;

        /// <summary>Builds the script bytes:
        ///   Core register write (bit 6 of the second byte set)
        ///   NOP messages
        ///   32 zero bytes at 0x0800
        ///   Param (trailing zeros removed)
        ///   Program segment (trailing filler removed)
        ///   HWConFiguration fields, one write each from the core register on
        ///   end core register write, end message
        /// </summary>
        public static byte[] Build(byte[] coreFirst, byte[] program, byte[] param, byte[] hwConfig, byte[] coreLast)
        {
            MemoryStream o = new MemoryStream();
            // The first core register write ORs 0x40 into the second byte; coreFirst must hold at
            // least two bytes.
            Write(o, Adau1701.CoreControl, new byte[] { coreFirst[0], (byte)(coreFirst[1] | 0x40) });
            for (int i = 0; i < NopsAfterFirstCore; i++) o.WriteByte(MsgNop);
            Write(o, 0x0800, new byte[32]);
            int paramLength = TrimParam(param);
            // An all-zero parameter block produces no write message, while the program write is
            // always present, since TrimProgram keeps at least one block.
            if (paramLength > 0) Write(o, 0, Slice(param, paramLength));
            Write(o, 0x0400, Slice(program, TrimProgram(program)));
            int pos = 0;
            ushort addr = Adau1701.CoreControl;
            foreach (int w in HwConfigWidths)
            {
                if (pos + w > hwConfig.Length) break;
                // The core register field takes the last core register value.
                byte[] data = addr == Adau1701.CoreControl ? (byte[])coreLast.Clone() : Slice(hwConfig, pos, w);
                Write(o, addr, data);
                pos += w;
                addr += 1;
            }
            // The core register is written once more after all fields, as the last write before
            // the end message.
            Write(o, Adau1701.CoreControl, coreLast);
            o.WriteByte(MsgEnd);
            return o.ToArray();
        }

        /// <summary>Byte count up to and including the last 4-byte word that is not all
        /// zero; 0 when every word is zero.</summary>
        public static int TrimParam(byte[] param)
        {
            // Scans words from the end and ignores a trailing partial word. Example: 4096 bytes
            // whose last non-zero word is word 9 give 40.
            for (int words = param.Length / 4; words > 0; words--)
            {
                for (int i = 0; i < 4; i++)
                    if (param[(words - 1) * 4 + i] != 0) return words * 4;
            }
            return 0;
        }

        /// <summary>Byte count up to the last 5-byte instruction that is not filler
        /// (four zero bytes followed by 0 or 1), rounded up to whole 64-word blocks, at
        /// least one block and at most the whole program.</summary>
        public static int TrimProgram(byte[] program)
        {
            int words = program.Length / 5, last = -1;
            for (int i = 0; i < words; i++)
            {
                bool filler = program[i * 5] == 0 && program[i * 5 + 1] == 0 && program[i * 5 + 2] == 0 && program[i * 5 + 3] == 0
                    && (program[i * 5 + 4] == 1 || program[i * 5 + 4] == 0);
                if (!filler) last = i;
            }
            // Rounds up to whole 64-word blocks: a last non-filler word at index 70 gives 2
            // blocks, 128 words, 640 bytes. All filler (last = -1) still keeps one block of 64
            // words, and the result is capped at the words present.
            int keep = Math.Max(1, (last + 1 + ProgramRoundWords - 1) / ProgramRoundWords) * ProgramRoundWords;
            return Math.Min(words, keep) * 5;
        }

        private static void Write(Stream s, ushort addr, byte[] data)
        {
            // len counts the 0x00 byte, the two address bytes and the data, e.g. 5 for a 2-byte
            // core register write, which takes 8 bytes in all with the type and length bytes.
            int len = 3 + data.Length;
            s.WriteByte(MsgWrite);
            s.WriteByte((byte)(len >> 8));
            s.WriteByte((byte)len);
            s.WriteByte(0x00);          // header byte 3
            s.WriteByte((byte)(addr >> 8));
            s.WriteByte((byte)addr);
            s.Write(data, 0, data.Length);
        }

        private static byte[] Slice(byte[] a, int n) { return Slice(a, 0, n); }

        private static byte[] Slice(byte[] a, int off, int n)
        {
            byte[] r = new byte[n];
            Buffer.BlockCopy(a, off, r, 0, n);
            return r;
        }

        /// <summary>Parses the serialized script into its (address, data) writes, skipping
        /// NOPs and stopping at the first other message.</summary>
        public static List<KeyValuePair<ushort, byte[]>> Parse(byte[] img)
        {
            List<KeyValuePair<ushort, byte[]>> writes = new List<KeyValuePair<ushort, byte[]>>();
            int pos = 0;
            while (pos < img.Length)
            {
                byte t = img[pos];
                if (t == MsgNop) { pos++; continue; }
                // Any message other than write or NOP, such as the end message, stops parsing, and
                // no byte after it is read.
                if (t != MsgWrite) break;
                // Reads the same layout Write produces: the data is the len - 3 bytes after the
                // address, and pos + 3 + len steps past the type and length bytes plus the len
                // bytes they announce.
                int len = (img[pos + 1] << 8) | img[pos + 2];
                ushort addr = (ushort)((img[pos + 4] << 8) | img[pos + 5]);
                writes.Add(new KeyValuePair<ushort, byte[]>(addr, Slice(img, pos + 6, len - 3)));
                pos += 3 + len;
            }
            return writes;
        }

        /// <summary>Field widths of the HWConFiguration, each written separately starting
        /// at the core register 0x081C.</summary>
        public static readonly int[] HwConfigWidths = { 2, 1, 2, 1, 3, 3, 2, 2, 2, 2, 2, 2 };
    }
}
