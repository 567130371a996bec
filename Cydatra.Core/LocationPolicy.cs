/*
 * Holds the fixed limits and stateless checks for server locations: grading a ping, turning ping
 * or load into signal bars and tooltip text, picking the fallback retry delay, and deciding
 * whether a catalog fetch, a ping round or a report is due. Callers pass in their own last-run
 * timestamps, so each answer depends only on the arguments.
 */
using System;
using System.Linq;

namespace Cydatra.Core
{
	public static class LocationPolicy
	{
		public const int PingGoodMs = 200;

		public const int PingOkMs = 400;

		public static readonly TimeSpan CatalogFloor = TimeSpan.FromMinutes(5);

		public static readonly TimeSpan CatalogFloorOpen = TimeSpan.FromSeconds(20);

		public static readonly TimeSpan PingFloor = TimeSpan.FromMinutes(2);

		public static readonly TimeSpan ReportFloor = TimeSpan.FromMinutes(30);

		public static readonly TimeSpan ReportMuteMax = TimeSpan.FromHours(6);

		public static readonly TimeSpan ReportMuteMin = TimeSpan.FromMinutes(5);

		public static readonly TimeSpan[] FallbackRetry = new TimeSpan[]
		{
			TimeSpan.FromSeconds(90),
			TimeSpan.FromMinutes(3),
			TimeSpan.FromMinutes(10),
			TimeSpan.FromMinutes(30),
		};

		/// <summary>
		/// The bounds are inclusive: 200 ms is Good, 201 to 400 ms is Ok, and anything above 400 ms
		/// is Poor.
		/// </summary>
		public static PingQuality QualityOf(int ms)
		{
			if (ms <= PingGoodMs)
				return PingQuality.Good;
			return ms <= PingOkMs ? PingQuality.Ok : PingQuality.Poor;
		}

		/// <summary>
		/// A measured ping always decides the bar count. Load is used only when there is no ping:
		/// Low or Mid give 3 bars, High gives 2, and any other load gives null.
		/// </summary>
		public static int? SignalBars(int? ms, LocationLoad load)
		{
			if (ms.HasValue)
				return LocationPolicy.QualityOf(ms.Value) == PingQuality.Good ? 3
					: (LocationPolicy.QualityOf(ms.Value) == PingQuality.Ok ? 2 : 1);
			return load == LocationLoad.Low || load == LocationLoad.Mid ? 3
				: (load == LocationLoad.High ? 2 : (int?)null);
		}

		public static string SignalTooltip(int bars, LocationLoad load)
		{
			// A bar count of 0, a negative count or any count above 3 gets the fixed unreachable
			// text with no load suffix.
			if (bars < 1 || bars > 3)
				return "Не отвечает у вас";
			string text = bars == 3 ? "Связь отличная"
				: (bars == 2 ? "Связь нормальная" : "Связь слабая");
			string l = LocationPolicy.LoadText(load);
			return l != null ? text + " · " + l : text;
		}

		public static string LoadText(LocationLoad load)
		{
			return load == LocationLoad.Low ? "Свободно"
				: (load == LocationLoad.Mid ? "Средняя загрузка"
				: (load == LocationLoad.High ? "Загружено" : null));
		}

		/// <summary>
		/// Index 0 gives 90 seconds, 1 gives 3 minutes and 2 gives 10 minutes. An index of 3 or
		/// more stays at 30 minutes, and a negative index counts as 0.
		/// </summary>
		public static TimeSpan FallbackRetryDelay(int index)
		{
			if (index < 0)
				index = 0;
			return FallbackRetry[Math.Min(index, FallbackRetry.Length - 1)];
		}

		public static bool CatalogDue(DateTime? lastUtc, DateTime nowUtc, bool open, bool sessionChanged)
		{
			if (sessionChanged || !lastUtc.HasValue)
				return true;
			// The floor is 20 seconds while open and 5 minutes otherwise, so a fetch made 30
			// seconds ago is due only when open is true.
			return (nowUtc - lastUtc.Value) >= (open ? CatalogFloorOpen : CatalogFloor);
		}

		public static bool PingDue(DateTime? lastUtc, DateTime nowUtc, bool force)
		{
			return force || !lastUtc.HasValue || (nowUtc - lastUtc.Value) >= PingFloor;
		}

		public static bool ReportDue(DateTime nowUtc, DateTime? lastUtc, DateTime? muteUntilUtc, bool force,
			int reportCount)
		{
			// An empty queue or an active mute returns false even when force is set.
			if (reportCount <= 0)
				return false;
			if (muteUntilUtc.HasValue && nowUtc < muteUntilUtc.Value)
				return false;
			return force || !lastUtc.HasValue || (nowUtc - lastUtc.Value) >= ReportFloor;
		}

		/// <summary>
		/// Gives no mute for success, status 0, 401 and 5xx. A 429 uses Retry-After, or 30 minutes
		/// when it is absent, clamped to between 5 minutes and 6 hours: 60 seconds becomes 5
		/// minutes. Any other status of 400 or more mutes for 6 hours.
		/// </summary>
		public static TimeSpan? ReportMute(LocationPingReportResult result)
		{
			if (result == null || result.Ok || result.Status == 0 || result.Status == 401 || result.Status >= 500)
				return null;
			if (result.Status == 429)
			{
				TimeSpan delay = result.RetryAfterS.HasValue
					? TimeSpan.FromSeconds(result.RetryAfterS.Value) : LocationPolicy.ReportFloor;
				if (delay < LocationPolicy.ReportMuteMin)
					delay = LocationPolicy.ReportMuteMin;
				return delay > LocationPolicy.ReportMuteMax ? LocationPolicy.ReportMuteMax : delay;
			}
			return result.Status >= LocationPolicy.PingOkMs ? LocationPolicy.ReportMuteMax : (TimeSpan?)null;
		}
	}
}
