/*
 * Keeps attribution state on local disk as small JSON files: the install identity, a pending
 * first_open event, a marker that first_open got a final answer, and per-install dedup slots for
 * app events. Every disk access in the public methods runs under a lock on one per-instance
 * object. Reads go through ReadObject, which turns a missing, oversized or unparsable file into
 * null. Writes go through a temp file that is then moved, replaced or copied onto the target. The
 * IfAbsent writers read first, write only when nothing valid is there, and then read back so the
 * caller gets what is actually on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Локальная запись атрибуции в папке пользователя (<c>%LOCALAPPDATA%\Cydatra\attribution</c>):
    /// идентичность установки, ожидающий first_open, отметка о его окончательном ответе и
    /// слоты дедупликации событий. Каждый файл пишется целиком через временный и переименование;
    /// «…IfAbsent» не перетирает уже записанное, а возвращает то, что на диске.
    /// Ошибки ввода-вывода уходят наружу: вызывающий считает их «хранилище недоступно».
    /// </summary>
    internal sealed class AttributionStore
    {
        private const string IdentityFile = "identity.json";
        private const string PendingFirstOpenFile = "first_open.pending.json";
        private const string FirstOpenDoneFile = "first_open.done.json";
        private const string AppEventsFile = "app_events.json";
        /// <summary>
        /// ReadObject treats any file larger than 64 KiB as absent, so an oversized record reads as
        /// null.
        /// </summary>
        private const int MaxFileBytes = 64 * 1024;
        /// <summary>
        /// WriteAppEventSlots stops keeping rows once 256 are stored; later entries in dictionary
        /// enumeration order are dropped without notice.
        /// </summary>
        private const int MaxSlots = 256;

        private readonly string _directory;
        /// <summary>
        /// Per-instance lock: it only serializes callers that share this AttributionStore object.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// The default location is LocalApplicationData\Cydatra\attribution; the directory is
        /// created on first write by WriteTemp.
        /// </summary>
        public AttributionStore()
            : this(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cydatra", "attribution"))
        {
        }

        internal AttributionStore(string directory)
        {
            // A null or empty directory is rejected here, so PathOf always has a base to combine
            // with.
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            _directory = directory;
        }

        // ----- идентичность -----------------------------------------------------

        /// <summary>Записанная идентичность; null — её нет (или запись негодная).</summary>
        public AttributionIdentity ReadIdentity()
        {
            lock (_sync)
            {
                return ParseIdentity(ReadObject(IdentityFile));
            }
        }

        /// <summary>
        /// Записать идентичность, если её ещё нет. Возвращает ту, что в итоге на диске
        /// (чужую, если она успела раньше); null — записать не удалось.
        /// </summary>
        public AttributionIdentity WriteIdentityIfAbsent(AttributionIdentity identity)
        {
            // An identity without a uuid v4 install id is refused before any disk access;
            // ParseIdentity would reject it on read-back anyway.
            if (identity == null || !AttributionFormat.IsUuidV4(identity.InstallId))
            {
                return null;
            }
            lock (_sync)
            {
                // A valid identity already on disk wins, and the argument is discarded.
                var existing = ParseIdentity(ReadObject(IdentityFile));
                if (existing != null)
                {
                    return existing;
                }
                // Файла нет или он негодный: негодный заменяем, иначе установка навсегда без идентичности.
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                map["installId"] = identity.InstallId;
                if (identity.InstallToken != null)
                {
                    map["installToken"] = identity.InstallToken;
                }
                // The validator lets a valid identity that appeared concurrently survive, while an
                // unparsable or invalid file found at the target is overwritten.
                WriteIfAbsentOrInvalid(IdentityFile, Json.Serialize(map),
                    text => ParseIdentity(TryParse(text)) != null);
                // Reading back instead of returning the argument gives the caller whichever
                // identity ended up on disk, or null if that file still does not parse.
                return ParseIdentity(ReadObject(IdentityFile));
            }
        }

        private static AttributionIdentity ParseIdentity(Dictionary<string, object> map)
        {
            if (map == null)
            {
                return null;
            }
            string installId = Json.GetString(map, "installId");
            if (!AttributionFormat.IsUuidV4(installId))
            {
                return null;
            }
            string token = Json.GetString(map, "installToken");
            // A whitespace-only token such as "  " trims to "", which the AttributionIdentity
            // constructor turns into null, so the install counts as organic.
            return new AttributionIdentity(installId, string.IsNullOrEmpty(token) ? null : token.Trim());
        }

        // ----- first_open -------------------------------------------------------

        /// <summary>Ожидающий отправки first_open; null — его нет.</summary>
        public AttributionFirstOpenEvent ReadPendingFirstOpen()
        {
            lock (_sync)
            {
                return ParseFirstOpen(ReadObject(PendingFirstOpenFile));
            }
        }

        /// <summary>
        /// Записать first_open, если ожидающего ещё нет. Возвращает записанный на диске
        /// (прежний, если он был); null — записать не удалось.
        /// </summary>
        public AttributionFirstOpenEvent WritePendingFirstOpenIfAbsent(AttributionFirstOpenEvent value)
        {
            // Only the event id is checked here; the event constructor already guarantees that
            // Identity and Context are non-null.
            if (value == null || string.IsNullOrEmpty(value.EventId))
            {
                return null;
            }
            lock (_sync)
            {
                var existing = ParseFirstOpen(ReadObject(PendingFirstOpenFile));
                if (existing != null)
                {
                    return existing;
                }
                // The context goes in as a nested object under "context", the shape that
                // ParseFirstOpen looks for.
                var context = new Dictionary<string, object>(StringComparer.Ordinal);
                context["build"] = value.Context.Build;
                context["arch"] = value.Context.Arch;
                context["version"] = value.Context.Version;
                context["os"] = value.Context.Os;

                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                map["eventId"] = value.EventId;
                // The time is stored as UTC ISO-8601 with milliseconds via AttributionTime.Format,
                // which AttributionTime.Parse reads back.
                map["occurredAt"] = AttributionTime.Format(value.OccurredAtClient);
                map["installId"] = value.Identity.InstallId;
                if (value.Identity.InstallToken != null)
                {
                    map["installToken"] = value.Identity.InstallToken;
                }
                map["context"] = context;
                // This uses the same write-if-absent pattern as the identity, validated by the
                // same parser that reads the record later.
                WriteIfAbsentOrInvalid(PendingFirstOpenFile, Json.Serialize(map),
                    text => ParseFirstOpen(TryParse(text)) != null);
                return ParseFirstOpen(ReadObject(PendingFirstOpenFile));
            }
        }

        private static AttributionFirstOpenEvent ParseFirstOpen(Dictionary<string, object> map)
        {
            if (map == null)
            {
                return null;
            }
            string eventId = Json.GetString(map, "eventId");
            DateTime? occurred = AttributionTime.Parse(Json.GetString(map, "occurredAt"));
            // The whole event map is passed to ParseIdentity because installId and installToken
            // are top-level keys with the same names as in the identity file.
            var identity = ParseIdentity(map);
            object rawContext;
            var context = map.TryGetValue("context", out rawContext)
                ? rawContext as Dictionary<string, object>
                : null;
            // If any required part is missing, the whole record reads as null, so a damaged
            // pending file looks like no pending event and the next WritePendingFirstOpenIfAbsent
            // replaces it.
            if (string.IsNullOrEmpty(eventId) || !occurred.HasValue || identity == null || context == null)
            {
                return null;
            }
            return new AttributionFirstOpenEvent(eventId, occurred.Value, identity,
                new AttributionFirstOpenContext(
                    Json.GetString(context, "build"),
                    Json.GetString(context, "arch"),
                    Json.GetString(context, "version"),
                    Json.GetString(context, "os")));
        }

        /// <summary>first_open этой установки получил окончательный ответ.</summary>
        public bool IsFirstOpenDone(string installId)
        {
            if (string.IsNullOrEmpty(installId))
            {
                return false;
            }
            lock (_sync)
            {
                var map = ReadObject(FirstOpenDoneFile);
                // The marker holds a single install id, compared case-insensitively; a marker left
                // by another install reads as false.
                return map != null && string.Equals(Json.GetString(map, "installId"), installId,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Окончательный ответ на first_open: отметка «готово» (с исходом), затем ожидающая
        /// запись убирается. Отметка пишется первой — прерванный процесс не отправит событие снова.
        /// </summary>
        public void MarkFirstOpenTerminal(AttributionFirstOpenEvent pending, AttributionDelivery delivery, DateTime now)
        {
            if (pending == null)
            {
                throw new ArgumentNullException("pending");
            }
            lock (_sync)
            {
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                map["installId"] = pending.Identity.InstallId;
                map["eventId"] = pending.EventId;
                // "delivered" is true only for the Delivered kind; a null delivery is stored as
                // false with outcome "unknown".
                map["delivered"] = delivery != null && delivery.Kind == AttributionDeliveryKind.Delivered;
                map["outcome"] = delivery == null ? "unknown" : delivery.Reason;
                map["at"] = AttributionTime.Format(now);
                // WriteReplace overwrites any earlier marker, so only the latest terminal outcome
                // is kept.
                WriteReplace(FirstOpenDoneFile, Json.Serialize(map));

                var current = ParseFirstOpen(ReadObject(PendingFirstOpenFile));
                // The pending file is removed only when it is unreadable or carries the same event
                // id (case-insensitive), so a pending first_open written later with another id
                // survives.
                if (current == null || string.Equals(current.EventId, pending.EventId, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteQuietly(PathOf(PendingFirstOpenFile));
                }
            }
        }

        // ----- слоты событий ----------------------------------------------------

        /// <summary>Слоты дедупликации этой установки по ключу слота; чужие или битые — пусто.</summary>
        public Dictionary<string, AttributionAppEventSlot> ReadAppEventSlots(string installId)
        {
            // The result is never null; callers get an empty map for a missing file, another
            // install's file or a malformed "slots" value.
            var result = new Dictionary<string, AttributionAppEventSlot>(StringComparer.Ordinal);
            lock (_sync)
            {
                var map = ReadObject(AppEventsFile);
                if (map == null || string.IsNullOrEmpty(installId)
                    || !string.Equals(Json.GetString(map, "installId"), installId, StringComparison.OrdinalIgnoreCase))
                {
                    // A file that belongs to another install id is ignored here and is overwritten
                    // by the next WriteAppEventSlots.
                    return result;
                }
                object rawSlots;
                var slots = map.TryGetValue("slots", out rawSlots) ? rawSlots as Dictionary<string, object> : null;
                if (slots == null)
                {
                    return result;
                }
                foreach (var pair in slots)
                {
                    var row = pair.Value as Dictionary<string, object>;
                    // Bad rows are skipped one by one, so one broken slot does not discard the
                    // rest.
                    if (string.IsNullOrEmpty(pair.Key) || row == null)
                    {
                        continue;
                    }
                    string eventId = Json.GetString(row, "eventId");
                    DateTime? occurred = AttributionTime.Parse(Json.GetString(row, "occurredAt"));
                    if (string.IsNullOrEmpty(eventId) || !occurred.HasValue)
                    {
                        continue;
                    }
                    // A missing "day" gives a slot with no expiry, and a missing "done" defaults
                    // to false, so the slot may be sent again.
                    result[pair.Key] = new AttributionAppEventSlot(eventId, occurred.Value,
                        Json.GetString(row, "day"), Json.GetBool(row, "done", false));
                }
            }
            return result;
        }

        /// <summary>
        /// Записать слоты установки. Слоты прошедших дней (не <paramref name="today"/>) отбрасываются:
        /// они больше ничего не дедуплицируют. Бессрочные (без дня) остаются.
        /// </summary>
        public void WriteAppEventSlots(string installId, Dictionary<string, AttributionAppEventSlot> slots, string today)
        {
            if (string.IsNullOrEmpty(installId))
            {
                // The install id is required because ReadAppEventSlots ignores files whose
                // installId does not match.
                throw new ArgumentNullException("installId");
            }
            var rows = new Dictionary<string, object>(StringComparer.Ordinal);
            if (slots != null)
            {
                foreach (var pair in slots)
                {
                    var slot = pair.Value;
                    // Once rows reaches MaxSlots, every further entry is skipped.
                    if (string.IsNullOrEmpty(pair.Key) || slot == null || rows.Count >= MaxSlots)
                    {
                        continue;
                    }
                    // Days are compared ordinally, so today must use the same yyyy-MM-dd form; a
                    // null today drops every dated slot and keeps only the slots with no expiry.
                    if (slot.Day != null && !string.Equals(slot.Day, today, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var row = new Dictionary<string, object>(StringComparer.Ordinal);
                    row["eventId"] = slot.EventId;
                    row["occurredAt"] = AttributionTime.Format(slot.OccurredAtClient);
                    if (slot.Day != null)
                    {
                        row["day"] = slot.Day;
                    }
                    row["done"] = slot.Done;
                    rows[pair.Key] = row;
                }
            }
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            map["installId"] = installId;
            map["slots"] = rows;
            // The map is built outside the lock; only the file write is serialized.
            lock (_sync)
            {
                WriteReplace(AppEventsFile, Json.Serialize(map));
            }
        }

        // ----- файлы ------------------------------------------------------------

        private string PathOf(string name)
        {
            return Path.Combine(_directory, name);
        }

        /// <summary>Объект из файла; null — файла нет, он слишком велик или не JSON-объект.</summary>
        private Dictionary<string, object> ReadObject(string name)
        {
            string path = PathOf(name);
            // A missing file is reported as null, not as an error.
            if (!File.Exists(path))
            {
                return null;
            }
            var info = new FileInfo(path);
            if (info.Length > MaxFileBytes)
            {
                return null;
            }
            // Read errors from ReadAllText are not caught here and reach the caller.
            return TryParse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Any parse exception becomes null, so malformed JSON and an empty file look the same as a
        /// missing one.
        /// </summary>
        private static Dictionary<string, object> TryParse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                return Json.ParseObject(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Создать файл, если его нет: временный файл и переименование, которое не перетирает
        /// чужую запись. Существующий файл заменяется, только если <paramref name="isValid"/>
        /// не признаёт его содержимое.
        /// </summary>
        private void WriteIfAbsentOrInvalid(string name, string text, Func<string, bool> isValid)
        {
            string path = PathOf(name);
            string temp = WriteTemp(name, text);
            try
            {
                try
                {
                    // File.Move does not overwrite, so it throws IOException when the target
                    // already exists; this keeps an existing record.
                    File.Move(temp, path);
                    return;
                }
                catch (IOException)
                {
                    // When the target still does not exist, the IOException came from something
                    // else and is rethrown.
                    if (!File.Exists(path))
                    {
                        throw;
                    }
                }
                string existing;
                try
                {
                    // An unreadable existing file is treated as invalid and gets overwritten
                    // below.
                    existing = File.ReadAllText(path, Encoding.UTF8);
                }
                catch (IOException)
                {
                    existing = null;
                }
                if (existing != null && isValid(existing))
                {
                    return;
                }
                // The existing content failed validation, so the new text is copied over it.
                File.Copy(temp, path, true);
            }
            finally
            {
                // After a successful Move the temp file no longer exists, so this delete does
                // nothing.
                DeleteQuietly(temp);
            }
        }

        /// <summary>Записать файл целиком поверх прежнего.</summary>
        private void WriteReplace(string name, string text)
        {
            string path = PathOf(name);
            string temp = WriteTemp(name, text);
            try
            {
                if (File.Exists(path))
                {
                    try
                    {
                        // File.Replace swaps the new content in and removes the temp file; null
                        // means no backup is kept.
                        File.Replace(temp, path, null);
                        return;
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                    // If Replace is unsupported or fails with IOException, a plain overwriting
                    // copy is used instead.
                    File.Copy(temp, path, true);
                    return;
                }
                // If the target appears between the Exists check and this Move, the IOException
                // goes to the caller.
                File.Move(temp, path);
            }
            finally
            {
                DeleteQuietly(temp);
            }
        }

        private string WriteTemp(string name, string text)
        {
            Directory.CreateDirectory(_directory);
            // The unique temp name sits beside the target in the same directory, so the later move
            // or replace stays on one volume.
            string temp = PathOf(name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            // CreateNew fails instead of reusing an existing file with the same name.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before the temp file is moved into place.
                stream.Flush(true);
            }
            return temp;
        }

        /// <summary>
        /// Cleanup must never throw; a temp file that cannot be deleted is left behind.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
