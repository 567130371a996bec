using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Cydatra.Core {
  // Process-level Direct inside the system capture (sing-tun include_process)
  public sealed class TunDirectRules {
    // Local bound on the number of process names carried to the writer; the rest are dropped
    public const int MaxNames = 256;

    private static readonly ReadOnlyCollection<string> NoNames =
        new ReadOnlyCollection<string>(new List<string>());

    // Empty rules: no interface, no names
    public static readonly TunDirectRules None = new TunDirectRules(0, null);

    private readonly ReadOnlyCollection<string> _processNames;

    public TunDirectRules(int interfaceIndex, IEnumerable<string> processNames) {
      InterfaceIndex = interfaceIndex > 0 ? interfaceIndex : 0;
      _processNames = Clean(processNames);
    }

    // Uplink interface index; 0 when none was given
    public int InterfaceIndex { get; private set; }

    public IList<string> ProcessNames { get { return _processNames; } }

    // True when there is anything to carry to the writer: an interface to push to and
    // at least one name that survived cleaning
    public bool Active { get { return InterfaceIndex > 0 && _processNames.Count > 0; } }

    // Canonical form used for reuse comparison: interface first, then names in the order
    // the user listed them (order changes intent, so no sorting)
    public string Signature() {
      if (!Active) return string.Empty;
      return "if=" +
          InterfaceIndex.ToString(CultureInfo.InvariantCulture) +
          ";procs=" + JoinNames();
    }

    // Inner values of the writer array: name,name,name
    public string JoinNames() {
      StringBuilder sb = new StringBuilder(_processNames.Count * 16);
      for (int i = 0; i < _processNames.Count; i++) {
        if (i > 0) sb.Append(',');
        sb.Append(_processNames[i]);
      }
      return sb.ToString();
    }

    // Pure normalizer: trim, path truncated to the last segment (both \ and / as input),
    // drops empty / overlong / the `*` wildcard / list breakers (, " ' = ;) and control chars.
    // Generic names (svchost.exe, System, …) pass through unchanged
    public static string NormalizeName(string raw) {
      if (raw == null) return null;
      string name = raw.Trim();
      int slash = name.LastIndexOfAny(new char[] { '\\', '/' });
      if (slash >= 0) name = name.Substring(slash + 1).Trim();
      if (name.Length == 0 || name.Length > 255 || name == "*") return null;
      for (int i = 0; i < name.Length; i++) {
        char c = name[i];
        if (c == ',' || c == '"' || c == '\'' || char.IsControl(c) || c == '=' || c == ';') {
          return null;
        }
      }
      return name;
    }

    // Cleanup preserving first-occurrence order, deduplicating basenames OrdinalIgnoreCase
    // (Windows file names). Same name with different paths — one entry
    private static ReadOnlyCollection<string> Clean(IEnumerable<string> names) {
      if (names == null) return NoNames;
      List<string> list = new List<string>();
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string raw in names) {
        string name = NormalizeName(raw);
        if (name == null || !seen.Add(name)) continue;
        list.Add(name);
        if (list.Count >= MaxNames) break;
      }
      return list.Count == 0 ? NoNames : new ReadOnlyCollection<string>(list);
    }
  }
}
