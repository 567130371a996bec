/*
 * Mutable record of one telemetry event, stamped with its UTC creation time and defaulting to
 * level "info".
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    public sealed class TelemetryEvent
    {
        public DateTime TsUtc = DateTime.UtcNow;
        public string Type;
        public string Level = "info";
        public string Message;
        public Dictionary<string, string> Data;
        public string CoreLogTail;
        public bool Manual;
    }
}
