using System.Globalization;

namespace Cydatra.Core {
 /// <summary>
 /// Line reads only Hung, Probes and ProbeTimeouts from this report.
 /// </summary>
 public sealed class LocalPortWaitReport {
 public int Probes { get; set; }
 public int ProbeTimeouts { get; set; }
 public int ElapsedMs { get; set; }
 public bool Hung { get; set; }
 public LocalPortWait Outcome { get; set; }
 }

 /*
 * One-line verdict for a failed core start: grep the tail for
 * "core_ready_fail". Pure — no timer, no process, no toast — so the exact
 * log lines can be pinned by unit tests. code is the core's exit code when
 * known, otherwise "none".
 */
 public static class CoreReadyReport {
 public static string Line(LocalPortWait wait,int? exitCode,int waitMs,int spawnMs,int tailChars,int budgetMs,string source){
 return Line(wait,exitCode,waitMs,spawnMs,tailChars,budgetMs,source,null);
 }

 /*
 * With probe counts (LocalPortWaitReport diagnostics): `hung` separates
 * a listener that ignores connects from a port that simply never opened,
 * which stays `timeout`. `source` is a closed token
 * (auto / autostart / reconnect / manual); it is log-only, never a UI string.
 */
 public static string Line(LocalPortWait wait,int? exitCode,int waitMs,int spawnMs,int tailChars,int budgetMs,string source,LocalPortWaitReport probes){
 // Example: "core_ready_fail reason=exited code=1 wait_ms=… source=manual probes=3
 // probe_timeouts=0".
 string code=exitCode==null?"none":exitCode.Value.ToString(CultureInfo.InvariantCulture);
 string line="core_ready_fail reason="+ReasonToken(wait,probes)+" code="+code+
 " wait_ms="+waitMs.ToString(CultureInfo.InvariantCulture)+" spawn_ms="+spawnMs.ToString(CultureInfo.InvariantCulture)+
 " tail_chars="+tailChars.ToString(CultureInfo.InvariantCulture)+
 " budget_ms="+budgetMs.ToString(CultureInfo.InvariantCulture)+
 " source="+SourceToken(source);
 // Without a report the line ends at source=, the same as the shorter overload.
 if(probes!=null)line=line+" "+ProbeFields(probes);
 return line;
 }

 /* reason grammar: exited (process gone) / timeout / open / hung */
 public static string ReasonToken(LocalPortWait wait,LocalPortWaitReport probes){
 if(wait==LocalPortWait.ProcessGone)return"exited";
 // Hung only refines Timeout; ProcessGone stays "exited" even when Hung is set.
 if(wait==LocalPortWait.Timeout)return probes!=null&&probes.Hung?"hung":"timeout";
 return"open";
 }

 public static string ProbeFields(LocalPortWaitReport probes){
 // Requires non-null probes; both callers check before calling.
 return"probes="+probes.Probes.ToString(CultureInfo.InvariantCulture)+
 " probe_timeouts="+probes.ProbeTimeouts.ToString(CultureInfo.InvariantCulture);
 }

 /* Reason and probe counts only, no verdict. */
 public static string ProbeSummary(LocalPortWait wait,LocalPortWaitReport probes){
 return"reason="+ReasonToken(wait,probes)+(probes==null?string.Empty:" "+ProbeFields(probes));
 }

 public static string SourceToken(string source){
 // Null or unknown sources log as "manual", so the token set stays closed.
 return source=="auto"||source=="autostart"||source=="reconnect"||source=="manual"?source:"manual";
 }

 public static string Message(LocalPortWait wait){
 return wait==LocalPortWait.ProcessGone?"core exited before opening its local port":"core did not open its local port";
 }
 }
}
