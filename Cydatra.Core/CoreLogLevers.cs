using System;
using System.Globalization;

namespace Cydatra.Core {
 /*
 * Log levers for the core: what it writes (mode) and how many lines per
 * minute (rate). Default mode is Redacted. Every change yields a line for
 * the desktop's event log.
 */
 public static class CoreLogLevers {
 public const CoreLogMode DefaultMode=CoreLogMode.Redacted;

 public const int RateDefault=120;
 public const int RateMin=10;
 public const int RateMax=600;

 private static readonly object Sync=new object();
 private static CoreLogMode _mode=CoreLogMode.Redacted;
 private static int _rate=RateDefault;
 /// <summary>
 /// AllModes is the whole set ParseMode accepts; a mode left out of this array can never be parsed
 /// back from its wire name.
 /// </summary>
 private static readonly CoreLogMode[] AllModes=new CoreLogMode[]{CoreLogMode.Full,CoreLogMode.Redacted,CoreLogMode.Stats,CoreLogMode.Off};

 public static CoreLogMode Mode{get{lock(Sync)return _mode;}}
 public static int RatePerMinute{get{lock(Sync)return _rate;}}

 public static string WireName(CoreLogMode mode){
 switch(mode){
 case CoreLogMode.Full:return"full";
 case CoreLogMode.Stats:return"stats";
 case CoreLogMode.Off:return"off";
 // Any other value maps to "redacted", the default mode's spelling.
 default:return"redacted";
 }
 }

 /* Unknown spelling → null: the caller keeps what it had. */
 public static CoreLogMode? ParseMode(object raw){
 string s=raw as string;
 if(s==null)return null;
 foreach(CoreLogMode mode in AllModes)
 if(string.Equals(WireName(mode),s,StringComparison.Ordinal))return mode;
 return null;
 }

 /* Floats truncate toward zero; non-finite values keep what we had;
 * below min clamps UP, above max clamps down. */
 public static int? ParseRate(object raw){
 double value;
 if(raw is double)value=(double)raw;
 else if(raw is int)value=(int)raw;
 else if(raw is long)value=(long)raw;
 else return null;
 if(double.IsNaN(value)||double.IsInfinity(value))return null;
 // Clamping comes before truncation, so 9.9 becomes 10, 250.7 becomes 250 and 600.5 becomes 600.
 if(value<RateMin)return RateMin;
 if(value>RateMax)return RateMax;
 return (int)Math.Truncate(value);
 }

 private static int ClampRate(int value){
 return value<RateMin?RateMin:(value>RateMax?RateMax:value);
 }

 /*
 * Full and Redacted need the core's Info lines; Stats and Off get
 * warnings only.
 */
 public static string XrayLogLevelFor(CoreLogMode mode){
 return mode==CoreLogMode.Full||mode==CoreLogMode.Redacted?"info":"warning";
 }

 public static string XrayLogLevel(){
 return XrayLogLevelFor(Mode);
 }

 /* Only Off stops the stats. */
 public static bool SendsStats(CoreLogMode mode){
 return mode!=CoreLogMode.Off;
 }

 /* No change → null (no log line, no restart prompt);
 * changed → the ready line for the desktop's log. */
 public static string Apply(CoreLogMode? mode,int? rate){
 lock(Sync){
 CoreLogMode nextMode=mode==null?_mode:mode.Value;
 int nextRate=rate==null?_rate:ClampRate(rate.Value);
 // Compare and write happen under one lock, so two concurrent Apply calls cannot both report the
 // same change.
 if(nextMode==_mode&&nextRate==_rate)return null;
 _mode=nextMode;
 _rate=nextRate;
 return ChangeLine(nextMode,nextRate);
 }
 }

 public static string ChangeLine(CoreLogMode mode,int rate){
 return"core_log mode="+WireName(mode)+" rate="+rate.ToString(CultureInfo.InvariantCulture)+
 " level_next_start="+XrayLogLevelFor(mode);
 }

 /*
 * Defaults → null: nothing to store.
 */
 public static string Stored(){
 lock(Sync){
 // These are the initial field values, so a reset state stores nothing.
 if(_mode==CoreLogMode.Redacted&&_rate==RateDefault)return null;
 return WireName(_mode)+" "+_rate.ToString(CultureInfo.InvariantCulture);
 }
 }

 public static void Restore(string stored){
 CoreLogMode? mode=null;
 int? rate=null;
 if(!string.IsNullOrEmpty(stored)){
 // Only the first and last space-separated parts count, and each falls back on its own: "stats
 // 300" gives Stats/300, "bogus 300" gives Redacted/300.
 string[] parts=stored.Trim().Split(' ');
 mode=ParseMode(parts[0]);
 int number;
 if(parts.Length>1&&int.TryParse(parts[parts.Length-1],NumberStyles.Integer,CultureInfo.InvariantCulture,out number))rate=ClampRate(number);
 }
 lock(Sync){
 // Restore always overwrites both fields; a null or empty string resets to defaults.
 _mode=mode==null?CoreLogMode.Redacted:mode.Value;
 _rate=rate==null?RateDefault:rate.Value;
 }
 }

 public static void Reset(){
 lock(Sync){_mode=CoreLogMode.Redacted;_rate=RateDefault;}
 }
 }
}
