using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Cydatra.Core {
 public static class CoreReadyBudget {
 public const int BaseMs=30000;
 public const int ColdBootMs=120000;
 public const int WarmMs=90000;
 public const long ColdBootWindowMs=300000L;

 public const string SlowStartText="Компьютер только что включился — запуск занимает больше времени, подождите ещё немного";
 public const string SlowStartWarmText="Запуск занимает больше времени, чем обычно — подождите ещё немного";

 public static string HintTextFor(int budgetMs){
 return budgetMs<ColdBootMs?SlowStartWarmText:SlowStartText;
 }

 /*
 * Autostart always gets the cold-boot budget; other sources get it only
 * inside the cold-boot window after the OS start.
 */
 public static int For(string source,long msSinceBoot){
 if(source=="autostart")return ColdBootMs;
 return IsColdBoot(msSinceBoot)?ColdBootMs:WarmMs;
 }

 /* Unknown uptime (probe failed) trusts the user's click. */
 public static bool IsColdBoot(long msSinceBoot){
 // Negative means unknown uptime and counts as warm. The window is [0, 300000) ms.
 return msSinceBoot>=0L&&msSinceBoot<ColdBootWindowMs;
 }

 public static bool IsExtended(int budgetMs){
 return budgetMs>BaseMs;
 }

 public static bool HintDue(int budgetMs,int elapsedMs){
 // The hint is due from 30 s on, and only for budgets above BaseMs; both budgets For returns
 // qualify.
 return IsExtended(budgetMs)&&!(elapsedMs<BaseMs);
 }
 }

 /*
 * The network-state gate for the core start. It takes bounded, recorded
 * steps instead of guessing: delays of 0.5 s, 1 s, 2 s, … capped at 10 s,
 * never past the remaining budget; a name resolve gets
 * min(5 s, remaining budget).
 * Budget: 90 s for other starts, 120 s from autostart and for the first
 * 5 min after boot.
 */
 public static class NetworkReadyPolicy {
 public const string LogEvent="network_wait"; /* grammar in StartLine / DoneLine */
 public const string UplinkProbeFailEvent="uplink_probe_fail";

 public const string StatusStart="start";
 public const string StatusOk="ok";
 public const string StatusTimeout="timeout";
 public const string StatusCancel="cancel";

 public const int ResolveTimeoutMs=5000;
 /* Retry delays: 0.5 / 1 / 2 / 4 / 8 / 10 / 10 … s; BudgetMs bounds the whole wait. */
 public const int FirstDelayMs=500;
 public const int MaxDelayMs=10000;
 public const int EndpointStrikeFloorMs=20000;

 public const string WaitingText="Ждём сеть…";

 public static string UplinkProbeFailLine(string error){
 return"uplink_probe_fail error="+(string.IsNullOrEmpty(error)?"?":error);
 }

 public static bool AppliesTo(string source,long msSinceBoot,bool hasAnyLink){
 if(source=="autostart")return true;
 if(CoreReadyBudget.IsColdBoot(msSinceBoot))return true;
 // With no link at all the gate applies even to a warm manual start.
 if(!hasAnyLink)return true;
 return false;
 }

 public static int BudgetMs(string source,long msSinceBoot){
 return CoreReadyBudget.For(source,msSinceBoot);
 }

 public static int DelayMs(int attempt){
 if(attempt<1)return FirstDelayMs;
 int delay=FirstDelayMs;
 // attempt 1 gives 500, 2 gives 1000, 5 gives 8000, and 6 gives 16000, capped to 10000. Doubling
 // stops at the cap, so large attempt numbers cannot overflow.
 for(int i=1;i<attempt&&delay<MaxDelayMs;i++)delay=delay*2;
 return delay<=MaxDelayMs?delay:MaxDelayMs;
 }

 public static int RemainingMs(int elapsedMs,int budgetMs){
 int remaining=budgetMs-elapsedMs;
 return remaining<0?0:remaining;
 }

 public static int NextDelayMs(int attempt,int remainingMs){
 if(remainingMs<=0)return 0;
 int delay=DelayMs(attempt);
 // With 700 ms left, even attempt 6 waits only 700.
 return delay<=remainingMs?delay:remainingMs;
 }

 public static int ResolveTimeoutFor(int remainingMs){
 if(remainingMs<=0)return 0;
 return remainingMs<ResolveTimeoutMs?remainingMs:ResolveTimeoutMs;
 }

 public static long SinceBootSeconds(long msSinceBoot){
 // -1 marks unknown uptime; division truncates, so 1999 ms gives 1.
 return msSinceBoot<0?-1:msSinceBoot/1000;
 }

 public static string StartLine(string source,int budgetMs,long msSinceBoot,bool? hasAnyLink){
 return"network_wait status=start source="+(string.IsNullOrEmpty(source)?"?":source)+
 " budget_ms="+budgetMs.ToString(CultureInfo.InvariantCulture)+
 " since_boot_s="+SinceBootSeconds(msSinceBoot).ToString(CultureInfo.InvariantCulture)+
 " link="+LinkWord(hasAnyLink);
 }

 public static string LinkWord(bool? hasAnyLink){
 if(hasAnyLink==null)return"?";
 return hasAnyLink.Value?"1":"0";
 }

 public static string DoneLine(string status,int waitedMs,int attempts){
 return"network_wait status="+(string.IsNullOrEmpty(status)?"?":status)+
 " waited_ms="+(waitedMs<0?0:waitedMs).ToString(CultureInfo.InvariantCulture)+
 " attempts="+attempts.ToString(CultureInfo.InvariantCulture);
 }
 }

 /* Milliseconds since boot via GetTickCount64; the fallback is the 32-bit
 * tick count, which wraps after ~49.7 days of uptime.
 */
 public static class SystemUptime {
 [DllImport("kernel32.dll")]
 private static extern ulong GetTickCount64();

 public static long Milliseconds(){
 try{
 return unchecked((long)GetTickCount64());
 }catch(EntryPointNotFoundException){
 /* Windows < Vista lacks GetTickCount64 — 49.7-day counter. */
 }catch(DllNotFoundException){
 }
 return FromTickCount(Environment.TickCount);
 }

 public static long FromTickCount(int tickCount){
 // Environment.TickCount turns negative after about 24.9 days. Reading it as unsigned keeps it
 // positive up to about 49.7 days, instead of looking like unknown uptime.
 return unchecked((uint)tickCount);
 }
 }
}
