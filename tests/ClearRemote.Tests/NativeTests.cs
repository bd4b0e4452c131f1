/*
 * Checks that ScreenCapturer copies what the X screen shows. The test shows a borderless window in
 * a known colour, captures a region that contains it, and reads one pixel inside the window and
 * one outside it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ClearRemote;
using Xunit;

namespace ClearRemote.Tests
{
    // 画面の取り込み（ScreenCapturer → 表示中の X 画面）。
    public class NativeTests
    {
        [Fact]
        public void CapturerCopiesWhatTheScreenShows()
        {
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(40, 30, 120, 80), BackColor = Color.FromArgb(200, 30, 90) })
            using (var capturer = new ScreenCapturer())
            {
                form.Show();
                capturer.SetBounds(new Rectangle(20, 20, 200, 120));
                // 描画が済むまで少し回す
                int pixel = 0;
                // Tries up to 50 times with 20 ms between tries, about one second, for the window
                // to be painted.
                for (int i = 0; i < 50 && pixel != Color.FromArgb(200, 30, 90).ToArgb(); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                    Assert.True(capturer.Capture());
                    // 画面の (100, 70) は領域の (80, 50)
                    pixel = Marshal.ReadInt32(capturer.Bits, 50 * capturer.Stride + 80 * 4);
                }
                Assert.Equal(Color.FromArgb(200, 30, 90).ToArgb(), pixel);
                // 窓の外（画面の (30, 25)）はその色ではない
                Assert.NotEqual(pixel, Marshal.ReadInt32(capturer.Bits, 5 * capturer.Stride + 10 * 4));
            }
        }
    }
}
