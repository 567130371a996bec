using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Cydatra.Core {
  // Read-only PnP inventory of Wintun device instances. It answers one question: when the
  // capture freezes, is PnP still publishing the adapter and declaring it healthy?
  // It never calls PnP APIs that can change state (disable/enable/remove/restart)
  public static class WintunDevnodes {
    // More nodes than this are only counted, not described
    public const int MaxNodesDescribed = 2;

    // Length bound for the Net-class neighbour description
    public const int MaxNetClassChars = 420;

    /// <summary>
    /// Compared case-insensitively in IsWintunService.
    /// </summary>
    public const string WintunServiceName = "wintun";

    /// <summary>
    /// Wintun instance ids under the SWD enumerator start with this prefix; the match is
    /// case-insensitive.
    /// </summary>
    private const string WintunIdPrefix = @"SWD\WINTUN\";
    private const string SoftwareEnumerator = "SWD";
    // Network device class
    private const string NetClassGuid = "{4D36E972-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// Every cfgmgr32 call returns a CONFIGRET. Only CrSuccess is acted on; other codes are printed
    /// through Cr.
    /// </summary>
    private const uint CrSuccess = 0;
    private const uint CmGetIdListFilterEnumerator = 0x00000001;
    private const uint CmGetIdListFilterPresent = 0x00000100;
    private const uint CmGetIdListFilterClass = 0x00000200;
    private const uint CmLocateDevnodeNormal = 0x00000000;
    private const uint CmLocateDevnodePhantom = 0x00000001;
    private const uint CmDrpService = 0x00000005;
    private const uint CmDrpDriver = 0x0000000A;
    private const uint CmDrpConfigFlags = 0x0000000B;
    public const uint CmDrpInstallState = 0x00000023;
    private const uint DnDriverLoaded = 0x00000002;
    private const uint DnStarted = 0x00000008;
    private const uint DnNeedRestart = 0x00000100;
    private const uint DnHasProblem = 0x00000400;
    private const uint DnDisableable = 0x00002000;
    private const uint DnPrivateProblem = 0x00008000;
    private const uint DnWillBeRemoved = 0x00040000;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_List_SizeW(
        out uint length, string filter, uint flags);

    /// <summary>
    /// Buffer length is in characters, as reported by the size call.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID_ListW(
        string filter, [Out] char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(
        out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(
        out uint status, out uint problemNumber, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_Device_ID_Size(
        out uint length, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_IDW(
        uint devInst, [Out] char[] buffer, uint length, uint flags);

    /// <summary>
    /// Length is in bytes in both directions. A null buffer with length 0 queries the size.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_DevNode_Registry_PropertyW(
        uint devInst, uint property, out uint regDataType,
        [Out] byte[] buffer, ref uint length, uint flags);

    // Keeps only well-formed WINTUN instance ids; everything else (other vendors, root
    // devices) is ignored. Pure so it can be driven from tests without P/Invoke
    public static List<string> SelectWintunIds(IEnumerable<string> deviceIds) {
      List<string> result = new List<string>();
      if (deviceIds == null) return result;
      // Null and empty ids are skipped, and input order is kept.
      foreach (string id in deviceIds) {
        if (string.IsNullOrEmpty(id)) continue;
        if (id.StartsWith(WintunIdPrefix, StringComparison.OrdinalIgnoreCase)) result.Add(id);
      }
      return result;
    }

    /// <summary>
    /// Unknown problem numbers fall back to their decimal text, so unlisted codes still show up.
    /// </summary>
    public static string ProblemName(uint problem) {
      switch (problem) {
        case 0: return "none";
        case 1: return "NOT_CONFIGURED";
        case 2: return "DEVLOADER_FAILED";
        case 3: return "OUT_OF_MEMORY";
        case 9: return "INVALID_DATA";
        case 10: return "FAILED_START";
        case 12: return "NORMAL_CONFLICT";
        case 14: return "NEED_RESTART";
        case 18: return "REINSTALL";
        case 19: return "REGISTRY";
        case 21: return "WILL_BE_REMOVED";
        case 22: return "DISABLED";
        case 24: return "DEVICE_NOT_THERE";
        case 28: return "FAILED_INSTALL";
        case 31: return "FAILED_ADD";
        case 32: return "DISABLED_SERVICE";
        case 37: return "FAILED_DRIVER_ENTRY";
        case 38: return "DRIVER_FAILED_PRIOR_UNLOAD";
        case 39: return "DRIVER_FAILED_LOAD";
        case 43: return "FAILED_POST_START";
        case 44: return "HALTED";
        case 45: return "PHANTOM";
        case 47: return "HELD_FOR_EJECT";
        case 48: return "DRIVER_BLOCKED";
        case 51: return "WAITING_ON_DEPENDENCY";
        case 52: return "UNSIGNED_DRIVER";
        case 53: return "USED_BY_DEBUGGER";
        case 56: return "NEED_CLASS_CONFIG";
      }
      return problem.ToString(CultureInfo.InvariantCulture);
    }

    // Hex status plus the names of the known live flags
    public static string DescribeStatusFlags(uint status) {
      StringBuilder sb = new StringBuilder();
      // Example: status 0x0A gives "0xA(DRIVER_LOADED,STARTED)".
      sb.Append("0x").Append(status.ToString("X", CultureInfo.InvariantCulture));
      List<string> flags = new List<string>();
      if ((status & DnDriverLoaded) != 0) flags.Add("DRIVER_LOADED");
      if ((status & DnStarted) != 0) flags.Add("STARTED");
      if ((status & DnNeedRestart) != 0) flags.Add("NEED_RESTART");
      if ((status & DnHasProblem) != 0) flags.Add("HAS_PROBLEM");
      if ((status & DnDisableable) != 0) flags.Add("DISABLEABLE");
      if ((status & DnPrivateProblem) != 0) flags.Add("PRIVATE_PROBLEM");
      if ((status & DnWillBeRemoved) != 0) flags.Add("WILL_BE_REMOVED");
      // When no known flag is set, only the hex value is written, without parentheses.
      if (flags.Count > 0) sb.Append('(').Append(string.Join(",", flags.ToArray())).Append(')');
      return sb.ToString();
    }

    // Upper-cased canonical GUID text, null for anything not GUID-shaped
    public static string NormalizeGuid(string value) {
      if (string.IsNullOrEmpty(value)) return null;
      Guid guid;
      // Accepts any form Guid.TryParse takes (braces, no dashes). The output is always the dashed
      // upper-case form, so ordinal comparison works.
      if (!Guid.TryParse(value.Trim(), out guid)) return null;
      return guid.ToString("D").ToUpperInvariant();
    }

    public static bool IsWintunService(string service) {
      return string.Equals(service, WintunServiceName, StringComparison.OrdinalIgnoreCase);
    }

    // Enumerates every Wintun device instance (ALL, not just PRESENT: a missing adopted
    // adapter still has its devnode). Read-only; never touches PnP setup state.
    // Returns a single short summary or "error=..." and never throws
    public static string Inspect() {
      try {
        StringBuilder sb = new StringBuilder();
        // The enumerator filter without the present flag lists non-present devnodes as well.
        List<string> ids = SelectWintunIds(ListDeviceIds(SoftwareEnumerator, CmGetIdListFilterEnumerator));
        sb.Append("wintun=").Append(ids.Count.ToString(CultureInfo.InvariantCulture));
        // Present first: any list truncation drops the non-present ones
        ids.Sort(delegate(string a, string b) {
          uint dev;
          int ka = CM_Locate_DevNodeW(out dev, a, CmLocateDevnodeNormal) == CrSuccess ? 0 : 1;
          int kb = CM_Locate_DevNodeW(out dev, b, CmLocateDevnodeNormal) == CrSuccess ? 0 : 1;
          return ka.CompareTo(kb);
        });
        int described = 0;
        foreach (string id in ids) {
          // Example: 5 ids give two descriptions, then " more=3".
          if (described >= MaxNodesDescribed) {
            sb.Append(" more=").Append(
                (ids.Count - described).ToString(CultureInfo.InvariantCulture));
            break;
          }
          sb.Append(' ').Append(DescribeDevice(id));
          described++;
        }
        return sb.ToString();
      } catch (Exception err) {
        // Only the type name and message, so the caller always gets one line instead of an
        // exception.
        return "error=" + err.GetType().Name + ": " + err.Message;
      }
    }

    // Present neighbours in the same Net class with their start/problem state
    public static string InspectNetClass() {
      try {
        // Present Net-class devices only. The count printed is the full list, even when the text
        // below is cut short.
        List<string> ids = ListDeviceIds(NetClassGuid, CmGetIdListFilterClass | CmGetIdListFilterPresent);
        StringBuilder sb = new StringBuilder();
        sb.Append("net_class=").Append(ids.Count.ToString(CultureInfo.InvariantCulture)).Append(" {");
        bool first = true;
        foreach (string id in ids) {
          StringBuilder item = new StringBuilder();
          item.Append(ShortId(id));
          uint dev;
          // A device that left between listing and locating is shown as "?".
          if (CM_Locate_DevNodeW(out dev, id, CmLocateDevnodeNormal) != CrSuccess) {
            item.Append(" ?");
          } else {
            uint cr, status, problem;
            cr = CM_Get_DevNode_Status(out status, out problem, dev, 0);
            item.Append(' ').Append(cr != CrSuccess ? "status_cr=" + Cr(cr) : ((status & DnStarted) != 0 ? "started" : "not_started") + ((status & DnHasProblem) != 0 ? "/" + ProblemName(problem) : string.Empty));
          }
          // Bounded description: the furthest element of a long list is truncated
          if (sb.Length + item.Length + 4 > MaxNetClassChars) { sb.Append(first ? "…" : "; …"); break; }
          if (!first) sb.Append("; ");
          first = false;
          sb.Append(item);
        }
        sb.Append('}');
        return sb.ToString();
      } catch (Exception err) {
        return "error=" + err.GetType().Name + ": " + err.Message;
      }
    }

    // Whether the present Net-class device with this NetCfgInstanceId runs the wintun service:
    // true (wintun), false (another service) or null (no match or could not determine).
    // The devnode is resolved through its CM_DRP_DRIVER Class key. Read-only
    public static bool? IsWintunAdapter(string interfaceId, out string detail) {
      // Detail left when no device matches.
      detail = "no_match";
      try {
        string guid = NormalizeGuid(interfaceId);
        // Input that is not a GUID never reaches PnP.
        if (guid == null) { detail = "bad_guid"; return null; }
        foreach (string id in ListDeviceIds(NetClassGuid, CmGetIdListFilterClass | CmGetIdListFilterPresent)) {
          uint dev;
          if (CM_Locate_DevNodeW(out dev, id, CmLocateDevnodeNormal) != CrSuccess) continue;
          // The device's NetCfgInstanceId, read through its driver Class key, is matched against
          // interfaceId. Both sides are normalized to the same upper-case form.
          string driver = NormalizeGuid(ReadNetCfgInstanceId(ReadStringProperty(dev, CmDrpDriver)));
          if (driver == null || !string.Equals(driver, guid, StringComparison.Ordinal)) continue;
          string service = ReadStringProperty(dev, CmDrpService);
          detail = "id=" + ShortId(id) + " svc=" + Or(service, "-");
          // The first match decides. A matched device with no readable service gives false, not
          // null.
          return IsWintunService(service);
        }
        return null;
      } catch (Exception err) {
        // Only the type name, so detail stays short.
        detail = "error=" + err.GetType().Name;
        return null;
      }
    }

    private static string DescribeDevice(string id) {
      StringBuilder sb = new StringBuilder();
      sb.Append("[id=").Append(ShortId(id));
      uint dev;
      // Normal locate finds present devices only; a not-present one is retried in
      // phantom locate mode
      bool present = true;
      // cr keeps the last locate result, so a failure below reports the code from phantom mode.
      uint cr = CM_Locate_DevNodeW(out dev, id, CmLocateDevnodeNormal);
      if (cr != CrSuccess) {
        present = false;
        cr = CM_Locate_DevNodeW(out dev, id, CmLocateDevnodePhantom);
      }
      sb.Append(" present=").Append(present ? "yes" : "no");
      if (cr != CrSuccess) {
        sb.Append(" locate=").Append(Cr(cr)).Append(']');
        return sb.ToString();
      }
      uint status, problem;
      uint scr = CM_Get_DevNode_Status(out status, out problem, dev, 0);
      sb.Append(' ').Append(DescribeStatus(scr, status, problem));
      sb.Append(" svc=").Append(Or(ReadStringProperty(dev, CmDrpService), "-"));
      string driver = ReadStringProperty(dev, CmDrpDriver);
      sb.Append(" drv=").Append(Or(driver, "-"));
      // A missing or short DWORD property prints "?" rather than a number.
      sb.Append(" cfg=").Append(ReadDwordProperty(dev, CmDrpConfigFlags, "0x{0:X}"));
      sb.Append(" inst=").Append(ReadDwordProperty(dev, CmDrpInstallState, "{0}"));
      // Whether the driver's Class key carries a NetCfgInstanceId value
      sb.Append(" netcfg=").Append(HasNetCfgInstanceId(driver));
      sb.Append(" parent=").Append(ParentId(dev));
      sb.Append(']');
      return sb.ToString();
    }

    private static string DescribeStatus(uint cr, uint status, uint problem) {
      if (cr != CrSuccess) return "status_cr=" + Cr(cr);
      return "status=" + DescribeStatusFlags(status) +
          ((status & DnHasProblem) != 0 ? " problem=" + problem.ToString(CultureInfo.InvariantCulture) +
          "(" + ProblemName(problem) + ")" : string.Empty);
    }

    private static string Cr(uint cr) {
      return cr == CrSuccess ? "ok" : "CR_0x" + cr.ToString("X8", CultureInfo.InvariantCulture);
    }

    private static string Or(string value, string fallback) {
      return string.IsNullOrEmpty(value) ? fallback : value;
    }

    // Enough of the instance id to tell a gone device from a live one without dumping the
    // whole tree (SWD identity is ~80 chars of mostly GUID noise)
    private static string ShortId(string id) {
      if (string.IsNullOrEmpty(id)) return "-";
      int brace = id.IndexOf('{');
      // Keeps the id up to the brace plus 8 GUID characters, then "…}"; only applies when more
      // than 10 characters follow the brace.
      if (brace >= 0 && id.Length - brace > 10) return id.Substring(0, brace + 9) + "…}";
      // Ids without a long braced part are cut at 48 characters.
      return id.Length <= 48 ? id : id.Substring(0, 48) + "…";
    }

    // "?" on every failure: diagnostics must never invent a parent device id
    private static string ParentId(uint devInst) {
      uint parent;
      if (CM_Get_Parent(out parent, devInst, 0) != CrSuccess) return "?";
      uint length;
      if (CM_Get_Device_ID_Size(out length, parent, 0) != CrSuccess || length == 0) return "?";
      // One extra character for the terminator; trailing NULs are trimmed below.
      char[] buffer = new char[length + 1];
      if (CM_Get_Device_IDW(parent, buffer, (uint)buffer.Length, 0) != CrSuccess) return "?";
      string id = new string(buffer).TrimEnd((char)0);
      return string.IsNullOrEmpty(id) ? "?" : id;
    }

    // REG_SZ style properties come back as raw bytes: query the size, then read into a
    // buffer. Sizes above 4096 bytes are rejected
    private static string ReadStringProperty(uint devInst, uint property) {
      uint type;
      uint length = 0;
      // Size query: the return code is ignored and only the length it writes is used.
      CM_Get_DevNode_Registry_PropertyW(devInst, property, out type, null, ref length, 0);
      // Zero means absent or unreadable, and more than 4096 bytes is refused.
      if (length == 0 || length > 4096) return null;
      byte[] buffer = new byte[length];
      if (CM_Get_DevNode_Registry_PropertyW(devInst, property, out type, buffer, ref length, 0) != CrSuccess) return null;
      // The bytes are UTF-16LE; trailing NUL terminators are trimmed.
      return Encoding.Unicode.GetString(buffer, 0, (int)length).TrimEnd((char)0);
    }

    private static string ReadDwordProperty(uint devInst, uint property, string format) {
      uint type;
      uint length = 4;
      byte[] buffer = new byte[4];
      // A fixed 4-byte buffer. A failed call or a shorter returned length reads as unreadable.
      if (CM_Get_DevNode_Registry_PropertyW(devInst, property, out type, buffer, ref length, 0) != CrSuccess || length < 4) return "?";
      return string.Format(CultureInfo.InvariantCulture, format, BitConverter.ToUInt32(buffer, 0));
    }

    // Reads NetCfgInstanceId from the driver's Class key (the CM_DRP_DRIVER value)
    private static string ReadNetCfgInstanceId(string driverKey) {
      if (string.IsNullOrEmpty(driverKey)) return null;
      try {
        // The 64-bit view reads the same Class key from a 32-bit process.
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey root = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driverKey, false)) {
          if (root == null) return null;
          string value = root.GetValue("NetCfgInstanceId") as string;
          return string.IsNullOrEmpty(value) ? null : value;
        }
      } catch (Exception) {
        return null;
      }
    }

    private static string HasNetCfgInstanceId(string driverKey) {
      if (string.IsNullOrEmpty(driverKey)) return "no_key";
      return ReadNetCfgInstanceId(driverKey) != null ? "yes" : "no";
    }

    // Query the size, then the list; the list is a run of NUL-terminated ids ended by an
    // extra empty string. Any failure yields an empty list
    private static List<string> ListDeviceIds(string filter, uint flags) {
      List<string> result = new List<string>();
      uint size;
      // The size is in characters and includes the final terminator; zero means there is nothing
      // to list.
      if (CM_Get_Device_ID_List_SizeW(out size, filter, flags) != CrSuccess || size == 0) {
        return result;
      }
      char[] buffer = new char[size];
      if (CM_Get_Device_ID_ListW(filter, buffer, size, flags) != CrSuccess) {
        return result;
      }
      int start = 0;
      for (int i = 0; i < buffer.Length; i++) {
        if (buffer[i] != '\0') continue;
        // An empty string (two NULs in a row) ends the list. Example: "A\0B\0\0" gives ["A", "B"].
        if (i == start) break;
        result.Add(new string(buffer, start, i - start));
        start = i + 1;
      }
      return result;
    }
  }
}
