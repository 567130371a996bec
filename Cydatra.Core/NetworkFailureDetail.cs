/*
 * Builds one space-separated "key=value" line from an exception for logging: WebException status
 * and HTTP code, Win32 native code, a Win32-facility HRESULT, and the type of the inner exception
 * with its socket error or its own inner type. Keys appear in that fixed order, and any that don't
 * apply are left out, so the result may be empty.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Cydatra.Core {
    /// <summary>
    /// Подробности сетевого сбоя в виде пар «ключ=значение» для лога.
    /// </summary>
    public static class NetworkFailureDetail {
        public static string Describe(Exception error) {
            if (error == null) {
                // A null exception gives an empty string, the same as an exception with nothing to
                // report.
                return string.Empty;
            }

            StringBuilder text = new StringBuilder();
            WebException webEx = error as WebException;
            if (webEx != null) {
                Append(text, "status", webEx.Status.ToString());
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                if (response != null) {
                    // Written only when the server sent an HTTP response, as the numeric status,
                    // e.g. http=503.
                    Append(text, "http", ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                }
            }

            Win32Exception win32 = error as Win32Exception;
            if (win32 != null) {
                Append(text, "win32", win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
            }

            uint hresult = (uint)error.HResult;
            // Keeps HRESULTs whose upper 16 bits are 0x8007, the failure HRESULTs that wrap a
            // Win32 code; e.g. 0x80070002 is written as hresult=0x80070002, lowercase and eight
            // digits.
            if ((hresult & 0xFFFF0000u) == 0x80070000u) {
                Append(text, "hresult", "0x" + hresult.ToString("x8", CultureInfo.InvariantCulture));
            }

            Exception inner = error.InnerException;
            if (inner != null) {
                // Only one level deeper is inspected, plus a second level by type name only when
                // that inner exception is an IOException.
                Append(text, "inner", inner.GetType().Name);
                SocketException socket = inner as SocketException;
                if (socket != null) {
                    Append(text, "socket", socket.SocketErrorCode.ToString());
                }
                IOException io = inner as IOException;
                if (io != null && io.InnerException != null) {
                    Append(text, "inner2", io.InnerException.GetType().Name);
                }
            }

            return text.ToString();
        }

        private static void Append(StringBuilder text, string key, string value) {
            // Empty values are dropped, so no bare "key=" appears.
            if (string.IsNullOrEmpty(value)) {
                return;
            }
            if (text.Length > 0) {
                text.Append(' ');
            }
            text.Append(key).Append('=').Append(value);
        }
    }
}
