/*
 * Exercises the viewer without a real host. A ViewerSession is given hand-built ScreenInfo and
 * ScreenLayout messages for two side-by-side 1024x768 monitors plus an "all" entry, then wrapped
 * in a ViewerForm whose test hooks drive the split-monitor windows, the free trial limit and the
 * chosen monitor. Key tests feed Win32 key messages straight into KeyboardHook.PreFilterMessage,
 * as on X, where no low-level hook exists. Clipboard tests join a HostListener, a ViewerSession
 * and a ClipboardMonitor as MainForm joins them, using xclip to copy from a separate process.
 * WaitFor pumps WinForms messages while polling, because many results arrive through the UI
 * thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ClearRemote
{
    // モニタ別ウィンドウ・キー透過・クリップボードの見張り。WinForms に画面が要る（xvfb-run）。
    // 他のアプリのコピーは xclip で作る（apt: xclip）。ポートは 15550-15559。
    [Collection("user settings file")]   // its ViewerForms save the same file as ShellTests and ServiceTests
    public class ViewerTests
    {
        /// <summary>
        /// The Win32 key-down and key-up message numbers.
        /// </summary>
        const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;

        // 2 枚のモニタ（左 1024x768、右 1024x768）と「すべて」を告げた、つないでいないセッション。
        static ViewerSession TwoMonitors()
        {
            var s = new ViewerSession();
            s.DispatchForTest(Msg.Build(MsgType.ScreenInfo, w =>
            {
                // Three entries follow, each written as a name, an index, a width and a height;
                // "すべて" has index -1 and spans both monitors at 2048 wide.
                w.Write(3);
                Wire.WriteStr(w, "モニタ 1"); w.Write(0); w.Write(1024); w.Write(768);
                Wire.WriteStr(w, "モニタ 2"); w.Write(1); w.Write(1024); w.Write(768);
                Wire.WriteStr(w, "すべて"); w.Write(-1); w.Write(2048); w.Write(768);
                // The fields after the list, ending with the host name pc1, are written in the
                // order the session reads them.
                w.Write(0); w.Write(1024); w.Write(768);
                w.Write((byte)1); w.Write((byte)1); w.Write((byte)1);
                Wire.WriteStr(w, "pc1");
            }));
            s.DispatchForTest(Msg.Build(MsgType.ScreenLayout, w =>
            {
                // The layout's overall bounds come first, then a count of 2 and, per monitor, its
                // index, x, y, width and height; monitor 1 starts at x 1024, which becomes its
                // window's SourceRegion.
                w.Write(0); w.Write(0); w.Write(2048); w.Write(768);
                w.Write(2);
                w.Write(0); w.Write(0); w.Write(0); w.Write(1024); w.Write(768);
                w.Write(1); w.Write(1024); w.Write(0); w.Write(1024); w.Write(768);
            }));
            return s;
        }

        static ViewerForm Viewer(AppSettings settings)
        {
            ProNotice.SuppressDialogForTest = true;
            // ViewerTarget names the host pc1, the same name used in the monitor-window keys
            // checked below.
            var v = new ViewerForm(TwoMonitors(), settings, new ViewerTarget("pc1", 15550, ""));
            // Reading Handle creates the window, so the form can handle the messages that WaitFor
            // pumps before it is ever shown.
            IntPtr handle = v.Handle;
            v.RefreshFromSessionForTest();
            // Waits until the session's screen info has filled the monitor list.
            WaitFor(() => v.MonitorListForTest.Length > 0);
            return v;
        }

        static Message Key(int msg, Keys key)
        {
            // Builds a key message with no window handle and the key code as wParam.
            return Message.Create(IntPtr.Zero, msg, (IntPtr)(int)key, (IntPtr)0x00260001);
        }

        static void Copy(string type, byte[] data)
        {
            // Sets the clipboard from another process through xclip, with the given target type,
            // reading the data from its standard input.
            var p = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t " + type) { UseShellExecute = false, RedirectStandardInput = true });
            p.StandardInput.BaseStream.Write(data, 0, data.Length);
            p.StandardInput.Close();
            p.WaitForExit();
        }

        static bool WaitFor(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(8);
            // Pumps messages and sleeps 20 ms between checks; returns false after about 8 seconds
            // instead of throwing, so each caller's assert shows the failure.
            while (!done()) { if (DateTime.UtcNow > until) return false; Application.DoEvents(); Thread.Sleep(20); }
            return true;
        }

        [Fact]
        public void SplitOpensAWindowPerMonitorAndRemembersClosedOnesAndPlacement()
        {
            var settings = new AppSettings();
            using (ViewerForm v = Viewer(settings))
            {
                Assert.Equal(new[] { "モニタ 1", "モニタ 2", "すべて" }, v.MonitorListForTest);
                v.SetSplitForTest(true);
                // Turning split on opens exactly one extra window here, for the monitor at index
                // 1, showing the right half of the layout.
                var w = (MonitorWindow)Assert.Single(v.SplitWindowsForTest);
                Assert.Equal(1, w.MonitorIndex);
                Assert.Equal(new Rectangle(1024, 0, 1024, 768), w.View.SourceRegion);
                w.Bounds = new Rectangle(40, 50, 640, 480);

                // A close by the user, unlike turning split off, adds the monitor's key to
                // HiddenMonitors and stores the window's last bounds under that key.
                w.Close();   // the user's ✕
                Application.DoEvents();
                string key = AppSettings.MonitorWindowKey("pc1", 1);
                Assert.Contains(key, settings.HiddenMonitors);
                Assert.Equal(new Rectangle(40, 50, 640, 480), settings.MonitorWindows[key]);
                Assert.Empty(v.SplitWindowsForTest);

                // off and on again shows every monitor, at the remembered place
                v.SetSplitForTest(false);
                // Turning split off and on again clears the hidden list, so the window comes back
                // and reopens at the remembered bounds.
                v.SetSplitForTest(true);
                w = (MonitorWindow)Assert.Single(v.SplitWindowsForTest);
                Assert.Equal(new Rectangle(40, 50, 640, 480), w.Bounds);
                v.SetSplitForTest(false);
            }
        }

        [Fact]
        public void FreeTrialEndsSplitAndClearsThePreference()
        {
            var settings = new AppSettings();
            using (ViewerForm v = Viewer(settings))
            {
                // Turning split on is also saved as the SplitMonitors preference.
                v.SetSplitForTest(true);
                Assert.True(settings.SplitMonitors);
                // When the free trial ends, split turns off, its windows close, and the saved
                // preference is cleared.
                v.ExpireSplitTrialForTest();
                Assert.False(v.SplitStillOnForTest);
                Assert.Empty(v.SplitWindowsForTest);
                Assert.False(settings.SplitMonitors);
                // After expiry, turning split on again for the same connection is refused.
                v.SetSplitForTest(true);   // turned back for this connection
                Assert.False(v.SplitStillOnForTest);
            }
        }

        [Fact]
        public void ChoosingOneMonitorWhileSplitTurnsSplitOffForGood()
        {
            var settings = new AppSettings();
            using (ViewerForm v = Viewer(settings))
            {
                v.SetSplitForTest(true);
                // monitorBox is a private field, reached by reflection to choose a monitor as the
                // user would.
                var box = (ToolStripComboBox)typeof(ViewerForm).GetField("monitorBox", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(v);
                // Choosing one monitor while split is on turns split off in settings and empties
                // HiddenMonitors.
                box.SelectedIndex = 1;   // モニタ 2
                Assert.False(settings.SplitMonitors);
                Assert.Empty(settings.HiddenMonitors);
                // Fresh screen info from the session does not turn split back on.
                v.RefreshFromSessionForTest();   // the next screen info keeps split off
                Assert.False(v.SplitStillOnForTest);
            }
        }

        [Fact]
        public void SplitTrialVerdicts()
        {
            TimeSpan limit = License.FreeSplitMonitorLimit, warning = License.FreeSplitMonitorWarning;
            // With the first argument false, a time one second short of limit minus warning still
            // continues.
            Assert.Equal(ViewerForm.LimitVerdict.Continue, ViewerForm.SplitVerdict(false, limit - warning - TimeSpan.FromSeconds(1), false));
            // Reaching limit minus warning exactly gives WarnSoon when the third argument is
            // false.
            Assert.Equal(ViewerForm.LimitVerdict.WarnSoon, ViewerForm.SplitVerdict(false, limit - warning, false));
            // With the third argument true, the same time continues instead of warning again.
            Assert.Equal(ViewerForm.LimitVerdict.Continue, ViewerForm.SplitVerdict(false, limit - warning, true));
            // Reaching the limit stops, whatever the third argument is.
            Assert.Equal(ViewerForm.LimitVerdict.Stop, ViewerForm.SplitVerdict(false, limit, true));
            // With the first argument true, there is no limit: twice the limit still continues.
            Assert.Equal(ViewerForm.LimitVerdict.Continue, ViewerForm.SplitVerdict(true, limit + limit, false));
        }

        [Fact]
        public void WithoutALowLevelHookKeysOfTheViewerStillReachTheRemoteAndChordsStayLocal()
        {
            using (ViewerForm v = Viewer(new AppSettings()))
            {
                var sent = new System.Collections.Generic.List<Keys>();
                // Records only key-downs sent to the remote, and makes the viewer count as the
                // foreground window.
                v.SentKeyForTest = (vk, scan, ext, down) => { if (down) sent.Add((Keys)vk); };
                v.IsForegroundForTest = () => true;
                var hook = new KeyboardHook();
                hook.KeyPressed = v.InvokeHookKeyForTest;
                hook.Install();   // X has no WH_KEYBOARD_LL: the hook takes this thread's key messages
                foreach (Keys k in new[] { Keys.ControlKey, Keys.Menu, Keys.ShiftKey, Keys.R })
                {
                    Message m = Key(WM_KEYDOWN, k);
                    // Every key message is consumed by the hook, including R.
                    Assert.True(hook.PreFilterMessage(ref m));
                }
                // The three modifiers reach the remote, but R pressed with Ctrl, Alt and Shift
                // down is kept local as a viewer shortcut and is not sent.
                Assert.Equal(new[] { Keys.ControlKey, Keys.Menu, Keys.ShiftKey }, sent.ToArray());

                hook.Uninstall();
                Message a = Key(WM_KEYUP, Keys.A);
                // After Uninstall, the hook no longer takes key messages.
                Assert.False(hook.PreFilterMessage(ref a));
            }
        }

        [Fact]
        public void WithoutALowLevelHookAKeyUpReleasesWhatItsKeyDownPressed()
        {
            // as Mono sends them: bit 24 only on the key-down, the X keycode in the scan bits, Super as vk 0 (keycode 133)
            var sent = new System.Collections.Generic.List<string>();
            var hook = new KeyboardHook();
            hook.KeyPressed = (vk, scan, ext, down) => { sent.Add(vk + " " + scan + " " + ext); return true; };
            hook.Install();
            // Each entry holds a message, a wParam and an lParam: a key-down and key-up for vk 13,
            // then a key-down and key-up for vk 0.
            foreach (long[] k in new[] { new long[] { WM_KEYDOWN, 13, 0x41240001 }, new long[] { WM_KEYUP, 13, 0xC0240001 }, new long[] { WM_KEYDOWN, 0, 0x40850001 }, new long[] { WM_KEYUP, 0, 0xC0850001 } })
            {
                Message m = Message.Create(IntPtr.Zero, (int)k[0], (IntPtr)k[1], (IntPtr)k[2]);
                hook.PreFilterMessage(ref m);
            }
            hook.Uninstall();
            // Each key-up must report the same virtual key and extended flag as its key-down.
            // Without that, a key pressed as extended would be released as another key, and vk 0
            // is reported as 91 with extended set.
            Assert.Equal(new[] { "13 0 False", "13 0 False", "91 0 True", "91 0 True" }, sent.ToArray());
        }

        [Fact]
        public void TextCopiedByAnotherProgramReachesTheViewerButOurOwnCopyIsNotSentBack()
        {
            var services = new HostServices();
            services.Settings.AcceptConnections = true;
            services.Settings.PrivateNetworksOnly = false;
            string applied = null, received = null;
            using (var clipboard = new ClipboardMonitor())
            using (var listener = new HostListener(services))
            {
                // joined as MainForm joins it
                clipboard.LocalTextCopied += delegate(string text) { services.RaiseClipboardCopied(text); };
                services.ApplyClipboardText = t => applied = t;
                listener.Start(15551);
                using (var viewer = new ViewerSession())
                {
                    viewer.ClipboardReceived += t => received = t;
                    viewer.Connect("127.0.0.1", 15551, "", 5000);
                    // Waits for the monitor list because screen info arrives only after the host
                    // has started the session.
                    Assert.True(WaitFor(() => viewer.Monitors.Count > 0));   // 画面情報が届いた = ホスト側が開始済み

                    Copy("UTF8_STRING", System.Text.Encoding.UTF8.GetBytes("ホストでコピー"));
                    // Each Poll checks the clipboard for a change made by another program; the
                    // copy from xclip must reach the viewer.
                    Assert.True(WaitFor(() => { clipboard.Poll(); return received != null; }));
                    Assert.Equal("ホストでコピー", received);

                    received = null;
                    viewer.SendClipboard("相手から");
                    Assert.True(WaitFor(() => applied != null));
                    // Writes the viewer's text to the local clipboard, as the host does when it
                    // receives remote text.
                    clipboard.ApplyRemoteText(applied);   // MainForm does this on its UI thread
                    Assert.Equal("相手から", Clipboard.GetText());
                    // Polls six times over about 600 ms. Text that the monitor wrote itself must
                    // not be taken for a new local copy, so nothing is echoed back.
                    for (int i = 0; i < 6; i++) { clipboard.Poll(); Application.DoEvents(); Thread.Sleep(100); }
                    Assert.Null(received);
                }
            }
        }

        [Fact]
        public void ImagesPassTheGuardBothWays()
        {
            using (var clipboard = new ClipboardMonitor())
            {
                // Puts known text on the clipboard so the test can tell whether the image below
                // replaced it.
                clipboard.ApplyRemoteText("前の文字");
                // a PNG header that claims 70000 x 10 pixels is refused before decoding
                byte[] huge = new byte[40];
                new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 1, 17, 112, 0, 0, 0, 10 }.CopyTo(huge, 0);
                // The header is refused before decoding, so the clipboard keeps the earlier text.
                clipboard.ApplyRemoteImage(huge);
                Assert.Equal("前の文字", Clipboard.GetText());
            }
            // A null input gives an empty id.
            Assert.Equal("", ClipboardMonitor.IdOf(null));
            // An empty array still gives a 64-character id.
            Assert.Equal(64, ClipboardMonitor.IdOf(new byte[0]).Length);
            // The current process counts as our own app, and process id 0 does not.
            Assert.True(ClipboardMonitor.WrittenByOurOwnApp(Process.GetCurrentProcess().Id));
            Assert.False(ClipboardMonitor.WrittenByOurOwnApp(0));
        }
    }
}
