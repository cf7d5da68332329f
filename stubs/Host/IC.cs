/*
 * Stand-in for the DSP design tool's IC API (Analog.BaseLib.IC): the IC, the hardware driver base
 * class, the packages the tool writes and reads through a driver, and the async read callback.
 */
using System;

namespace Analog.BaseLib.IC
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PartProtocolAttribute : Attribute
    {
        public PartProtocolAttribute(string protocol) { Protocol = protocol; }
        public string Protocol { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PartNumberAttribute : Attribute
    {
        public PartNumberAttribute(string partNumber) { PartNumber = partNumber; }
        public string PartNumber { get; private set; }
    }

    /// <summary>An IC of the design: its family part number and its bus address.</summary>
    public class BaseIC
    {
        public string PartNumber { get; set; }
        public int ChipAddress { get; set; }
    }

    public abstract class BaseHWdriver
    {
        public int ChipAddress { get; set; }
        public abstract bool DoCommunicationInit();
        public abstract bool Write(Package pack);
        public abstract bool Write(Package[] packs);
        public abstract PackageReturn Read(Package pack);
        public abstract PackageReturn Read(Package[] packs);
        public abstract PackageReturn ReadWrite(Package[] packs);
    }

    public enum ComStatus { None, OK, Error }

    public class Package
    {
        public uint address;
        public byte[] values;
        public int mode;
        public string parameterName;
        public bool read;
        public bool readwrite;
        public int deviceAddress;
        public object sender;
        public ComStatus status;
    }

    /// <summary>A package whose 4 bytes are one signed 5.23 fixed-point number.</summary>
    public class FixInt32Package : Package
    {
        public byte[] Values { get { return values; } set { values = value; } }

        public double TruncatedValue
        {
            get { return (values[0] << 24 | values[1] << 16 | values[2] << 8 | values[3]) / (double)(1 << 23); }
        }
    }

    public class PackageReturn
    {
        public string Name;
        public uint ReadAddress;
        public object ReturnData;
        public byte[] ReturnBytes;
    }

    public delegate void AsyncReadHandler(object sender, AsyncReadArgs e);

    public class AsyncReadArgs : EventArgs
    {
        public AsyncReadArgs(Package package, PackageReturn result) { Package = package; Result = result; }
        public Package Package { get; private set; }
        public PackageReturn Result { get; private set; }
    }

    public interface IAsyncRead
    {
        void RegisterAsyncReadCallback(AsyncReadHandler handler);
    }
}
