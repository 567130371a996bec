/*
 * Builds the application's file locations: data and logs under the user's local application data
 * folder, and the core executable beside the running executable. Each directory getter creates its
 * directory on every access and ignores failures, so a path is returned even when the directory
 * could not be made.
 */
namespace Cydatra.App {
    using Cydatra.Core;
    using System;
    using System.IO;
    using System.Windows.Forms;

    internal static class AppPaths {
        public static string DataDir {
            get {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydatra");
                EnsureDirectory(dir);
                return dir;
            }
        }

        public static string LogsDir {
            get {
                string dir = Path.Combine(DataDir, "logs");
                EnsureDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Errors are swallowed here; a caller finds out only when it uses the path.
        /// </summary>
        static void EnsureDirectory(string dir) {
            try {
                Directory.CreateDirectory(dir);
            } catch (Exception) {
            }
        }

        public static string AppLogPath {
            get { return Path.Combine(LogsDir, "cydatra.log"); }
        }

        public static string CoreLogPath {
            get { return Path.Combine(LogsDir, "cydatra-core.log"); }
        }

        public static string TunLogPath {
            get { return Path.Combine(LogsDir, "cydatra-tun.log"); }
        }

        public static string ConfigPath {
            get { return Path.Combine(DataDir, "config.json"); }
        }

        public static string CoreExePath {
            get {
                return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "cydatra-core7.exe");
            }
        }
    }
}
