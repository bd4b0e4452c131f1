/*
 * Holds the version string shown in logs and the process-wide current license. The license setter
 * turns null into License.Free, and the volatile field lets a license set on one thread be read
 * from others.
 */
namespace ClearRemote {
    internal static class AppInfo {
        public const string Version = "1.18.0";
        public static string Display { get { return "ClearRemote v" + Version; } }
    }

    internal static class Licensing {
        static volatile License current = License.Free;
        public static License Current {
            get { return current; }
            set { current = value ?? License.Free; }
        }
        public static bool IsPro { get { return current.IsPro; } }
    }
}
