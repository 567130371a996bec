/*
 * Supports the stored telemetry queue with four types. TelemetryOwnerCache persists which account
 * owns a telemetry token in a small JSON file. It never writes the token itself, only its SHA-256
 * hex from TelemetryStoredEvent.Scope, and a file that is oversized, of another schema, malformed
 * or tied to a different token reads back as no owner. TelemetryDropCounters tallies dropped
 * events by reason and event class using saturating arithmetic, and round-trips through the
 * drop_counts state object. TelemetryStoredEvent describes a queued event and decides criticality
 * from its type, while TelemetrySendResult pairs a send status with an optional retry delay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cydatra.Core
{
    internal sealed class TelemetrySendResult
    {
        internal readonly int Status;
        internal readonly TimeSpan? RetryAfter;
        internal TelemetrySendResult(int status, TimeSpan? retryAfter = null)
        {
            Status = status;
            RetryAfter = retryAfter;
        }
    }

    /// <summary>
    /// Load and Save each run under _sync and catch every exception, returning null or false, so
    /// any I/O or parse failure looks to callers like no cached owner.
    /// </summary>
    public sealed class TelemetryOwnerCache
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string _path;
        private readonly object _sync = new object();

        public TelemetryOwnerCache(string path)
        {
            _path = Path.GetFullPath(path);
        }
        /// <summary>
        /// An owner has the form "account:" followed by the 64-character hex SHA-256 of the account
        /// id, 72 characters in all, which is the length Load and Save check. A null or blank id
        /// yields null.
        /// </summary>
        public static string AccountScope(string accountId)
        {
            return string.IsNullOrWhiteSpace(accountId) ? null : "account:" + TelemetryStoredEvent.Scope(accountId);
        }
        /// <summary>
        /// Walks from the cache's directory up to the root and refuses if any existing component,
        /// the file or its .tmp sibling is a reparse point. A path that does not exist yet counts
        /// as acceptable.
        /// </summary>
        private bool Safe()
        {
            for (DirectoryInfo current = new DirectoryInfo(Path.GetDirectoryName(_path)); current != null; current = current.Parent)
                if (!SafePath(current.FullName)) return false;
            return SafePath(_path) && SafePath(_path + ".tmp");
        }
        private static bool SafePath(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
        }
        /// <summary>
        /// The 1025-byte buffer lets a file that grew past 1024 bytes after Load's length check
        /// still be caught. The UTF-8 encoder is built to throw on invalid bytes, which makes Load
        /// return null.
        /// </summary>
        private string ReadBounded()
        {
            byte[] bytes = new byte[1025]; int offset=0;
            using (FileStream stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
            while (offset < bytes.Length)
            {
                int read = stream.Read(bytes, offset, bytes.Length - offset); if(read == 0) break; offset += read;
            }
            if (offset > 1024) throw new IOException("owner cache exceeds limit"); return Utf8.GetString(bytes,0,offset);
        }
        public string Load(string token)
        {
            lock (_sync)
                try
                {
                    if (string.IsNullOrEmpty(token) || !Safe() || !File.Exists(_path) || new FileInfo(_path).Length > 1024) return null;
                    string text = ReadBounded(); if(!TelemetryClient.BoundedJson(text)) return null; Dictionary<string,object> o = Json.ParseObject(text);
                    string owner = Json.GetString(o,"owner");
                    // Accepts only schema 1, a 72-character owner starting with "account:", and a
                    // stored token hash equal to this token's hash, so a cache written for another
                    // token is ignored.
                    if (Json.GetInt(o,"schema",0)!=1 || owner==null || owner.Length != 72 || !owner.StartsWith("account:", StringComparison.Ordinal) || Json.GetString(o,"token_sha256")!=TelemetryStoredEvent.Scope(token)) return null;
                    // Every character after the 8-character prefix must be a lowercase hex digit,
                    // matching the output of Scope.
                    for (int i=8;i<owner.Length;i++) if ((owner[i]<'0'||owner[i]>'9') && (owner[i]<'a'||owner[i]>'f')) return null;
                    return owner;
                }
                catch { return null; }
        }
        public bool Save(string token, string owner)
        {
            lock (_sync)
                try
                {
                    // Save checks only the owner's length; the prefix and hex checks happen on
                    // Load.
                    if (string.IsNullOrEmpty(token) || owner == null || owner.Length != 72 || !Safe()) return false;
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    byte[] bytes = Utf8.GetBytes("{\"schema\":1,\"owner\":"+Json.Quote(owner)+",\"token_sha256\":"+Json.Quote(TelemetryStoredEvent.Scope(token))+"}");
                    // The JSON is written and flushed to disk in the .tmp file, then swapped in
                    // whole. File.Replace is used when a target already exists, because File.Move
                    // fails on an existing destination.
                    using (FileStream stream = new FileStream(_path+".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
                    if (File.Exists(_path)) File.Replace(_path+".tmp",_path,null); else File.Move(_path+".tmp",_path); return true;
                }
                catch { return false; }
        }
    }
    /// <summary>
    /// Fifteen counters form a grid of 5 reasons by 3 classes stored at index reason*3+class, so
    /// reason 2 with class 2 lands in slot 8. The Reasons and Classes names are matched to the
    /// slots by position.
    /// </summary>
    public sealed class TelemetryDropCounters
    {
        private static readonly string[] Reasons={"invalid","capacity","expired","corrupt","storage"};
        private static readonly string[] Classes={"ordinary","critical","unknown"};
        private readonly long[] _values=new long[15];
        public long Get(TelemetryDropReason reason,TelemetryDropClass eventClass)
        {
            int left=(int)reason,right=(int)eventClass;
            // A reason or class outside the grid reads as 0.
            return left>=0 && left<5 && right>=0 && right<3 ? _values[left*3+right] : 0;
        }
        internal static long SaturatingAdd(long left,long right)
        {
            // Adds without overflowing: a non-positive right leaves left unchanged, and any sum
            // past long.MaxValue stays at long.MaxValue, so long.MaxValue-1 plus 5 gives
            // long.MaxValue.
            return right <= 0 ? left : unchecked(left > long.MaxValue-right ? long.MaxValue : left + right);
        }
        internal void Add(TelemetryDropReason reason,TelemetryDropClass eventClass,long count=1)
        {
            int left=(int)reason,right=(int)eventClass;
            // Out-of-range indices and non-positive counts are ignored.
            if(left<0||left>=5||right<0||right>=3||count<=0) return;
            int index=left*3+right; _values[index]=SaturatingAdd(_values[index],count);
        }
        internal void Merge(TelemetryDropCounters other)
        {
            if(other!=null) for(int i=0;i<15;i++) _values[i]=SaturatingAdd(_values[i],other._values[i]);
        }
        internal TelemetryDropCounters Copy()
        {
            TelemetryDropCounters copy=new TelemetryDropCounters();
            Array.Copy(_values,copy._values,15);
            return copy;
        }
        internal void Clear() { Array.Clear(_values,0,_values.Length); }
        internal long Total { get { long sum=0; foreach(long value in _values) sum=SaturatingAdd(sum,value); return sum; } }
        /// <summary>
        /// Reads state["drop_counts"], whose entries are decimal strings keyed reason_class, and
        /// keeps the larger of the current and stored value in each slot, so loading the same state
        /// twice does not inflate counts. NumberStyles.None rejects signs and whitespace, so a bad
        /// or missing entry leaves its slot unchanged.
        /// </summary>
        internal void LoadMax(Dictionary<string,object> state)
        {
            object raw;
            Dictionary<string,object> counts=state!=null&&state.TryGetValue("drop_counts",out raw)?raw as Dictionary<string,object>:null;
            if(counts==null) return;
            for(int r=0;r<5;r++) for(int c=0;c<3;c++)
            {
                long value;
                if(long.TryParse(Json.GetString(counts,Reasons[r]+"_"+Classes[c]),NumberStyles.None,CultureInfo.InvariantCulture,out value)) _values[r*3+c]=Math.Max(_values[r*3+c],value);
            }
        }
        /// <summary>
        /// Writes all 15 keys with quoted decimal values, the same format LoadMax parses.
        /// </summary>
        internal string ToJson()
        {
            List<string> pairs=new List<string>(15);
            for(int r=0;r<5;r++) for(int c=0;c<3;c++) pairs.Add(Json.Quote(Reasons[r]+"_"+Classes[c])+":" + Json.Quote(_values[r*3+c].ToString(CultureInfo.InvariantCulture)));
            return "{"+string.Join(",",pairs)+"}";
        }
        /// <summary>
        /// Produces one group per reason with counts in ordinary/critical/unknown order, such as
        /// invalid:3/0/1.
        /// </summary>
        public string Summary()
        {
            List<string> groups=new List<string>(5);
            for(int r=0;r<5;r++) groups.Add(Reasons[r]+":"+_values[r*3].ToString(CultureInfo.InvariantCulture)+"/"+_values[r*3+1].ToString(CultureInfo.InvariantCulture)+"/"+_values[r*3+2].ToString(CultureInfo.InvariantCulture));
            return "drop_counts="+string.Join(",",groups)+" class_order=ordinary/critical/unknown";
        }
    }
    public sealed class TelemetryStoredEvent
    {
        public string Id { get; internal set; }
        public string Owner { get; internal set; }
        public string Generation { get; internal set; }
        public string DebugGeneration { get; internal set; }
        public DateTime CreatedUtc { get; internal set; }
        public TelemetryEvent Event { get; internal set; }
        public Dictionary<string,string> Headers { get; internal set; }
        internal int Segment;
        internal int Bytes;
        internal int RamBytes;
        internal bool RejectionCounted;
        internal bool IsDropSummary;
        /// <summary>
        /// The value is derived from the event type, and a stored event with no Event counts as
        /// non-critical.
        /// </summary>
        public bool Critical { get { return IsCritical(Event==null?null:Event.Type); } }
        internal static bool IsCritical(string type)
        {
            switch(type)
            {
            case "connect_fail":case "all_nodes_failed":case "core_crash":case "core_start_fail":case "uncaught_exception":case "trial_request_fail":case "auth_fail":case "sub_empty":case "sub_fetch_fail":case "reconnect_loop":case "update_download_fail": return true;
            default: return false;}
        }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 value, always 64 characters; a null value
        /// is hashed the same as an empty string.
        /// </summary>
        internal static string Scope(string value)
        {
            using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value??""))).Replace("-","").ToLowerInvariant();
        }
    }
}
