using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("ClearRemote.Tests")]

namespace ClearRemote
{
    internal static class Program
    {
        /// <summary>終了したあとにタスクスケジューラから起動するタスク名（管理者版への切り替え）。</summary>
        internal static string StartTaskOnExit;

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string mode = args.Length > 0 ? args[0] : "";
            bool tray = false;
            Log.FilePath = Path.Combine(AppSettings.Folder, "clearremote.log");
            // 画面を持たない起動（サービス・補助・更新）は、2重起動の確認より前にここで振り分ける
            switch (mode)
            {
                case "-tray": tray = true; break;
                case AgentMode.ServiceSwitch: AgentMode.RunService(); return 0;
                case AgentMode.PrepareSwitch: AgentMode.PrepareService(); return 0;
                case AgentMode.RestartSwitch: Log.FilePath = Path.Combine(ServiceControl.SharedFolder, "agent.log"); AgentMode.RestartService(); return 0;
                case ClipboardRelay.HelperSwitch: ClipboardRelay.RunHelper(); return 0;
                case Updater.FinishSwitch: Updater.FinishUpdate(args); return 0;
                case "": break;
                default: Log.Write("不明な引数を無視します: " + mode); break;
            }

            if (!SingleInstance.TryClaim())
            {
                // 自動起動（-tray）のときは黙って終わる
                if (!tray) SingleInstance.SignalFirst();
                return 0;
            }

            Licensing.Current = License.Load();
            var services = new HostServices();
            services.Settings = AppSettings.Load();
            if (tray) services.Settings.StartMinimized = true;

            Application.Run(new MainForm(services));

            // 遠隔操作中に切った「入力中はポインターを消す」が残っていれば戻す（数は 0 で止まる）
            PointerComfort.LeaveControlled();
            SingleInstance.Release();
            if (!string.IsNullOrEmpty(StartTaskOnExit))
            {
                try
                {
                    var psi = new ProcessStartInfo("schtasks.exe", "/Run /TN \"" + StartTaskOnExit + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process.Start(psi)) { }
                }
                catch (Exception ex) { Log.Write("タスクから起動できませんでした: " + ex.Message); }
            }
            return 0;
        }
    }
}
