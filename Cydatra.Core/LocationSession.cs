/*
 * Tracks the location the user picked, with null meaning automatic, and what the server actually
 * served. Callers feed in catalogs through ApplyCatalog, picks through Select and server replies
 * through NoteServed. They then read back the button view, the notice and the telemetry fields.
 * The choice, the served location, the pending-switch flag and the fallback retry count are the
 * state all of these share.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
	public sealed class LocationSession
	{
		private LocationsCatalog _catalog = LocationsCatalog.Empty;
		private ServedLocation _served = ServedLocation.None;
		private int _fallbackRetries;
		private bool _reconnectWanted;

		public LocationsCatalog Catalog { get { return _catalog; } }

		public string Choice { get; private set; }

		public string ChoiceWire { get { return ServerLocations.HeaderValue(Choice); } }

		public ServedLocation Served { get { return _served; } }

		public string LinksChoice { get; private set; }

		public bool SwitchPending { get; private set; }

		public string DroppedCode { get; private set; }

		public bool NoticeDismissed { get; private set; }

		public int FallbackRetries { get { return _fallbackRetries; } }

		public bool Visible { get { return !_catalog.IsEmpty; } }

		public bool InUse { get { return Visible || Choice != null; } }

		/// <summary>
		/// The stored choice is not checked against the catalog here; a later ApplyCatalog drops it
		/// if it is missing.
		/// </summary>
		public void Restore(string choice, LocationsCatalog catalog)
		{
			Choice = ServerLocations.NormalizeCode(choice);
			_catalog = catalog ?? LocationsCatalog.Empty;
		}

		/// <summary>
		/// Returns the code that had to be dropped, or null. An empty catalog replaces the stored
		/// one but keeps the choice. cameBack is true only if the chosen location was Down in the
		/// previous catalog, is selectable now, and the session is on a real fallback.
		/// </summary>
		public string ApplyCatalog(LocationsCatalog catalog, out bool cameBack)
		{
			cameBack = false;
			if (catalog == null)
				return null;
			LocationsCatalog before = _catalog;
			_catalog = catalog;

			string choice = Choice;
			if (choice == null || catalog.IsEmpty)
				return null;
			// The chosen code is no longer in the catalog. The session goes back to automatic,
			// shows a fresh dropped notice and resets the retry count.
			if (catalog.ByCode(choice) == null)
			{
				Choice = null;
				_served = ServedLocation.None;
				DroppedCode = choice;
				NoticeDismissed = false;
				_fallbackRetries = 0;
				return choice;
			}

			ServerLocation was = before.ByCode(choice);
			ServerLocation now = catalog.ByCode(choice);
			cameBack = was != null && was.Status == LocationStatus.Down
				&& now.Selectable && IsFallback(_served.Fallback);
			return null;
		}

		public LocationSelectResult Select(string code, bool tunnelUp, bool connecting)
		{
			// Null and "auto" both mean automatic. Any other code that fails normalization, is
			// missing from the catalog or is not selectable is ignored.
			string wire = code == null || code == "auto" ? null : ServerLocations.NormalizeCode(code);
			if (code != null && code != "auto" && wire == null)
				return LocationSelectResult.Ignored;
			if (wire != null)
			{
				ServerLocation loc = _catalog.ByCode(wire);
				if (loc == null || !loc.Selectable)
					return LocationSelectResult.Ignored;
			}

			// Picking the current choice again only matters for a specific location the server
			// fell back from; then the caller should retry at once.
			if (wire == Choice)
			{
				if (wire == null || !IsFallback(_served.Fallback))
					return LocationSelectResult.Ignored;
				return LocationSelectResult.RetryNow;
			}

			Choice = wire;
			_served = ServedLocation.None;
			DroppedCode = null;
			NoticeDismissed = false;
			_fallbackRetries = 0;
			// A switch counts as pending whenever a tunnel is up or coming up. A reconnect is
			// marked only while connecting, so that ConsumeReconnectOnConnected can request one
			// when that connection finishes.
			SwitchPending = tunnelUp | connecting;
			_reconnectWanted = connecting;
			return LocationSelectResult.Changed;
		}

		/// <summary>
		/// A reply to a request made under an earlier choice is marked Stale and changes only
		/// LinksChoice. For a current reply, the pending switch clears and a newly started fallback
		/// reopens the notice. An "unknown" fallback drops a specific choice to automatic, and a
		/// real fallback schedules the next retry.
		/// </summary>
		public LocationServedResult NoteServed(ServedLocation served, string requested)
		{
			var result = new LocationServedResult();
			served = served ?? ServedLocation.None;

			string requestedWire = ServerLocations.HeaderValue(requested);
			LinksChoice = requestedWire;
			if (requestedWire != ChoiceWire)
			{
				result.Stale = true;
				return result;
			}

			SwitchPending = false;
			_reconnectWanted = false;

			ServedLocation previous = _served;
			_served = served;
			if (served.Fallback != null && previous.Fallback == null)
				NoticeDismissed = false;

			string current = Choice;
			if (served.Fallback == "unknown" && current != null)
			{
				Choice = null;
				DroppedCode = current;
				NoticeDismissed = false;
				_fallbackRetries = 0;
				LinksChoice = "auto";
				result.DroppedToAuto = current;
				return result;
			}

			// Each fallback in a row moves the backoff on (90 seconds, 3 minutes, 10 minutes, then
			// 30 minutes); a normal serve resets it.
			if (current != null && IsFallback(served.Fallback))
				result.RetryIn = NextFallbackRetry();
			else
				_fallbackRetries = 0;

			return result;
		}

		public TimeSpan NextFallbackRetry()
		{
			TimeSpan delay = LocationPolicy.FallbackRetryDelay(_fallbackRetries);
			_fallbackRetries++;
			return delay;
		}

		public void ConnectionEnded()
		{
			SwitchPending = false;
			_reconnectWanted = false;
		}

		/// <summary>
		/// A reconnect is requested only if a switch came in while connecting and the links in use
		/// were fetched for a different choice. The request is consumed either way, and the pending
		/// flag clears when no reconnect follows.
		/// </summary>
		public bool ConsumeReconnectOnConnected()
		{
			bool reconnect = _reconnectWanted && LinksChoice != ChoiceWire;
			_reconnectWanted = false;
			if (!reconnect)
				SwitchPending = false;
			return reconnect;
		}

		public bool FellBack(bool connected)
		{
			return connected && Choice != null && IsFallback(_served.Fallback);
		}

		public bool FallbackStillFor(string code)
		{
			return code != null && Choice == code && IsFallback(_served.Fallback);
		}

		public LocationNotice NoticeFor(bool connected)
		{
			if (NoticeDismissed)
				return null;
			// A dropped-location notice takes precedence over a fallback notice.
			if (DroppedCode != null)
				return new LocationNotice(DroppedCode, dropped: true);
			if (!FellBack(connected))
				return null;
			return new LocationNotice(Choice, dropped: false);
		}

		public void DismissNotice()
		{
			NoticeDismissed = true;
			DroppedCode = null;
		}

		public string CountryOfHost(string host)
		{
			return _catalog.CountryOfHost(host);
		}

		/// <summary>
		/// While a switch is pending on a live or starting connection, the label shows only the
		/// switch. A fallback or automatic choice shows "Auto" plus the active host's country when
		/// the catalog knows it. The ping shown is for whichever location's flag is shown.
		/// </summary>
		public LocationButtonView Button(bool connected, bool connecting, string activeHost, PingRound pings)
		{
			var view = new LocationButtonView();
			ServerLocation choice = _catalog.ByCode(Choice);

			if (SwitchPending && (connected || connecting))
			{
				string fromName = choice != null ? choice.NameRu : (Choice == null ? "Авто" : null);
				view.Switching = true;
				view.Label = fromName == null ? "Переключаемся…" : fromName + " · переключаемся…";
				return view;
			}

			ServerLocation show;
			if (FellBack(connected))
			{
				show = _catalog.ByCode(CountryOfHost(activeHost));
				view.Label = show == null ? "Авто" : "Авто · " + show.NameRu;
			}
			else if (choice != null)
			{
				show = choice;
				view.Label = choice.NameRu;
			}
			else
			{
				show = Choice == null
					? _catalog.ByCode(CountryOfHost(activeHost)) : null;
				view.Label = show == null ? "Авто" : "Авто · " + show.NameRu;
			}

			view.FlagCode = show == null ? null : show.Code;
			view.Ms = show != null && pings != null ? pings.MsOf(show.Code) : (int?)null;
			return view;
		}

		public Dictionary<string, string> TelemetryFields(string activeHost, PingRound pings)
		{
			var fields = new Dictionary<string, string>(StringComparer.Ordinal);
			if (!InUse)
				return fields;

			fields["loc"] = ChoiceWire;
			string host = CountryOfHost(activeHost);
			// The active host's country is used first; the served code is the fallback when the
			// host maps to no catalog country.
			string served = host ?? _served.Code;
			if (served != null)
				fields["loc_served"] = served;

			int? ping = pings != null ? pings.MsOf(host) : null;
			if (ping.HasValue)
				fields["loc_ms"] = ping.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			return fields;
		}

		/// <summary>
		/// "unknown" is left out because NoteServed drops to automatic on it instead of retrying.
		/// </summary>
		private static bool IsFallback(string fallback)
		{
			return fallback != null && fallback != "unknown";
		}
	}

	public sealed class LocationCatalogSchedule
	{
		private DateTime? _atUtc;
		private string _token;

		public DateTime? LastUtc { get { return _atUtc; } }

		public bool SessionChanged(string token)
		{
			// Always false before the first accepted fetch; an empty token counts as null.
			return _atUtc.HasValue && !string.Equals(Normalize(token), _token, StringComparison.Ordinal);
		}

		public bool Due(string token, DateTime nowUtc, bool open)
		{
			return LocationPolicy.CatalogDue(_atUtc, nowUtc, open, SessionChanged(token));
		}

		/// <summary>
		/// If the token changed while the fetch ran, the result is rejected and the timestamp
		/// cleared, so the next Due returns true. Otherwise the fetch time and its token are
		/// recorded.
		/// </summary>
		public bool Accept(string tokenAtStart, string tokenNow, DateTime nowUtc)
		{
			if (!string.Equals(Normalize(tokenAtStart), Normalize(tokenNow), StringComparison.Ordinal))
			{
				_atUtc = null;
				return false;
			}
			_atUtc = nowUtc;
			_token = Normalize(tokenAtStart);
			return true;
		}

		private static string Normalize(string token)
		{
			return string.IsNullOrEmpty(token) ? null : token;
		}
	}

	public sealed class LocationServedResult
	{
		public bool Stale;
		public string DroppedToAuto;
		public TimeSpan? RetryIn;
	}

	public sealed class LocationNotice
	{
		public LocationNotice(string code, bool dropped)
		{
			Code = code;
			Dropped = dropped;
		}

		public string Code { get; private set; }

		public bool Dropped { get; private set; }
	}

	public sealed class LocationButtonView
	{
		public string FlagCode;
		public string Label;
		public int? Ms;
		public bool Switching;
	}
}
