/*
 * Reference-counts overlapping remote-control sessions so that the Windows "hide pointer while
 * typing" setting is switched off when the first session starts and switched back on only when the
 * last one ends. EnterControlled and LeaveControlled share a counter and a flag under one lock.
 * The flag makes sure the setting is restored only if this class turned it off itself. Reads and
 * writes call SystemParametersInfoW as the signed-in user, and test hooks can replace them.
 * Failures are logged rather than thrown.
 */
using System;
using System.Runtime.InteropServices;

namespace ClearRemote
{
    /// <summary>「入力中はポインターを消す」を遠隔操作の最中だけ一時的に切る。</summary>
    /// <remarks>
    /// 人が直前に動かしていた間しかポインターは現れない、という Windows の仕掛けを逆手に取るもの。
    /// 遠隔にしている間はうちの側からは一切動かさないので、保存してある設定のままではポインターが
    /// 出っぱなしになり、人がノートPCを手に取ると戸惑う。そこで最中だけ無視するよう Windows に伝える。
    /// アプリを終わらせる前に必ず戻す。
    /// </remarks>
    internal static class PointerComfort
    {
        /// <summary>
        /// SPIF_SENDCHANGE broadcasts the change so that running programs pick up the new value.
        /// </summary>
        private const uint SPI_GETMOUSEVANISH = 0x1020;
        private const uint SPI_SETMOUSEVANISH = 0x1021;
        private const uint SPIF_SENDCHANGE = 0x0002;

        // 同時に動いている遠隔操作が 2 系統でもこの値は 1 つしかないので、数えておいて最後まで戻さない。
        private static readonly object gate = new object();
        /// <summary>
        /// For example, Enter and Enter give 2 with one write, Leave gives 1 with no change, and
        /// the final Leave gives 0 and restores.
        /// </summary>
        private static int controlled;
        private static bool weTurnedItOff;

        /// <summary>テストで実際の設定に触れないようにするための抑止。</summary>
        internal static bool SuppressForTest;
        /// <summary>
        /// When set, these hooks replace the native read and write entirely.
        /// </summary>
        internal static Func<bool> ReadVanishForTest;
        internal static Action<bool> WriteVanishForTest;

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SystemParametersInfoW")]
        private static extern bool SpiGet(uint action, uint param, ref bool val, uint winIni);

        /// <summary>
        /// The get call and the set call use the same entry point with different signatures: get
        /// fills a bool by reference, while set passes the value itself in the pointer-sized
        /// parameter.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SystemParametersInfoW")]
        private static extern bool SpiSet(uint action, uint param, IntPtr val, uint winIni);

        private static bool ReadVanish()
        {
            var test = ReadVanishForTest;
            if (test != null) return test();

            // この設定は対話ログオンの利用者のものなので、SYSTEM のままだと自分の設定を読む。
            bool on = false;
            SignedInUser.AsOperator(delegate { SpiGet(SPI_GETMOUSEVANISH, 0, ref on, 0); }, "ポインター設定の取得");
            return on;
        }

        private static void WriteVanish(bool on)
        {
            var test = WriteVanishForTest;
            if (test != null) { test(on); return; }
            SignedInUser.AsOperator(delegate
            {
                SpiSet(SPI_SETMOUSEVANISH, 0, on ? new IntPtr(1) : IntPtr.Zero, SPIF_SENDCHANGE);
            }, "ポインター設定の変更");
        }

        /// <summary>遠隔操作が始まったことを伝える。最初の 1 回目だけ切る。</summary>
        public static void EnterControlled()
        {
            if (SuppressForTest) return;
            lock (gate)
            {
                // The counter is incremented before the try, so a session still counts even if the
                // read throws, and its later Leave keeps the count balanced.
                if (++controlled != 1) return;   // すでに他の操作が始まっているなら触らない
                try
                {
                    if (ReadVanish())
                    {
                        WriteVanish(false);
                        // The flag is set only after the write returns, so a throwing write leaves
                        // nothing to restore.
                        weTurnedItOff = true;
                        Log.Write("操作中は「入力中はポインターを消す」を一時的にオフにしました。");
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("ポインター設定を変更できませんでした（無視して続行）: " + ex.Message);
                }
            }
        }

        /// <summary>遠隔操作が終わったことを伝える。最後の 1 回になったら必ず戻す。</summary>
        public static void LeaveControlled()
        {
            if (SuppressForTest) return;
            lock (gate)
            {
                // This guard keeps an unmatched Leave from driving the count negative.
                if (controlled > 0) controlled--;
                if (controlled != 0 || !weTurnedItOff) return;
                // The flag is cleared before writing, so a failed restore is not attempted again.
                weTurnedItOff = false;
                try
                {
                    WriteVanish(true);
                    Log.Write("「入力中はポインターを消す」を元に戻しました。");
                }
                catch (Exception ex)
                {
                    Log.Write("ポインター設定を戻せませんでした: " + ex.Message);
                }
            }
        }

        internal static void ResetForTest()
        {
            // Clears the counter and flag without touching the real setting.
            lock (gate) { controlled = 0; weTurnedItOff = false; }
        }
    }
}
