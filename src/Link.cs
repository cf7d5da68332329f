/*
 * Defines the serial link's frame format and reassembles incoming frames. LinkProto.Encode builds
 * a frame of start byte, sequence number, command, 16-bit big-endian length, payload, and a CRC-16
 * over everything between the start byte and the CRC. FrameParser takes raw bytes in any split
 * through Feed and hands out whole, CRC-checked frames through TryTake. It keeps an unfinished
 * frame between calls and skips damaged input up to the next start byte. LinkLostException reports
 * a device that goes away during an operation.
 */
using System;

namespace SigLink
{
    /// <summary>The device went away mid-operation.</summary>
    public sealed class LinkLostException : Exception
    {
        public LinkLostException(string message) : base(message) { }
    }

    /// <summary>Wire format of the link protocol.</summary>
    internal static class LinkProto
    {
        public const byte Sof = 0xA5;
        /// <summary>SOF + seq + cmd + len(2) + crc(2).</summary>
        public const int Overhead = 7;
        /// <summary>Payload upper limit.</summary>
        public const int MaxPayload = 8192;
        /// <summary>Hello reply byte 0.</summary>
        public const byte ProtoVersion = 1;
        public const byte CmdHello = 0, CmdWrite = 1, CmdRead = 2, CmdDspReset = 3, CmdEepromWp = 4;
        /// <summary>Hello reply capabilities bits.</summary>
        public const ushort CapDspReset = 1 << 0;
        public const ushort CapEepromWp = 1 << 1;

        /// <summary>CRC-16/CCITT-FALSE.</summary>
        public static ushort Crc16(byte[] buf, int offset, int count)
        {
            // Polynomial 0x1021, initial value 0xFFFF, no reflection and no final XOR. Each byte
            // is folded into the high half of the register and shifted through bit by bit, and &
            // 0xFFFF keeps the int to 16 bits.
            int crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buf[i] << 8;
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return (ushort)crc;
        }

        /// <summary>One frame: { SOF, seq, cmd, len hi, len lo, payload, crc hi, crc lo },
        /// CRC over seq..payload.</summary>
        public static byte[] Encode(byte seq, byte cmd, byte[] payload, int offset, int count)
        {
            // FrameParser drops any frame whose length field exceeds this same 8192-byte limit.
            if (count > MaxPayload) throw new ArgumentOutOfRangeException("count");
            byte[] f = new byte[Overhead + count];
            f[0] = Sof; f[1] = seq; f[2] = cmd;
            f[3] = (byte)(count >> 8); f[4] = (byte)count;
            if (count > 0) Buffer.BlockCopy(payload, offset, f, 5, count);
            // The CRC covers the 4 header bytes after SOF plus the payload; e.g. an empty payload
            // gives a 7-byte frame whose CRC is computed over bytes 1..4.
            ushort crc = Crc16(f, 1, 4 + count);
            f[5 + count] = (byte)(crc >> 8);
            f[6 + count] = (byte)crc;
            return f;
        }

        public static byte[] Encode(byte seq, byte cmd, byte[] payload)
        {
            // A null payload is encoded as an empty one, giving a 7-byte frame.
            return Encode(seq, cmd, payload ?? new byte[0], 0, payload != null ? payload.Length : 0);
        }
    }

    /// <summary>
    /// Byte stream in, complete CRC-valid frames out: SOF search, LEN > 8192 rejected,
    /// CRC check, partial frames retained across calls, a bad frame counted and skipped
    /// byte by byte.
    /// </summary>
    internal sealed class FrameParser
    {
        // Room for two frames of the biggest payload.
        private byte[] _buf = new byte[2 * (LinkProto.Overhead + LinkProto.MaxPayload)];
        /// <summary>
        /// Unread bytes lie in _buf[_start.._end); _start only moves forward until Feed compacts
        /// the buffer or Normalize resets both indices.
        /// </summary>
        private int _start, _end;

        /// <summary>
        /// Counts rejections, not bytes: each skipped position with a bad length or CRC adds one,
        /// and a jump to a later valid frame adds one however many bytes it passes.
        /// </summary>
        public int Dropped { get; private set; }

        public void Clear() { _start = _end = 0; }

        /// <summary>Appends bytes, moving the unread rest to the front and growing the
        /// buffer when needed.</summary>
        public void Feed(byte[] data, int offset, int count)
        {
            if (count <= 0) return;
            // Compacts only when the new bytes would not fit after _end, and grows the buffer to
            // at least double its size when even the compacted rest plus the new bytes would
            // overflow it.
            if (_end + count > _buf.Length)
            {
                int rest = _end - _start;
                if (rest + count > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, rest + count));
                Buffer.BlockCopy(_buf, _start, _buf, 0, rest);
                _start = 0; _end = rest;
            }
            Buffer.BlockCopy(data, offset, _buf, _end, count);
            _end += count;
        }

        /// <summary>Next complete frame, false when more bytes are needed.</summary>
        public bool TryTake(out LinkFrame frame)
        {
            frame = default(LinkFrame);
            while (true)
            {
                while (_start < _end && _buf[_start] != LinkProto.Sof) _start++;
                int avail = _end - _start;
                // Five bytes must be present before the length can be read; Normalize resets the
                // indices once the buffer is empty.
                if (avail < 5) { Normalize(); return false; }      // SOF+SEQ+CMD+LEN need all five bytes
                int len = (_buf[_start + 3] << 8) | _buf[_start + 4];
                // An impossible length means this SOF byte was data, so one byte is dropped and
                // the search resumes.
                if (len > LinkProto.MaxPayload) { Dropped++; _start++; continue; }
                if (avail < LinkProto.Overhead + len)
                {
                    // Incomplete frame - but a later SOF that already holds a whole CRC-valid
                    // frame must not wait behind it.
                    int next = FindLaterValidFrame();
                    if (next < 0) return false;
                    Dropped++;
                    _start = next;
                    continue;
                }
                ushort crc = (ushort)((_buf[_start + 5 + len] << 8) | _buf[_start + 6 + len]);
                // On a CRC mismatch only the SOF byte is skipped, so a real frame that starts
                // inside the bad one is still found.
                if (crc != LinkProto.Crc16(_buf, _start + 1, 4 + len))
                {
                    Dropped++;                                    // discard this byte and resync
                    _start++;
                    continue;
                }
                byte[] payload = new byte[len];
                Buffer.BlockCopy(_buf, _start + 5, payload, 0, len);
                frame = new LinkFrame { Seq = _buf[_start + 1], Cmd = _buf[_start + 2], Payload = payload };
                // Consumes exactly this frame, 7 overhead bytes plus the payload, and leaves any
                // following bytes for the next call.
                _start += LinkProto.Overhead + len;
                Normalize();
                return true;
            }
        }

        /// <summary>First CRC-valid complete frame anywhere after the current SOF, or
        /// -1.</summary>
        private int FindLaterValidFrame()
        {
            // i + 7 <= _end ensures the header and at least a CRC can be read before len is used;
            // the frame must then lie fully within the buffered bytes.
            for (int i = _start + 1; i + LinkProto.Overhead <= _end; i++)
            {
                if (_buf[i] != LinkProto.Sof) continue;
                int len = (_buf[i + 3] << 8) | _buf[i + 4];
                if (len > LinkProto.MaxPayload || i + LinkProto.Overhead + len > _end) continue;
                ushort crc = (ushort)((_buf[i + 5 + len] << 8) | _buf[i + 6 + len]);
                if (crc == LinkProto.Crc16(_buf, i + 1, 4 + len)) return i;
            }
            return -1;
        }

        private void Normalize()
        {
            if (_start == _end) _start = _end = 0;
        }
    }
}
