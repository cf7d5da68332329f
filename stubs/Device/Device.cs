/*
 * Stand-in for the SigLink USB bridge and the chips behind it: an ADAU1701 DSP at I2C address 0x34
 * and a 24C256 self-boot EEPROM (32 KiB, 64-byte pages, write-protected at start) at 0x50. It reads
 * the product's frames on stdin and answers on stdout; socat links it to /dev/ttyACM0.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SigLink
{
    internal static class Device
    {
        private const byte DspDev = 0x34, EepromDev = 0x50;
        private const ushort SafeloadData = 0x0810, SafeloadAddr = 0x0815, CoreControl = 0x081C;
        private static readonly int[] HwConfigWidths = { 2, 1, 2, 1, 3, 3, 2, 2, 2, 2, 2, 2 };

        /// <summary>DSP memory, one entry per word address; unwritten words read as zeros.</summary>
        private static readonly Dictionary<int, byte[]> Dsp = new Dictionary<int, byte[]>();
        private static readonly bool[] SafeloadPending = new bool[5];
        private static readonly byte[] Eeprom = new byte[32768];
        private static bool _writeProtect = true;

        private static int Width(int addr)
        {
            if (addr < 0x0400) return 4;
            if (addr < 0x0800) return 5;
            if (addr < 0x0808) return 4;
            if (addr < 0x0810) return 2;
            if (addr < SafeloadAddr) return 5;
            if (addr < CoreControl) return 2;
            if (addr < CoreControl + HwConfigWidths.Length) return HwConfigWidths[addr - CoreControl];
            return 2;
        }

        private static void Main()
        {
            for (int i = 0; i < Eeprom.Length; i++) Eeprom[i] = 0xFF;
            Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
            var parser = new FrameParser();
            var buf = new byte[16384];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                parser.Feed(buf, 0, n);
                LinkFrame f;
                while (parser.TryTake(out f))
                {
                    byte[] reply = LinkProto.Encode(f.Seq, f.Cmd, Answer(f.Cmd, f.Payload));
                    output.Write(reply, 0, reply.Length);
                    output.Flush();
                }
            }
        }

        private static byte[] Answer(byte cmd, byte[] p)
        {
            switch (cmd)
            {
                case LinkProto.CmdHello:
                    return new byte[] { 0, (byte)'S', (byte)'G', (byte)'L', (byte)'K', LinkProto.ProtoVersion, 1, 2,
                        LinkProto.MaxPayload >> 8, LinkProto.MaxPayload & 0xFF, 0, LinkProto.CapDspReset | LinkProto.CapEepromWp };
                case LinkProto.CmdWrite:
                    if (p.Length < 4) return Status(LinkStatus.BadLen);
                    return Status(I2cWrite(p[0], p[1] << 8 | p[2], p, 3, p.Length - 3));
                case LinkProto.CmdRead:
                    int count = p.Length == 5 ? p[3] << 8 | p[4] : 0;
                    if (count < 1 || count > LinkProto.MaxPayload - 1) return Status(LinkStatus.BadLen);
                    var r = new byte[1 + count];
                    return I2cRead(p[0], p[1] << 8 | p[2], r, count) ? r : Status(LinkStatus.I2cNack);
                case LinkProto.CmdDspReset:
                    if (p.Length != 0) return Status(LinkStatus.BadLen);
                    Dsp.Clear();
                    SelfBoot();
                    return Status(LinkStatus.Ok);
                case LinkProto.CmdEepromWp:
                    if (p.Length != 1) return Status(LinkStatus.BadLen);
                    _writeProtect = p[0] != 0;
                    return new byte[] { 0, (byte)(_writeProtect ? 1 : 0) };
                default:
                    return Status(LinkStatus.UnknownCmd);
            }
        }

        private static byte[] Status(LinkStatus st) { return new[] { (byte)st }; }

        private static LinkStatus I2cWrite(byte dev, int addr, byte[] data, int off, int count)
        {
            if (dev == EepromDev)
            {
                if (_writeProtect) return LinkStatus.Ok;       // the chip acknowledges and ignores the data
                addr &= Eeprom.Length - 1;
                for (int i = 0; i < count; i++)
                    Eeprom[(addr & ~63) | ((addr + i) & 63)] = data[off + i];
                return LinkStatus.Ok;
            }
            if (dev != DspDev) return LinkStatus.I2cNack;
            for (int end = off + count; off < end; addr++)
            {
                var word = new byte[Width(addr)];
                int n = Math.Min(word.Length, end - off);
                Buffer.BlockCopy(data, off, word, 0, n);
                off += n;
                Dsp[addr] = word;
                if (addr >= SafeloadAddr && addr < SafeloadAddr + 5) SafeloadPending[addr - SafeloadAddr] = true;
                // The stub copies the safeload slots into parameter memory as soon as the
                // core-control write sets 0x20, whereas the ADAU1701 makes that transfer at the
                // start of its next audio frame.
                if (addr == CoreControl && (word[1] & 0x20) != 0) CommitSafeload();
            }
            return LinkStatus.Ok;
        }

        /// <summary>Each loaded slot's five data bytes go to its target parameter, whose low four they fill.</summary>
        private static void CommitSafeload()
        {
            for (int i = 0; i < 5; i++)
            {
                if (!SafeloadPending[i]) continue;
                SafeloadPending[i] = false;
                byte[] a = Word(SafeloadAddr + i), d = Word(SafeloadData + i);
                Dsp[(a[0] << 8 | a[1]) & 0x3FF] = new[] { d[1], d[2], d[3], d[4] };
            }
        }

        private static byte[] Word(int addr)
        {
            byte[] w;
            return Dsp.TryGetValue(addr, out w) ? w : new byte[Width(addr)];
        }

        /// <summary>Fills r[1..count] from the device; r[0] stays the Ok status.</summary>
        private static bool I2cRead(byte dev, int addr, byte[] r, int count)
        {
            if (dev == EepromDev)
            {
                for (int i = 0; i < count; i++) r[1 + i] = Eeprom[(addr + i) & (Eeprom.Length - 1)];
                return true;
            }
            if (dev != DspDev) return false;
            for (int pos = 0; pos < count; addr++)
            {
                byte[] w = Word(addr);
                int n = Math.Min(w.Length, count - pos);
                Buffer.BlockCopy(w, 0, r, 1 + pos, n);
                pos += n;
            }
            return true;
        }

        /// <summary>As the DSP does after reset: runs the EEPROM script's write messages until the end message.</summary>
        private static void SelfBoot()
        {
            int pos = 0;
            while (pos < Eeprom.Length)
            {
                byte type = Eeprom[pos];
                if (type == 3) { pos++; continue; }
                if (type != 1 || pos + 6 > Eeprom.Length) return;
                int len = Eeprom[pos + 1] << 8 | Eeprom[pos + 2];
                if (len < 3 || pos + 3 + len > Eeprom.Length) return;
                I2cWrite(DspDev, Eeprom[pos + 4] << 8 | Eeprom[pos + 5], Eeprom, pos + 6, len - 3);
                pos += 3 + len;
            }
        }
    }
}
