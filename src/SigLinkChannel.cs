/*
 * Represents the USB link as a channel block in the design graph. Each instance takes a reference
 * to the process-wide transport from TransportHub when it is constructed, deserialized or copied,
 * and gives it back in Dispose. When the framework pairs the block with a SigLinkDriver, that
 * driver gets the same transport and is remembered, so the buttons can use its captured download
 * and I2C address. The status panel shows the device name, or that the DSP runs another project's
 * program, and is refreshed on the UI thread from transport and ownership events. Reset, Write
 * Program, Backup and Restore all go through RunBusy, which disables the buttons and holds the
 * shared LongOp gate while the job runs.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Analog.BaseLib.Channel;
using Analog.BaseLib.IC;

namespace SigLink
{
    /// <summary>
    /// Every runtime field is NonSerialized, so after deserialization they all start at their
    /// defaults. Init takes the transport again, SetHWDriverAndIC sets the driver, and CreateCtrl
    /// rebuilds the controls.
    /// </summary>
    [Serializable]
    [PCprotocol(Protocol)]
    [Category("Channel")]
    [ToolboxBitmap(typeof(SigLinkChannel), "SigLink_16.ico")]
    [Description("SigLink (ESP32-C3 USB)")]
    public class SigLinkChannel : BaseChannel
    {
        /// <summary>
        /// The same string is the PC protocol that ForceHWdriver and PCdevicesCount match against.
        /// It is also the driver's PCprotocol attribute, the panel title and the caption of every
        /// message box.
        /// </summary>
        public const string Protocol = "SigLink";
        /// <summary>HardwareDriver part number returned by ForceHWdriver; must match the PartNumber on SigLinkDriver.</summary>
        public const string DriverPartNumber = "SigLinkDriver";

        /// <summary>IC family part number that is mapped to the SigLink driver.</summary>
        private const string SigmaFamily = "Sigma100";

        private const string NotConnectedText = "Not connected";

        /// <summary>
        /// Shared with every other channel in the process through TransportHub. It is null after
        /// Dispose, which every user of it treats as not connected.
        /// </summary>
        [NonSerialized] private ILinkTransport _transport;
        [NonSerialized] private Label _status;
        [NonSerialized] private Button _reset;
        /// <summary>
        /// Set only when SetHWDriverAndIC receives a SigLinkDriver. It is compared with
        /// TransportHub.DspOwner and is where Write Program gets its image and I2C address.
        /// </summary>
        [NonSerialized] private SigLinkDriver _driver;
        [NonSerialized] private bool _disposed;
        [NonSerialized] private Button _writeProgram;
        [NonSerialized] private Button _backup;
        [NonSerialized] private Button _restore;
        /// <summary>The tooltip of the controls created last; CreateCtrl disposes it before making the next.</summary>
        [NonSerialized] private ToolTip _tip;
        /// <summary>
        /// True while a RunBusy job runs. It keeps RefreshStatus from overwriting the progress text
        /// and keeps every button disabled.
        /// </summary>
        [NonSerialized] private bool _busy;

        public SigLinkChannel()
        {
            Init();
        }

        /// <summary>
        /// The serialization constructor does not run the parameterless one, so it has to call Init
        /// itself or the block would have no transport.
        /// </summary>
        public SigLinkChannel(System.Runtime.Serialization.SerializationInfo info,
                              System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            Init();
        }

        /// <summary>
        /// Each call takes one hub reference and subscribes to the static owner event, and Dispose
        /// undoes both. The static subscription keeps the instance reachable until then.
        /// </summary>
        private void Init()
        {
            Log.Info("channel: init");
            _transport = TransportHub.Acquire();
            _transport.ConnectionChanged += OnConnectionChanged;
            TransportHub.DspOwnerChanged += OnDspOwnerChanged;
        }

        public override int AllowedIC { get { return 1; } }

        /// <summary>The USB link is transient, so there is nothing to restore from serialization on load.</summary>
        public override void FinishDeserialization()
        {
        }

        /// <summary>
        /// Sends the "SigLink" protocol with the "Sigma100" family to the SigLinkDriver part
        /// number, and passes every other pair to the base. For example, (cs, "SigLink",
        /// "Sigma100") returns "SigLinkDriver".
        /// </summary>
        protected override string ForceHWdriver(int cs, string pcProtocol, string partNum)
        {
            if (pcProtocol == Protocol && partNum == SigmaFamily)
                return DriverPartNumber;
            return base.ForceHWdriver(cs, pcProtocol, partNum);
        }

        protected override int PCdevicesCount(string pcProtocol)
        {
            // Reports exactly one device for the SigLink protocol and none for any other protocol.
            return pcProtocol == Protocol ? 1 : 0;
        }

        protected override void SetHWDriverAndIC(HWdriverKey key, BaseHWdriver driver, BaseIC ic)
        {
            // The base registration runs first, then the transport is attached so the driver's
            // operations can reach the device. A driver of another type is left alone, and _driver
            // keeps its earlier value.
            base.SetHWDriverAndIC(key, driver, ic);
            var d = driver as SigLinkDriver;
            if (d != null)
            {
                d.Attach(_transport);
                _driver = d;
            }
        }

        public override BaseHWdriver CleanHWDriver(BaseIC ic)
        {
            return base.CleanHWDriver(ic);
        }

        /// <summary>Nothing to update; always succeeds.</summary>
        public override bool UpdateComs(int cs)
        {
            return true;
        }

        /// <summary>Copies and clones must get their own transport reference and UI handles.</summary>
        public override Northwoods.Go.GoObject CopyObject(Northwoods.Go.GoCopyDictionary env)
        {
            // Clearing the controls and flags and calling Init gives the copy its own hub
            // reference and event subscriptions. Its Dispose then releases exactly what it
            // acquired.
            var obj = base.CopyObject(env);
            var copy = obj as SigLinkChannel;
            // If the base returns this same object, nothing is reset, so the original's state is
            // kept.
            if (copy != null && copy != this)
            {
                copy._disposed = false;
                copy._status = null;
                copy._reset = copy._writeProgram = copy._backup = copy._restore = null;
                copy._tip = null;
                copy._busy = false;
                copy.Init();
            }
            return obj;
        }

        /// <summary>Right-click on the channel does nothing.</summary>
        public override bool OnContextClick(Northwoods.Go.GoInputEventArgs evt, Northwoods.Go.GoView view)
        {
            return true;
        }

        /// <summary>
        /// Called whenever a USB device appears or disappears. Asks the transport to check its
        /// connection right away.
        /// </summary>
        public override void UsbDeviceNotification(bool newDeviceFound)
        {
            Log.Info("channel: USB device notification (new=" + newDeviceFound + ")");
            var t = _transport;
            if (t != null) t.CheckNow();
            base.UsbDeviceNotification(newDeviceFound);
        }

        public override void Dispose()
        {
            // The guard keeps a second Dispose from releasing another hub reference, which would
            // let the shared transport be disposed while other blocks still use it.
            if (_disposed) return;
            _disposed = true;
            Log.Info("channel: dispose");
            var t = _transport;
            // The field is cleared before the release, so RunBusy or RefreshStatus running
            // afterwards sees no device.
            _transport = null;
            if (t != null)
            {
                t.ConnectionChanged -= OnConnectionChanged;
                TransportHub.DspOwnerChanged -= OnDspOwnerChanged;
                TransportHub.Release(t);
            }
            base.Dispose();
        }

        /// <summary>
        /// Ask the framework to retry the communication probe the next time it reads, so a stale
        /// "communication error" state clears when the hardware comes back.
        /// </summary>
        public void ResetCommunicationErrorState()
        {
            // The base flag is set atomically because OnConnectionChanged calls this from the
            // transport's event.
            Interlocked.Exchange(ref _bShowCommsError, 1);
        }

        // ------------------------------------------------------------------ UI

        /// <summary>
        /// The status view. Index -1 is the title; any other index is the body, which reads the
        /// transport state at creation time and on connection changes.
        /// </summary>
        public override Control CreateCtrl(int i)
        {
            // Index -1 gives a plain bold title label and creates no status controls.
            if (i == -1)
            {
                return new Label
                {
                    Text = Protocol,
                    Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Top
                };
            }

            // A null transport after Dispose reads the same as no device.
            var device = _transport?.DeviceName;
            bool connected = device != null;

            // Each call replaces the stored label and buttons, so later refreshes only update the
            // controls created last.
            _status = new Label
            {
                Text = connected ? device : NotConnectedText,
                ForeColor = connected ? Color.Green : Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 30
            };

            _reset = MakeButton("Reset DSP", OnResetClick);
            _writeProgram = MakeButton("Write Program", OnWriteProgramClick);
            _backup = MakeButton("Backup", OnBackupClick);
            _restore = MakeButton("Restore", OnRestoreClick);

            // A 2×2 grid: two 28-pixel rows fill its 56-pixel height, and the columns split the
            // width in half.
            var buttons = new TableLayoutPanel
            {
                ColumnCount = 2, RowCount = 2,
                Dock = DockStyle.Top, Height = 56
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            buttons.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            buttons.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            buttons.Controls.Add(_reset, 0, 0);
            buttons.Controls.Add(_writeProgram, 1, 0);
            buttons.Controls.Add(_backup, 0, 1);
            buttons.Controls.Add(_restore, 1, 1);

            // Only the controls created last stay in use, so the previous view's tooltip is released.
            _tip?.Dispose();
            var tip = _tip = new ToolTip();
            tip.SetToolTip(_reset, "Pulse the ADAU1701 /RESET line (the DSP restarts / self-boots)");
            tip.SetToolTip(_writeProgram, "Write the last Link-Compile-Download (with current parameter values) to the self-boot EEPROM");
            tip.SetToolTip(_backup, "Read the whole self-boot EEPROM into a .bin file");
            tip.SetToolTip(_restore, "Write a .bin (or SigmaStudio E2Prom.bin / E2Prom.Hex) file into the self-boot EEPROM");

            // Refresh the status once the label exists, so a change that arrived meanwhile shows up.
            _status.HandleCreated += (s, e) => RefreshStatus();

            var panel = new Panel();
            panel.Padding = new Padding(4);
            panel.Size = new Size(200, 96);
            panel.Controls.Add(buttons);
            panel.Controls.Add(_status);

            // Sets the enabled state for the connection state at creation. UpdateButtons also
            // honours _busy.
            UpdateButtons(connected);
            return panel;
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var b = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(1) };
            b.Click += click;
            return b;
        }

        private void UpdateButtons(bool connected)
        {
            // The null checks are needed because the buttons do not exist until CreateCtrl has
            // run.
            foreach (var b in new[] { _reset, _writeProgram, _backup, _restore })
                if (b != null)
                    b.Enabled = connected && !_busy;
        }

        /// <summary>
        /// Marshals the refresh to the label's thread with BeginInvoke. If the label has no handle
        /// yet, the HandleCreated hook in CreateCtrl picks up the new state later. A new connection
        /// also clears the stale communication-error state.
        /// </summary>
        private void OnConnectionChanged(bool connected, string name)
        {
            Log.Info("channel: " + (connected ? "connected " + name : "disconnected"));
            if (connected)
                ResetCommunicationErrorState();
            var s = _status;
            if (s == null || !s.IsHandleCreated) return;
            try { s.BeginInvoke((Action)RefreshStatus); }
            catch (InvalidOperationException) { /* handle destroyed between the check and the post */ }
        }

        /// <summary>
        /// Uses the same marshalling pattern as OnConnectionChanged, so another block's download or
        /// reset repaints this label.
        /// </summary>
        private void OnDspOwnerChanged()
        {
            var s = _status;
            if (s == null || !s.IsHandleCreated) return;
            try { s.BeginInvoke((Action)RefreshStatus); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// True only when some driver owns the DSP and it is not this block's driver. With no
        /// owner, or no driver attached, it is false.
        /// </summary>
        private bool DspRunsOtherProject
        {
            get
            {
                object owner = TransportHub.DspOwner;
                return owner != null && _driver != null && owner != _driver;
            }
        }

        /// <summary>
        /// Priority order: a connected DSP running another project shows orange, then a device name
        /// shows green, else "Not connected" shows grey. While busy, the label keeps the progress
        /// text, and UpdateButtons leaves the buttons disabled.
        /// </summary>
        private void RefreshStatus()
        {
            var s = _status;
            string device = _transport?.DeviceName;
            if (s != null && !_busy)
            {
                if (device != null && DspRunsOtherProject)
                {
                    s.Text = device + "\nDSP: other project";
                    s.ForeColor = Color.DarkOrange;
                }
                else
                {
                    s.Text = device ?? NotConnectedText;
                    s.ForeColor = device != null ? Color.Green : Color.Gray;
                }
            }
            UpdateButtons(device != null);
        }

        private static void Info(string msg)
        {
            MessageBox.Show(msg, Protocol, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void Error(string msg)
        {
            MessageBox.Show(msg, Protocol, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Run a long job on the transport worker with the status label showing progress and the buttons
        /// disabled. The process-wide LongOp gate keeps two SigLink blocks from running such jobs at once.
        /// </summary>
        private async Task RunBusy(string what, Func<ILinkTransport, IProgress<string>, Task> job)
        {
            // Returns quietly when disconnected or already busy. Wait(0) never blocks the UI
            // thread; it fails at once if another block holds the gate.
            var t = _transport;
            if (t == null || !t.IsConnected || _busy) return;
            if (!TransportHub.LongOp.Wait(0))
            {
                Info("Another SigLink block (other open project) is busy with an EEPROM/reset operation.\n" +
                     "Try again when it has finished.");
                return;
            }
            _busy = true;
            // With _busy already true, passing true still disables every button.
            UpdateButtons(true);
            var s = _status;
            // Progress created on the UI thread posts each Report back to it, so a job running
            // elsewhere can set the label safely.
            var progress = new Progress<string>(m =>
            {
                if (s != null)
                {
                    s.Text = m;
                    s.ForeColor = Color.DarkOrange;
                }
            });
            try
            {
                await job(t, progress);
            }
            catch (Exception ex)
            {
                // Shows the first inner message of an AggregateException instead of its generic
                // wrapper text.
                string msg = (ex as AggregateException)?.InnerException?.Message ?? ex.Message;
                Log.Info("channel: " + what + " failed: " + msg);
                Error(what + " failed:\n" + msg);
            }
            finally
            {
                // Busy is cleared and the gate released before the refresh, so the final
                // RefreshStatus shows the real status again.
                _busy = false;
                TransportHub.LongOp.Release();
                RefreshStatus();
            }
        }

        private async void OnResetClick(object sender, EventArgs e)
        {
            await RunBusy("Reset DSP", async (t, p) =>
            {
                // The reset runs as a job on the transport's single transaction thread.
                LinkStatus st = await t.Run(ops => ops.DspReset());
                Log.Info("channel: Reset DSP -> " + st);
                // After a successful reset the DSP no longer runs any downloaded program, so no
                // driver owns it.
                if (st == LinkStatus.Ok)
                    TransportHub.SetDspOwner(null);
                // UnknownCmd gets its own message; any other non-Ok status is shown by name.
                if (st == LinkStatus.UnknownCmd)
                    Error("This SigLink firmware has no DSP reset line configured.");
                else if (st != LinkStatus.Ok)
                    Error("Reset DSP failed: " + st);
            });
        }

        private async void OnBackupClick(object sender, EventArgs e)
        {
            string path;
            using (var dlg = new SaveFileDialog
            {
                Title = "Backup self-boot EEPROM",
                Filter = "EEPROM image (*.bin)|*.bin|All files (*.*)|*.*",
                FileName = "SigLink-EEPROM-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bin"
            })
            {
                // The dialog runs before RunBusy, so cancelling it never takes the gate.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                path = dlg.FileName;
            }
            await RunBusy("Backup", async (t, p) =>
            {
                byte[] image = await Eeprom.BackupAsync(t, p);
                // The file is written inside the job, so a write error reaches RunBusy's error
                // box. The size line divides by 1024, for example 32768 bytes gives 32 KB.
                File.WriteAllBytes(path, image);
                Info(string.Format("EEPROM backed up: {0} bytes ({1} KB detected)\n{2}",
                                   image.Length, image.Length / 1024, path));
            });
        }

        private async void OnRestoreClick(object sender, EventArgs e)
        {
            string path;
            using (var dlg = new OpenFileDialog
            {
                Title = "Restore self-boot EEPROM",
                Filter = "EEPROM image (*.bin;*.hex)|*.bin;*.hex|All files (*.*)|*.*"
            })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                path = dlg.FileName;
            }
            byte[] img;
            // Load errors are reported before any busy state is set up.
            try { img = Eeprom.LoadImage(path); }
            catch (Exception ex) { Error("Cannot read " + path + ":\n" + ex.Message); return; }
            // Accepts 1 to 65536 bytes inclusive; an empty file or one of 65537 bytes is refused.
            if (img.Length < 1 || img.Length > Eeprom.AddressSpace)
            {
                Error("Image size " + img.Length + " is not 1..65536 bytes.");
                return;
            }
            if (MessageBox.Show(string.Format("Overwrite the self-boot EEPROM with {0} bytes from\n{1}?",
                    img.Length, path), Protocol, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                != DialogResult.OK)
                return;
            await RunBusy("Restore", async (t, p) =>
            {
                // The returned count is the number of changed pages shown to the user.
                int changed = await Eeprom.RestoreAsync(t, img, p);
                Info(string.Format("EEPROM restored and verified ({0} bytes, {1} page(s) changed).",
                                   img.Length, changed));
            });
        }

        private async void OnWriteProgramClick(object sender, EventArgs e)
        {
            var d = _driver;
            // A null image, or no driver, means nothing has been captured yet, and no confirmation
            // is asked.
            var img = d?.Capture.BuildImage();
            if (img == null)
            {
                Info("Nothing to write yet: run Link-Compile-Download through SigLink first.\n" +
                     "SigLink builds the self-boot image from the last download (with the current parameter values).");
                return;
            }
            if (MessageBox.Show(string.Format("Write the current program as a self-boot image ({0} bytes) " +
                    "into the EEPROM?\nThe current EEPROM content is overwritten (use Backup first if you need it).",
                    img.Length), Protocol, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning)
                != DialogResult.OK)
                return;
            bool reset = false;
            // Reuses the EEPROM restore path with the captured image. The optional reset and check
            // follow inside the same job, so the gate is held until the whole sequence ends.
            await RunBusy("Write Program", async (t, p) =>
            {
                int changed = await Eeprom.RestoreAsync(t, img, p);
                Log.Info("channel: Write Program ok, " + img.Length + " bytes, " + changed + " page(s)");
                reset = MessageBox.Show("Self-boot image written and verified (" + img.Length + " bytes).\n\n" +
                    "Reset the DSP now so it boots from the EEPROM?", Protocol,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                if (!reset) return;
                p.Report("Resetting DSP…");
                LinkStatus st = await t.Run(ops => ops.DspReset());
                if (st != LinkStatus.Ok)
                {
                    Error("Reset DSP failed: " + st);
                    return;
                }
                // Gives the DSP one second to self-boot before its Program RAM is read.
                await Task.Delay(1000);
                byte[] expected = d.Capture.ProgramForCheck();
                byte dev = d.I2cDev;
                // Reads back as many bytes as the captured program, starting at 0x0400, from the
                // DSP address the driver resolved.
                byte[] got = await t.Run(ops => Adau1701.ReadSplit(ops, dev, Adau1701.ParamEnd, expected.Length));
                bool booted = got != null && got.SequenceEqual(expected);
                // The DSP is marked as this block's only when the read-back matches exactly; a
                // mismatch or a failed read clears the owner.
                TransportHub.SetDspOwner(booted ? d : null);
                if (booted)
                    Info("The DSP booted from the EEPROM: its Program RAM matches the written program.");
                else
                    Error("After the reset the DSP's Program RAM does not match the written program.\n" +
                          "Check that the board is in self-boot mode (SELFBOOT pin high) and the EEPROM is at 0x50.");
            });
        }
    }
}
