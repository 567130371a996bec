/*
 * Decides what the single update entry in the menu shows: its title, its hint, whether it can be
 * clicked, and the tray badge text. The inputs are the announced version (empty or whitespace-only
 * means none), whether a check is running and whether a download is running. Resolve fixes one
 * precedence for all of them: downloading, then checking, then an announced version, then the
 * plain check. Title and Hint map that result to the constants. The two-argument overloads are the
 * same calls with downloading set to false.
 */
using System;

namespace Cydatra.Core
{
    /// <summary>
    /// Ровно одна запись меню обновления: заголовок, подсказка и доступность.
    /// </summary>
    public static class UpdateMenuPolicy
    {
        public const string CheckTitle = "Проверить обновления";
        public const string CheckingTitle = "Проверяем обновления…";
        public const string UpdateTitlePrefix = "Обновить до версии ";
        public const string CheckHint = "Есть ли новая версия Cydatra";
        public const string CheckingHint = "Спрашиваем сервер о новой версии";
        public const string UpdateHint = "Вышло обновление";
        public const string DownloadingTitle = "Скачивание обновления…";
        public const string DownloadingHint = "Потом Cydatra перезапустится сама";

        /// <summary>
        /// Same as the three-argument form with downloading false.
        /// </summary>
        public static UpdateMenuAction Resolve(string noticeVersion, bool checkInFlight)
        {
            return Resolve(noticeVersion, checkInFlight, false);
        }

        public static UpdateMenuAction Resolve(string noticeVersion, bool checkInFlight,
            bool downloading)
        {
            // Downloading wins even while a check is also in flight.
            if (downloading)
                return UpdateMenuAction.Downloading;
            if (checkInFlight)
                return UpdateMenuAction.Checking;
            // Whitespace-only versions count as absent, so "  " resolves to Check rather than
            // Update.
            return string.IsNullOrEmpty(Trim(noticeVersion))
                ? UpdateMenuAction.Check : UpdateMenuAction.Update;
        }

        public static string Title(string noticeVersion, bool checkInFlight)
        {
            return Title(noticeVersion, checkInFlight, false);
        }

        public static string Title(string noticeVersion, bool checkInFlight, bool downloading)
        {
            switch (Resolve(noticeVersion, checkInFlight, downloading))
            {
                case UpdateMenuAction.Downloading: return DownloadingTitle;
                case UpdateMenuAction.Checking: return CheckingTitle;
                // The version is trimmed, so " 1.2 " gives the prefix followed by "1.2".
                case UpdateMenuAction.Update: return UpdateTitlePrefix + Trim(noticeVersion);
                default: return CheckTitle;
            }
        }

        public static string Hint(string noticeVersion, bool checkInFlight)
        {
            return Hint(noticeVersion, checkInFlight, false);
        }

        public static string Hint(string noticeVersion, bool checkInFlight, bool downloading)
        {
            switch (Resolve(noticeVersion, checkInFlight, downloading))
            {
                case UpdateMenuAction.Downloading: return DownloadingHint;
                case UpdateMenuAction.Checking: return CheckingHint;
                case UpdateMenuAction.Update: return UpdateHint;
                default: return CheckHint;
            }
        }

        public static bool Enabled(string noticeVersion, bool checkInFlight)
        {
            return Enabled(noticeVersion, checkInFlight, false);
        }

        /// <summary>
        /// The announced version plays no part here; only the running states disable the entry.
        /// </summary>
        public static bool Enabled(string noticeVersion, bool checkInFlight, bool downloading)
        {
            // Во время проверки и во время закачки пункт недоступен.
            return !checkInFlight && !downloading;
        }

        /// <summary>
        /// Строка для значка в трее: «Доступна версия X», текст закачки или null,
        /// если обновления нет.
        /// </summary>
        public static string BadgeText(string noticeVersion, bool downloading)
        {
            // Downloading overrides any announced version, matching Resolve's precedence.
            if (downloading)
                return DownloadingTitle;
            var v = Trim(noticeVersion);
            // Returns null, not an empty string, when no version is announced.
            return v.Length == 0 ? null : "Доступна версия " + v;
        }

        private static string Trim(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }
    }
}
