namespace Cydatra.Core
{
    /// <summary>
    /// Файл из описи с его проверяемым следом.
    /// </summary>
    public sealed class ReleaseFile
    {
        public ReleaseFile(string path, long size, string sha256)
        {
            // A null path or hash becomes an empty string, so readers never see null. The size is
            // stored without any check, negatives included.
            Path = path ?? string.Empty;
            Size = size;
            Sha256 = sha256 ?? string.Empty;
        }

        /// <summary>
        /// Путь внутри релиза, через "/".
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Байтов в файле.
        /// </summary>
        public long Size { get; private set; }

        /// <summary>
        /// SHA-256 содержимого файла.
        /// </summary>
        public string Sha256 { get; private set; }
    }
}
