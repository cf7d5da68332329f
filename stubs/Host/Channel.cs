/*
 * Stand-in for the DSP design tool's channel API (Analog.BaseLib.Channel): the base class of a
 * channel block with the virtual members SigLinkChannel overrides, and Pair, which does the design
 * tool's part of pairing a channel with the hardware driver of an IC.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Analog.BaseLib.IC;
using Northwoods.Go;

namespace Analog.BaseLib.Channel
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PCprotocolAttribute : Attribute
    {
        public PCprotocolAttribute(string protocol) { Protocol = protocol; }
        public string Protocol { get; private set; }
    }

    /// <summary>Identifies one channel/IC pairing.</summary>
    public sealed class HWdriverKey
    {
        public int ChannelSelect;
        public string PartNumber;
    }

    [Serializable]
    public class BaseChannel : GoObject, ISerializable, IDisposable
    {
        protected int _bShowCommsError;
        [NonSerialized] private BaseHWdriver _driver;
        [NonSerialized] private BaseIC _ic;

        public BaseChannel() { }

        protected BaseChannel(SerializationInfo info, StreamingContext context) { }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) { }

        public virtual int AllowedIC { get { return 0; } }

        public virtual void FinishDeserialization() { }

        protected virtual string ForceHWdriver(int cs, string pcProtocol, string partNum) { return null; }

        protected virtual int PCdevicesCount(string pcProtocol) { return 0; }

        protected virtual void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            _driver = driver;
            _ic = ic;
        }

        public virtual BaseHWdriver CleanHWDriver(BaseIC ic) { return null; }

        public virtual bool UpdateComs(int cs) { return false; }

        public virtual void UsbDeviceNotification(bool newDeviceFound) { }

        public virtual Control CreateCtrl(int i) { return null; }

        public virtual void Dispose() { }

        /// <summary>
        /// The design tool's pairing: the channel's [PCprotocol] is asked for its device count,
        /// then for the driver part number of the IC's family, and the driver type of the channel's
        /// assembly with that [PartNumber] is created and handed over. Null when nothing pairs.
        /// </summary>
        public static BaseHWdriver Pair(BaseChannel channel, BaseIC ic, int cs = 0)
        {
            var type = channel.GetType();
            var pc = (PCprotocolAttribute)Attribute.GetCustomAttribute(type, typeof(PCprotocolAttribute));
            if (pc == null || channel.PCdevicesCount(pc.Protocol) <= 0) return null;
            string part = channel.ForceHWdriver(cs, pc.Protocol, ic.PartNumber);
            if (part == null) return null;
            var driverType = type.Assembly.GetTypes().FirstOrDefault(t => typeof(BaseHWdriver).IsAssignableFrom(t)
                && ((PartNumberAttribute)Attribute.GetCustomAttribute(t, typeof(PartNumberAttribute)))?.PartNumber == part);
            if (driverType == null) return null;
            var driver = (BaseHWdriver)Activator.CreateInstance(driverType);
            driver.ChipAddress = ic.ChipAddress;
            channel.SetHWDriverAndIC(new HWdriverKey { ChannelSelect = cs, PartNumber = part }, driver, ic);
            return driver;
        }
    }
}
