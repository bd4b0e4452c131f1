/*
 * A plain data holder for one visible screen: its name, bounds rectangle, primary flag and an
 * index.
 */
using System.Drawing;

namespace ClearRemote
{
    /// <summary>接続中の端末で見えている画面</summary>
    internal sealed class MonitorInfo
    {
        public string Name;
        public Rectangle Bounds;
        public bool Primary;
        public int Index;
    }
}
