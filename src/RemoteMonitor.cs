/*
 * Plain data record describing one monitor: its index, size, position, primary flag and display
 * name.
 */
namespace ClearRemote
{
    internal sealed class RemoteMonitor
    {
        public int Index;
        public int Width;
        public int Height;
        public int Left;
        public int Top;
        public bool HasPosition;
        public bool IsPrimary;

        /// <summary>
        /// Returns Name alone, so string conversion shows only the monitor's name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        public string Name = "";
    }
}
