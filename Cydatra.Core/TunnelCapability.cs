/*
 * Decides whether the full-traffic tunnel can start and, when it cannot, which diagnosis to show.
 * Evaluate checks a complete EnvironmentReport in a fixed order: elevation, support files, the
 * DLL-search update on Windows 7, then SHA-2 support. Only after that does it fall back to a
 * remembered TunnelBlockReason, passed through Refine. Describe maps each reason to a
 * TunnelDiagnosis with texts, a fix kind and a link. IsWorthRemembering, CanRemember and
 * TtlDaysFor decide which reasons may be cached and for how long, and UpdateLinkForPress picks the
 * package offered on each press of the update button.
 */
using System;

namespace Cydatra.Core
{
    // Turns what is known about this Windows and the last remembered failure into one diagnosis
    // with a single remedy.
    public static class TunnelCapability
    {
        // How long a remembered finding is believed before the next start checks again.
        public const int CacheTtlDays = 7;

        // Findings the environment can change on its own are believed for a single day only.
        public const int ShortCacheTtlDays = 1;

        /// <summary>
        /// Reasons not listed here get CacheTtlDays; for example, NoSha2Update is believed for 7
        /// days and DriverInstallFailed for 1.
        /// </summary>
        public static int TtlDaysFor(TunnelBlockReason reason)
        {
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return ShortCacheTtlDays;
                default:
                    return CacheTtlDays;
            }
        }

        // Transient findings (a busy adapter, a timeout, failed routes, another VPN, an unknown
        // stop) are never remembered.
        public static bool IsWorthRemembering(TunnelBlockReason reason)
        {
            switch (reason)
            {
                // Any reason not named in this list returns true, for example NoAdminRights,
                // MissingFiles or NoSha2Update.
                case TunnelBlockReason.None:
                case TunnelBlockReason.AdapterBusy:
                case TunnelBlockReason.RoutesFailed:
                case TunnelBlockReason.OtherVpnActive:
                case TunnelBlockReason.AdapterTimeout:
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                case TunnelBlockReason.Unknown:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A finding may be stored only when its reason passes IsWorthRemembering and it was drawn
        /// from a fully read environment report; a null or incomplete basis refuses it.
        /// </summary>
        public static bool CanRemember(TunnelBlockReason reason, EnvironmentReport basis)
        {
            return IsWorthRemembering(reason) && basis != null && basis.Complete;
        }

        // Microsoft's own catalogue links for the SHA-2 signing update.
        public const string Sha2UpdateUrlX64 =
            "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x64_b5614c6cea5cb4e198717789633dca16308ef79c.msu";
        public const string Sha2UpdateUrlX86 =
            "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x86_0f687d50402790f340087c576886501b3223bec6.msu";
        // KB4490628 is the servicing stack update offered when KB4474419 does not install.
        public const string ServicingStackUrlX64 =
            "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x64_d3de52d6987f7c8bdc2c015dca69eac96047c76e.msu";
        public const string ServicingStackUrlX86 =
            "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x86_3cdb3df55b9cd7ef7fcb24fc4e237ea287ad0992.msu";
        // KB2533623 is no longer offered as a separate file; Windows Update is opened instead.
        public const string DllSearchUpdateUrl = "";
        /// <summary>
        /// This is command text rather than a link; it names the Windows Update item of the control
        /// panel.
        /// </summary>
        public const string WindowsUpdatePanel = "control /name Microsoft.WindowsUpdate";
        public const string MainBuildUrl = "https://cydatra.example";
        /// <summary>
        /// IsX64 chooses between the two packages, and a null architecture falls to the x86
        /// package.
        /// </summary>
        public static string Sha2UpdateUrlFor(string osArch)
        {
            return IsX64(osArch) ? Sha2UpdateUrlX64 : Sha2UpdateUrlX86;
        }

        public static string ServicingStackUrlFor(string osArch)
        {
            return IsX64(osArch) ? ServicingStackUrlX64 : ServicingStackUrlX86;
        }

        // The first press downloads the SHA-2 update; later presses offer the servicing stack update.
        public static string UpdateLinkForPress(TunnelDiagnosis diagnosis, int pressCount, string osArch)
        {
            // Only a WindowsUpdate fix has a package to download; any other fix, or a null
            // diagnosis, gives an empty string.
            if (diagnosis == null || diagnosis.Fix != TunnelFixKind.WindowsUpdate)
            {
                return string.Empty;
            }
            // Any count of 1 or less counts as the first press. The diagnosis's own link is
            // preferred, such as the one Describe sets for NoSha2Update, with the architecture's
            // SHA-2 package as fallback. From the second press on, the servicing stack package is
            // returned every time.
            if (pressCount <= 1)
            {
                return diagnosis.Link.Length > 0 ? diagnosis.Link : Sha2UpdateUrlFor(osArch);
            }
            return ServicingStackUrlFor(osArch);
        }

        private static bool IsX64(string osArch)
        {
            // Any text containing "64" selects x64, for example "AMD64" or "x64"; null or "x86"
            // selects x86.
            return osArch != null && osArch.IndexOf("64", StringComparison.Ordinal) >= 0;
        }

        // What the environment and the remembered finding mean. An incomplete report says nothing
        // is wrong.
        public static TunnelDiagnosis Evaluate(EnvironmentReport env, TunnelBlockReason remembered)
        {
            if (env == null || !env.Complete)
            {
                return Describe(TunnelBlockReason.None);
            }
            // The first failing check wins and each one assumes the earlier ones passed. For
            // example, a non-elevated Windows 7 machine with missing files and no SHA-2 support is
            // told only about admin rights.
            if (!env.Elevated)
            {
                return Describe(TunnelBlockReason.NoAdminRights);
            }
            // Both the Tun and Wintun files must be present; if either is absent the result is
            // MissingFiles.
            if (!env.Tun.Exists || !env.Wintun.Exists)
            {
                return Describe(TunnelBlockReason.MissingFiles);
            }
            // IsWindows7 only has to be not false here, while DllSearchFlags must be exactly false
            // for the DLL-search diagnosis to be chosen.
            if (env.IsWindows7 != false && env.DllSearchFlags == false)
            {
                return Describe(TunnelBlockReason.NoDllSearchUpdate, env.OsArch);
            }
            if (env.Sha2 == Sha2Support.Missing)
            {
                // Missing SHA-2 support decides the result only when the driver is not known to be
                // installed, or when the remembered failure was a driver install. With the driver
                // in place and another remembered reason, evaluation moves on to that reason.
                if (env.DriverInstalled != true || remembered == TunnelBlockReason.DriverInstallFailed)
                {
                    return Describe(TunnelBlockReason.NoSha2Update, env.OsArch);
                }
            }
            switch (remembered)
            {
                case TunnelBlockReason.None:
                case TunnelBlockReason.AdapterBusy:
                    // Нечего запоминать: подключение пробуется заново само, вопроса нет.
                    return Describe(TunnelBlockReason.None);
            }
            // At this point every environment check has passed, so the remembered reason decides.
            // Refine runs before Describe, so a remembered AdapterTimeout on Windows 10 or newer
            // is shown as WrongBuildForThisWindows. The OS header is passed so
            // TunnelUnavailableOnThisWindows can name Windows 8 or 8.1.
            return Describe(Refine(remembered, env), env.OsArch, env.OsHeader);
        }

        // A driver failure or timeout on Windows 10 or newer means this copy is the wrong build.
        public static TunnelBlockReason Refine(TunnelBlockReason reason, EnvironmentReport env)
        {
            // Only the two reasons below are rewritten, and only when IsWindows10OrNewer is true.
            // A null report or any other version keeps the reason; for example,
            // DriverInstallFailed on Windows 7 stays DriverInstallFailed.
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.AdapterTimeout:
                    return env != null && env.IsWindows10OrNewer == true
                        ? TunnelBlockReason.WrongBuildForThisWindows
                        : reason;
                default:
                    return reason;
            }
        }

        /// <summary>
        /// A header beginning "6.2." is named Windows 8; anything else, null included, is named
        /// Windows 8.1, for example "6.3.x".
        /// </summary>
        public static string Windows8Name(string osHeader)
        {
            return osHeader != null && osHeader.StartsWith("6.2.", StringComparison.Ordinal)
                ? "Windows 8" : "Windows 8.1";
        }

        public const string ModeLineRetryHint = "Нажмите, чтобы попробовать снова.";
        public const string ModeLineHelpHint = "Нажмите, чтобы узнать, что делать.";

        // Next to a diagnosis the mode line only says that it is clickable and what one click does.
        public static string ModeLineClickHint(TunnelFixKind fix)
        {
            // The Retry and Recheck fixes run in place, so their hint offers another try; every
            // other fix gets the hint that leads to help.
            return fix == TunnelFixKind.Retry || fix == TunnelFixKind.Recheck
                ? ModeLineRetryHint : ModeLineHelpHint;
        }

        /// <summary>
        /// The shorter overloads pass null for the architecture and the header. With a null
        /// architecture the NoSha2Update link is the x86 package, and the
        /// TunnelUnavailableOnThisWindows headline says Windows 8.1.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason)
        {
            return Describe(reason, null);
        }

        public static TunnelDiagnosis Describe(TunnelBlockReason reason, string osArch)
        {
            return Describe(reason, osArch, null);
        }

        /// <summary>
        /// Each reason maps to one fixed diagnosis. Only None yields an available one, and a reason
        /// without its own case is reported as Unknown.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason, string osArch, string osHeader)
        {
            switch (reason)
            {
                case TunnelBlockReason.None:
                    // The Retry fix here means the mode line offers to try again, and no link is
                    // attached.
                    return new TunnelDiagnosis(reason, true, "Всё готово",
                        "Режим «Весь трафик» на этом компьютере доступен.",
                        "Ничего делать не нужно.", TunnelFixKind.Retry, null, "помех нет");

                case TunnelBlockReason.NoAdminRights:
                    return new TunnelDiagnosis(reason, false, "Не хватает прав",
                        "Режим «Весь трафик» меняет сетевые настройки всего компьютера, а на это Windows "
                        + "требует прав администратора. Сейчас Cydatra запущена без них.",
                        "Перезапустите Cydatra от имени администратора — Windows спросит подтверждение. "
                        + "До этого VPN работает в режиме «Только браузер».",
                        TunnelFixKind.Elevate, null, "не хватает прав администратора");

                case TunnelBlockReason.MissingFiles:
                    return new TunnelDiagnosis(reason, false, "Не хватает файлов программы",
                        "В папке Cydatra нет файлов, которыми она заворачивает трафик всего компьютера. "
                        + "Чаще всего их удаляет антивирус — молча и после установки.",
                        "Нажмите «Скачать и восстановить»: Cydatra возьмёт установщик со своего сервера, "
                        + "сверит контрольную сумму и вернёт файлы на место.",
                        TunnelFixKind.Download, null, "рядом с программой не хватает файлов");

                case TunnelBlockReason.OutdatedClient:
                    return new TunnelDiagnosis(reason, false, "Нужна свежая версия Cydatra",
                        "Сетевой компонент отказался запускаться: он не понял, каким способом его просят "
                        + "создать подключение. Это ошибка самой сборки, а не вашего компьютера, "
                        + "и она уже исправлена.",
                        "Нажмите «Скачать и восстановить» — Cydatra обновится со своего сервера. "
                        + "До обновления работает режим «Только браузер».",
                        TunnelFixKind.Download, null, "эта версия программы устарела");

                // The link is the SHA-2 package for the given architecture. UpdateLinkForPress
                // returns it on the first press and the servicing stack package after that, which
                // is how the same button later offers the preparatory update.
                case TunnelBlockReason.NoSha2Update:
                    return new TunnelDiagnosis(reason, false, "Не хватает обновления Windows KB4474419",
                        "На этом компьютере Windows 7 без обновления безопасности KB4474419. Без него Windows "
                        + "не признаёт подписи современных сетевых адаптеров и не даёт установить наш. "
                        + "Установить это обновление за вас Cydatra не может: его выпускает Microsoft "
                        + "и ставит сама Windows.",
                        "Нажмите «Скачать обновление Windows» — файл для вашей системы скачается сразу, "
                        + "запустите его и перезагрузите компьютер. Если браузер здесь не открывается, "
                        + "нажмите «Скопировать ссылку на обновление» и откройте её на другом устройстве. "
                        + "Если обновление не ставится, сначала поставьте подготовительное KB4490628 (адрес "
                        + "дадим той же кнопкой после отказа) и перезагрузитесь. После установки вернитесь "
                        + "сюда и нажмите «Проверить ещё раз». Пока обновления нет, VPN работает в режиме "
                        + "«Только браузер» — он полноценно защищает браузеры.",
                        TunnelFixKind.WindowsUpdate, Sha2UpdateUrlFor(osArch),
                        "Windows не принимает подпись сетевого адаптера");

                // This is chosen for Windows 7 without the DLL-search flags. The
                // WindowsUpdatePanel fix labels its button as opening the update centre instead of
                // downloading a file.
                case TunnelBlockReason.NoDllSearchUpdate:
                    return new TunnelDiagnosis(reason, false,
                        "Windows не может загрузить адаптер",
                        "На этом компьютере Windows 7 без обновления KB2533623. Без него Windows не умеет "
                        + "загружать библиотеку сетевого адаптера так, как её загружает Cydatra, "
                        + "и до создания подключения дело не доходит вовсе. Отдельным файлом Microsoft "
                        + "это обновление больше не раздаёт — оно входит в накопительные обновления Windows.",
                        "Нажмите «Открыть Центр обновления» и установите все предложенные обновления Windows, "
                        + "затем перезагрузите компьютер. Вернитесь сюда и нажмите «Проверить ещё раз» — "
                        + "возможно, следом понадобится ещё одно обновление, и программа скажет об этом "
                        + "прямо. Пока обновления нет, VPN работает в режиме «Только браузер» — он полноценно "
                        + "защищает браузеры.",
                        TunnelFixKind.WindowsUpdatePanel, DllSearchUpdateUrl,
                        "Windows не умеет загружать библиотеку сетевого адаптера");

                // Through Evaluate this appears only for a remembered driver failure that Refine
                // left unchanged, meaning not on Windows 10 or newer. Its Reboot fix shares the
                // recheck label.
                case TunnelBlockReason.DriverInstallFailed:
                    return new TunnelDiagnosis(reason, false, "Не удалось создать сетевое подключение",
                        "Windows не дала создать сетевое подключение Cydatra. Так бывает, когда антивирус "
                        + "блокирует установку сетевых компонентов или подключение осталось занятым после "
                        + "прошлого сеанса.",
                        "Перезагрузите компьютер и нажмите «Проверить ещё раз». Если повторится — напишите "
                        + "в поддержку прямо отсюда: журнал приложится сам.",
                        TunnelFixKind.Reboot, null, "не удалось создать сетевое подключение");

                // Refine turns driver failures and timeouts on Windows 10 or newer into this
                // reason, and the MainBuild fix carries the download page link.
                case TunnelBlockReason.WrongBuildForThisWindows:
                    return new TunnelDiagnosis(reason, false, "Нужна обычная версия Cydatra",
                        "На этом компьютере установлена версия Cydatra для Windows 7, а система у вас "
                        + "новее. Такая версия работает, но режим «Весь трафик» ей приходится включать "
                        + "самой, и Windows 10 этого не даёт. Обычная версия ставит всё нужное сразу "
                        + "при установке.",
                        "Нажмите «Открыть страницу загрузки», скачайте Cydatra с сайта и установите — "
                        + "она сама заменит эту. Подписка, оплата и устройства останутся прежними, "
                        + "входить заново не нужно. Пока вы этого не сделали, VPN работает в режиме "
                        + "«Только браузер» — он полноценно защищает браузеры.",
                        TunnelFixKind.MainBuild, MainBuildUrl,
                        "нужна обычная версия для вашей Windows");

                case TunnelBlockReason.AdapterTimeout:
                    return new TunnelDiagnosis(reason, false, "Windows не успела создать подключение",
                        "Windows не успела создать сетевое подключение за минуту. "
                        + "Иногда помогает повторить, иногда — перезагрузить компьютер.",
                        "Нажмите «Повторить». Пока VPN работает в режиме «Только браузер».",
                        TunnelFixKind.Retry, null, "Windows не успела создать сетевое подключение");

                // The headline begins with the name returned by Windows8Name for osHeader.
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return new TunnelDiagnosis(reason, false,
                        Windows8Name(osHeader) + ": «Весь трафик» пока недоступен",
                        "Сетевое подключение Cydatra на этой версии Windows не поднимается — мы разбираемся. "
                        + "VPN работает в режиме «Только браузер»: он защищает браузеры, остальные программы "
                        + "идут напрямую.",
                        "Если вам нужен весь трафик — напишите в поддержку прямо отсюда, журнал приложится "
                        + "сам. Кнопка «Проверить ещё раз» попробует снова.",
                        TunnelFixKind.Recheck, null,
                        "на этой версии Windows сетевое подключение не поднимается");

                case TunnelBlockReason.RoutesFailed:
                    return new TunnelDiagnosis(reason, false, "Не удалось направить трафик в туннель",
                        "Подключение Cydatra создано, но Windows не приняла маршрут «весь трафик через VPN». "
                        + "На Windows 7 так бывает в первые секунды после создания подключения — это разовая "
                        + "помеха, а не поломка.",
                        "Нажмите «Повторить». Если повторяется раз за разом — перезагрузите компьютер "
                        + "и попробуйте снова; режим «Только браузер» тем временем работает.",
                        TunnelFixKind.Retry, null, "маршрут в туннель не добавился");

                case TunnelBlockReason.AdapterBusy:
                    return new TunnelDiagnosis(reason, false, "Подключение ещё занято",
                        "Сетевое подключение Cydatra осталось от прошлого сеанса, и Windows пока "
                        + "не освободила его. Это занимает несколько секунд.",
                        "Подождите немного и нажмите «Повторить». Если не отпускает — помогает перезагрузка "
                        + "компьютера.",
                        TunnelFixKind.Retry, null, "подключение ещё занято прошлым сеансом");

                case TunnelBlockReason.OtherVpnActive:
                    return new TunnelDiagnosis(reason, false, "Другой VPN уже включён",
                        "Windows уже направляет весь трафик через другое VPN-подключение. Cydatra не меняет "
                        + "его интерфейс, маршруты или DNS и поэтому сейчас работает в безопасном режиме "
                        + "«Только браузер».",
                        "Чтобы включить «Весь трафик» в Cydatra, сначала отключите другой VPN и нажмите "
                        + "«Повторить». Удалять его приложение или адаптер не нужно.",
                        TunnelFixKind.Retry, null, "уже включён другой VPN");

                // Any reason without its own case lands here. The diagnosis carries Unknown
                // instead of the reason passed in, so its Code also becomes "Unknown".
                default:
                    return new TunnelDiagnosis(TunnelBlockReason.Unknown, false, "Соединение прервано",
                        "Фоновая часть Cydatra остановилась сама. Обычно её закрывает антивирус или "
                        + "нехватка памяти на компьютере.",
                        "Нажмите «Повторить». Если это повторяется — напишите в поддержку прямо отсюда: "
                        + "журнал приложится сам, и причина будет видна сразу.",
                        TunnelFixKind.Retry, null, "фоновая часть программы остановилась");
            }
        }
    }
}
