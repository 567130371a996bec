using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cydatra.App
{
    /// <summary>
    /// Секрет (clientToken аккаунта) в файле, зашифрованном DPAPI в области текущего пользователя:
    /// прочитать его может только та же учётная запись Windows. Пустое значение удаляет файл.
    /// </summary>
    public sealed class DpapiStore
    {
        private const string DefaultFileName = "token.dat";

        // Дополнительная энтропия: чужая программа того же пользователя не расшифрует
        // файл простым Unprotect без неё.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Cydatra.ClientToken.v1");

        private static readonly object FileLock = new object();

        private readonly string _path;

        /// <param name="path">Файл секрета; null — token.dat в папке данных программы.</param>
        public DpapiStore(string path)
        {
            _path = string.IsNullOrEmpty(path) ? Path.Combine(AppPaths.DataDir, DefaultFileName) : path;
        }

        /// <summary>Сохранённый секрет; null — не сохранён или не расшифровывается этой учётной записью.
        /// Ошибки чтения файла (занят, нет доступа) пробрасываются.</summary>
        public string Load()
        {
            byte[] blob;
            lock (FileLock)
            {
                if (!File.Exists(_path))
                {
                    return null;
                }
                blob = File.ReadAllBytes(_path);
            }
            if (blob.Length == 0)
            {
                return null;
            }
            byte[] plain;
            try
            {
                plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                // Файл от другой учётной записи или повреждён: секрета для нас нет.
                AppLog.Write("token_store_unreadable " + ex.GetType().Name);
                return null;
            }
            try
            {
                string value = Encoding.UTF8.GetString(plain);
                return value.Length == 0 ? null : value;
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>Зашифровать и записать секрет; null или пусто — удалить сохранённый.</summary>
        public void Save(string secret)
        {
            if (string.IsNullOrEmpty(secret))
            {
                lock (FileLock)
                {
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }
                }
                return;
            }
            byte[] plain = Encoding.UTF8.GetBytes(secret);
            byte[] blob;
            try
            {
                blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
            lock (FileLock)
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Запись через временный файл: оборванная запись не портит прежний секрет.
                string temp = _path + ".tmp";
                File.WriteAllBytes(temp, blob);
                if (!File.Exists(_path))
                {
                    File.Move(temp, _path);
                    return;
                }
                try
                {
                    File.Replace(temp, _path, null);
                }
                catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException || ex is UnauthorizedAccessException)
                {
                    File.Copy(temp, _path, true);
                    File.Delete(temp);
                }
            }
        }
    }
}
