/*
 * Mutable record of one file transfer: direction, paths, byte counts, open stream and a cancel
 * flag.
 */
namespace ClearRemote
{
    internal sealed class TransferState
    {
        public int Id;
        public bool Upload;
        public bool AvoidOverwrite;
        public long Total;
        public long Done;
        public System.IO.FileStream Stream;
        /// <summary>
        /// Volatile, so a write from one thread is visible to others without locking.
        /// </summary>
        public volatile bool Cancelled;
        public string LocalPath = "";
        public string RemotePath = "";
        public string DisplayName = "";
    }
}
