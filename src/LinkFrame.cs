/*
 * A single decoded response frame's sequence number, command and payload.
 */
namespace SigLink
{
    /// <summary>One decoded response frame.</summary>
    internal struct LinkFrame
    {
        public byte Seq;
        public byte Cmd;
        public byte[] Payload;
    }
}
