using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Кнопка под репликой поддержки (словарь видов и итогов — ChatActions).</summary>
    public sealed class ChatAction
    {
        /// <summary>Id действия (ChatActions.IsValidId).</summary>
        public string Id;
        public ChatActionKind Kind;
        /// <summary>Подпись кнопки; пусто — подпись по умолчанию для вида.</summary>
        public string Label;
        /// <summary>Итог, известный серверу; None — кнопку ещё не нажимали.</summary>
        public ChatActionResult Done;
    }

    /// <summary>Нажатие кнопки, переданное главному окну: что сделать и куда вернуть итог.</summary>
    public sealed class ChatActionRequest
    {
        public string Id;
        public ChatActionKind Kind;
        /// <summary>Вызывается один раз с итогом; может быть вызван из любого потока.</summary>
        public Action<ChatActionOutcome> Complete;
    }

    /// <summary>
    /// Итог нажатия: Text уходит в чат поддержке от имени пользователя, Note — заметка
    /// только в своей ленте, Detail — короткое значение для телеметрии и отчёта.
    /// </summary>
    public sealed class ChatActionOutcome
    {
        /// <summary>
        /// The constructor is private, so an outcome is built only through Done, Failed or
        /// Unavailable, and Text always comes from ChatActions for the kind.
        /// </summary>
        private ChatActionOutcome(ChatActionResult result, string detail, string text, string note)
        {
            Result = result;
            // A detail that fails IsValidDetail becomes empty. Detail, Text and Note are never
            // null.
            Detail = ChatActions.IsValidDetail(detail) ? detail ?? string.Empty : string.Empty;
            Text = text ?? string.Empty;
            Note = note ?? string.Empty;
        }

        public ChatActionResult Result { get; private set; }
        public string Detail { get; private set; }
        public string Text { get; private set; }
        public string Note { get; private set; }

        /// <summary>Сделано: в чат — «✔ …».</summary>
        public static ChatActionOutcome Done(ChatActionKind kind, string detail)
        {
            // A success never carries a note for the user's own feed.
            return new ChatActionOutcome(ChatActionResult.Done, detail, ChatActions.DoneText(kind), null);
        }

        /// <summary>Не получилось: в чат — причина по detail; note — подсказка в своей ленте.</summary>
        public static ChatActionOutcome Failed(ChatActionKind kind, string detail, string note = null)
        {
            return new ChatActionOutcome(ChatActionResult.Failed, detail, ChatActions.FailedText(kind, detail), note);
        }

        /// <summary>Недоступно на этом компьютере: в чат — короткая причина reasonShort,
        /// в свою ленту — подробное объяснение note.</summary>
        public static ChatActionOutcome Unavailable(ChatActionKind kind, string detail, string reasonShort, string note)
        {
            return new ChatActionOutcome(ChatActionResult.Unavailable, detail,
                ChatActions.UnavailableText(kind, reasonShort), note);
        }
    }

    /// <summary>Отчёт о нажатой кнопке, который уходит на сервер вместе с репликой итога.</summary>
    public sealed class ChatActionReport
    {
        /// <summary>
        /// SendMessage sends this report only if Id passes ChatActions.IsValidId. An invalid Detail
        /// goes out as an empty string.
        /// </summary>
        public string Id;
        public ChatActionKind Kind;
        public ChatActionResult Result;
        public string Detail;
    }

    /// <summary>Значения detail, общие для итогов действий.</summary>
    public static class ChatActionResults
    {
        /// <summary>Действие выполнялось и сорвалось без более точной причины.</summary>
        public const string Failed = ChatActions.ResultFailed;
    }
}
