/*
 * Performs one update check in a fixed order. It confirms the root keys exist and the stored state
 * is intact. It then fetches and verifies the key certificate against that state, saving at once
 * if the key epoch rose. Next it fetches the signed release for the caller's build, arch, channel
 * and version and verifies it with the certified keys. Last, it saves if the release's seq raised
 * the stored minimum.
 */
using System;
using Cydatra.Core;

namespace Cydatra.Core
{
    public sealed class SignedUpdateChannel
    {
        private readonly TrialApi _api;
        private readonly ReleaseTrust _trust;
        private readonly Action<string> _log;

        public SignedUpdateChannel(TrialApi api, ReleaseTrust trust, Action<string> log)
        {
            if (api == null) throw new ArgumentNullException("api");
            _api = api;
            // A null trust falls back to ReleaseTrust.Production.
            _trust = trust ?? ReleaseTrust.Production;
            // A no-op logger, so later code calls _log without null checks.
            _log = log ?? (_ => { });
        }

        public bool Provisioned { get { return _trust.IsConfigured; } }

        /// <summary>
        /// Один заход канала обновлений. null - релиза нет; <paramref name="error"/> тогда
        /// называет причину, если она известна: нет корневых ключей, состояние повреждено,
        /// сервер не отдал сертификат ключей или документ не прошёл проверку.
        /// </summary>
        public SignedReleaseCheck Check(ReleaseContext context, out string error)
        {
            error = null;
            if (context == null) throw new ArgumentNullException("context");
            if (!Provisioned) { error = "корневые ключи не вшиты"; return null; }

            var state = UpdateState.Load(null);
            // Stops before any server call when stored state cannot be relied on.
            if (!state.IsTrusted) { error = "состояние обновлений повреждено"; return null; }

            string keyCert = _api.GetUpdateKeyCertificate();
            if (string.IsNullOrEmpty(keyCert))
            {
                error = "сервер не отдал сертификат ключей";
                return null;
            }

            // Kept so state is saved only when the certificate check actually raised the epoch.
            int epochBefore = state.KeyEpoch;
            KeyCertificate keys = ReleaseVerifier.VerifyKeyCertificate(keyCert, _trust, state, out error);
            if (keys == null) return null;
            // запомнить эпоху сразу: документ релиза могут и не принести
            if (state.KeyEpoch > epochBefore) TrySave(state);

            string releaseJson = _api.GetSignedRelease(
                context.Build, context.Arch, context.Channel, context.CurrentVersion);
            // An empty response means no release; nothing here sets error.
            if (string.IsNullOrEmpty(releaseJson)) return null;

            ReleaseDocument release = ReleaseVerifier.VerifyRelease(releaseJson, keys, context, state, out error);
            if (release == null) return null;
            // Expired documents are still returned and only logged; it is up to the caller to
            // refuse them.
            if (release.Expired) _log("signed update: документ релиза просрочен");
            if (state.RaiseMinSeq(release.Seq)) TrySave(state);
            return new SignedReleaseCheck(release, keys);
        }

        /// <summary>
        /// Save failures are logged, not thrown, so the check result is still returned and the
        /// raised values live only in memory.
        /// </summary>
        private void TrySave(UpdateState state)
        {
            try { state.Save(null); }
            catch (Exception ex) { _log("signed update: не удалось сохранить состояние: " + ex.Message); }
        }
    }
}
