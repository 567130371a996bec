using System;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// The raw output of one process run, kept in memory: the last CapacityBytes bytes,
    /// older ones fall off. Snapshots read only this run, never an older run's lines.
    /// </summary>
    public sealed class BoundedRunLogBuffer
    {
        /// <summary>Room for a 16K-char tail even when every char takes four bytes.</summary>
        private const int CapacityBytes = 65536;

        private static readonly Encoding TextEncoding = new UTF8Encoding(false, false);

        private readonly object _sync = new object();
        private readonly byte[] _ring = new byte[CapacityBytes];
        private int _start;
        private int _length;
        /// <summary>
        /// Counts every byte ever added, so Snapshot can tell whether the start of the run has
        /// fallen off.
        /// </summary>
        private long _total;

        public void Add(byte[] bytes, int count)
        {
            if (bytes == null || count <= 0)
            {
                return;
            }
            count = Math.Min(count, bytes.Length);
            lock (_sync)
            {
                _total += count;
                int offset = 0;
                // A chunk larger than the ring keeps only its last CapacityBytes bytes. A
                // 70000-byte chunk starts at offset 4464.
                if (count > CapacityBytes)
                {
                    offset = count - CapacityBytes;
                    count = CapacityBytes;
                }
                int end = (_start + _length) % CapacityBytes;
                int first = Math.Min(count, CapacityBytes - end);
                Buffer.BlockCopy(bytes, offset, _ring, end, first);
                if (count > first)
                {
                    Buffer.BlockCopy(bytes, offset + first, _ring, 0, count - first);
                }
                // Bytes past capacity overwrite the oldest ones, and the start moves by the same
                // amount. 65000 bytes held plus 1000 new gives an overflow of 464.
                int overflow = _length + count - CapacityBytes;
                if (overflow > 0)
                {
                    _start = (_start + overflow) % CapacityBytes;
                    _length = CapacityBytes;
                }
                else
                {
                    _length += count;
                }
            }
        }

        /// <summary>The last maxChars chars of the run's output. A cut tail starts at a line
        /// boundary when there is one, so it never opens mid-line.</summary>
        public string Snapshot(int maxChars)
        {
            if (maxChars <= 0)
            {
                return string.Empty;
            }
            byte[] copy;
            bool cut;
            lock (_sync)
            {
                copy = new byte[_length];
                int first = Math.Min(_length, CapacityBytes - _start);
                Buffer.BlockCopy(_ring, _start, copy, 0, first);
                if (_length > first)
                {
                    Buffer.BlockCopy(_ring, 0, copy, first, _length - first);
                }
                cut = _total > _length;
            }

            // A UTF-8 character has at most three continuation bytes, so at most three are
            // skipped.
            int skip = 0;
            if (cut)
            {
                // Bytes of a character whose lead byte fell off are not text.
                while (skip < copy.Length && skip < 3 && (copy[skip] & 0xC0) == 0x80)
                {
                    skip++;
                }
            }
            string text = TextEncoding.GetString(copy, skip, copy.Length - skip);
            if (text.Length > maxChars)
            {
                int from = text.Length - maxChars;
                // A cut must not open on the second half of a surrogate pair.
                if (from > 0 && char.IsLowSurrogate(text[from]))
                {
                    from++;
                }
                text = text.Substring(from);
                cut = true;
            }
            if (cut)
            {
                int newline = text.IndexOf('\n');
                // The partial first line is dropped. If the only newline is the last char, the
                // text is kept rather than emptied.
                if (newline >= 0 && newline + 1 < text.Length)
                {
                    text = text.Substring(newline + 1);
                }
            }
            return text;
        }
    }
}
