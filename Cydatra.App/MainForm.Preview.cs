/*
 * Seeds MainForm with canned location data for preview states and declares the form's shared enums
 * and layout types. It also uploads the log tail on a chat request and defines two small
 * coordinators. The manual log upload runs on the thread pool and returns its outcome to the UI
 * thread through OnUi. DeviceIdResolution lets concurrent callers share one lookup and hands back
 * the queued continuations when it finishes. SessionHealthProbeGate lets one health probe run at a
 * time and counts a result only if the session epoch has not changed.
 */
using System;
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        // Preview-only: seed the cached location state for a location-* demo state
        // that needs more than one flag.
        private void ApplyLocationPreview(string demoState)
        {
            // Demo names are compared after trimming and lower-casing. Any name that does not
            // start with "location" leaves the form untouched.
            string ds = (demoState ?? string.Empty).Trim().ToLowerInvariant();
            if (!ds.StartsWith("location", StringComparison.Ordinal)) return;
            // --demo location-de+degraded: base state, then a state modifier.
            string dsState = null;
            int dsPlus = ds.IndexOf('+');
            // A '+' at index 0 is ignored. For "location-de+degraded", the modifier "degraded" is
            // applied first, and ds becomes "location-de" for the switch below.
            if (dsPlus > 0)
            {
                dsState = ds.Substring(dsPlus + 1);
                ds = ds.Substring(0, dsPlus);
                ApplyDemoState(dsState);
            }
            // Cases that run a live state use the modifier when one was given and "connected"
            // otherwise.
            string locState = dsState ?? "connected";
            const string locJson = "{\"locations\":[{\"code\":\"de\",\"name\":{\"ru\":\"Германия\",\"en\":\"Germany\"},\"city\":{\"ru\":\"Франкфурт\"},\"status\":\"ok\",\"load\":\"low\",\"nodes\":[{\"host\":\"n1.nodes.example\",\"port\":2053}]},{\"code\":\"nl\",\"name\":{\"ru\":\"Нидерланды\"},\"city\":{\"ru\":\"Амстердам\"},\"status\":\"ok\",\"load\":\"mid\",\"nodes\":[{\"host\":\"n2.nodes.example\",\"port\":2053}]},{\"code\":\"fi\",\"name\":{\"ru\":\"Финляндия\"},\"city\":{\"ru\":\"Хельсинки\"},\"status\":\"ok\",\"load\":\"low\",\"nodes\":[{\"host\":\"n3.nodes.example\",\"port\":2053}]},{\"code\":\"kz\",\"name\":{\"ru\":\"Казахстан\"},\"city\":{\"ru\":\"Алматы\"},\"status\":\"busy\",\"load\":\"high\",\"nodes\":[{\"host\":\"pr1.nodes.example\",\"port\":443}]},{\"code\":\"ba\",\"name\":{\"ru\":\"Босния и Герцеговина\"},\"city\":{\"ru\":\"Сараево\"},\"status\":\"ok\",\"load\":\"low\",\"nodes\":[{\"host\":\"ba1.nodes.example\",\"port\":2053}]},{\"code\":\"us\",\"name\":{\"ru\":\"США\"},\"city\":{\"ru\":\"Нью-Йорк\"},\"status\":\"down\"}],\"request\":{\"enabled\":true}}";
            LocationsCatalog locations = ServerLocations.ParseCatalog(locJson);
            // Every case starts from the Auto choice over the fixed catalog. Names that match no
            // case, such as a bare "location", keep that baseline.
            _loc.Restore(null, locations);                 // "Авто" baseline
            _locPings = LocationForm.PreviewPings();
            _accountEmail = "ivan@example.com";
            // Case order matters inside several arms: the choice is restored before the connection
            // state, and NoteServed and ApplyCatalog run after the state so they act on the seeded
            // choice.
            switch (ds)
            {
                case "location-de":              // countries known, Auto selected
                    _loc.Restore("de", locations);
                    break;
                case "location-connected":       // live tunnel on "Авто"
                    ApplyDemoState(locState);
                    _activeProfile = _profiles.Count > 0 ? _profiles[0] : null;
                    break;
                case "location-picker":          // locations screen, "Авто" selected
                    _demoSection = "location";
                    break;
                case "location-picker-de":       // locations screen, Germany selected
                    _loc.Restore("de", locations);
                    _demoSection = "location";
                    break;
                case "location-request":
                case "location-request-filled":
                case "location-request-error":
                    // Strips the "location-" prefix, so "location-request-error" opens section
                    // "location:request-error".
                    _demoSection = "location:" + ds.Substring("location-".Length);
                    break;
                case "location-done":            // sent-confirmation copy
                    _demoSection = "location:done";
                    break;
                case "location-fallback":        // served location differs from the choice
                    _loc.Restore("fi", locations);
                    ApplyDemoState(locState);
                    _activeProfile = _profiles.Count > 0 ? _profiles[0] : null;
                    // Records a served location that differs from the restored "fi" choice.
                    _loc.NoteServed(new ServedLocation("auto", "down"), "fi");
                    break;
                case "location-switching":       // new choice confirming while connecting
                    ApplyDemoState("connecting");
                    _loc.Select("nl", tunnelUp: false, connecting: true);
                    break;
                case "location-dropped":         // chosen country missing from the catalog
                    // "se" is absent from the catalog above, so the following ApplyCatalog runs
                    // against a choice it cannot find. The dropped flag is not read.
                    _loc.Restore("se", locations);
                    ApplyDemoState(locState);
                    // The profile is set only when the seeded state ended up Connected.
                    _activeProfile = _state == ConnectionState.Connected && _profiles.Count > 0 ? _profiles[0] : null;
                    bool previewDropped;
                    _loc.ApplyCatalog(locations, out previewDropped);
                    break;
                case "location-error":           // country failed — Connect error
                    _loc.Restore("nl", locations);
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, "Серверы страны не ответили. Попробуйте ещё раз или подключитесь через «Авто».");
                    break;
            }
            // The final choice is copied into the subscription and the button signature is cleared
            // before the mode line and counters are refreshed.
            _subscription.Location = _loc.Choice;
            _locButtonSignature = null;
            // Resync the window chrome to what was just seeded.
            UpdateModeLine();
            UpdateCounters();
        }

        // Stage width for a 960px window at the default scale.
        internal static readonly int DefaultStageWidth = StageWidthFor(960);

        // Headline fonts in area order (status, wordmark, title, body).
        private static readonly Font[] HeadlineFonts = new[]
        {
            Brand.FontStatus, Brand.FontWordmark, Brand.FontTitle, Brand.FontBody,
        };

        private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

        private static readonly object EvidenceSync = new object();

        internal static readonly Color TelegramBlue = Color.FromArgb(38, 165, 228);

        // The action a click on a doc-hub row performs.
        internal enum DocRowClick { Nothing, OpenUrl, OpenSection }

        internal static readonly string[] DocRowSlots = new[] { "device2", "site" };

        private enum AccountScreen
        {
            Profile,
            Plans,
            Support,
            Devices
        }

        /// <summary>
        /// Idle shares Disconnected's value, so both names compare equal and cannot both appear as
        /// switch cases.
        /// </summary>
        private enum ConnectionState
        {
            Disconnected,
            Connecting,
            Connected,
            Disconnecting,
            Error,
            Idle = Disconnected
        }

        /// <summary>
        /// Subscribe and TariffOnly are aliases of Default and compare equal to it.
        /// </summary>
        private enum PlansMode
        {
            Default,
            Renew,
            Upgrade,
            Card,
            Subscribe = Default,
            TariffOnly = Default
        }

        /// <summary>
        /// Field order and widths follow the Win32 FLASHWINFO layout; CbSize is expected to hold
        /// the structure's size.
        /// </summary>
        private struct FlashInfo
        {
            public uint CbSize;
            public IntPtr Hwnd;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        internal struct Grid
        {
            public int Shrink;
            public int StageWidth;
            public int DialSize;
            public int SurfaceHeight;
            public int StatusTop;
            public int TextTop;
            public int TextBottom;
            public int TrafficBarWidth;
            public bool TileGrid;
            public int TileHeight;
            public int PlanStripTop;
            public int Air;
            public int WindowHeight;
        }

        internal static int PreviewDpi = 96;

        /// <summary>
        /// Replaces the status text only when the form is already Disconnected. In any other state
        /// it does nothing, so a connecting or connected status is not overwritten.
        /// </summary>
        private void ShowProxyClearedStatus()
        {
            if (_state == ConnectionState.Disconnected)
                SetState(ConnectionState.Disconnected, "Отключено. Старые настройки прокси сняты — интернет работает");
        }

        // One pending chat button action.
        private sealed class ChatActionPending
        {
            public ChatActionRequest Request;
            public ConnectionMode Target;
            /// <summary>
            /// A WinForms timer raises Tick on the UI thread.
            /// </summary>
            public System.Windows.Forms.Timer Watchdog;
        }

        /// <summary>
        /// The field is read once here, so the worker uses the telemetry instance current at the
        /// time of the call even if _telemetry is replaced later.
        /// </summary>
        private void StartManualLogs(ChatActionRequest request)
        {
            // The marker is written before the read so the upload includes it.
            TelemetryClient telemetry = _telemetry;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ChatActionOutcome captured;
                try
                {
                    AppLog.Write("manual_logs_request id=" + request.Id);
                    // Flush so the marker is on disk before the tail is read.
                    AppLog.Flush(1500);
                    // Reads at most the last 300 lines. A null result is treated as unreadable and
                    // produces a failure that carries user-facing text.
                    List<string> tail = LogTail.ReadLastLines(AppPaths.AppLogPath, 300);
                    if (tail == null)
                    {
                        AppLog.Write("manual_logs_fail log unreadable");
                        captured = ChatActionOutcome.Failed(
                            ChatActionKind.ManualLogs, "log_unreadable",
                            "Файл журнала не прочитался — попробуйте ещё раз через минуту.");
                    }
                    else
                    {
                        // The returned count is logged beside the tail's size as "lines=X of=Y".
                        int wire = AppLogStream.PublishManual(tail, telemetry.TrackManualLog);
                        telemetry.Flush();
                        AppLog.Write("manual_logs_sent lines=" + wire.ToString(CultureInfo.InvariantCulture)
                            + " of=" + tail.Count.ToString(CultureInfo.InvariantCulture));
                        captured = ChatActionOutcome.Done(
                            ChatActionKind.ManualLogs, "app_logs");
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("manual_logs_fail " + ex.GetType().Name + ": " + ex.Message);
                    captured = ChatActionOutcome.Failed(
                        ChatActionKind.ManualLogs, "log_unreadable");
                }
                // Whatever the outcome, FinishChatAction runs on the UI thread.
                OnUi(delegate
                {
                    FinishChatAction(request, captured);
                });
            });
        }
    }

    // Coalesces concurrent lookups; waiters run only when the lookup succeeded.
    internal sealed class DeviceIdResolution
    {
        /// <summary>
        /// Queues the continuation even when a lookup is already running. Only the caller that gets
        /// true should start the lookup. For example, A gets true and B gets false, and
        /// Complete(true) then returns [A, B].
        /// </summary>
        public bool Begin(Action continuation)
        {
            lock (_gate)
            {
                if (continuation != null) _waiters.Add(continuation);
                if (_running) return false;
                _running = true;
                return true;
            }
        }

        /// <summary>
        /// On failure the queued continuations are dropped without running. In both cases the list
        /// is cleared and the running flag reset, so the next Begin starts a fresh lookup. The
        /// returned array is run by the caller outside the lock.
        /// </summary>
        public Action[] Complete(bool success)
        {
            lock (_gate)
            {
                Action[] waiters = success ? _waiters.ToArray() : new Action[0];
                _waiters.Clear();
                _running = false;
                return waiters;
            }
        }

        private readonly object _gate = new object();
        private readonly List<Action> _waiters = new List<Action>();
        private bool _running;
    }

    // One session health probe, tagged with the session epoch it was started under.
    internal sealed class SessionHealthProbe
    {
        public readonly int SessionEpoch;
        public readonly long ProbeId;
        public readonly string Host;
        public readonly int Port;
        public readonly bool FullTunnel;
        public readonly int ProxyPort;
        public readonly bool OwnedProbeAllowed;

        public SessionHealthProbe(int sessionEpoch, long probeId, string host, int port,
            bool fullTunnel, int proxyPort, bool ownedProbeAllowed)
        {
            SessionEpoch = sessionEpoch;
            ProbeId = probeId;
            Host = host;
            Port = port;
            FullTunnel = fullTunnel;
            ProxyPort = proxyPort;
            OwnedProbeAllowed = ownedProbeAllowed;
        }
    }

    // Allows one probe at a time; a completed probe counts only for the current epoch.
    internal sealed class SessionHealthProbeGate
    {
        private SessionHealthProbe _active;
        private long _next;

        public bool Busy { get { return _active != null; } }

        /// <summary>
        /// Returns null while a probe is active. Otherwise it stores and returns a new probe whose
        /// id counts up from 1.
        /// </summary>
        public SessionHealthProbe Begin(int epoch, string host, int port,
            bool fullTunnel, int proxyPort, bool ownedProbeAllowed)
        {
            if (_active != null) return null;
            return _active = new SessionHealthProbe(
                epoch, ++_next, host, port, fullTunnel, proxyPort, ownedProbeAllowed);
        }

        /// <summary>
        /// A probe that is not the active one is ignored and does not free the gate. For example, a
        /// probe started at epoch 3 and completed at epoch 4 clears the gate but returns false, as
        /// does any probe completed with connected false.
        /// </summary>
        public bool Complete(SessionHealthProbe probe, int currentEpoch, bool connected)
        {
            if (!ReferenceEquals(_active, probe)) return false;
            _active = null;
            return connected && probe.SessionEpoch == currentEpoch;
        }
    }
}
