/*
 * Wraps one BackendCall for the chat endpoints and turns its JSON replies into ChatMessage,
 * SentMessage and ChatAttachment objects. Two counters drive incremental polling. _cursor is sent
 * as the after parameter, and both it and _lastFetchedId only move forward to the highest valid id
 * seen. ResetCursor sets both back to zero, so the next FetchNew returns the whole feed. Every
 * parsed reply, and every error body reported by BackendCall, goes through NoteGate, so LastGate
 * holds the latest gate the server sent. Parsing drops entries that lack a positive id or a valid
 * attachment or action id, and caps photos and buttons per message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Клиент чата поддержки: хвост ленты после курсора, отправка реплик (с фото и отчётом
    /// о нажатой кнопке), загрузка и выдача фото, отметка прочтения. Каждый ответ сервера
    /// может нести состояние приёма сообщений (SupportGate) — последнее лежит в LastGate.
    /// Вызовы сетевые и синхронные — только из фонового потока.
    /// </summary>
    public sealed class SupportChatApi
    {
        private const string MessagesPath = "/app/v1/chat/messages";
        private const string AttachmentPath = "/app/v1/chat/attachment";
        private const string ReadPath = "/app/v1/chat/read";

        /// <summary>Не больше фото в одной реплике с сервера.</summary>
        private const int MaxAttachmentsPerMessage = 10;

        private readonly BackendCall _http;
        /// <summary>
        /// Sent as the after parameter. Only ResetCursor lowers it.
        /// </summary>
        private long _cursor;
        /// <summary>
        /// Follows the same forward-only rule as _cursor and is exposed as LastFetchedId.
        /// </summary>
        private long _lastFetchedId;
        /// <summary>
        /// Replaced only when a reply carries a gate; it is read and written through Volatile.
        /// </summary>
        private SupportGate _lastGate;

        public SupportChatApi(string baseUrl, string deviceId, string appTag, int timeoutMs = 20000)
        {
            _http = new BackendCall(baseUrl, deviceId, appTag, timeoutMs);
            // Lets gate state carried in error replies reach LastGate even when the call itself
            // fails.
            _http.ErrorBodySeen = NoteErrorBody;
        }

        public string DeviceId
        {
            get { return _http.DeviceId; }
            set { _http.DeviceId = value; }
        }

        /// <summary>Наибольший id реплики, пришедшей с сервера после ResetCursor.</summary>
        public long LastFetchedId
        {
            // Interlocked.Read keeps the 64-bit read whole on 32-bit processes.
            get { return Interlocked.Read(ref _lastFetchedId); }
        }

        /// <summary>Последнее состояние приёма сообщений из ответа сервера; null — ещё не приходило.</summary>
        public SupportGate LastGate
        {
            get { return Volatile.Read(ref _lastGate); }
        }

        /// <summary>Следующий FetchNew принесёт ленту целиком (новое окно чата).</summary>
        public void ResetCursor()
        {
            // Both fields go to zero together. A FetchNew already in flight can still move them
            // forward again when it returns.
            Interlocked.Exchange(ref _cursor, 0);
            Interlocked.Exchange(ref _lastFetchedId, 0);
        }

        /// <summary>Реплики после курсора (после ResetCursor — вся лента), по возрастанию id.</summary>
        public List<ChatMessage> FetchNew(string clientToken)
        {
            // Example: with cursor 120 the request is GET /app/v1/chat/messages?after=120.
            long after = Interlocked.Read(ref _cursor);
            string path = MessagesPath + "?after=" + after.ToString(CultureInfo.InvariantCulture);
            var root = BackendCall.ParseObject(_http.Execute("GET", path, (string)null, clientToken));
            NoteGate(root);
            var result = new List<ChatMessage>();
            object raw;
            // A missing or non-array messages field gives an empty list rather than an error.
            var items = root.TryGetValue("messages", out raw) ? raw as List<object> : null;
            // Starting from after means an empty or fully invalid reply leaves the cursor where it
            // was.
            long max = after;
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ChatMessage message = ParseMessage(items[i] as Dictionary<string, object>);
                    if (message == null)
                    {
                        continue;
                    }
                    result.Add(message);
                    if (message.Id > max)
                    {
                        max = message.Id;
                    }
                }
            }
            // The list is sorted by id here, so the order of the server's reply does not matter.
            result.Sort((a, b) => a.Id.CompareTo(b.Id));
            // AdvanceTo only raises the fields, so two overlapping fetches cannot move the cursor
            // back.
            AdvanceTo(ref _cursor, max);
            AdvanceTo(ref _lastFetchedId, max);
            return result;
        }

        /// <summary>Отправить реплику: текст, id заранее загруженных фото и отчёт о кнопке (или null).</summary>
        public SentMessage SendMessage(string clientToken, string text, List<string> attachmentIds, ChatActionReport report)
        {
            // The JSON is built by hand, and every string value goes through Json.Quote.
            var body = new StringBuilder(256);
            body.Append('{').Append("\"text\":").Append(Json.Quote(text ?? string.Empty));
            body.Append(",\"attachments\":[");
            int written = 0;
            if (attachmentIds != null)
            {
                for (int i = 0; i < attachmentIds.Count; i++)
                {
                    if (string.IsNullOrEmpty(attachmentIds[i]))
                    {
                        continue;
                    }
                    // Example: ids ["a", "", "b"] produce ["a","b"]. The empty one is skipped, and
                    // a comma is written only before the second id actually written.
                    if (written++ > 0)
                    {
                        body.Append(',');
                    }
                    body.Append(Json.Quote(attachmentIds[i]));
                }
            }
            body.Append(']');
            // A report whose id fails ChatActions.IsValidId is left out, and the message is still
            // sent.
            if (report != null && ChatActions.IsValidId(report.Id))
            {
                body.Append(",\"action\":{")
                    .Append("\"id\":").Append(Json.Quote(report.Id)).Append(',')
                    .Append("\"kind\":").Append(Json.Quote(ChatActions.KindSlug(report.Kind))).Append(',')
                    .Append("\"result\":").Append(Json.Quote(ChatActions.ResultSlug(report.Result))).Append(',')
                    .Append("\"detail\":").Append(Json.Quote(ChatActions.IsValidDetail(report.Detail) ? report.Detail ?? string.Empty : string.Empty))
                    .Append('}');
            }
            body.Append('}');
            var root = BackendCall.ParseObject(_http.Execute("POST", MessagesPath, body.ToString(), clientToken));
            NoteGate(root);
            // Accepts a reply wrapped in "message" as well as a flat object.
            var message = Json.GetObject(root, "message") ?? root;
            return new SentMessage
            {
                Id = BackendCall.ReadLong(message, "id", 0),
                TsUtc = BackendCall.ReadUtc(message, "ts"),
            };
        }

        /// <summary>Загрузить фото до отправки реплики; в ответ — id вложения для SendMessage.
        /// Файл должен пройти AttachmentPolicy.Check.</summary>
        public ChatAttachment UploadAttachment(string clientToken, byte[] bytes)
        {
            // The local check runs before any network call. A rejection throws ApiException with
            // status 0 and the user-facing reason.
            AttachmentCheck check = AttachmentPolicy.Check(bytes);
            if (!check.Ok)
            {
                throw new ApiException(0, "attachment_rejected", check.Error);
            }
            // The check passed, so the signature is recognised and mime is not null.
            string mime = AttachmentPolicy.MimeOf(bytes);
            var root = BackendCall.ParseObject(_http.Execute("POST", AttachmentPath, bytes, mime, clientToken, "application/json"));
            NoteGate(root);
            var obj = Json.GetObject(root, "attachment") ?? root;
            // Null means no valid id, which is reported as a bad response with status 200.
            ChatAttachment info = ParseAttachment(obj);
            if (info == null)
            {
                throw new ApiException(200, "bad_response", "В ответе нет id вложения");
            }
            // Fields the server left empty or non-positive are filled from the uploaded bytes.
            if (string.IsNullOrEmpty(info.Mime))
            {
                info.Mime = mime;
            }
            if (info.Bytes <= 0)
            {
                info.Bytes = bytes.LongLength;
            }
            if (info.Width <= 0 || info.Height <= 0)
            {
                int width;
                int height;
                // When the photo cannot be measured, for example a format GDI+ does not read,
                // width and height keep the values the server gave.
                if (AttachmentLoader.TryMeasure(bytes, out width, out height))
                {
                    info.Width = width;
                    info.Height = height;
                }
            }
            return info;
        }

        /// <summary>Байты фото по id вложения (для показа в ленте).</summary>
        internal byte[] DownloadAttachment(string clientToken, string id)
        {
            // Only letters, digits, '_' and '-' pass this check. They are unreserved characters,
            // so escaping leaves the id unchanged and it stays a single path segment.
            if (!IsValidAttachmentId(id))
            {
                throw new ApiException(0, "bad_attachment_id", "Некорректный id вложения");
            }
            BackendReply reply = _http.Execute("GET", AttachmentPath + "/" + Uri.EscapeDataString(id),
                null, null, clientToken, "image/*");
            // A null body becomes an empty array, which AttachmentLoader.Decode turns into null.
            return reply.Body ?? new byte[0];
        }

        /// <summary>Отметить прочитанным всё до lastId включительно. false — сервер такой отметки
        /// не знает (404/405, старый билд); прочие ошибки пробрасываются.</summary>
        public bool MarkRead(string clientToken, long lastId)
        {
            // Example: lastId 57 sends {"lastId":57}.
            string body = "{\"lastId\":" + lastId.ToString(CultureInfo.InvariantCulture) + "}";
            try
            {
                _http.Execute("POST", ReadPath, body, clientToken);
                return true;
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == 404 || ex.StatusCode == 405)
                {
                    return false;
                }
                throw;
            }
        }

        // ---- разбор ----

        private static ChatMessage ParseMessage(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            // Entries with a missing or non-positive id are dropped, so they never count toward
            // FetchNew's max.
            long id = BackendCall.ReadLong(obj, "id", 0);
            if (id <= 0)
            {
                return null;
            }
            // A missing author defaults to "support", so such a message may carry buttons.
            var message = new ChatMessage
            {
                Id = id,
                Author = Json.GetString(obj, "author") ?? "support",
                Text = Json.GetString(obj, "text") ?? string.Empty,
                TsUtc = BackendCall.ReadUtc(obj, "ts"),
            };
            object raw;
            var attachments = obj.TryGetValue("attachments", out raw) ? raw as List<object> : null;
            if (attachments != null)
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    ChatAttachment attachment = ParseAttachment(attachments[i] as Dictionary<string, object>);
                    if (attachment == null)
                    {
                        continue;
                    }
                    // The list is created only when the first valid photo arrives, so a message
                    // without one keeps Attachments null.
                    if (message.Attachments == null)
                    {
                        message.Attachments = new List<ChatAttachment>();
                    }
                    // Example: with 12 valid photos only the first 10 are kept. Invalid entries do
                    // not count toward the cap.
                    if (message.Attachments.Count >= MaxAttachmentsPerMessage)
                    {
                        break;
                    }
                    message.Attachments.Add(attachment);
                }
            }
            // Кнопки бывают только у реплик поддержки.
            var actions = !message.FromUser && obj.TryGetValue("actions", out raw) ? raw as List<object> : null;
            if (actions != null)
            {
                for (int i = 0; i < actions.Count; i++)
                {
                    ChatAction action = ParseAction(actions[i] as Dictionary<string, object>);
                    if (action == null)
                    {
                        continue;
                    }
                    if (message.Actions == null)
                    {
                        message.Actions = new List<ChatAction>();
                    }
                    // Uses the same lazy creation and cap as photos, with
                    // ChatActions.MaxPerMessage as the limit.
                    if (message.Actions.Count >= ChatActions.MaxPerMessage)
                    {
                        break;
                    }
                    message.Actions.Add(action);
                }
            }
            return message;
        }

        private static ChatAttachment ParseAttachment(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            string id = Json.GetString(obj, "id");
            if (!IsValidAttachmentId(id))
            {
                return null;
            }
            // Negative sizes become 0, meaning unknown. Width and height are also clamped to the
            // int range before the cast.
            return new ChatAttachment
            {
                Id = id,
                Mime = Json.GetString(obj, "mime"),
                Bytes = Math.Max(0, BackendCall.ReadLong(obj, "bytes", 0)),
                Width = (int)Math.Max(0, Math.Min(int.MaxValue, BackendCall.ReadLong(obj, "width", 0))),
                Height = (int)Math.Max(0, Math.Min(int.MaxValue, BackendCall.ReadLong(obj, "height", 0))),
            };
        }

        private static ChatAction ParseAction(Dictionary<string, object> obj)
        {
            if (obj == null)
            {
                return null;
            }
            string id = Json.GetString(obj, "id");
            ChatActionKind kind;
            // A button with an invalid id or an unknown kind is dropped.
            if (!ChatActions.IsValidId(id) || !ChatActions.TryParseKind(Json.GetString(obj, "kind"), out kind))
            {
                return null;
            }
            return new ChatAction
            {
                Id = id,
                Kind = kind,
                Label = ChatActions.NormalizeLabel(Json.GetString(obj, "label"), kind),
                Done = ChatActions.ParseResult(Json.GetString(obj, "result")),
            };
        }

        /// <summary>Id вложения: 1..64 символа [A-Za-z0-9_-].</summary>
        private static bool IsValidAttachmentId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                return false;
            }
            // Example: "img_42-a" passes, while "a/b" fails at the '/'.
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        private void NoteGate(Dictionary<string, object> root)
        {
            if (root == null)
            {
                return;
            }
            // A reply without gate data leaves LastGate unchanged.
            SupportGate gate = SupportGate.Parse(root);
            if (gate != null)
            {
                Volatile.Write(ref _lastGate, gate);
            }
        }

        /// <summary>Тело ошибки (например, support_disabled) тоже несёт состояние приёма.</summary>
        private void NoteErrorBody(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return;
            }
            Dictionary<string, object> root;
            try
            {
                // An error body that is not a JSON object is ignored.
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return;
            }
            NoteGate(root);
            // The gate may sit at the top level or under "context". When both parse, the context
            // one is written last and wins.
            NoteGate(Json.GetObject(root, "context"));
        }

        /// <summary>
        /// Raises a field without a lock and never lowers it. Example: if the field is 50, value 40
        /// returns at once. Value 60 swaps 50 for 60, unless another thread changed the field
        /// first; the loop then rereads and tries again.
        /// </summary>
        private static void AdvanceTo(ref long field, long value)
        {
            while (true)
            {
                long current = Interlocked.Read(ref field);
                if (value <= current || Interlocked.CompareExchange(ref field, value, current) == current)
                {
                    return;
                }
            }
        }
    }
}
