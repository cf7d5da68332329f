/*
 * Unit tests that fix the link layer's rules by calling its static helpers with hand-built byte
 * arrays. The rules covered are the CRC, frame parsing with resync, the hello reply, the self-boot
 * script, EEPROM sizing and dirty pages, hex image loading, safeload grouping, word-aligned
 * splits, 28-bit masking and download capture. The write and split tests go through RecordingOps,
 * a fake ILinkOps that logs every write and read in call order, so addresses and lengths can be
 * checked afterwards. The capture test feeds one DownloadCapture in sequence, so each later
 * assertion depends on all the writes before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SigLink.Tests
{
    /// <summary>Records the writes and answers reads from a byte array, for the split and safeload rules.</summary>
    internal sealed class RecordingOps : ILinkOps
    {
        /// <summary>
        /// Each write keeps its address and a new array of only the bytes from offset to
        /// offset+count, so a caller reusing its buffer cannot change what was logged.
        /// </summary>
        public readonly List<KeyValuePair<ushort, byte[]>> Writes = new List<KeyValuePair<ushort, byte[]>>();
        /// <summary>
        /// Reads log only the address and the requested length.
        /// </summary>
        public readonly List<KeyValuePair<ushort, int>> Reads = new List<KeyValuePair<ushort, int>>();
        /// <summary>
        /// Settable so a test can force small chunks; SplitsKeepWholeWords sets it to 35.
        /// </summary>
        public int MaxPayload { get; set; } = 8192;
        public ushort Caps { get { return 3; } }

        public LinkStatus Write(byte dev, ushort addr, byte[] data, int offset, int count)
        {
            Writes.Add(new KeyValuePair<ushort, byte[]>(addr, data.Skip(offset).Take(count).ToArray()));
            return LinkStatus.Ok;
        }

        public LinkStatus Read(byte dev, ushort addr, int n, out byte[] data)
        {
            Reads.Add(new KeyValuePair<ushort, int>(addr, n));
            // Every read answers with n zero bytes, so ReadSplit results are checked by length
            // alone.
            data = new byte[n];
            return LinkStatus.Ok;
        }

        /// <summary>
        /// The remaining operations do nothing and report success, so no test can fail through
        /// them.
        /// </summary>
        public LinkStatus Poll(byte dev) { return LinkStatus.Ok; }
        public LinkStatus DspReset() { return LinkStatus.Ok; }
        public LinkStatus SetEepromWriteProtect(bool protect, out int pinLevel) { pinLevel = 0; return LinkStatus.Ok; }
    }

    public class RuleTests
    {
        [Fact]
        public void Crc16IsCcittFalse()
        {
            // 0x29B1 is the standard CRC-16/CCITT-FALSE check value for the ASCII digits 1 to 9.
            Assert.Equal(0x29B1, LinkProto.Crc16(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        }

        [Fact]
        public void ParserResyncsOnGarbageAndKeepsSplitFrames()
        {
            var p = new FrameParser();
            byte[] frame = LinkProto.Encode(7, 2, new byte[] { 0, 1, 2 });
            // One stray byte, then a start byte followed by two 0xFF bytes, then the real frame;
            // the test expects this garbage to count as a single drop.
            byte[] input = new byte[] { 1, LinkProto.Sof, 0xFF, 0xFF }.Concat(frame).ToArray();
            // The first feed of six bytes ends two bytes into the real frame, so the parser must
            // hold the partial frame until the rest arrives.
            p.Feed(input, 0, 6);
            LinkFrame f;
            Assert.False(p.TryTake(out f));
            p.Feed(input, 6, input.Length - 6);
            Assert.True(p.TryTake(out f));
            Assert.Equal(7, f.Seq);
            Assert.Equal(new byte[] { 0, 1, 2 }, f.Payload);
            Assert.Equal(1, p.Dropped);
        }

        [Fact]
        public void ParserDropsCrcErrorAndFindsFrameBehindIncompleteOne()
        {
            var p = new FrameParser();
            byte[] bad = LinkProto.Encode(1, 0, new byte[] { 9 });
            // Flipping the lowest bit of the last byte makes this frame fail its check.
            bad[bad.Length - 1] ^= 1;
            byte[] good = LinkProto.Encode(2, 0, new byte[] { 5 });
            // A header that announces 100 bytes never completes; the valid frame after it must not wait.
            byte[] input = bad.Concat(new byte[] { LinkProto.Sof, 3, 0, 0, 100 }).Concat(good).ToArray();
            p.Feed(input, 0, input.Length);
            LinkFrame f;
            Assert.True(p.TryTake(out f));
            Assert.Equal(2, f.Seq);
            // Two drops: the frame with the bad check and the header whose announced 100 bytes
            // never arrive.
            Assert.Equal(2, p.Dropped);
            Assert.False(p.TryTake(out f));
        }

        [Fact]
        public void HelloNeedsMagicAndReadsOptionalCaps()
        {
            byte proto; ushort fw; int max; ushort caps;
            // The asserts read big-endian fields: firmware 0x0103 from bytes 6 and 7, max payload
            // 0x1000 = 4096 from bytes 8 and 9, and caps 3 from bytes 10 and 11.
            byte[] hello = { 0, (byte)'S', (byte)'G', (byte)'L', (byte)'K', 1, 1, 3, 0x10, 0x00, 0, 3 };
            Assert.True(SerialLinkTransport.TryParseHello(hello, out proto, out fw, out max, out caps));
            Assert.Equal(0x0103, fw);
            Assert.Equal(4096, max);
            Assert.Equal(3, caps);
            // Cut to ten bytes, the caps field is absent; parsing still succeeds and caps reads as
            // 0.
            Assert.True(SerialLinkTransport.TryParseHello(hello.Take(10).ToArray(), out proto, out fw, out max, out caps));
            Assert.Equal(0, caps);
            // Changing the last magic byte makes the parse fail.
            hello[4] = (byte)'X';
            Assert.False(SerialLinkTransport.TryParseHello(hello, out proto, out fw, out max, out caps));
        }

        [Fact]
        public void SelfBootScriptBuildsAndParsesInOrder()
        {
            var program = new byte[5 * 200];
            program[5 * 70] = 0xAA;                 // last real instruction: word 70 -> two 64-word blocks
            var param = new byte[4096];
            param[39] = 1;                          // last non-zero word is word 9
            var hw = new byte[24];
            var writes = SelfBoot.Parse(SelfBoot.Build(new byte[] { 0, 0x18 }, program, param, hw, new byte[] { 0, 0x1C }));
            Assert.Equal(new ushort[] { 0x081C, 0x0800, 0, 0x0400, 0x081C, 0x081D, 0x081E, 0x081F, 0x0820, 0x0821,
                0x0822, 0x0823, 0x0824, 0x0825, 0x0826, 0x0827, 0x081C }, writes.Select(w => w.Key));
            // The first write is the first argument with 0x40 set: 0x18 | 0x40 = 0x58.
            Assert.Equal(new byte[] { 0, 0x58 }, writes[0].Value);
            // 40 bytes = ten 4-byte words, up to the last non-zero word 9.
            Assert.Equal(40, writes[2].Value.Length);
            // 640 bytes = two 64-word blocks of 5-byte instructions.
            Assert.Equal(640, writes[3].Value.Length);
            Assert.Equal(new byte[] { 0, 0x1C }, writes[4].Value);
            Assert.Equal(3, writes[8].Value.Length);
            // An all-zero parameter block gives no parameter write, and all filler keeps one block.
            writes = SelfBoot.Parse(SelfBoot.Build(new byte[2], new byte[5 * 200], new byte[4096], hw, new byte[2]));
            Assert.Equal(new ushort[] { 0x081C, 0x0800, 0x0400 }, writes.Take(3).Select(w => w.Key));
            // 320 bytes = one 64-word block of 5-byte instructions.
            Assert.Equal(320, writes[2].Value.Length);
        }

        [Fact]
        public void EepromSizeDetectionAndDirtyPages()
        {
            // The i/4096 term makes the second half of the 8192-byte chip differ from the first,
            // and the 64 KiB read repeats it every 8192 bytes.
            var chip = Enumerable.Range(0, 8192).Select(i => (byte)(i / 4096 + i)).ToArray();
            var all = Enumerable.Range(0, 0x10000).Select(i => chip[i % 8192]).ToArray();
            Assert.Equal(8192, Eeprom.DetectSize(all));
            // An all-0xFF read, where every half matches, yields 4096.
            Assert.Equal(4096, Eeprom.DetectSize(Enumerable.Repeat((byte)0xFF, 0x10000).ToArray()));
            var image = new byte[70];
            var current = new byte[40];
            image[1] = 1;
            // Pages are 32 bytes: page 0 differs at byte 1, and pages 32 and 64 extend past the 40
            // bytes read, so all three pages of the 70-byte image are dirty.
            Assert.Equal(new[] { 0, 32, 64 }, Eeprom.DirtyPages(current, image));
            // With no current contents, every page of the image is dirty.
            Assert.Equal(new[] { 0, 32, 64 }, Eeprom.DirtyPages(null, new byte[70]));
        }

        [Fact]
        public void HexImageTakesOnlyTwoDigitTokens()
        {
            string path = Path.GetTempFileName() + ".hex";
            File.WriteAllText(path, "0x1F, 0x123, 0xab,\n0x0");
            // Only 0x1F and 0xab are two-digit tokens; 0x123 and 0x0 are skipped, and lowercase
            // hex is accepted.
            Assert.Equal(new byte[] { 0x1F, 0xAB }, Eeprom.LoadImage(path));
            File.Delete(path);
        }

        [Fact]
        public void SafeloadGroupsOfFiveAndNormalWritesBetween()
        {
            var ops = new RecordingOps();
            // Six four-byte items at addresses 0 to 5, each passing 1 as the last argument.
            var items = Enumerable.Range(0, 6).Select(i => new WriteItem((uint)i, new byte[] { 1, 2, 3, 4 }, 1)).ToList();
            items.Insert(1, new WriteItem(0x0400, new byte[5], 1));       // program RAM: no safeload
            items.Add(new WriteItem(0x10, new byte[8], 1));               // two words: too long for a slot
            Assert.True(Adau1701.WriteItems(ops, 0x34, items));
            var addrs = ops.Writes.Select(w => w.Key).ToList();
            // The program write first commits the one queued item; the next five fill a group of their own.
            Assert.Equal(new ushort[] { 0x0815, 0x0810, 0x081C, 0x0400 }, addrs.Take(4));
            // One CoreControl write per committed group, two groups in all.
            Assert.Equal(2, addrs.Count(a => a == Adau1701.CoreControl));
            // The eight-byte item goes out as a plain write after both groups.
            Assert.Equal(0x10, addrs.Last());
            // The write to 0x0810 is a zero byte followed by the item's four bytes.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, ops.Writes[1].Value);
            Assert.Equal(0x20, ops.Writes[2].Value[1]);
        }

        [Fact]
        public void SplitsKeepWholeWords()
        {
            var ops = new RecordingOps { MaxPayload = 35 };
            Assert.True(Adau1701.WriteSplit(ops, 0x34, 0x0400, new byte[60]));
            // The first chunk holds six 5-byte words, so the second starts at 0x0406 and carries
            // the other 30 bytes.
            Assert.Equal(new ushort[] { 0x0400, 0x0406 }, ops.Writes.Select(w => w.Key));
            // A 40-byte split write at 0x081C is refused.
            Assert.False(Adau1701.WriteSplit(ops, 0x34, 0x081C, new byte[40]));
            Assert.Equal(100, Adau1701.ReadSplit(ops, 0x34, 0, 100).Length);
            // 100 bytes come back as 32, 32, 32 and 4; each 32-byte chunk is eight 4-byte words,
            // so the addresses step by 8.
            Assert.Equal(new[] { 32, 32, 32, 4 }, ops.Reads.Select(r => r.Value));
            Assert.Equal(new ushort[] { 0, 8, 16, 24 }, ops.Reads.Select(r => r.Key));
            // A 40-byte read at 0x0810 gives null.
            Assert.Null(Adau1701.ReadSplit(ops, 0x34, 0x0810, 40));
        }

        [Fact]
        public void Mask28StopsAtParamEnd()
        {
            var bytes = Enumerable.Repeat((byte)0xF1, 12).ToArray();
            // From 0x03FE, the two words at 0x03FE and 0x03FF get their top byte masked to 0xF1 &
            // 0x0F = 0x01; the third word would start at 0x0400 and stays untouched.
            Adau1701.Mask28(0x03FE, bytes);
            Assert.Equal(new byte[] { 0x01, 0xF1, 0xF1, 0xF1, 0x01, 0xF1, 0xF1, 0xF1, 0xF1, 0xF1, 0xF1, 0xF1 }, bytes);
            var odd = new byte[] { 0xF1, 0xF1 };
            // Two bytes are less than one word, so nothing changes.
            Adau1701.Mask28(0, odd);
            Assert.Equal(0xF1, odd[0]);
        }

        [Fact]
        public void CaptureKeysAndParamPatching()
        {
            var c = new DownloadCapture();
            var hw = new byte[24];
            hw[1] = 0x18;
            c.OnWrite("IC 1.CoreRegister", 0x081C, new byte[] { 0, 0x10 }, 0);
            c.OnWrite("Program Data", 0x0400, new byte[5 * 64], 0);
            // Before any parameter and hardware writes arrive, BuildImage returns null.
            Assert.Null(c.BuildImage());
            c.OnWrite("Param", 0x0000, new byte[16], 0);
            c.OnWrite("IC 1.HWConFiguration", 0x081C, hw, 0);
            c.OnWrite("Gain", 0x0002, new byte[] { 0, 1, 2, 3, 4 }, 1);   // safeload: the last four bytes
            var writes = SelfBoot.Parse(c.BuildImage());
            // The core register value with 0x40 set: 0x10 | 0x40 = 0x50.
            Assert.Equal(new byte[] { 0, 0x50 }, writes[0].Value);
            // The safeload write to word 2 places its last four bytes at bytes 8 to 11 of the
            // 16-byte parameter block.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3, 4 }, writes[2].Value);
            Assert.Equal(new byte[] { 0, 0x1C }, writes.Last().Value);    // no last core value: hw | 4
            c.OnWrite("IC 1.CoreRegister", 0x081C, new byte[] { 0, 0x1E }, 0);
            // A later core register write replaces the final value.
            Assert.Equal(new byte[] { 0, 0x1E }, SelfBoot.Parse(c.BuildImage()).Last().Value);
            c.OnWrite("IC 1.CoreRegister", 0x081C, new byte[] { 0, 0x12 }, 0);
            // The newest core value also drives the first write: 0x12 | 0x40 = 0x52.
            Assert.Equal(new byte[] { 0, 0x52 }, SelfBoot.Parse(c.BuildImage())[0].Value);
        }
    }
}
