/*
 * Keeps a 32-character lowercase hex device identifier in a text file under the local application
 * data folder: it is derived once and read back on later runs. Resolve tries Load first, and on a
 * miss runs DeriveAndSave on a pool thread and waits up to the given time. Derive hashes the
 * registry MachineGuid, falls back to the WMI board UUID, and uses a random GUID when neither is
 * usable. One lock object guards every read and write of the file in this process. The report of
 * the last derivation is published with volatile reads and writes, so other threads can see it
 * without taking the lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// Постоянный идентификатор устройства (x-hwid), сохранённый рядом с данными программы:
    /// %LOCALAPPDATA%\Cydatra\device-id.txt, одна строка из 32 шестнадцатеричных знаков.
    ///
    /// Идентификатор выводится из MachineGuid Windows (64-битный вид реестра), а без него —
    /// из UUID платы (WMI), поэтому переустановка программы даёт тот же идентификатор и не
    /// занимает второе место в лимите устройств. Если ни того, ни другого нет, берётся
    /// случайный — он тоже постоянен, пока цел файл.
    /// </summary>
    public static class DeviceIdCache
    {
        private const string FileName = "device-id.txt";
        /// <summary>
        /// Prefixed to the lowercased source before hashing, so the stored id is not the raw
        /// MachineGuid or board UUID. Changing it changes the result of the next derivation, but an
        /// id already in the file is kept.
        /// </summary>
        private const string Salt = "cydatra-hwid-v1|";
        /// <summary>
        /// Every accepted id has this length: either 16 hash bytes as two hex digits each, or a
        /// GUID in N form. IsValid rejects any other length.
        /// </summary>
        private const int IdLength = 32;

        private static readonly object Sync = new object();

        /// <summary>
        /// Written only by DeriveAndSave after a derivation, so it stays empty in a process that
        /// only ever loads the id from the file.
        /// </summary>
        private static string _lastGatherReport = string.Empty;

        /// <summary>Как добыт идентификатор при последнем выводе: источник и время, например
        /// «source=machine_guid ms=14». Пусто, пока идентификатор брался только из файла.</summary>
        public static string LastGatherReport
        {
            get { return Volatile.Read(ref _lastGatherReport) ?? string.Empty; }
        }

        /// <summary>Сохранённый идентификатор или null, если его ещё нет или файл испорчен.</summary>
        public static string Load()
        {
            lock (Sync)
            {
                // Holding the lock means a read in this process never overlaps DeriveAndSave
                // replacing the file.
                return LoadUnlocked();
            }
        }

        /// <summary>Сохранённый идентификатор, а без него — выведенный заново и записанный.
        /// null — не успели за timeoutMs или запись не удалась.</summary>
        public static string Resolve(int timeoutMs)
        {
            // Fast path: a valid stored id is returned without starting any task.
            string cached = Load();
            if (cached != null) return cached;
            // The WMI query inside the derivation may wait up to eight seconds, so it runs on a
            // pool thread and the caller waits only timeoutMs. After a timeout the task keeps
            // running and may still write the file, which a later Load or Resolve then finds.
            Task<string> work = Task.Run(() => DeriveAndSave());
            try
            {
                // A negative timeout is clamped to 0, which returns a result only if the task has
                // already finished. A failure inside the task, such as a failed write, surfaces
                // from Wait as AggregateException and gives null.
                return work.Wait(timeoutMs < 0 ? 0 : timeoutMs) ? work.Result : null;
            }
            catch (AggregateException)
            {
                return null;
            }
        }

        private static string DeriveAndSave()
        {
            int started = Environment.TickCount;
            string source;
            // Derived before taking the lock, so a slow registry or WMI read does not hold up Load
            // callers.
            string derived = Derive(out source);
            string report = "source=" + source + " ms="
                + Math.Max(0, Environment.TickCount - started).ToString(CultureInfo.InvariantCulture);
            lock (Sync)
            {
                // Параллельный вызов мог успеть раньше: побеждает уже записанный.
                string existing = LoadUnlocked();
                if (existing != null)
                {
                    // The report still describes the derivation that ran; kept=file marks that its
                    // value was discarded in favour of the file.
                    Volatile.Write(ref _lastGatherReport, report + " kept=file");
                    return existing;
                }
                string path = CachePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temp file first and then moving or replacing it means a failed
                // write leaves no half-written id at the cache path.
                string temp = path + ".tmp";
                File.WriteAllText(temp, derived, Encoding.ASCII);
                // File.Replace needs an existing destination, while File.Move fails if one exists,
                // hence the branch. The file can exist here when it was present but invalid,
                // because LoadUnlocked returned null for it.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                Volatile.Write(ref _lastGatherReport, report);
                return derived;
            }
        }

        private static string LoadUnlocked()
        {
            try
            {
                string path = CachePath();
                // The size cap stops a large foreign file from being read. A valid id is 32 bytes
                // plus optional whitespace.
                if (!File.Exists(path) || new FileInfo(path).Length > 256) return null;
                // Trim allows a trailing newline. IsValid then requires exactly 32 lowercase hex
                // chars, so an uppercase id counts as missing and gets replaced.
                string value = File.ReadAllText(path, Encoding.ASCII).Trim();
                return IsValid(value) ? value : null;
            }
            catch (Exception)
            {
                // Any I/O or access error counts as no stored id, which makes Resolve derive the
                // id again.
                return null;
            }
        }

        private static string Derive(out string sourceName)
        {
            sourceName = "machine_guid";
            string source = ReadMachineGuid();
            if (source == null)
            {
                sourceName = "board_uuid";
                source = ReadBoardUuid();
            }
            if (source == null)
            {
                sourceName = "random";
                // A GUID in N form is already 32 lowercase hex digits, so it is stored as is and
                // passes IsValid. It stays the same only while the file survives.
                return Guid.NewGuid().ToString("N");
            }
            using (SHA256 sha = SHA256.Create())
            {
                // Both readers already return lowercase D form, so lowercasing here only keeps the
                // hash independent of letter case.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + source.ToLowerInvariant()));
                var text = new StringBuilder(IdLength);
                // Each byte yields two hex digits, so the loop stops after the first 16 of the 32
                // SHA-256 bytes. For example, a hash starting 0x3a 0x07 gives an id starting
                // "3a07".
                for (int i = 0; text.Length < IdLength; i++) text.Append(hash[i].ToString("x2"));
                return text.ToString();
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // On a 64-bit OS the 64-bit view is forced, so a 32-bit process reads the same
                // MachineGuid as a 64-bit one instead of the redirected branch.
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string value = key == null ? null : key.GetValue("MachineGuid") as string;
                    Guid parsed;
                    // The value must parse as a non-empty GUID. It is normalised to lowercase D
                    // form, so braces, spacing or letter case in the registry don't change the
                    // hash.
                    return value != null && Guid.TryParse(value.Trim(), out parsed) && parsed != Guid.Empty
                        ? parsed.ToString("D") : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadBoardUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // Limits how long the WMI query may wait; the timeout passed to Resolve may be
                    // shorter than this.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(8);
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        using (item)
                        {
                            Guid parsed;
                            string value = item["UUID"] as string;
                            // Entries with a missing or unparsable UUID are skipped, and the first
                            // usable entry wins.
                            if (value == null || !Guid.TryParse(value.Trim(), out parsed)) continue;
                            // Нули и единицы — заглушка производителя, одинаковая у тысяч плат.
                            string text = parsed.ToString("N");
                            // Guid N form is lowercase, so these two tests catch an all-zero UUID
                            // and an all-F UUID.
                            if (text.Trim('0').Length == 0 || text.Trim('f').Length == 0) continue;
                            return parsed.ToString("D");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI недоступен.
            }
            // Reached when the query yields nothing usable or throws.
            return null;
        }

        private static bool IsValid(string value)
        {
            // Exactly 32 chars, made of digits and lowercase a to f only.
            if (value == null || value.Length != IdLength) return false;
            foreach (char c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        private static string CachePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydatra", FileName);
        }
    }
}
