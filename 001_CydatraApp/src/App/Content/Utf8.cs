using System.Text;

namespace Cydatra.App.Content
{
    /// <summary>UTF-8 for the content files on disk.</summary>
    internal static class Utf8
    {
        /// <summary>
        /// No BOM, and decoding throws on malformed bytes: a torn or foreign file is refused
        /// instead of being read back with replacement characters.
        /// </summary>
        public static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
    }
}
