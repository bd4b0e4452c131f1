using System;
using System.IO;
using System.Windows.Forms;

namespace ClearRemote {
    // フォルダを1つ選ぶ。やめたときは null。
    internal static class FolderPicker {
        public static string Pick(IWin32Window owner, string description, string initialFolder) {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                try {
                    if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dialog.SelectedPath = initialFolder;
                } catch { }
                if (dialog.ShowDialog(owner) != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath)) return null;
                return dialog.SelectedPath;
            }
        }
    }
}
