/*
 * Finds which process listens on a given TCP port. Resolve picks the matching row from a
 * listening-table snapshot, preferring a loopback row, and records the owner pid. It adds a name
 * limited to a small character set and flags whether that name is this program's core. Find runs
 * the same lookup on a thread-pool worker and waits up to a budget, returning the plain unknown
 * report on timeout or error. Report setters are internal, so only this assembly fills a report
 * in.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Cydatra.Core
{
    public sealed class PortHolderReport
    {
        /// <summary>
        /// A new report starts with the "?" name, PidKnown false and TimedOut false.
        /// </summary>
        public PortHolderReport(int port)
        {
            Port = port;
            Name = PortHolder.UnknownName;
        }

        public int Port { get; private set; }

        public bool PidKnown { get; internal set; }

        public int Pid { get; internal set; }

        public string Name { get; internal set; }

        public bool IsOurCore { get; internal set; }

        public bool TimedOut { get; internal set; }
    }

    public static class PortHolder
    {
        public const string UnknownName = "?";

        public const int BudgetMs = 1000;

        public const int MaxNameLength = 32;

        /// <summary>
        /// Executable name without ".exe", compared with Process.ProcessName, which carries no
        /// extension.
        /// </summary>
        private static readonly string OurCoreName = "cydatra-core7.exe".Substring(0, "cydatra-core7.exe".Length - ".exe".Length);

        public static PortHolderReport Find(int port)
        {
            return Find(port, BudgetMs);
        }

        public static PortHolderReport Find(int port, int budgetMs)
        {
            PortHolderReport report = new PortHolderReport(port);

            try
            {
                PortHolderReport result = null;
                ManualResetEvent done = new ManualResetEvent(false);
                // The worker writes result, and it is read only after WaitOne succeeds. On timeout
                // the worker keeps running and its result is dropped.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        result = Lookup(port);
                    }
                    catch (Exception)
                    {
                        result = null;
                    }
                    finally
                    {
                        try { done.Set(); }
                        catch (ObjectDisposedException) { }
                    }
                });

                if (!done.WaitOne(budgetMs))
                {
                    report.TimedOut = true;
                    return report;
                }

                // If Lookup threw, result is null and the unknown report for this port is
                // returned.
                return result ?? report;
            }
            catch (Exception)
            {
                return report;
            }
        }

        /// <summary>
        /// Returns the name unchanged only when it has 1 to 32 characters, all ASCII letters,
        /// digits, '.', '_' or '-'. Anything else, such as "my app" or a longer name, becomes "?",
        /// so a name cannot split a log line.
        /// </summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength) return UnknownName;

            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-';
                if (!safe) return UnknownName;
            }

            return name;
        }

        public static bool IsOurCore(string sanitizedName)
        {
            // The comparison ignores case, so "Cydatra-Core7" also matches.
            return string.Equals(sanitizedName, OurCoreName, StringComparison.OrdinalIgnoreCase);
        }

        public static string LogSuffix(PortHolderReport report)
        {
            return " port_holder=" + (report == null ? UnknownName : report.Name) + " pid_known=" + (report != null && report.PidKnown ? "1" : "0");
        }

        public static PortHolderReport Resolve(int port, System.Collections.Generic.IList<ListeningPortRow> rows, Func<int, string> processNameOf)
        {
            PortHolderReport report = new PortHolderReport(port);
            if (rows == null) return report;

            ListeningPortRow best = null;
            foreach (ListeningPortRow row in rows)
            {
                if (row == null || row.Port != port) continue;
                if (best == null || (row.Loopback && !best.Loopback)) best = row;
            }

            // With no matching row or a pid of 0 or less, PidKnown stays false and the name stays
            // "?".
            if (best == null || best.OwnerPid <= 0) return report;

            report.PidKnown = true;
            report.Pid = best.OwnerPid;

            string raw = processNameOf == null ? null : processNameOf(best.OwnerPid);
            report.Name = SanitizeName(raw);
            // IsOurCore is tested on the filtered name, so a name replaced by "?" never counts as
            // the core.
            report.IsOurCore = IsOurCore(report.Name);

            return report;
        }

        private static PortHolderReport Lookup(int port)
        {
            System.Collections.Generic.IList<ListeningPortRow> rows = TcpTable.ListeningTcp();
            return Resolve(port, rows, new Func<int, string>(ProcessNameOf));
        }

        /// <summary>
        /// Returns null on any failure, such as a process that has already exited; SanitizeName
        /// then turns that into "?".
        /// </summary>
        public static string ProcessNameOf(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    return process.ProcessName;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
