/*
 * Declares the disposable telemetry outbox contract. Callers configure it for an owner scope and
 * consent flags, load stored events, append new ones, and acknowledge or discard events by id with
 * a drop reason. It also saves a pause time and exposes that pause, the occupied size and the drop
 * counters. Every mutating call reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Cydatra.Core
{
    public interface ITelemetryOutbox : IDisposable
    {
        bool Configure(string ownerScope, bool enabled, bool debugAllowed, bool invalidate, string debugEpoch = null, string consentEpoch = null);
        IList<TelemetryStoredEvent> Load();
        bool Append(TelemetryStoredEvent record);
        bool Acknowledge(IList<string> ids);
        bool Discard(IList<string> ids, TelemetryDropReason reason);
        bool SavePause(DateTime untilUtc);
        DateTime PauseUntilUtc { get; }
        long OccupiedBytes { get; }
        long Dropped { get; }
        TelemetryDropCounters DropCounts { get; }
    }
}
