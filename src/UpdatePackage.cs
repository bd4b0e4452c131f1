using System;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Windows.Forms;

namespace ClearRemote {
    /// <summary>
    /// The strings start empty, so they are never null until assigned. Version stays null.
    /// </summary>
    sealed class UpdatePackage {
        public Version Version;
        public string Sha256Hex = "";
        public string ExePath = "";
    }
}
