/*
 * Decides whether the app may change the current user's Windows proxy settings and turns the
 * answer into diagnoses shown to the user. Inspect and InspectBeforeApply read registry policy
 * values plus either the Internet Settings key's ACL or a writable open of that key, and Classify
 * reduces them to a ProxyBlockReason. After a write, ClassifyApplied compares a SystemProxyState
 * with the app's port, and ShouldRefuse and ExplainNotApplied combine that outcome with the
 * earlier reason. Describe builds the TunnelDiagnosis and encodes the reason in its Code, so
 * IsMine and MineReason can recover it from the diagnosis later.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cydatra.Core
{
    public static class ProxyCapability
    {
        /// <summary>
        /// A DWORD of 1 for this policy value, in either the user or the machine hive, is read as a
        /// proxy lock.
        /// </summary>
        const string IeControlPanelPolicy = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
        const string IeProxyPolicyValue = "Proxy";

        /// <summary>
        /// ProxySettingsPerUser of 0 under this key, in either hive, makes SettingsAreMachineWide
        /// true.
        /// </summary>
        const string ProxyPerUserPolicy = @"Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";
        const string ProxyPerUserValue = "ProxySettingsPerUser";

        /// <summary>
        /// Registry access bits tested in ACL entries: set value and create subkey.
        /// </summary>
        const int KeySetValue = 0x0002;
        const int KeyCreateSubKey = 0x0004;
        /// <summary>
        /// GENERIC_WRITE and GENERIC_ALL; an entry carrying either bit counts for every right
        /// FirstVerdict checks.
        /// </summary>
        const int GenericWriteOrAll = 0x40000000 | 0x10000000;

        /// <summary>
        /// Passed unchanged to every TunnelDiagnosis that Describe builds.
        /// </summary>
        const string FixedNote = "Готово: Windows снова разрешает менять настройки прокси.";
        const string HeadlineText = "Windows не даёт менять настройки прокси";
        // Запись удалась, но не удержалась: сразу после записи в настройках снова
        // стояло прежнее.
        const string NotAppliedHeadline = "Windows не приняла настройки прокси";
        /// <summary>
        /// IsMine and MineReason recognise and parse codes by this prefix, so Code, IsMine and
        /// MineReason must agree on it.
        /// </summary>
        const string CodePrefix = "Proxy";

        /// <summary>
        /// A read-only check that judges the key's ACL without opening it for writing; if the ACL
        /// gives no answer (null), the reason stays None unless a policy lock is found.
        /// </summary>
        public static ProxyBlockReason Inspect()
        {
            return Classify(ReadPolicyLock(), ReadWritableQuietly(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"));
        }

        /// <summary>
        /// The stronger check used before applying: it opens the key with write access, so a
        /// refusal surfaces here as Denied.
        /// </summary>
        public static ProxyBlockReason InspectBeforeApply()
        {
            return Classify(ReadPolicyLock(), ProbeWritable());
        }

        /// <summary>
        /// A policy lock wins over anything the ACL or the probe says; writable null means unknown
        /// and counts as not blocked, so only a definite false yields Denied.
        /// </summary>
        public static ProxyBlockReason Classify(bool policyLocked, bool? writable)
        {
            if (policyLocked) return ProxyBlockReason.PolicyLocked;
            if (writable == false) return ProxyBlockReason.Denied;
            return ProxyBlockReason.None;
        }

        /// <summary>
        /// For a refusal already observed, the result is never None: PolicyLocked when a policy is
        /// found, Denied otherwise.
        /// </summary>
        internal static ProxyBlockReason ClassifyRefusal()
        {
            return ReadPolicyLock() ? ProxyBlockReason.PolicyLocked : ProxyBlockReason.Denied;
        }

        public static bool IsBlocked(ProxyBlockReason reason)
        {
            return reason != ProxyBlockReason.None;
        }

        /// <summary>
        /// Registry values are checked first: when known, a disabled proxy or a server other than
        /// exactly our port means the write did not hold (Reverted). With the registry unknown, the
        /// connection view alone decides, and with neither known the answer is Unknown. A registry
        /// holding our proxy while the connection view shows it off or elsewhere gives Ignored.
        /// Example: registry enabled on port 8080 with ourPort 8080, connection view known with
        /// proxy off, gives Ignored.
        /// </summary>
        public static ProxyApplyResult ClassifyApplied(SystemProxyState state, int ourPort)
        {
            if (state == null || ourPort <= 0) return ProxyApplyResult.Unknown;

            if (state.RegistryKnown)
            {
                if (state.RegistryEnable == 0 || !IsExactlyOurs(state.RegistryServer, ourPort))
                    return ProxyApplyResult.Reverted;
            }
            else if (!state.ConnectionsKnown)
                return ProxyApplyResult.Unknown;

            if (state.ConnectionsKnown && (!state.ConnectionsProxyOn || !IsExactlyOurs(state.ConnectionsServer, ourPort)))
                return ProxyApplyResult.Ignored;

            return ProxyApplyResult.Applied;
        }

        // Где именно стоит прокси сейчас — по обоим источникам сразу: записанное в
        // реестр и настоящий вид в «Параметрах сети Windows».
        public static string DescribeVerdict(SystemProxyState state, int ourPort)
        {
            // A null state reports both sources as unknown. Example output: keys=mine conn=off
            // port=8080.
            if (state == null) return "keys=? conn=?";
            return "keys=" + Where(state.RegistryKnown, state.RegistryEnable != 0,
                        state.RegistryServer, ourPort)
                 + " conn=" + Where(state.ConnectionsKnown, state.ConnectionsProxyOn,
                        state.ConnectionsServer, ourPort)
                 + " port=" + ourPort.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns ? for an unknown source and off for a disabled proxy. It returns other when
        /// ProxyRepairPolicy.TryGetOurPort finds no port, mine when that port equals ourPort, and
        /// ours:&lt;port&gt; otherwise. Example: server port 8081 with ourPort 8080 gives
        /// ours:8081.
        /// </summary>
        public static string Where(bool known, bool on, string server, int ourPort)
        {
            if (!known) return "?";
            if (!on) return "off";

            int port;
            if (!ProxyRepairPolicy.TryGetOurPort(server, out port)) return "other";
            return port == ourPort ? "mine" : "ours:" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverted always refuses; Ignored refuses only when the earlier inspection already found
        /// a block; Unknown and Applied never refuse.
        /// </summary>
        public static bool ShouldRefuse(ProxyApplyResult applied, ProxyBlockReason hint)
        {
            if (applied == ProxyApplyResult.Reverted) return true;
            return applied == ProxyApplyResult.Ignored && IsBlocked(hint);
        }

        /// <summary>
        /// Keeps a concrete PolicyLocked or Denied hint; any other hint, None included, becomes
        /// NotApplied, so the user gets the did-not-hold explanation.
        /// </summary>
        public static ProxyBlockReason ExplainNotApplied(ProxyBlockReason hint)
        {
            return hint == ProxyBlockReason.PolicyLocked || hint == ProxyBlockReason.Denied
                ? hint
                : ProxyBlockReason.NotApplied;
        }

        /// <summary>
        /// Requires a parsed port equal to ourPort; a server string that yields no port is not
        /// ours.
        /// </summary>
        static bool IsExactlyOurs(string proxyServer, int ourPort)
        {
            int port;
            return ProxyRepairPolicy.TryGetOurPort(proxyServer, out port) && port == ourPort;
        }

        /// <summary>
        /// The Proxy policy is checked in the user hive, then the machine hive, and machine-wide
        /// proxy settings also count as a lock. A missing key or value reads as null, which never
        /// equals 1, so absence means unlocked.
        /// </summary>
        static bool ReadPolicyLock()
        {
            if (ReadDword(RegistryHive.CurrentUser, IeControlPanelPolicy, IeProxyPolicyValue) == 1
                || ReadDword(RegistryHive.LocalMachine, IeControlPanelPolicy, IeProxyPolicyValue) == 1)
                return true;

            return SettingsAreMachineWide();
        }

        // Оба отказа Windows выглядят одинаково: запись просто не заходит. Разница между
        // ними единственная, и ровно она меняет, что предложить человеку.
        internal static bool SettingsAreMachineWide()
        {
            // The machine value is read first and either hive holding 0 is enough; absent values
            // give null and do not count.
            return ReadDword(RegistryHive.LocalMachine, ProxyPerUserPolicy, ProxyPerUserValue) == 0
                || ReadDword(RegistryHive.CurrentUser, ProxyPerUserPolicy, ProxyPerUserValue) == 0;
        }

        /// <summary>
        /// Opens the hive in the view that matches the OS bitness, so a 32-bit process on 64-bit
        /// Windows still reads the 64-bit registry. Returns null for a missing key, for a value
        /// that is not a DWORD (boxed as int), or for any exception.
        /// </summary>
        static int? ReadDword(RegistryHive hive, string path, string name)
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(path))
                {
                    if (key == null) return null;

                    object value = key.GetValue(name);
                    return value is int ? (int?)value : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One ACL rule flattened for JudgeWrite: the SID string, allow or deny, the raw rights
        /// mask, and whether the rule applies only to children.
        /// </summary>
        internal struct AccessEntry
        {
            public string Sid;
            public bool Allow;
            public int Rights;
            public bool InheritOnly;
        }

        // Доступ обязан быть РАЗРЕШЁН по обоим правам сразу: Allow по
        // KEY_CREATE_SUB_KEY и по KEY_SET_VALUE (или GENERIC_WRITE/GENERIC_ALL).
        // Запрет хотя бы одного из них — отказ. Правила, которые только
        // наследуются, к самому ключу не относятся и пропускаются.
        internal static bool? JudgeWrite(IList<AccessEntry> entries, ICollection<string> sids)
        {
            // A null entry list, a null SID set or an empty SID set gives null. If one right has
            // no matching entry while the other is allowed, the result is also null, not false.
            // Example: a lone Allow with mask 0x0002 for the user's SID covers set-value but not
            // create-subkey, so create is null and the answer is null. An Allow with GENERIC_ALL
            // answers both rights and gives true.
            if (entries == null || sids == null || sids.Count == 0) return null;

            bool? create = FirstVerdict(entries, sids, KeyCreateSubKey);
            bool? value = FirstVerdict(entries, sids, KeySetValue);
            if (create == false || value == false) return false;
            if (create == true && value == true) return true;
            return null;
        }

        /// <summary>
        /// Walks the entries in list order and returns the allow flag of the first one that applies
        /// to the key itself, names one of the caller's SIDs, and carries this right or a generic
        /// write/all bit. Later entries are never consulted, and the result is null when nothing
        /// matches.
        /// </summary>
        static bool? FirstVerdict(IList<AccessEntry> entries, ICollection<string> sids, int right)
        {
            foreach (AccessEntry entry in entries)
            {
                if (entry.InheritOnly) continue;
                if (entry.Sid == null || !sids.Contains(entry.Sid)) continue;
                if ((entry.Rights & (right | GenericWriteOrAll)) == 0) continue;
                return entry.Allow;
            }
            return null;
        }

        // Права своей ветки читаются из её ACL, без пробной записи: ключ
        // открывается только на чтение прав.
        internal static bool? ReadWritableQuietly(string path)
        {
            try
            {
                // Opened with ReadPermissions only, so reading the ACL needs no write access and
                // changes nothing.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ReadPermissions))
                {
                    if (key == null) return null;

                    // Both explicit and inherited rules are included, identified by SID so they
                    // can be compared against the token's SIDs.
                    AuthorizationRuleCollection rules = key.GetAccessControl(AccessControlSections.Access)
                        .GetAccessRules(true, true, typeof(SecurityIdentifier));

                    List<AccessEntry> entries = new List<AccessEntry>(rules.Count);
                    foreach (AuthorizationRule raw in rules)
                    {
                        RegistryAccessRule rule = raw as RegistryAccessRule;
                        SecurityIdentifier sid = raw.IdentityReference as SecurityIdentifier;
                        // Rules that are not registry rules or carry no SID are dropped.
                        if (rule == null || sid == null) continue;

                        entries.Add(new AccessEntry
                        {
                            Sid = sid.Value,
                            Allow = rule.AccessControlType == AccessControlType.Allow,
                            Rights = (int)rule.RegistryRights,
                            InheritOnly = (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0,
                        });
                    }

                    // A case-insensitive set of the current user's SID and group SIDs; any rule
                    // naming one of them applies to this process.
                    HashSet<string> sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        if (identity.User != null) sids.Add(identity.User.Value);
                        if (identity.Groups != null)
                            foreach (IdentityReference group in identity.Groups)
                            {
                                SecurityIdentifier groupSid = group as SecurityIdentifier;
                                if (groupSid != null) sids.Add(groupSid.Value);
                            }
                    }

                    return JudgeWrite(entries, sids);
                }
            }
            catch (Exception)
            {
                // Any failure, including reading the ACL or the token, gives unknown rather than
                // blocked.
                return null;
            }
        }

        /// <summary>
        /// Opening the key writable has Windows check write access without writing any value. The
        /// result is true when the key opens, null when it is missing, false on a security or
        /// access refusal, and null on an I/O error.
        /// </summary>
        static bool? ProbeWritable()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                    return key != null ? (bool?)true : null;
            }
            catch (System.Security.SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.IO.IOException) { return null; }
        }

        // Единственное место, где отказ переводится в TunnelDiagnosis — так же,
        // как для защиты VPN.
        public static TunnelDiagnosis Describe(ProxyBlockReason reason, TunnelDiagnosis tunnel)
        {
            // The ready state, and the only branch here that passes true as the second argument,
            // with Retry as the fix kind.
            if (reason == ProxyBlockReason.None)
                return new TunnelDiagnosis(
                    TunnelBlockReason.None, true,
                    "Всё готово",
                    "Windows разрешает менять настройки прокси — режим «Только браузер» на этом компьютере работает.",
                    "Ничего делать не нужно.",
                    TunnelFixKind.Retry, null,
                    "помех нет",
                    FixedNote,
                    Code(reason), null, null);

            // Записать прежние настройки не во что — диск полон либо папка Cydatra
            // недоступна.
            if (reason == ProxyBlockReason.SnapshotFailed)
                return new TunnelDiagnosis(
                    TunnelBlockReason.None, false,
                    "Некуда сохранить прежние настройки",
                    "Прежде чем менять настройки сети, Cydatra записывает их себе — чтобы вернуть всё как было при отключении. Записать не удалось: нет места на диске либо папка Cydatra недоступна. Менять настройки, не имея чем их вернуть, программа не станет.",
                    "Освободите место на диске C: и нажмите «Повторить». Если не поможет — напишите в поддержку прямо отсюда: журнал приложится сам.",
                    TunnelFixKind.Retry, null,
                    Short(reason),
                    FixedNote,
                    Code(reason), null, null);

            // Every remaining reason opens its text with WhyText; the rest depends on whether the
            // tunnel mode can run.
            string why = WhyText(reason);

            // A null tunnel diagnosis is treated like an available tunnel, so the user is offered
            // the switch to the all-traffic mode.
            if (tunnel == null || tunnel.Available)
                return new TunnelDiagnosis(
                    TunnelBlockReason.None, false,
                    HeadlineFor(reason),
                    why + " Выход есть: второй режим, «Весь трафик», настройки прокси не трогает вовсе — он ведёт трафик через отдельное сетевое подключение.",
                    "Нажмите «Включить «Весь трафик»»: через VPN пойдут все программы — браузеры, Telegram, игры, почта, — а настройки прокси останутся такими, какие есть. " +
                    "Cydatra переключится и подключится сама.",
                    TunnelFixKind.SwitchMode, null,
                    Short(reason),
                    FixedNote,
                    Code(reason), null, null);

            // A tunnel diagnosis with no fix of its own falls back to Recheck, so the user always
            // gets an action; Recheck also selects the both-paths-closed wording below.
            TunnelFixKind fix = tunnel.Fix == TunnelFixKind.None ? TunnelFixKind.Recheck : tunnel.Fix;

            // The tunnel's reason and link are carried through, and the code joins both, for
            // example ProxyDenied+ followed by the tunnel's code, which MineReason later splits at
            // the plus sign.
            return new TunnelDiagnosis(
                tunnel.Reason, false,
                HeadlineFor(reason),
                why + " Второй режим, «Весь трафик», настройки прокси не трогает вовсе — но на этом компьютере сейчас не поднимется и он: " + SecondWayShort(tunnel) + ". "
                + (fix == TunnelFixKind.Recheck ? "Пока это так, оба пути закрыты." : "Починить можно как раз это."),
                SecondWayAction(fix),
                fix, tunnel.Link,
                Short(reason),
                FixedNote,
                Code(reason) + "+" + tunnel.Code, null, null);
        }

        /// <summary>
        /// Only NotApplied gets the did-not-hold headline; every other reason shares the generic
        /// one.
        /// </summary>
        static string HeadlineFor(ProxyBlockReason reason)
        {
            return reason == ProxyBlockReason.NotApplied ? NotAppliedHeadline : HeadlineText;
        }

        /// <summary>
        /// PolicyLocked and NotApplied have their own text; every other reason, Denied included,
        /// gets the rejected-write text.
        /// </summary>
        static string WhyText(ProxyBlockReason reason)
        {
            if (reason == ProxyBlockReason.PolicyLocked)
                return "Режим «Только браузер» работает через настройки прокси Windows, а на этом компьютере менять их запрещено правилами системы. Так настраивают рабочие и учебные компьютеры; такие же правила оставляют после себя программы для «очистки» и «ускорения» Windows.";

            if (reason == ProxyBlockReason.NotApplied)
                return "Режим «Только браузер» работает через настройки прокси Windows. Записать их вышло, а удержаться они не смогли: сразу после записи в них снова стоит прежнее. Так ведут себя антивирусы и программы для «очистки» и «ускорения» — они возвращают эти настройки обратно, потому что через них действуют вредоносные программы, и отличить нас от них они не умеют.";

            return "Режим «Только браузер» работает через настройки прокси Windows, и записать их не вышло: Windows отклонила изменение. Эти настройки стерегут антивирусы и программы для «очистки» и «ускорения» — через них действуют вредоносные программы, и отличить нас от них они не умеют.";
        }

        /// <summary>
        /// Appends the enum name to the prefix, so Denied becomes ProxyDenied; MineReason depends
        /// on exactly this form.
        /// </summary>
        static string Code(ProxyBlockReason reason)
        {
            return CodePrefix + reason;
        }

        /// <summary>
        /// An ordinal prefix check, so any code starting with Proxy counts, combined codes
        /// included.
        /// </summary>
        public static bool IsMine(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && diagnosis.Code != null && diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reverses Code: strips the prefix, drops everything from the first plus sign, and matches
        /// the rest ordinally against the enum names. Example: ProxyPolicyLocked+ followed by a
        /// tunnel code yields PolicyLocked. A foreign or unrecognised code gives None.
        /// </summary>
        public static ProxyBlockReason MineReason(TunnelDiagnosis diagnosis)
        {
            if (!IsMine(diagnosis))
                return ProxyBlockReason.None;

            string name = diagnosis.Code.Substring(CodePrefix.Length);
            int sep = name.IndexOf('+');
            if (sep >= 0) name = name.Substring(0, sep);

            foreach (ProxyBlockReason r in Enum.GetValues(typeof(ProxyBlockReason)))
                if (String.Equals(r.ToString(), name, StringComparison.Ordinal))
                    return r;

            return ProxyBlockReason.None;
        }

        /// <summary>
        /// Every reason except SnapshotFailed names the browser-only mode through
        /// ConnectionModes.Title.
        /// </summary>
        static string Short(ProxyBlockReason reason)
        {
            if (reason == ProxyBlockReason.SnapshotFailed)
                return "менять настройки сети, не имея чем их вернуть, программа не станет";
            return "режим «" + ConnectionModes.Title(ConnectionMode.BrowserOnly) + "» без них работать не может";
        }

        /// <summary>
        /// Another active VPN gets its own wording; any other tunnel block reuses the tunnel's own
        /// short text.
        /// </summary>
        static string SecondWayShort(TunnelDiagnosis tunnel)
        {
            return tunnel.Reason == TunnelBlockReason.OtherVpnActive
                ? "Windows уже ведёт трафик через другое подключение"
                : tunnel.Short;
        }

        /// <summary>
        /// Action text for the blocked tunnel, keyed by the fix chosen in Describe; any unlisted
        /// fix kind falls to the retry-or-contact-support text.
        /// </summary>
        static string SecondWayAction(TunnelFixKind fix)
        {
            switch (fix)
            {
                case TunnelFixKind.WindowsUpdate:
                    return "Нажмите «Скачать обновление Windows» — файл для вашей системы скачается сразу; запустите его и перезагрузите компьютер. После этого вернитесь сюда и нажмите «Проверить ещё раз» — заработает режим «Весь трафик», которому настройки прокси не нужны вовсе.";
                case TunnelFixKind.Download:
                    return "Нажмите «Скачать и восстановить»: Cydatra возьмёт установщик со своего сервера, сверит контрольную сумму и вернёт файлы на место. После этого заработает режим «Весь трафик», которому настройки прокси не нужны вовсе.";
                case TunnelFixKind.Elevate:
                    return "Нажмите «Перезапустить с правами» — Windows спросит подтверждение. С правами администратора заработает режим «Весь трафик», которому настройки прокси не нужны вовсе.";
                case TunnelFixKind.Recheck:
                    return "Отключите другой VPN, если он включён, и нажмите «Проверить ещё раз». Если другого VPN нет, а интернет у вас идёт через модем или подключение с дозвоном — напишите в поддержку прямо отсюда: журнал приложится сам, отвечаем и помогаем руками.";
                case TunnelFixKind.Reboot:
                    return "Перезагрузите компьютер и нажмите «Проверить ещё раз»: после перезагрузки обычно поднимается режим «Весь трафик», которому настройки прокси не нужны вовсе. Если не помогло — напишите в поддержку прямо отсюда: журнал приложится сам.";
                default:
                    return "Нажмите «Повторить». Если повторится — напишите в поддержку прямо отсюда: журнал приложится сам, и причина будет видна сразу.";
            }
        }
    }
}
