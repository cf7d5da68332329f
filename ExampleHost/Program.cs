/*
 * Example host: plays the DSP design tool's part. It creates a SigLink channel, pairs it with an
 * IC of the Sigma100 family, shows its status panel and runs the commands typed on stdin against
 * the channel's public surface, printing each result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;
using SigLink;

/// <summary>
/// Commands arrive on stdin as text, get checked against the argument counts in Usage and go to the
/// driver of the last paired channel; each result, and each answer to a read, is printed to stdout.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Printed whenever Run reaches its last line, that is when a command name or word count
    /// matches no case; the word counts shown here are the ones the switch keys in Run accept.
    /// </summary>
    private const string Usage = "usage: download <program.bin> <param.bin> <hwconfig.bin> | write <addr> <hex> [<addr> <hex>...] | " +
        "read <addr> <count> [fix] | readwrite <addr> <hex> <addr> <count> | usb | copy | save <file> | load <file> | quit";
    /// <summary>
    /// Every channel, whether new, loaded or copied, is paired with this one IC object. Pair looks
    /// up the driver by its PartNumber and copies its ChipAddress onto the driver.
    /// </summary>
    private static readonly BaseIC Ic = new BaseIC { PartNumber = "Sigma100", ChipAddress = 0x68 };
    /// <summary>
    /// Holds the first channel and every copy or load added later. The usb, copy and save commands
    /// act on Channels[0] only, and Main disposes every entry once the form has closed.
    /// </summary>
    private static readonly List<SigLinkChannel> Channels = new List<SigLinkChannel>();
    private static FlowLayoutPanel _panels;
    /// <summary>
    /// Add overwrites this each time it runs, so download, read, write and readwrite all go through
    /// the channel that was paired last.
    /// </summary>
    private static BaseHWdriver _driver;

    [STAThread]
    private static void Main()
    {
        var form = new Form { Text = "SigLink example host", Width = 460, Height = 160 };
        _panels = new FlowLayoutPanel { Dock = DockStyle.Fill };
        form.Controls.Add(_panels);
        form.Load += (s, e) =>
        {
            Add(new SigLinkChannel());
            // Console.ReadLine blocks, so stdin is read on a background thread, and each line is
            // marshalled onto the UI thread with Invoke. Run, the driver calls and the panel
            // updates therefore all happen on the thread that owns the controls. End of input or a
            // "quit" line closes the form.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    if (line.Trim().Length > 0) form.Invoke((Action)(() => Run(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))));
                form.Invoke((Action)form.Close);
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
        // Application.Run returns only after the form has closed, so every channel, including
        // copies and loaded ones, is disposed after the stdin thread's last Invoke.
        foreach (var c in Channels) c.Dispose();
        Console.WriteLine("quit: " + Channels.Count + " channel(s) disposed");
    }

    /// <summary>Pairs the channel with the IC, registers the read callback and shows its panel.</summary>
    private static void Add(SigLinkChannel channel)
    {
        Channels.Add(channel);
        // Pair gives the driver type whose [PartNumber] matches the one the channel picks for
        // "Sigma100", or null when nothing pairs.
        _driver = BaseChannel.Pair(channel, Ic);
        ((IAsyncRead)_driver).RegisterAsyncReadCallback(OnRead);
        Show(channel);
        Console.WriteLine("paired: " + (_driver != null ? _driver.GetType().Name : "no driver"));
    }

    private static void Show(SigLinkChannel channel)
    {
        var box = new Panel { Width = 210, Height = 130 };
        // Index 0 gives the status body, which fills the box. The control from index -1 is added
        // after it, without a dock setting.
        var body = channel.CreateCtrl(0);
        body.Dock = DockStyle.Fill;
        box.Controls.Add(body);
        box.Controls.Add(channel.CreateCtrl(-1));
        _panels.Controls.Add(box);
    }

    private static void OnRead(object sender, AsyncReadArgs e)
    {
        // A null Package means the read failed. Otherwise Result carries the name and address, and
        // Package.values holds the bytes that were read.
        if (e.Package == null) { Console.WriteLine("read: failed"); return; }
        var r = e.Result;
        // The package is a FixInt32Package only when the read was given with "fix". Its four bytes
        // are then also printed through TruncatedValue.
        var fix = e.Package as FixInt32Package;
        Console.WriteLine("read: {0} addr=0x{1:X4} bytes={2}{3}", r.Name, r.ReadAddress,
            BitConverter.ToString(e.Package.values), fix != null ? " value=" + fix.TruncatedValue : "");
    }

    private static void Run(string[] a)
    {
        try
        {
            // The key joins the command word and the word count, so "read 0x30 4 fix" becomes
            // "read/4". Write takes any odd number of words, so it has no key and is handled under
            // default.
            switch (a[0] + "/" + a.Length)
            {
                case "download/4":
                    byte[] hw = File.ReadAllBytes(a[3]);
                    // hw needs at least two bytes. The second core-register byte has the value-4
                    // bit cleared before the program and parameters load, and set again after the
                    // hardware configuration. For hw[1] = 0x1C this writes 0x18 first and 0x1C at
                    // the end.
                    Write("CoreRegister", 0x081C, new[] { hw[0], (byte)(hw[1] & ~4) });
                    Write("Program Data", 0x0400, File.ReadAllBytes(a[1]));
                    Write("Param", 0x0000, File.ReadAllBytes(a[2]));
                    Write("HWConFiguration", 0x081C, hw);
                    Write("CoreRegister", 0x081C, new[] { hw[0], (byte)(hw[1] | 4) });
                    return;
                case "read/3":
                case "read/4":
                    // A fourth word is accepted only when it is "fix". Anything else breaks out of
                    // the switch and prints Usage.
                    if (a.Length == 4 && a[3] != "fix") break;
                    var p = a.Length == 4 ? new FixInt32Package() : new Package();
                    // The values array is sized to the requested byte count. The answer is not
                    // printed here but arrives later through OnRead.
                    p.parameterName = "read"; p.address = Number(a[1]); p.values = new byte[Number(a[2])]; p.read = true;
                    _driver.Read(p);
                    return;
                case "readwrite/5":
                    // The batch holds the mode-0 write from the first address/hex pair, followed
                    // by a read of the given count flagged as readwrite. ReadWrite returns null on
                    // failure.
                    var ret = _driver.ReadWrite(new[] { Param(a[1], a[2], 0), new Package
                        { parameterName = "readwrite", address = Number(a[3]), values = new byte[Number(a[4])], read = true, readwrite = true } });
                    Console.WriteLine("readwrite: " + (ret != null ? "ok" : "failed"));
                    return;
                case "usb/1":
                    Channels[0].UsbDeviceNotification(true);
                    Console.WriteLine("usb: notified");
                    return;
                case "copy/1":
                    var copy = (SigLinkChannel)Channels[0].CopyObject(null);
                    Channels.Add(copy);
                    Show(copy);
                    Console.WriteLine("copy: shown");
                    return;
                case "save/2":
                    using (var f = File.Create(a[1])) new BinaryFormatter().Serialize(f, Channels[0]);
                    Console.WriteLine("save: " + new FileInfo(a[1]).Length + " bytes");
                    return;
                case "load/2":
                    using (var f = File.OpenRead(a[1])) Add((SigLinkChannel)new BinaryFormatter().Deserialize(f));
                    Console.WriteLine("load: " + Channels.Count + " channel(s)");
                    return;
                default:
                    // Write needs at least one address/hex pair after the word "write", which
                    // makes the word count odd. "write 0x40 00000100 0x41 00000105" has 5 words
                    // and gives two packages.
                    if (a[0] != "write" || a.Length < 3 || a.Length % 2 == 0) break;
                    var packs = Enumerable.Range(0, a.Length / 2).Select(i => Param(a[1 + 2 * i], a[2 + 2 * i], 1)).ToArray();
                    Console.WriteLine("write: " + (_driver.Write(packs) ? "ok" : "failed"));
                    return;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IOException || ex is OverflowException)
        {
            Console.WriteLine(a[0] + ": " + ex.Message);
            return;
        }
        // Reached only through a break, that is for an unknown command, a wrong word count or a
        // bad "fix" word.
        Console.WriteLine(Usage);
    }

    private static void Write(string name, uint address, byte[] values)
    {
        bool ok = _driver.Write(new Package { parameterName = name, address = address, values = values });
        Console.WriteLine("download: " + name + " " + values.Length + " bytes " + (ok ? "ok" : "failed"));
    }

    private static Package Param(string addr, string hex, int mode)
    {
        // Each pair of hex digits becomes one byte, and a trailing odd digit is dropped. "0x123"
        // gives the single byte 0x12.
        if (hex.StartsWith("0x")) hex = hex.Substring(2);
        var values = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        return new Package { parameterName = "write", address = Number(addr), values = values, mode = mode };
    }

    private static uint Number(string s)
    {
        // A "0x" prefix means hex and anything else is decimal. "-1" or a value above
        // uint.MaxValue throws OverflowException, and "abc" throws FormatException; Run reports
        // both as the command's message.
        return s.StartsWith("0x") ? Convert.ToUInt32(s.Substring(2), 16) : uint.Parse(s);
    }
}
