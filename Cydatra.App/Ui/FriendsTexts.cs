/*
 * Fixed Russian strings for the invite-friends form, plus helpers that choose what to show.
 * ClaimText and IsFinalRefusal turn a claim result into a message and a no-retry decision.
 * Subtitle and RewardLine pick lines that don't repeat the header, and RewardLine uses Norm so
 * that case and punctuation differences don't count as distinct text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    // Вшитые русские тексты формы «Пригласить друзей». Коды ответа сервера переводятся в текст здесь:
    // служебные слова и номера ошибок клиенту не показываются.
    internal static class FriendsTexts
    {
        internal const string FriendsQuestId = "q_friends";
        internal const string LinkTitle = "Ваша ссылка";
        internal const string Copy = "Копировать";
        internal const string Copied = "Скопировано";
        internal const string CodeTitle = "Код приглашения";
        internal const string CopyCode = "Скопировать код";
        internal const string CopyFailed = "Не удалось скопировать — выделите текст и нажмите Ctrl+C";
        internal const string StatInvited = "Пришли по ссылке";
        internal const string StatDays = "Начислено дней";
        internal const string Refresh = "Обновить";
        internal const string RefreshFailed = "Не удалось обновить — попробуйте позже";
        internal const string FallbackStatus = "Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами";
        internal const string Retry = "Повторить";
        internal const string HowTitle = "Как это работает";
        internal const string Step1 = "Отправьте ссылку или код другу — в чат, соцсеть, куда угодно";
        internal const string Step2 = "Друг устанавливает Cydatra по вашей ссылке";
        internal const string Step3 = "Дни начисляются автоматически — присылать ничего не нужно";
        internal const string BindTitle = "Есть код от друга?";
        internal const string BindHint = "Вставьте код из приглашения друга или всю ссылку";
        internal const string BindField = "Код приглашения";
        internal const string BindAction = "Привязать";
        internal const string BindOk = "Готово — приглашение засчитано";
        internal const string ErrBadCode = "Код записан с ошибкой — проверьте его";
        internal const string ErrNotFound = "Такого кода нет — проверьте его";
        internal const string ErrSelf = "Это ваш собственный код";
        internal const string ErrAlreadyBound = "Приглашение уже засчитано";
        internal const string ErrWindow = "Код приглашения можно ввести только новому аккаунту";
        internal const string ErrRate = "Попробуйте через минуту";
        internal const string ErrGeneric = "Не получилось — попробуйте позже";
        // Сбой сети отделён от серверного отказа (Kind=Unreachable).
        internal const string ErrNetwork = "Не удалось проверить код — проверьте связь и попробуйте ещё раз";
        internal const string CopyLink = "Копировать ссылку";
        internal const string CopyLinkDone = "Скопировано";
        internal const string CopyLinkFailed = "Не удалось скопировать — выделите ссылку в тексте и нажмите Ctrl+C";
        internal const int CopiedForMs = 2000;

        internal static string ClaimText(ReferralClaimResult result)
        {
            // A null result and an unreachable server both get the network message, and this check
            // comes before IsOk.
            if (result == null || result.Kind == ReferralClaimKind.Unreachable) return ErrNetwork;
            if (result.IsOk) return BindOk;
            switch (result.Code)
            {
                // Two server codes share the bad-code message.
                case "bad_code": case "validation": return ErrBadCode;
                case "code_not_found": return ErrNotFound;
                case "self_invite": return ErrSelf;
                case "already_bound": return ErrAlreadyBound;
                case "bind_window_closed": return ErrWindow;
                case "rate_limited": return ErrRate;
                // Unknown codes fall back on the HTTP status, e.g. an unrecognised code with
                // status 429 still yields the rate-limit text.
                default: return result.Status == 429 ? ErrRate : ErrGeneric;
            }
        }

        // Окончательный отказ сервера — дальнейшие попытки бессмысленны; повтор не предлагается.
        internal static bool IsFinalRefusal(ReferralClaimResult result)
        {
            // Only a Declined result with one of these two codes counts; null and other kinds
            // return false.
            return result != null && result.Kind == ReferralClaimKind.Declined
                && (result.Code == "already_bound" || result.Code == "bind_window_closed");
        }

        // Подзаголовок: название кампании, если оно есть и не совпадает с заголовком (иначе строка
        // дублирует заголовок).
        internal static string Subtitle(string campaignTitle, string header)
        {
            // Null or whitespace-only titles give null.
            string title = (campaignTitle ?? string.Empty).Trim();
            if (title.Length == 0) return null;
            // Comparison ignores case after trimming, so " Invite " against "invite" gives null.
            return string.Equals(title, (header ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                ? null : title;
        }

        // Строка награды. Показывается, только если не повторяет заголовок или название — иначе строка
        // дублирует текст. Отбрасываются пустые строки, строки с двоеточием в конце, пункты списков,
        // строки со ссылкой и строка с кодом.
        internal static string RewardLine(string reward, string title, string intro, string header, string code)
        {
            // Only the header and the title go into seen; lines chosen or skipped later are never
            // added.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { Norm(header), Norm(title) };
            string direct = (reward ?? string.Empty).Trim();
            // A non-empty reward that differs from the header and title wins outright.
            if (direct.Length > 0 && !seen.Contains(Norm(direct))) return direct;
            string codeKeyword = string.IsNullOrEmpty(code) ? null : code.ToLowerInvariant();
            // After QuestRich.Strip, CRLF and lone CR are turned into LF so that each line-ending
            // style splits the same way.
            string[] lines = QuestRich.Strip(intro ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.EndsWith(":", StringComparison.Ordinal)) continue;
                if (NumberedItem(line)) continue;
                if (line.IndexOf("http://", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("https://", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Any line containing the code, in any case, is skipped.
                if (codeKeyword != null && line.ToLowerInvariant().Contains(codeKeyword)) continue;
                // The first line that survives the filters and is not a header or title duplicate
                // is returned; null means nothing qualified.
                if (!seen.Contains(Norm(line))) return line;
            }
            return null;
        }

        /// <summary>
        /// True for a run of digits immediately followed by '.' or ')': "2. Step" and "10)x" match,
        /// while "2024" and "3 items" do not.
        /// </summary>
        private static bool NumberedItem(string line)
        {
            int i = 0;
            while (i < line.Length && char.IsDigit(line[i])) i++;
            return i > 0 && i < line.Length && (line[i] == '.' || line[i] == ')');
        }

        // Для сравнения остаются только цифры, латиница и кириллица (включая «ё»).
        internal static string Norm(string value)
        {
            StringBuilder sb = new StringBuilder();
            string lower = (value ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                // Lowercasing comes first, so uppercase Cyrillic is kept too; "Привет, Друг!"
                // becomes "приветдруг", and null gives an empty string.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 0x0430 && c <= 0x044F) || c == 0x0451) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
