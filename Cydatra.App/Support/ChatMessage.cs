using System;
using System.Collections.Generic;

namespace Cydatra.App
{
    /// <summary>Реплика ленты поддержки: от пользователя («user»), от поддержки («support»)
    /// или локальная заметка программы, которая на сервер не уходит.</summary>
    public sealed class ChatMessage
    {
        private const string AuthorUser = "user";

        /// <summary>Id сервера; у локальных реплик — убывающий от long.MaxValue.</summary>
        public long Id;
        /// <summary>«user», «support» или «note».</summary>
        public string Author;
        public string Text;
        /// <summary>Время в UTC; DateTime.MinValue — сервер времени не дал.</summary>
        public DateTime TsUtc;
        /// <summary>Фото реплики; null или пусто — без фото.</summary>
        public List<ChatAttachment> Attachments;
        /// <summary>Кнопки под репликой поддержки; null или пусто — без кнопок.</summary>
        public List<ChatAction> Actions;
        /// <summary>Заметка программы в ленте (итог нажатой кнопки и т. п.), без пузыря.</summary>
        public bool LocalNote;

        public bool FromUser
        {
            // The comparison ignores case, so "User" also counts. A null Author is never the user.
            get { return string.Equals(Author, AuthorUser, StringComparison.OrdinalIgnoreCase); }
        }

        public bool HasAttachments
        {
            // Null and empty lists both mean no photos.
            get { return Attachments != null && Attachments.Count > 0; }
        }

        public bool HasActions
        {
            get { return Actions != null && Actions.Count > 0; }
        }
    }

    /// <summary>Ответ сервера на отправку: id и время принятой реплики.</summary>
    public sealed class SentMessage
    {
        public long Id;
        public DateTime TsUtc;
    }

    /// <summary>Фото в чате: id вложения на сервере и то, что известно о картинке до загрузки.</summary>
    public sealed class ChatAttachment
    {
        /// <summary>
        /// Ids that come from the server are always 1–64 characters of [A-Za-z0-9_-], because
        /// ParseAttachment drops any others.
        /// </summary>
        public string Id;
        public string Mime;
        /// <summary>Размер файла в байтах.</summary>
        public long Bytes;
        /// <summary>Размер картинки в пикселях; 0 — неизвестен.</summary>
        public int Width;
        public int Height;
    }
}
