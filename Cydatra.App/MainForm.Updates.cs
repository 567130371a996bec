/*
 * Runs the client's self-update and two related support paths. A check runs on the thread pool
 * under the _updateCheckBusy flag and gets an UpdateManifest, either from the signed release
 * channel when root keys are built in or from the API manifest otherwise. OfferUpdate then
 * installs a mandatory update silently, asks the user, or defers the question. StartUpdateInstall
 * claims _installGuard, downloads and hash-checks the installer in the background, and returns to
 * the UI thread to launch it and exit; the cure page's repair reuses the same download and launch.
 * The log tail also goes to support through telemetry and a chat note, and ShowTunnelFix wires the
 * cure dialog's recheck, repair, report and mode-switch hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    // Updates (check, prompt, download, install), the log sent to support and the tunnel cure page.
    partial class MainForm
    {
        /// <summary>Log lines that go to support with one request.</summary>
        private const int SupportLogLines = 300;

        /// <summary>Longest release note shown in the update question.</summary>
        private const int UpdateNotesMaxChars = 400;

        /// <summary>Timeouts of one installer download attempt.</summary>
        private const int UpdateDownloadTimeoutMs = 30000;

        /// <summary>How often a running download tells the install guard it is alive.</summary>
        private const int UpdateGuardTouchMs = 5000;

        /// <summary>Inno Setup switches of the silent self-update (the installer closes us if we linger).</summary>
        private const string UpdateInstallerArguments = "/SILENT /SP- /SUPPRESSMSGBOXES /NORESTART";

        /// <summary>
        /// Shared by two cases: a download that throws, and a retry loop that gives up with no HTTP
        /// status to report.
        /// </summary>
        private const string UpdateNetworkFailureText = "Не удалось скачать обновление — проверьте интернет и повторите.";
        /// <summary>
        /// Shown when Process.Start fails, and returned by RepairWithInstaller when the launch on
        /// the UI thread reports false.
        /// </summary>
        private const string UpdateInstallerStartFailText = "Не удалось запустить установщик обновления. Скачайте Cydatra с сайта и установите поверх.";

        // One log send at a time; 1 while a send runs.
        private int _supportLogBusy;

        // The update question is on screen.
        private bool _updatePromptOpen;

        // ---------- update check ----------

        /// <summary>The user asked for an update check (settings row, menu).</summary>
        private void RequestUpdateCheck()
        {
            AppLog.Write("update_check: запрошена пользователем");
            // With userAsked true, a check that is already running gets a log line instead of
            // being dropped silently.
            QueueUpdateCheck("manual", true);
        }

        /// <summary>
        /// Starts one update check in the background unless one already runs, an install is under way
        /// or this is the preview build. The settings row shows «Проверяем» until it ends.
        /// </summary>
        private void QueueUpdateCheck(string source, bool userAsked)
        {
            // The preview build returns before the busy flag is touched, so no check ever runs
            // there.
            if (_demo) return;
            // While an installer is being fetched or run, a check could only offer the same or a
            // competing install, so it is skipped.
            if (_installGuard.InFlight)
            {
                AppLog.Write("update_check: пропуск — идёт установка " + _installGuard.InFlightVersion);
                return;
            }
            // CompareExchange sets the flag to 1 only if it was 0. Exactly one caller wins and
            // queues the worker; every other caller sees 1 and returns.
            if (Interlocked.CompareExchange(ref _updateCheckBusy, 1, 0) != 0)
            {
                if (userAsked) AppLog.Write("update_check: проверка уже идёт");
                return;
            }
            // Called after the flag is set, so the row reads the busy state through
            // UpdateCheckInFlight.
            RefreshSettingsUpdateRow();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    CheckUpdateWorker(source, userAsked);
                }
                finally
                {
                    // The reset is in finally so a throwing worker cannot leave the flag at 1,
                    // which would block every later check. The row refresh is handed to OnUi
                    // because this runs on a pool thread.
                    Interlocked.Exchange(ref _updateCheckBusy, 0);
                    OnUi(delegate { RefreshSettingsUpdateRow(); });
                }
            });
        }

        private bool UpdateCheckInFlight()
        {
            // Comparing to 0 and writing 0 never changes the value, so this is an atomic read of
            // the flag.
            return Interlocked.CompareExchange(ref _updateCheckBusy, 0, 0) != 0;
        }

        private bool UpdateDownloading()
        {
            // A download is marked only by a non-empty version string. StartUpdateInstall sets it
            // and FinishUpdateDownload clears it; repair does both through OnUi.
            return !string.IsNullOrEmpty(_updateDownloadingVersion);
        }

        /// <summary>
        /// One pass of the signed update channel. Null when there is no installable release;
        /// <paramref name="signedLeftMachine"/> then says whether the server was asked at all (no root
        /// keys built in: it was not). Network failures propagate to the caller.
        /// </summary>
        private UpdateManifest CheckSignedUpdate(out bool signedLeftMachine)
        {
            // Set to false first so every early return reports that the server was not contacted.
            signedLeftMachine = false;
            var channel = new SignedUpdateChannel(_api, ReleaseTrust.Production, AppLog.Write);
            // An unprovisioned channel returns before any network call, leaving signedLeftMachine
            // false.
            if (!channel.Provisioned) return null;

            var context = new ReleaseContext(AppSettings.BuildTag, AppSettings.Arch, AppSettings.UpdateChannel,
                AppSettings.AppVersion, DateTime.UtcNow);
            // Set true before Check, because from here on the server is asked, even if Check then
            // finds nothing or throws.
            signedLeftMachine = true;
            string error;
            SignedReleaseCheck check = channel.Check(context, out error);
            // A null result and a result without a document both mean "no release". The error text
            // is added to the log only when it is non-empty.
            if (check == null || check.Document == null)
            {
                AppLog.Write("signed update: релиза нет" + (string.IsNullOrEmpty(error) ? string.Empty : " (" + error + ")"));
                return null;
            }
            ReleaseDocument release = check.Document;
            // An expired document is rejected here even though Check returned it.
            if (release.Expired)
            {
                AppLog.Write("signed update: документ релиза " + release.Version + " просрочен — к установке не допускается");
                return null;
            }
            // A release with no usable installer address also yields null, so callers need only
            // one null test.
            UpdateManifest manifest = ManifestFromRelease(release);
            if (manifest == null)
                AppLog.Write("signed update: в релизе " + release.Version + " нет установщика");
            return manifest;
        }

        // The installer of a verified release: the first .exe among its files, its address taken from the blob base.
        private static UpdateManifest ManifestFromRelease(ReleaseDocument release)
        {
            // Files are scanned in order and the first path ending in .exe wins, compared
            // case-insensitively, so "Setup.EXE" matches too.
            ReleaseFile installer = null;
            foreach (ReleaseFile file in release.Files)
            {
                if (file.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    installer = file;
                    break;
                }
            }
            if (installer == null) return null;

            string url;
            Uri absolute;
            // An absolute path is used as is. A relative one is joined to BlobBase with exactly
            // one slash, so "base/" plus "/x.exe" gives "base/x.exe". With no base, the release is
            // treated as having no installer.
            if (Uri.TryCreate(installer.Path, UriKind.Absolute, out absolute))
                url = installer.Path;
            else if (release.BlobBase.Length > 0)
                url = release.BlobBase.TrimEnd('/') + "/" + installer.Path.TrimStart('/');
            else
                return null;

            // ReleasedAt stays null when IssuedAt is DateTime.MinValue; otherwise it is formatted
            // with the invariant culture.
            return new UpdateManifest
            {
                Version = release.Version,
                Url = url,
                Sha256 = installer.Sha256,
                Mandatory = release.Mandatory,
                Notes = release.Notes,
                ReleasedAt = release.IssuedAt == DateTime.MinValue
                    ? null
                    : release.IssuedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
        }

        // The release this build would install now: signed when the root keys are built in, else the legacy manifest.
        private UpdateManifest FetchUpdateManifest()
        {
            // Only the built-in root keys decide the path. Once they are configured, a null from
            // the signed check is returned as is and the API manifest is not consulted.
            if (ReleaseTrust.Production.IsConfigured)
            {
                bool leftMachine;
                return CheckSignedUpdate(out leftMachine);
            }
            return _api.GetUpdateManifest(AppSettings.BuildTag, AppSettings.Arch, AppSettings.UpdateChannel);
        }

        // ---------- the question ----------

        /// <summary>
        /// Offers a found update. A mandatory update with no session up installs on its own, within the
        /// silent-retry budget; otherwise the user is asked. An automatic question waits while the window
        /// is hidden or another dialog is open — the badge keeps the version until then.
        /// </summary>
        private void OfferUpdate(UpdateManifest manifest, string source, bool userAsked)
        {
            // Nothing to offer: no manifest, preview build, disposed form or empty version.
            if (manifest == null || _demo || IsDisposed || string.IsNullOrEmpty(manifest.Version)) return;
            if (_installGuard.InFlight)
            {
                AppLog.Write("update_offer: пропуск — идёт установка " + _installGuard.InFlightVersion);
                return;
            }
            // Used twice below: in the mandatory-install decision, and in the question text that
            // warns the VPN will drop.
            bool connected = _state == ConnectionState.Connected;
            // Only automatic offers can install silently; when the user asked, the question is
            // always shown.
            if (!userAsked && UpdateNoticePolicy.ShouldInstallMandatory(manifest.Mandatory, source, connected))
            {
                InstallerLaunch launch = SilentUpdateDecision(manifest.Version);
                // Cooldown ends the offer with no question. AskHuman falls through to the dialog
                // below.
                if (launch == InstallerLaunch.SkipCooldown) return;
                if (launch == InstallerLaunch.Allow)
                {
                    // The attempt is recorded before the download starts, so the count grows even
                    // if this attempt later fails.
                    NoteSilentUpdateAttempt(manifest.Version);
                    StartUpdateInstall(manifest, source);
                    return;
                }
                // AskHuman: the silent attempts did not take — the user decides.
            }
            // An automatic question waits while the window is hidden, minimized or under another
            // dialog. A question the user asked for is shown regardless.
            if (!userAsked && (!Visible || WindowState == FormWindowState.Minimized || TopmostDialog() != null))
            {
                AppLog.Write("update_offer: вопрос отложен — окно скрыто или занято (версия " + manifest.Version + ")");
                return;
            }
            // MessageBox.Show pumps messages, so a second offer could arrive while the first
            // question is open; this keeps it to one dialog.
            if (_updatePromptOpen) return;

            DialogResult answer;
            // Cleared in finally so a throwing Show cannot leave later questions blocked.
            _updatePromptOpen = true;
            try
            {
                answer = MessageBox.Show(this, UpdateQuestionText(manifest, connected), "Cydatra",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            }
            finally
            {
                _updatePromptOpen = false;
            }
            // The form can be disposed while the modal box waits for an answer.
            if (IsDisposed) return;

            string version = manifest.Version.Trim();
            if (answer == DialogResult.Yes)
            {
                AppLog.Write("update_prompt accepted version=" + version + " source=" + source);
                TrackUpdatePrompt(TelemetryEventTypes.UpdatePromptAccepted, version, manifest.Mandatory, source);
                StartUpdateInstall(manifest, source);
                return;
            }
            AppLog.Write("update_prompt later version=" + version + " source=" + source);
            TrackUpdatePrompt(TelemetryEventTypes.UpdatePromptLater, version, manifest.Mandatory, source);
            // A declined mandatory update is not remembered as skipped, so automatic checks keep
            // offering it.
            if (manifest.Mandatory) return;
            // Automatic checks stop asking about this version; the badge and the settings row keep it.
            try { AppSettings.SkippedUpdateVersion = version; }
            catch (Exception ex) { AppLog.Write("update_skip_save_fail " + ex.GetType().Name + ": " + ex.Message); }
        }

        private static string UpdateQuestionText(UpdateManifest manifest, bool connected)
        {
            string text = "Вышла новая версия Cydatra — " + manifest.Version.Trim() + ".";
            if (manifest.Mandatory)
                text += " Это обязательное обновление: без него программа может перестать подключаться.";
            string notes = (manifest.Notes ?? string.Empty).Trim();
            // Notes of 450 characters are cut to the first 400, trailing whitespace is trimmed and
            // "…" is appended, giving at most 401 characters.
            if (notes.Length > UpdateNotesMaxChars) notes = notes.Substring(0, UpdateNotesMaxChars).TrimEnd() + "…";
            if (notes.Length > 0) text += Environment.NewLine + Environment.NewLine + notes;
            text += Environment.NewLine + Environment.NewLine;
            // The VPN warning appears only while connected.
            if (connected) text += "На время установки VPN отключится, а после неё подключится снова. ";
            return text + "Обновить сейчас?";
        }

        /// <summary>
        /// The update notice reached the user (badge or question): counted once per version and launch,
        /// with the running count of showings kept in the settings.
        /// </summary>
        private void ReportUpdatePromptShown(string version, bool mandatory, string source)
        {
            if (_demo || string.IsNullOrEmpty(version)) return;
            string key = version.Trim();
            // _updateShownReportedFor holds the last trimmed version reported in this launch; an
            // ordinal match means this notice was already counted.
            if (string.Equals(_updateShownReportedFor, key, StringComparison.Ordinal)) return;
            _updateShownReportedFor = key;
            // Starts at 1 so the log and telemetry still carry a count if the settings read
            // throws.
            int shown = 1;
            try
            {
                // The increment is computed before the write, so if the write throws, shown still
                // holds the new value.
                shown = AppSettings.UpdateNoticeShownCount + 1;
                AppSettings.UpdateNoticeShownCount = shown;
            }
            catch (Exception ex)
            {
                AppLog.Write("update_notice_count_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            AppLog.Write("update_prompt shown version=" + key + " source=" + (source ?? "-")
                + " count=" + shown.ToString(CultureInfo.InvariantCulture));
            if (_telemetry != null)
                _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt(TelemetryEventTypes.UpdatePromptShown, key, mandatory, source, shown));
        }

        private void TrackUpdatePrompt(string type, string version, bool mandatory, string source)
        {
            if (_telemetry == null) return;
            int shown = 0;
            // A failed read sends 0 as the count, and the prompt event is still sent.
            try { shown = AppSettings.UpdateNoticeShownCount; }
            catch (Exception) { }
            _telemetry.Enqueue(ConnectivityEvents.UpdatePrompt(type, version, mandatory, source, shown));
        }

        /// <summary>
        /// The title-bar badge and the settings row «Обновить до версии…»: the known release is offered at
        /// once; a version remembered from an earlier launch is fetched first and offered when it comes.
        /// </summary>
        private void OnUpdateBadgeClicked()
        {
            if (_demo) return;
            // A click during a download only logs; it never starts a second install.
            if (UpdateDownloading())
            {
                AppLog.Write("update_badge: обновление уже скачивается (" + _updateDownloadingVersion + ")");
                return;
            }
            UpdateManifest pending = _pendingUpdate;
            // The remembered release is offered only while it is still newer than this build.
            // Otherwise a fresh check runs, and its result arrives later.
            if (pending != null && UpdateNoticePolicy.IsNewerSafe(AppSettings.AppVersion, pending.Version))
            {
                // userAsked is true, so the question is neither deferred nor replaced by a silent
                // install.
                OfferUpdate(pending, "badge", true);
                return;
            }
            QueueUpdateCheck("badge", true);
        }

        // ---------- silent attempts of a mandatory update ----------

        private static InstallerLaunch SilentUpdateDecision(string version)
        {
            // These defaults (no earlier version, no time, count 0) apply when the stored values
            // cannot be read.
            string lastVersion = null;
            DateTime? lastAt = null;
            int count = 0;
            try
            {
                lastVersion = AppSettings.SilentUpdateAttemptVersion;
                lastAt = AppSettings.SilentUpdateAttemptAtUtc;
                count = AppSettings.SilentUpdateAttemptCount;
            }
            catch (Exception ex)
            {
                AppLog.Write("update_retry_read_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            // The policy compares this build, the offered version and the stored attempt history
            // with the current time. The decision is logged with the attempt count.
            InstallerLaunch launch = UpdateRetryPolicy.ShouldLaunchInstaller(AppSettings.AppVersion, version,
                lastVersion, lastAt, count, DateTime.UtcNow);
            AppLog.Write(UpdateRetryPolicy.DecisionLine(launch, version, count));
            return launch;
        }

        private static void NoteSilentUpdateAttempt(string version)
        {
            try
            {
                // The next count is computed from the stored version before it is overwritten.
                // Swapping these steps would compare the version with itself.
                int next = UpdateRetryPolicy.NextAttemptCount(AppSettings.SilentUpdateAttemptVersion, version,
                    AppSettings.SilentUpdateAttemptCount);
                AppSettings.SilentUpdateAttemptVersion = version.Trim();
                AppSettings.SilentUpdateAttemptAtUtc = DateTime.UtcNow;
                AppSettings.SilentUpdateAttemptCount = next;
            }
            catch (Exception ex)
            {
                AppLog.Write("update_retry_save_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ---------- download and install ----------

        // UI thread: claims the install guard, shows the download on the badge and downloads in the background.
        private void StartUpdateInstall(UpdateManifest manifest, string source)
        {
            // Trimmed once so the guard, the badge, the file name and the logs all share one key.
            string version = manifest.Version.Trim();
            // TryBegin fails while another install holds the guard; then nothing changes,
            // including the badge.
            if (!_installGuard.TryBegin(version))
            {
                AppLog.Write("update_install: пропуск — уже ставится " + _installGuard.InFlightVersion);
                return;
            }
            // Set before UpdateNoticeBadge so the badge shows the download as it starts.
            _updateDownloadingVersion = version;
            UpdateNoticeBadge();
            AppLog.Write("update_download start version=" + version + " source=" + (source ?? "-"));
            ThreadPool.QueueUserWorkItem(delegate
            {
                string path;
                string failure;
                try
                {
                    // Exceptions that the retry loop rethrows end up here and become the generic
                    // network text.
                    failure = DownloadUpdateInstaller(manifest, out path);
                }
                catch (Exception ex)
                {
                    AppLog.Write("update_download_fail " + ex.GetType().Name + ": " + ex.Message);
                    path = null;
                    failure = UpdateNetworkFailureText;
                }
                string readyPath = path;
                string captured = failure;
                // The result goes back through OnUi because FinishUpdateDownload touches the badge
                // and shows dialogs.
                OnUi(delegate { FinishUpdateDownload(version, source, readyPath, captured); });
            });
        }

        private void FinishUpdateDownload(string version, string source, string path, string failure)
        {
            // Cleared on both outcomes, before the badge refresh, so the badge stops showing the
            // download either way.
            _updateDownloadingVersion = null;
            if (failure != null)
            {
                // Only failure releases the guard. On success it stays held through
                // LaunchUpdateInstaller, which releases it only if the launch fails.
                _installGuard.End(version);
                UpdateNoticeBadge();
                TrackUpdateDownloadFailure(version, source, failure);
                ShowUpdateError(failure);
                return;
            }
            UpdateNoticeBadge();
            LaunchUpdateInstaller(path, version, source);
        }

        /// <summary>
        /// Downloads the release's installer (https, our backend only), retrying per UpdateDownloadPolicy,
        /// asking for a fresh manifest once when the file moved, and checks its SHA-256. Null on success with
        /// the file in <paramref name="path"/>; otherwise the text for the user. Background thread only.
        /// </summary>
        private string DownloadUpdateInstaller(UpdateManifest manifest, out string path)
        {
            path = null;
            // Both checks run before any network traffic. Without a hash the file could not be
            // verified, so it is not fetched at all.
            if (manifest == null || string.IsNullOrEmpty(manifest.Url))
                return "Сервер Cydatra не дал адрес файла обновления — повторите позже.";
            if (string.IsNullOrEmpty(manifest.Sha256))
                return "Сервер Cydatra не дал контрольную сумму обновления — ставить такой файл небезопасно.";

            string version = manifest.Version.Trim();
            string url = manifest.Url;
            string sha = manifest.Sha256;
            // Every attempt for a version writes to the same path, so a retry replaces what an
            // earlier attempt left.
            string target = UpdateInstallerPath(version);
            bool manifestRefreshed = false;
            int attempts = 0;
            while (true)
            {
                // Checked on every pass, because a refreshed manifest can swap url inside the
                // loop.
                if (!UpdateDownloadPolicy.IsTrustedDownloadUrl(url, AppSettings.ClientApiBaseUrl, BackendEndpoints.Instance))
                {
                    AppLog.Write("update_download_refused: адрес файла не на нашем бэкенде или не https");
                    return "Адрес файла обновления не прошёл проверку — обновление не поставлено.";
                }
                attempts++;
                Exception error = null;
                try
                {
                    DownloadToFile(url, target);
                }
                catch (Exception ex)
                {
                    // Exceptions the policy does not count as retryable leave the method and reach
                    // the caller's catch.
                    if (!UpdateDownloadPolicy.IsRetryableTransport(ex)) throw;
                    error = ex;
                }
                // A completed transfer leaves the loop; the hash check below decides whether the
                // file is kept.
                if (error == null) break;

                HttpStatusCode? status = UpdateDownloadPolicy.StatusOf(error);
                AppLog.Write("update_download_attempt_fail n=" + attempts.ToString(CultureInfo.InvariantCulture)
                    + " status=" + (status.HasValue ? ((int)status.Value).ToString(CultureInfo.InvariantCulture) : "-")
                    + " " + error.GetType().Name);
                // The manifest is refreshed at most once per download. Its address is used only if
                // it has a url, a hash and the same trimmed version. attempts then returns to 0,
                // so the new address gets the full retry budget.
                if (!manifestRefreshed && UpdateDownloadPolicy.ShouldRefreshManifest(status))
                {
                    manifestRefreshed = true;
                    UpdateManifest fresh = null;
                    try { fresh = FetchUpdateManifest(); }
                    catch (Exception ex) { AppLog.Write("update_manifest_refresh_fail " + ex.GetType().Name); }
                    if (fresh != null && !string.IsNullOrEmpty(fresh.Url) && !string.IsNullOrEmpty(fresh.Sha256)
                        && string.Equals((fresh.Version ?? string.Empty).Trim(), version, StringComparison.Ordinal))
                    {
                        AppLog.Write("update_download: файл переехал — берём адрес из свежего манифеста");
                        url = fresh.Url;
                        sha = fresh.Sha256;
                        attempts = 0;
                        continue;
                    }
                }
                // When the policy gives up, an HTTP status goes into the message; without one the
                // network text is used.
                if (!UpdateDownloadPolicy.ShouldRetry(attempts, status))
                    return status.HasValue
                        ? "Сервер Cydatra не отдал файл обновления (код " + ((int)status.Value).ToString(CultureInfo.InvariantCulture) + ") — повторите позже."
                        : UpdateNetworkFailureText;
                // Touch before the wait, so the guard sees activity during the retry delay as well
                // as during transfers.
                _installGuard.Touch();
                Thread.Sleep(UpdateDownloadPolicy.RetryDelayMs(attempts));
            }

            // Checked against sha, which may have come from the refreshed manifest rather than the
            // original one.
            if (!UpdateChecker.VerifyFileSha256(target, sha))
            {
                AppLog.Write("update_download_fail: контрольная сумма не сошлась version=" + version);
                // The bad file is deleted so the next try downloads it again instead of finding it
                // in place.
                TryDeleteFile(target);
                return "Скачанный файл обновления повреждён — повторите, Cydatra скачает его заново.";
            }
            AppLog.Write("update_download done version=" + version);
            path = target;
            return null;
        }

        // One attempt: the whole file into a .part beside the target, renamed when complete.
        private void DownloadToFile(string url, string target)
        {
            // The .part file sits in the same directory, so File.Move is a plain rename. A broken
            // transfer never leaves a file under the installer's own name.
            string dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string partial = target + ".part";
            HttpWebRequest request = ApiHttp.CreateRequest(url);
            request.Method = "GET";
            // Timeout bounds getting the response; ReadWriteTimeout bounds each read from the
            // stream.
            request.Timeout = UpdateDownloadTimeoutMs;
            request.ReadWriteTimeout = UpdateDownloadTimeoutMs;
            request.UserAgent = AppSettings.AppTag;
            using (HttpWebResponse response = ApiHttp.GetResponse(request))
            using (Stream input = response.GetResponseStream())
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int touched = Environment.TickCount;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    // The unchecked difference survives TickCount wrapping: with touched =
                    // 2147483000 and a wrapped now = -2147483000, the difference is 1296 ms, not a
                    // huge negative number.
                    if (unchecked(Environment.TickCount - touched) >= UpdateGuardTouchMs)
                    {
                        _installGuard.Touch();
                        touched = Environment.TickCount;
                    }
                }
            }
            // File.Move fails when the destination exists, so a file left under that name is
            // removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(partial, target);
        }

        // The installer keeps the setup name the update-files wait recognises (InstallerPresence).
        private static string UpdateInstallerPath(string version)
        {
            // The build tag "legacy" selects the other setup-name prefix.
            string prefix = string.Equals(AppSettings.BuildTag, "legacy", StringComparison.Ordinal)
                ? "CydatraLegacySetup" : "CydatraSetup";
            string safe = string.Empty;
            foreach (char c in version ?? string.Empty)
                safe += char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_';
            return Path.Combine(Path.Combine(AppPaths.DataDir, "updates"), prefix + "-" + safe + ".exe");
        }

        private static void TryDeleteFile(string path)
        {
            // Errors are logged rather than thrown, so a stuck file cannot change the message the
            // user gets.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { AppLog.Write("update_file_delete_fail " + ex.GetType().Name); }
        }

        /// <summary>
        /// UI thread: starts the downloaded installer and closes the app so the files can be replaced. A live
        /// session leaves the resume mark: the new version connects again by itself.
        /// </summary>
        private bool LaunchUpdateInstaller(string path, string version, string source)
        {
            // The guard is marked working before the launch and stays held, since the app exits on
            // success.
            _installGuard.MarkWorking();
            // Connecting counts as a live session too, so an interrupted connect also resumes
            // after the update.
            bool resume = _state == ConnectionState.Connected || _state == ConnectionState.Connecting;
            if (resume)
            {
                try { AppSettings.ResumeAfterUpdateMark = DateTime.UtcNow; }
                catch (Exception ex) { AppLog.Write("update_resume_mark_fail " + ex.GetType().Name + ": " + ex.Message); }
            }
            try
            {
                // UseShellExecute lets the shell start the setup file with the Inno switches set
                // above.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = UpdateInstallerArguments,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("update_installer_start_fail " + ex.GetType().Name + ": " + ex.Message);
                // On start failure the guard is released, and a resume mark written here is reset
                // to DateTime.MinValue so it no longer holds this launch's time.
                _installGuard.End(version);
                if (resume)
                {
                    try { AppSettings.ResumeAfterUpdateMark = DateTime.MinValue; }
                    catch (Exception) { }
                }
                UpdateNoticeBadge();
                TrackUpdateDownloadFailure(version, source, "installer_start: " + ex.GetType().Name);
                ShowUpdateError(UpdateInstallerStartFailText);
                return false;
            }
            AppLog.Write("update_installer_started version=" + version + " source=" + (source ?? "-")
                + (resume ? " resume=1" : string.Empty));
            // The app exits right after the installer starts; true reaches RepairWithInstaller
            // through Invoke.
            ExitApp();
            return true;
        }

        private void TrackUpdateDownloadFailure(string version, string source, string cause)
        {
            if (_telemetry == null) return;
            // The cause is the user-facing failure text, or "installer_start:" plus the exception
            // type name.
            _telemetry.Track("update_download_fail", "warning", cause,
                new Dictionary<string, string>
                {
                    { "version", version ?? string.Empty },
                    { "source", source ?? string.Empty },
                    { "arch", AppSettings.Arch },
                });
        }

        /// <summary>
        /// The cure page's «Скачать и восстановить»: takes the current release's installer, checks it and
        /// starts it. Null once the installer has started; otherwise the reason. Background thread only.
        /// </summary>
        private string RepairWithInstaller()
        {
            UpdateManifest manifest;
            try
            {
                // Same source as an update check: the signed channel when keys are built in, else
                // the API manifest.
                manifest = FetchUpdateManifest();
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_repair_manifest_fail " + ex.GetType().Name + ": " + ex.Message);
                return "Не удалось связаться с сервером Cydatra — проверьте интернет и повторите.";
            }
            // A null manifest covers both "no release" and a signed release without a usable
            // installer.
            if (manifest == null || string.IsNullOrEmpty(manifest.Version))
                return "Сервер Cydatra сейчас не отдаёт установщик — повторите позже.";

            string version = manifest.Version.Trim();
            // Claimed on this background thread; a running install makes repair return a message
            // instead of waiting.
            if (!_installGuard.TryBegin(version))
                return "Установка уже идёт — дождитесь её конца.";
            // The version and badge change go through OnUi, like every other change of the
            // download marker.
            OnUi(delegate { _updateDownloadingVersion = version; UpdateNoticeBadge(); });
            string path;
            string failure;
            try
            {
                failure = DownloadUpdateInstaller(manifest, out path);
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_repair_download_fail " + ex.GetType().Name + ": " + ex.Message);
                path = null;
                failure = UpdateNetworkFailureText;
            }
            if (failure != null)
            {
                _installGuard.End(version);
                OnUi(delegate { _updateDownloadingVersion = null; UpdateNoticeBadge(); });
                TrackUpdateDownloadFailure(version, "repair", failure);
                return failure;
            }
            string readyPath = path;
            // Invoke waits for the UI thread to run the launch, unlike OnUi, so this thread can
            // return its result.
            bool started = (bool)Invoke((Func<bool>)delegate
            {
                _updateDownloadingVersion = null;
                UpdateNoticeBadge();
                return LaunchUpdateInstaller(readyPath, version, "repair");
            });
            // Null means the installer started and the app is exiting.
            return started ? null : UpdateInstallerStartFailText;
        }

        // ---------- the log for support ----------

        /// <summary>
        /// Settings → «Отправить журнал в поддержку»: the log tail goes out as manual log lines and one
        /// chat message tells support about it, with a description of this computer.
        /// </summary>
        private void SendLogToSupport()
        {
            if (_demo) return;
            // The same CompareExchange gate as the update check: one send at a time, later clicks
            // only log.
            if (Interlocked.CompareExchange(ref _supportLogBusy, 1, 0) != 0)
            {
                AppLog.Write("support_log: отправка уже идёт");
                return;
            }
            // The note is built before queueing, so it describes the mode and state at the moment
            // of the click.
            string note = "Отправляю журнал программы." + Environment.NewLine + SupportMachineText();
            AppLog.Write("support_log_request src=settings");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string failure;
                try
                {
                    failure = SendSupportLog(note);
                }
                catch (Exception ex)
                {
                    AppLog.Write("support_log_fail " + ex.GetType().Name + ": " + ex.Message);
                    failure = "Не удалось отправить журнал — проверьте интернет и повторите.";
                }
                finally
                {
                    // The flag is cleared before the result box appears, so another send may start
                    // while it is on screen.
                    Interlocked.Exchange(ref _supportLogBusy, 0);
                }
                string captured = failure;
                OnUi(delegate
                {
                    // A null result shows the success text with the information icon; any failure
                    // text gets the warning icon.
                    MessageBox.Show(this,
                        captured ?? "Журнал отправлен в поддержку. Ответ придёт в «Поддержку» — закрывать программу не нужно.",
                        "Cydatra", MessageBoxButtons.OK,
                        captured == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            });
        }

        /// <summary>
        /// Sends the log tail (as the chat's «Отправить логи» does) and then <paramref name="note"/> to the
        /// support chat. Null on success; otherwise the text for the user. Background thread only.
        /// </summary>
        private string SendSupportLog(string note)
        {
            TelemetryClient telemetry = _telemetry;
            // With telemetry missing or disabled, nothing is sent, and the user is told which
            // setting blocks it.
            if (telemetry == null || !telemetry.Enabled)
            {
                AppLog.Write("support_log refused: telemetry off");
                return "Журнал не отправлен: «Отчёты об ошибках» выключены в настройках. Включите их и повторите.";
            }
            AppLog.Write("support_log_send");
            // Flush so this line is on disk before the tail is read.
            AppLog.Flush(1500);
            // A null tail means the log file could not be read, which is different from an empty
            // list of lines.
            List<string> tail = LogTail.ReadLastLines(AppPaths.AppLogPath, SupportLogLines);
            if (tail == null)
            {
                AppLog.Write("support_log_fail log unreadable");
                return "Файл журнала не прочитался — попробуйте ещё раз через минуту.";
            }
            // wire counts the lines the telemetry queue accepted. Zero out of a non-empty tail is
            // a failure, while an empty tail passes.
            int wire = AppLogStream.PublishManual(tail, telemetry.TrackManualLog);
            telemetry.Flush();
            AppLog.Write("support_log_published lines=" + wire.ToString(CultureInfo.InvariantCulture)
                + " of=" + tail.Count.ToString(CultureInfo.InvariantCulture));
            if (wire == 0 && tail.Count > 0)
                return "Журнал не ушёл: очередь отчётов не приняла его. Повторите отправку позже.";

            // Without a chat client, publishing the log counts as success and no note is sent.
            if (_chat == null) return null;
            // A cached token is tried first; EnsureClientToken is asked only when none is cached.
            string token = CachedToken();
            if (string.IsNullOrEmpty(token)) token = EnsureClientToken();
            if (string.IsNullOrEmpty(token))
            {
                AppLog.Write("support_log_note skipped: no session");
                return "Журнал отправлен, а сообщение в поддержку — нет: не удалось войти. Откройте «Поддержку» и напишите туда.";
            }
            // Example: the note followed by "Строк журнала: 300." when the full tail was accepted.
            string text = (note ?? string.Empty) + Environment.NewLine
                + "Строк журнала: " + wire.ToString(CultureInfo.InvariantCulture) + ".";
            try
            {
                // Only ApiException is caught below; other exceptions propagate to the caller.
                _chat.SendMessage(token, text, null, null);
            }
            catch (ApiException ex)
            {
                AppLog.Write("support_log_note_fail " + ex.Code + " http=" + ex.StatusCode.ToString(CultureInfo.InvariantCulture));
                // The code "support_disabled" gets its own text. Every other API error gets the
                // generic retry text.
                return string.Equals(ex.Code, "support_disabled", StringComparison.Ordinal)
                    ? "Журнал отправлен, но поддержка сейчас не принимает сообщения."
                    : "Журнал отправлен, а сообщение в поддержку — нет. Повторите позже.";
            }
            AppLog.Write("support_log_note_sent");
            return null;
        }

        // This computer and this copy, for support: Windows, architecture, version, mode and state.
        private string SupportMachineText()
        {
            // Reads _selectedMode and _state when called, so it reflects the moment of the call.
            return "Windows: " + AppSettings.OsDescription + " (" + AppSettings.Arch + ")" + Environment.NewLine
                + "Cydatra " + AppSettings.AppVersion + " (" + AppSettings.BuildTag + ")" + Environment.NewLine
                + "Режим: " + ConnectionModes.Title(_selectedMode) + ", " + SupportStateWord();
        }

        private string SupportStateWord()
        {
            switch (_state)
            {
                case ConnectionState.Connected: return "подключено";
                case ConnectionState.Connecting: return "подключается";
                case ConnectionState.Disconnecting: return "отключается";
                // An empty headline is shown as "-" so the line keeps its shape.
                case ConnectionState.Error: return "ошибка: " + (string.IsNullOrEmpty(_errorHeadline) ? "-" : _errorHeadline);
                // Disconnected and any state not listed above read as disconnected.
                default: return "отключено";
            }
        }

        // ---------- the cure page ----------

        /// <summary>
        /// Opens the cure page for <paramref name="diagnosis"/> (tunnel, system proxy, browser policy or
        /// browser extension) with the hooks it needs; <paramref name="performFixOnShown"/> starts the
        /// extensions fix as soon as it shows. A successful repair or mode choice clears the error fix.
        /// </summary>
        private void ShowTunnelFix(TunnelDiagnosis diagnosis, bool performFixOnShown)
        {
            if (diagnosis == null || IsDisposed) return;
            // The preview build shows a preview form with only the fix-on-shown flag set and no
            // hooks.
            if (_demo)
            {
                using (TunnelFixForm preview = TunnelFixForm.CreateForPreview(diagnosis))
                {
                    preview.PerformFixOnShown = performFixOnShown;
                    preview.ShowDialog(this);
                }
                return;
            }
            AppLog.Write("tunnel_fix_open code=" + diagnosis.Code + " fix=" + diagnosis.Fix);
            // The three policy checks decide whether the problem lies on the browser side. That
            // decides whether ContinueInBrowser is offered below.
            bool browserSide = ProxyCapability.IsMine(diagnosis) || BrowserProxyPolicy.IsMine(diagnosis)
                || BrowserExtensionPolicy.IsMine(diagnosis);
            // The machine text is taken once on opening, so reports built later describe the state
            // at that moment.
            string machine = SupportMachineText();
            bool openLogs = false;
            using (var form = new TunnelFixForm(diagnosis))
            {
                form.PerformFixOnShown = performFixOnShown;
                form.Recheck = delegate { return RecheckTunnelFix(diagnosis); };
                form.Repair = RepairWithInstaller;
                // With a chat client, the page builds and sends its own report. Without one,
                // ShowLogs sets a flag and closes the page, and the logs open only after the
                // dialog is disposed.
                if (_chat != null)
                {
                    form.BuildReport = delegate(TunnelDiagnosis shown) { return TunnelFixReport(shown, machine); };
                    form.SendReport = SendSupportLog;
                }
                else
                {
                    form.ShowLogs = delegate { openLogs = true; form.Close(); };
                }
                form.SwitchMode = delegate { return SwitchModeFromFix(ConnectionMode.FullTunnel); };
                // Browser-only is the way out of a tunnel blocker, not of a browser-side one.
                if (!browserSide) form.ContinueInBrowser = delegate { return SwitchModeFromFix(ConnectionMode.BrowserOnly); };
                form.ShowDialog(this);
                // _errorFix is cleared only when it is the same object as the repaired diagnosis,
                // so a newer error set meanwhile survives.
                if (form.Repaired && !IsDisposed)
                {
                    AppLog.Write("tunnel_fix_repaired code=" + diagnosis.Code);
                    if (ReferenceEquals(_errorFix, diagnosis)) _errorFix = null;
                    UpdateModeLine();
                }
            }
            if (openLogs && !IsDisposed) OpenLogs();
        }

        // Background thread: the same question asked again, by the check that produced the diagnosis.
        private TunnelDiagnosis RecheckTunnelFix(TunnelDiagnosis shown)
        {
            // For the proxy case the tunnel gate is refreshed first. If that throws, the proxy
            // description is built without a blocker.
            if (ProxyCapability.IsMine(shown))
            {
                TunnelDiagnosis blocker;
                try { blocker = TunnelGate.Refresh(false); }
                catch (Exception ex)
                {
                    AppLog.Write("proxy_recheck_env_fail " + ex.GetType().Name);
                    blocker = null;
                }
                return ProxyCapability.Describe(ProxyCapability.Inspect(), blocker);
            }
            if (BrowserProxyPolicy.IsMine(shown))
                return BuildBrowserBypassDiagnosis(_browserWatch.EverSawProxy);
            if (BrowserExtensionPolicy.IsMine(shown))
                return BuildBrowserExtensionDiagnosis();
            // Any other diagnosis is a tunnel one, so a fresh gate refresh answers it.
            return TunnelGate.Refresh(false);
        }

        private static string TunnelFixReport(TunnelDiagnosis diagnosis, string machine)
        {
            // With no diagnosis the report is just the machine text.
            if (diagnosis == null) return machine;
            return "Не получается: " + diagnosis.Headline + " (" + diagnosis.Short + ")." + Environment.NewLine
                + "Код: " + diagnosis.Code + Environment.NewLine
                + machine;
        }

        /// <summary>
        /// The cure page's mode choice: saves <paramref name="target"/> and reconnects when a session or a
        /// failed attempt is on screen. Null on success; otherwise the reason for the page. UI thread.
        /// </summary>
        private string SwitchModeFromFix(ConnectionMode target)
        {
            // A mode change in the middle of a connect or disconnect is refused with a message for
            // the page.
            if (_state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting)
                return "Сейчас идёт подключение — повторите через минуту.";
            if (target == ConnectionMode.FullTunnel)
            {
                // Full tunnel is refused while the current gate says it is unavailable. The page
                // then shows the capitalized short reason followed by the action.
                TunnelDiagnosis gate = TunnelGate.Current;
                if (gate != null && !gate.Available)
                    return Capitalize(gate.Short) + ". " + gate.Action;
            }
            // The mode is saved and the page's error fix dropped before the UI lines refresh, so
            // they show the new choice.
            _selectedMode = target;
            WriteTrafficMode(target);
            _fullTunnelRequested = target == ConnectionMode.FullTunnel;
            _errorFix = null;
            UpdateModeLine();
            UpdateModeSwitch();
            // Browser-only stops an idle tunnel that the new mode no longer uses.
            if (target == ConnectionMode.BrowserOnly) StopIdleTunnelForBrowserOnly();
            AppLog.Write("mode_changed_from_fix mode=" + ConnectionModes.Serialize(target));
            // Reconnects after an error, or when connected in another mode. Connected in
            // BrowserOnly with target FullTunnel reconnects; connected in the same mode does not.
            bool reconnect = _state == ConnectionState.Error
                || (_state == ConnectionState.Connected && _activeMode != target);
            if (reconnect) BeginConnect();
            return null;
        }
    }
}
