using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using Xunit;

namespace SigLink.Tests
{
    /// <summary>One channel paired as the example host pairs it, on the device stand-in that
    /// stubs/device.sh links to /dev/ttyACM0.</summary>
    public sealed class DeviceFixture : IDisposable
    {
        /// <summary>The IC the example host pairs with.</summary>
        public static readonly BaseIC Sigma100 = new BaseIC { PartNumber = "Sigma100", ChipAddress = 0x68 };
        public readonly SigLinkChannel Channel = new SigLinkChannel();
        public readonly SigLinkDriver Driver;
        /// <summary>
        /// This takes one hub reference, which Dispose releases; the copy/save test counts the
        /// hub's references against the value this leaves.
        /// </summary>
        public readonly ILinkTransport Transport = TransportHub.Acquire();
        /// <summary>
        /// Answers may be added from whatever thread runs the callback. TryTake with a timeout lets
        /// a test wait for an answer or fail after 5 seconds.
        /// </summary>
        public readonly BlockingCollection<AsyncReadArgs> Answers = new BlockingCollection<AsyncReadArgs>();
        /// <summary>
        /// Null until ReconnectsAfterTheDeviceGoesAndComesBack starts a new device. Once set, later
        /// kills and Dispose target this process instead of the one named in SIGLINK_DEVICE_PID.
        /// </summary>
        public Process Restarted;

        public DeviceFixture()
        {
            // Pair returns the base driver type, so the cast exposes SigLinkDriver members such as
            // I2cDev and Capture.
            Driver = (SigLinkDriver)BaseChannel.Pair(Channel, Sigma100);
            Driver.RegisterAsyncReadCallback((s, e) => Answers.Add(e));
        }

        public void Dispose()
        {
            Channel.Dispose();
            TransportHub.Release(Transport);
            if (Restarted != null) JobTests.Terminate(Restarted.Id);
        }
    }

    public class JobTests : IClassFixture<DeviceFixture>
    {
        private readonly DeviceFixture _f;

        public JobTests(DeviceFixture f)
        {
            _f = f;
            // xUnit builds a new test class instance for every test, so each test first waits up
            // to 15 s for the shared transport to be connected.
            Assert.True(Wait(() => f.Transport.IsConnected, 15000), "no SigLink device on /dev/ttyACM0");
        }

        /// <summary>
        /// Polls done() every 20 ms and returns false once more than ms milliseconds have passed.
        /// </summary>
        private static bool Wait(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();             // the panel's awaits continue on this thread's message loop
                Thread.Sleep(20);
            }
            return true;
        }

        internal static void Terminate(int pid)
        {
            // Without a signal option, kill sends SIGTERM. WaitForExit waits only for the kill
            // command to finish, not for the target process to exit.
            Process.Start("kill", pid.ToString()).WaitForExit();
        }

        private static Label Status(Control panel)
        {
            // Single throws unless the panel holds exactly one Label, so the status text is always
            // taken from one unique label.
            return panel.Controls.OfType<Label>().Single();
        }

        private static Package Pack(string name, uint address, byte[] values, int mode = 0)
        {
            return new Package { parameterName = name, address = address, values = values, mode = mode };
        }

        private T Run<T>(Func<ILinkOps, T> job)
        {
            // .Result blocks until the transport has run the job; an exception from the job comes
            // back wrapped in an AggregateException.
            return _f.Transport.Run(job).Result;
        }

        private byte[] ReadDsp(uint address, int n)
        {
            // Reads go straight to the DSP at I2C device 0x34, bypassing the driver.
            return Run(ops => Adau1701.ReadSplit(ops, 0x34, address, n));
        }

        /// <summary>The download the design tool sends: core register, program, parameters, hardware
        /// configuration, core register.</summary>
        private byte[] Download(SigLinkDriver driver)
        {
            // The fixed seed makes the 500 program bytes (100 words of 5 bytes) the same on every
            // run. Parameter word 1 covers bytes 4 to 7, so param[7] = 0x42 makes ReadDsp(1, 4)
            // return 0, 0, 0, 0x42.
            var rnd = new Random(5);
            var program = new byte[5 * 100];
            rnd.NextBytes(program);
            var param = new byte[4096];
            param[7] = 0x42;
            var hw = new byte[24];
            hw[1] = 0x1C;
            // The core register goes 0x18 before the load and 0x1C after it, the same bit clear
            // and set that the example host derives from hw[1] = 0x1C.
            Assert.True(driver.Write(Pack("IC 1.CoreRegister", 0x081C, new byte[] { 0, 0x18 })));
            Assert.True(driver.Write(Pack("Program Data", 0x0400, program)));
            Assert.True(driver.Write(Pack("Param", 0, param)));
            Assert.True(driver.Write(Pack("IC 1.HWConFiguration", 0x081C, hw)));
            Assert.True(driver.Write(Pack("IC 1.CoreRegister", 0x081C, new byte[] { 0, 0x1C })));
            return program;
        }

        [Fact]
        public void PairingGivesTheDriverAtTheChipsI2cAddress()
        {
            // The IC's ChipAddress 0x68 is 0x34 shifted left by one bit, and the driver reports
            // 0x34. A part number with no matching driver makes Pair give null.
            Assert.Equal(0x34, _f.Driver.I2cDev);
            Assert.Null(BaseChannel.Pair(new SigLinkChannel(), new BaseIC { PartNumber = "Sigma300" }));
        }

        [Fact]
        public void ReconnectsAfterTheDeviceGoesAndComesBack()
        {
            Assert.Equal("SigLink fw 1.2 (/dev/ttyACM0)", _f.Transport.DeviceName);
            var panel = _f.Channel.CreateCtrl(0);
            Assert.Equal("SigLink fw 1.2 (/dev/ttyACM0)", Status(panel).Text);
            string pid = Environment.GetEnvironmentVariable("SIGLINK_DEVICE_PID");
            // int.Parse throws when SIGLINK_DEVICE_PID is unset and no restarted process exists
            // yet.
            Terminate(_f.Restarted != null ? _f.Restarted.Id : int.Parse(pid));
            Assert.True(Wait(() => !_f.Transport.IsConnected, 5000));
            Assert.Equal("Not connected", Status(_f.Channel.CreateCtrl(0)).Text);
            // While there is no connection, the first control in the panel's table is disabled.
            Assert.False(_f.Channel.CreateCtrl(0).Controls.OfType<TableLayoutPanel>().Single().Controls[0].Enabled);
            // The script path is relative to the test binary's folder. Waiting for /dev/ttyACM0
            // ensures the link exists before the channel is told about a new device.
            _f.Restarted = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/device.sh"));
            Assert.True(Wait(() => File.Exists("/dev/ttyACM0"), 10000));
            _f.Channel.UsbDeviceNotification(true);
            Assert.True(Wait(() => _f.Transport.IsConnected, 5000));
        }

        [Fact]
        public void PanelShowsWhenAnotherProjectOwnsTheDsp()
        {
            // A second channel on the same hub downloads, which makes its driver the DSP owner.
            // The fixture channel's panel must then add a second status line saying another
            // project owns the DSP.
            var other = new SigLinkChannel();
            var otherDriver = (SigLinkDriver)BaseChannel.Pair(other, DeviceFixture.Sigma100);
            Download(otherDriver);
            var form = new Form();
            form.Controls.Add(_f.Channel.CreateCtrl(0));
            form.Show();
            var label = Status(form.Controls[0]);
            Assert.True(Wait(() => label.Text.EndsWith("\nDSP: other project"), 2000), label.Text);
            form.Close();
            other.Dispose();
        }

        [Fact]
        public void DownloadWritesTheDspAndCapturesTheImage()
        {
            var program = Download(_f.Driver);
            // The driver that did the last download becomes the hub's DspOwner.
            Assert.Same(_f.Driver, TransportHub.DspOwner);
            Assert.Equal(program, ReadDsp(0x0400, program.Length));
            Assert.Equal(new byte[] { 0, 0, 0, 0x42 }, ReadDsp(1, 4));
            Assert.NotNull(_f.Driver.Capture.BuildImage());
        }

        [Fact]
        public void ParameterBatchGoesThroughSafeload()
        {
            var packs = Enumerable.Range(0, 7).Select(i => Pack("p" + i, (uint)(0x40 + i), new byte[] { 0, 0, 1, (byte)i }, 1)).ToArray();
            Assert.True(_f.Driver.Write(packs));
            Assert.Equal(new byte[] { 0, 0, 1, 4, 0, 0, 1, 5, 0, 0, 1, 6 }, ReadDsp(0x44, 12));
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, ReadDsp(0x40, 4));
        }

        [Fact]
        public void ReadAnswersThroughTheCallbackMaskedTo28Bits()
        {
            // 0xF0400000 is written, and the read gives 0x00400000 because the top four bits are
            // masked. Divided by 2^23 that is 4194304 / 8388608 = 0.5.
            Assert.True(_f.Driver.Write(Pack("Gain", 0x30, new byte[] { 0xF0, 0x40, 0, 0 })));
            var p = new FixInt32Package { parameterName = "Gain", address = 0x30, values = new byte[4] };
            Assert.NotNull(_f.Driver.Read(p));
            AsyncReadArgs e;
            Assert.True(_f.Answers.TryTake(out e, 5000));
            Assert.Same(p, e.Package);
            // The driver overwrites the caller's values array in place with the masked bytes.
            Assert.Equal(new byte[] { 0, 0x40, 0, 0 }, p.values);
            Assert.Equal(0.5, ((double[])e.Result.ReturnData)[0]);
        }

        [Fact]
        public void ReadWriteBatchRunsInOrder()
        {
            var read = new Package { parameterName = "Level", address = 0x50, values = new byte[4], read = true };
            var ret = _f.Driver.ReadWrite(new[] { Pack("Level", 0x50, new byte[] { 0, 1, 2, 3 }), read });
            // The read follows the write in the same batch, so it returns the bytes just written.
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, ret.ReturnBytes);
            Assert.Equal("Level", ret.Name);
            AsyncReadArgs e;
            Assert.True(_f.Answers.TryTake(out e, 5000));
            Assert.Same(read, e.Package);
        }

        [Fact]
        public void ResetButtonResetsTheDspAndClearsTheOwner()
        {
            Download(_f.Driver);
            _f.Channel.CreateCtrl(0);
            // OnResetClick is private, so it is invoked through reflection after the panel has
            // been created.
            typeof(SigLinkChannel).GetMethod("OnResetClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_f.Channel, new object[] { null, EventArgs.Empty });
            // LongOp returning to a count of 1 marks the end of the reset job; only after that is
            // the owner checked to be cleared.
            Assert.True(Wait(() => TransportHub.LongOp.CurrentCount == 1, 5000));
            Assert.Null(TransportHub.DspOwner);
        }

        [Fact]
        public void WriteProgramBootsTheDspFromTheEeprom()
        {
            var d = _f.Driver;
            Download(d);
            var image = d.Capture.BuildImage();
            Eeprom.RestoreAsync(_f.Transport, image, null).Wait();
            Assert.Equal(LinkStatus.Ok, Run(ops => ops.DspReset()));
            byte[] expected = d.Capture.ProgramForCheck();
            Assert.Equal(expected, ReadDsp(0x0400, expected.Length));
            Assert.Equal(new byte[] { 0, 0, 0, 0x42 }, ReadDsp(1, 4));
            // Backup reads the whole EEPROM back and trims it to the 24C256's size.
            var backup = Eeprom.BackupAsync(_f.Transport, null).Result;
            Assert.Equal(32768, backup.Length);
            Assert.Equal(image, backup.Take(image.Length));
        }

        [Fact]
        public void RestoreWritesOnlyChangedPagesAndFailsVerifyWhenTooLarge()
        {
            // The image holds 300 bytes counting 0 to 255 and then 0 to 43. Flipping byte 100
            // changes only the 64-byte page from 64 to 127, so the second restore reports one page
            // written.
            var image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            Eeprom.RestoreAsync(_f.Transport, image, null).Wait();
            image[100] ^= 0xFF;
            Assert.Equal(1, Eeprom.RestoreAsync(_f.Transport, image, null).Result);
            // At 40000 bytes the image is larger than the 32768-byte EEPROM, so writes wrap around
            // and overwrite earlier data, and the verify step throws.
            var tooLarge = Enumerable.Range(0, 40000).Select(i => (byte)(i / 256 + i)).ToArray();
            var ex = Assert.Throws<AggregateException>(() => Eeprom.RestoreAsync(_f.Transport, tooLarge, null).Wait());
            Assert.Contains("verify failed", ex.InnerException.Message);
        }

        [Fact]
        public void CopySaveLoadAndDisposeKeepTheHubCount()
        {
            // _refs is private, so it is read through reflection. The copy and the loaded channel
            // each add one reference, giving before + 2.
            var refs = typeof(TransportHub).GetField("_refs", BindingFlags.NonPublic | BindingFlags.Static);
            int before = (int)refs.GetValue(null);
            var copy = (SigLinkChannel)_f.Channel.CopyObject(null);
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, _f.Channel);
            stream.Position = 0;
            var loaded = (SigLinkChannel)new BinaryFormatter().Deserialize(stream);
            // A deserialized channel holds no driver until it is paired again.
            Assert.NotNull(BaseChannel.Pair(loaded, DeviceFixture.Sigma100));
            Assert.Equal(before + 2, (int)refs.GetValue(null));
            Assert.Equal(_f.Transport.DeviceName, Status(loaded.CreateCtrl(0)).Text);
            copy.Dispose();
            // The second Dispose of the same copy must not release another reference, or the count
            // would end below before.
            copy.Dispose();
            loaded.Dispose();
            Assert.Equal(before, (int)refs.GetValue(null));
            // The fixture still holds its own reference, so the transport stays connected after
            // the other channels are disposed.
            Assert.True(_f.Transport.IsConnected);
        }

        [Fact]
        public void LogFileGetsTheLines()
        {
            // The Guid makes the line unique, so finding it in the log proves it came from this
            // run.
            string line = "test line " + Guid.NewGuid();
            Log.Info(line);
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SigLink", "log.txt");
            Assert.Contains(line, File.ReadAllText(path));
        }
    }
}
