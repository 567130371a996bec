/*
 * Caches decoded chat photos by attachment id and fetches missing ones on one thread-pool worker
 * at a time. TryGet answers from the cache, or queues the id once and starts Work if no worker is
 * running. Work dequeues ids, downloads each through SupportChatApi.DownloadAttachment with a
 * token from the supplied delegate, and decodes it. A success is stored and raises Loaded; a
 * failure is recorded, which delays retries and eventually stops them. Seed uses the same Store
 * and Loaded path for bytes already in hand. The collections and both flags are shared by callers
 * and the worker and are touched only inside lock(_sync), while Loaded handlers run outside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;

namespace Cydatra.App
{
    /// <summary>
    /// Фото ленты чата: TryGet сразу отдаёт готовую картинку или null и ставит загрузку
    /// в фоновую очередь; по готовности — событие Loaded(id) (из фонового потока).
    /// Свои только что отправленные фото кладутся через Seed без сети.
    /// Картинки принадлежат загрузчику и освобождаются в Dispose.
    /// </summary>
    public sealed class AttachmentLoader : IDisposable
    {
        /// <summary>Длинная сторона картинки в памяти: больше — уменьшается при разборе.</summary>
        private const int MaxDecodedSide = 1600;
        /// <summary>Пауза перед повтором неудачной загрузки.</summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
        /// <summary>После стольких неудач подряд фото больше не запрашивается.</summary>
        private const int MaxAttempts = 3;

        /// <summary>
        /// Source of photo bytes; in this class only Work uses it, through DownloadAttachment.
        /// </summary>
        private readonly SupportChatApi _chat;
        /// <summary>
        /// Called on the worker thread before each download. A null delegate, or a null or empty
        /// token, skips the request, and the id is then counted as a failed attempt.
        /// </summary>
        private readonly Func<string> _token;
        /// <summary>
        /// Guards every collection and both flags below. It is held only for bookkeeping, never
        /// across a download, a decode or a Loaded handler.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Ordinal comparison, so ids that differ only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, Image> _images = new Dictionary<string, Image>(StringComparer.Ordinal);
        private readonly Dictionary<string, Failure> _failures = new Dictionary<string, Failure>(StringComparer.Ordinal);
        /// <summary>
        /// Ids waiting in _queue plus the one being downloaded. This stops TryGet from queueing an
        /// id again after Work has dequeued it but before it is stored or has failed.
        /// </summary>
        private readonly HashSet<string> _queued = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> _queue = new Queue<string>();
        /// <summary>
        /// True while a Work loop is scheduled or running, so at most one worker drains the queue.
        /// </summary>
        private bool _working;
        private bool _disposed;

        /// <summary>Фото с этим id готово.</summary>
        public event Action<string> Loaded;

        /// <summary>
        /// Only chat is required; the token delegate may be null.
        /// </summary>
        public AttachmentLoader(SupportChatApi chat, Func<string> token)
        {
            if (chat == null) throw new ArgumentNullException("chat");
            _chat = chat;
            _token = token;
        }

        /// <summary>Положить фото из уже известных байтов (своё отправленное).</summary>
        public void Seed(string id, byte[] bytes)
        {
            // A missing id or empty bytes stores nothing and raises no event.
            if (string.IsNullOrEmpty(id) || bytes == null || bytes.Length == 0)
            {
                return;
            }
            // Decodes on the caller's thread, outside the lock. An unreadable format returns here,
            // so the photo can still be fetched later through TryGet.
            Image image = Decode(bytes);
            if (image == null)
            {
                return;
            }
            // False means the loader was disposed, and Store has already disposed the image.
            if (!Store(id, image))
            {
                return;
            }
            // Unlike downloads, this raises Loaded on the thread that called Seed.
            RaiseLoaded(id);
        }

        /// <summary>Готовая картинка или null; при null загрузка ставится в очередь
        /// (если не идёт уже и не исчерпаны попытки).</summary>
        public Image TryGet(string id)
        {
            // Checked before the lock, so empty ids never reach the queue.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            lock (_sync)
            {
                if (_disposed)
                {
                    return null;
                }
                Image image;
                // The cached image stays owned by the loader; callers draw it but must not dispose
                // it.
                if (_images.TryGetValue(id, out image))
                {
                    return image;
                }
                // Already queued or in flight: the pending download will raise Loaded.
                if (_queued.Contains(id))
                {
                    return null;
                }
                Failure failure;
                // Example: after a first failure at 12:00:00 the id is skipped until 12:00:30.
                // Once Attempts reaches 3 it is not queued again unless Store succeeds for it, for
                // instance through Seed.
                if (_failures.TryGetValue(id, out failure)
                    && (failure.Attempts >= MaxAttempts || DateTime.UtcNow < failure.RetryAtUtc))
                {
                    return null;
                }
                // Both structures are updated together so that _queued keeps covering every id in
                // _queue.
                _queued.Add(id);
                _queue.Enqueue(id);
                // The worker is started inside the lock, and Work clears _working inside the same
                // lock. An id queued just as the worker finds the queue empty therefore still gets
                // a new worker.
                if (!_working)
                {
                    _working = true;
                    ThreadPool.QueueUserWorkItem(delegate { Work(); });
                }
            }
            return null;
        }

        /// <summary>
        /// A second call finds _disposed set and returns at once.
        /// </summary>
        public void Dispose()
        {
            List<Image> images;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // Images are copied out so they can be disposed after the lock is released.
                images = new List<Image>(_images.Values);
                _images.Clear();
                _queue.Clear();
                _queued.Clear();
                _failures.Clear();
            }
            // Drops subscribers. A download finishing later is refused by Store, so it raises
            // nothing either.
            Loaded = null;
            foreach (Image image in images)
            {
                image.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and handles one id per pass. It stops when the queue is
        /// empty or the loader is disposed.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                string id;
                lock (_sync)
                {
                    if (_disposed || _queue.Count == 0)
                    {
                        // Clearing _working under the same lock as the emptiness check lets the
                        // next TryGet start a fresh worker.
                        _working = false;
                        return;
                    }
                    id = _queue.Dequeue();
                }
                Image image = null;
                try
                {
                    // The token is read for each item, so every download uses the current value.
                    string token = _token == null ? null : _token();
                    if (!string.IsNullOrEmpty(token))
                    {
                        // An empty body makes Decode return null, and the id then takes the
                        // failure path below.
                        image = Decode(_chat.DownloadAttachment(token, id));
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type is logged; the id then falls through to the failure
                    // path.
                    AppLog.Write("chat_attachment_load_fail " + ex.GetType().Name);
                }
                // On success Store also removes the id from _queued and _failures.
                if (image != null && Store(id, image))
                {
                    RaiseLoaded(id);
                    continue;
                }
                // Failure path. It is also reached when Store refused the image because of
                // Dispose.
                lock (_sync)
                {
                    _queued.Remove(id);
                    // After Dispose the collections are already cleared, so no failure is
                    // recorded. The continue returns to the loop head, which then exits.
                    if (_disposed)
                    {
                        continue;
                    }
                    Failure failure;
                    if (!_failures.TryGetValue(id, out failure))
                    {
                        failure = new Failure();
                        _failures[id] = failure;
                    }
                    // Counts consecutive failures; a successful Store removes the record, which
                    // resets the count.
                    failure.Attempts++;
                    failure.RetryAtUtc = DateTime.UtcNow + RetryDelay;
                }
            }
        }

        /// <summary>Кладёт картинку в кэш; после Dispose освобождает её и отвечает false.</summary>
        private bool Store(string id, Image image)
        {
            // Ownership of the image passes to the cache only if it is stored; otherwise the image
            // is disposed here.
            Image previous = null;
            lock (_sync)
            {
                if (!_disposed)
                {
                    _images.TryGetValue(id, out previous);
                    _images[id] = image;
                    // Storing also clears any pending or failed state for the id, so TryGet
                    // returns this image from now on.
                    _queued.Remove(id);
                    _failures.Remove(id);
                    // Null marks that the cache took the image, so the check below disposes only
                    // an image that was not stored.
                    image = null;
                }
            }
            if (image != null)
            {
                image.Dispose();
                return false;
            }
            // Прежнюю картинку с тем же id не освобождаем: её может рисовать лента.
            return true;
        }

        /// <summary>
        /// Copies the delegate first, so a concurrent unsubscribe or Dispose cannot null it between
        /// the check and the call.
        /// </summary>
        private void RaiseLoaded(string id)
        {
            var handler = Loaded;
            if (handler == null)
            {
                return;
            }
            // A throwing handler is logged and swallowed, so it cannot end the worker loop or
            // break Seed.
            try { handler(id); }
            catch (Exception ex) { AppLog.Write("chat_attachment_loaded_handler_fail " + ex.GetType().Name); }
        }

        /// <summary>Картинка из байтов, отвязанная от потока; длинная сторона не больше MaxDecodedSide.
        /// Формат, который GDI+ не читает (например, WebP), — null.</summary>
        private static Image Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                // The stream and source are disposed once drawing into a new Bitmap is done, so
                // the returned copy does not depend on them.
                using (var stream = new MemoryStream(bytes))
                using (Image source = Image.FromStream(stream))
                {
                    int width = source.Width;
                    int height = source.Height;
                    if (width <= 0 || height <= 0)
                    {
                        return null;
                    }
                    // Example: a 4000×3000 photo gives scale 1600/4000 = 0.4 and a 1600×1200 copy.
                    // An 800×600 photo keeps scale 1.0 and is copied at full size.
                    double scale = Math.Min(1.0, (double)MaxDecodedSide / Math.Max(width, height));
                    int targetWidth = Math.Max(1, (int)Math.Round(width * scale));
                    int targetHeight = Math.Max(1, (int)Math.Round(height * scale));
                    // Math.Max(1, …) keeps each side at least one pixel for extreme shapes. For
                    // example, 10000×1 scales to 1600×0.16, which rounds to 0 and is raised to 1.
                    var copy = new Bitmap(targetWidth, targetHeight);
                    using (Graphics g = Graphics.FromImage(copy))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(source, new Rectangle(0, 0, targetWidth, targetHeight));
                    }
                    return copy;
                }
            }
            catch (Exception)
            {
                // Any decode or GDI+ error becomes null, which callers treat as an unreadable
                // photo.
                return null;
            }
        }

        /// <summary>Размер картинки в пикселях без полного разбора; false — GDI+ её не читает.</summary>
        internal static bool TryMeasure(byte[] bytes, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (Image image = Image.FromStream(stream, false, false))
                {
                    width = image.Width;
                    height = image.Height;
                    // A non-positive size counts as unreadable, even though the read succeeded.
                    return width > 0 && height > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-id retry record. Work changes its fields only under _sync.
        /// </summary>
        private sealed class Failure
        {
            public int Attempts;
            public DateTime RetryAtUtc;
        }
    }
}
