/*
 * Appends timestamped lines to the application log through one bounded writer, created on first
 * use and shared under a lock, then publishes the message to AppLogStream. I/O, access and
 * security errors during the write are swallowed, and publishing still happens after them.
 */
namespace Cydatra.App {
    using System;
    using Cydatra.Core;
    using System.Globalization;
    using System.IO;
    using System.Security;
    using System.Windows.Forms;

    internal static class AppLog {
        static readonly object Sync = new object();
        static BoundedLogWriter _writer;

        public static void Write(string message) {
            Write(message, message);
        }

        public static void Write(string message, string wire) {
            try {
                string msg = message ?? string.Empty;
                // Records over 65536 characters are cut and marked; the wire text passed to
                // Publish is not cut.
                if (msg.Length > 65536) {
                    msg = msg.Substring(0, 65536) + " [log_record_truncated]";
                }
                // The timestamp uses local time with its UTC offset, formatted with the invariant
                // culture.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture) + "  " + msg;
                lock (Sync) {
                    if (_writer == null) {
                        _writer = new BoundedLogWriter(AppPaths.AppLogPath,
                            2097152L, 2, 1048576, 256);
                    }
                    _writer.TryWriteLine(line);
                }
            } catch (System.IO.IOException) {
                // Logging must never break the app; ignore write failures.
            } catch (System.UnauthorizedAccessException) {
                // Logging must never break the app; ignore write failures.
            } catch (SecurityException) {
                // Logging must never break the app; ignore write failures.
            }
            AppLogStream.Publish(wire);
        }

        /// <summary>
        /// The writer is read under the lock but flushed outside it, so flushing does not block
        /// Write; with no writer yet nothing is pending, and the result is true.
        /// </summary>
        public static bool Flush(int timeoutMs = 3000) {
            BoundedLogWriter writer;
            lock (Sync) {
                writer = _writer;
            }
            return writer == null || writer.Flush(timeoutMs);
        }
    }
}
