/*
 * Decides whether a start must wait for freshly installed files and runs that wait by polling.
 * UpdateFilesWaitPolicy holds the pure decisions: Decide judges the first look, Step judges each
 * later poll, and OutcomeWord and LogLine build the log tokens. UpdateFilesWaiter drives the loop
 * through injected probes, sleep and tick clock, so tests can run it without real time. Run calls
 * Begin and enters Wait only when the first look is Pending. InstallerPresence offers a probe for
 * a running installer, based on a mutex or a process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace Cydatra.Core {
 /*
  * Health-check после обновления: ждём, пока появятся файлы установки,
  * пока установщик ещё работает.
  */
 public static class UpdateFilesWaitPolicy {
 /* Потолок поллинга. */
 public const int MaxWaitMs=90000;
 /// <summary>
 /// Elapsed time comes from the injected clock, not from Polls times PollMs, so a slow probe still
 /// counts toward MaxWaitMs.
 /// </summary>
 public const int PollMs=1000;
 /* Если установщик не виден три опроса подряд, а файлов всё нет — ждать больше нечего. */
 public const int InstallerGoneGracePolls=3;
 public const string WaitHintText="Ждём, пока завершится обновление";

 /// <summary>
 /// A null dir becomes empty, so the bare file names are returned and File.Exists resolves them
 /// against the working directory.
 /// </summary>
 public static IList<string> RequiredFiles(string installDir){
 string root=installDir??string.Empty;
 return new List<string>{Path.Combine(root,"cydatra-core7.exe"),Path.Combine(root,"cydatra-tun.exe"),Path.Combine(root,"wintun.dll")};
 }

 /// <summary>
 /// Any exception, such as a malformed path, reads as files missing.
 /// </summary>
 public static bool AllPresent(string installDir){
 try{
 IList<string> files=RequiredFiles(installDir);
 for(int i=0;i<files.Count;i++){
 if(!File.Exists(files[i]))return false;}
 return true;
 }catch(Exception){return false;}
 }

 /// <summary>
 /// Present files win even while an installer runs. Missing files with no installer end at once as
 /// NoInstaller.
 /// </summary>
 public static UpdateFilesWaitOutcome Decide(bool filesPresent,bool installerRunning){
 if(filesPresent)return UpdateFilesWaitOutcome.NotNeeded;
 if(!installerRunning)return UpdateFilesWaitOutcome.NoInstaller;
 return UpdateFilesWaitOutcome.Pending;
 }

 /// <summary>
 /// Precedence is cancel, then files, then a gone installer, then timeout. Example: files missing,
 /// installer unseen for 3 polls, 5 s waited gives InstallerGone, but files found on that same poll
 /// give Ready.
 /// </summary>
 public static UpdateFilesWaitOutcome Step(bool filesPresent,bool installerRunning,int waitedMs,int pollsWithoutInstaller,bool cancelled){
 if(cancelled)return UpdateFilesWaitOutcome.Cancelled;
 if(filesPresent)return UpdateFilesWaitOutcome.Ready;
 if(!installerRunning&&pollsWithoutInstaller>=InstallerGoneGracePolls)return UpdateFilesWaitOutcome.InstallerGone;
 if(waitedMs>=MaxWaitMs)return UpdateFilesWaitOutcome.Timeout;
 return UpdateFilesWaitOutcome.Pending;
 }

 public static string OutcomeWord(UpdateFilesWaitOutcome outcome){
 switch(outcome){
 case UpdateFilesWaitOutcome.NotNeeded:return"not_needed";
 case UpdateFilesWaitOutcome.NoInstaller:return"no_installer";
 case UpdateFilesWaitOutcome.Pending:return"pending";
 case UpdateFilesWaitOutcome.Ready:return"ready";
 case UpdateFilesWaitOutcome.Timeout:return"timeout";
 case UpdateFilesWaitOutcome.InstallerGone:return"installer_gone";
 case UpdateFilesWaitOutcome.Cancelled:return"cancelled";
 default:return"unknown";}
 }

 /// <summary>
 /// The reason is no_installer only for the NoInstaller outcome; every other outcome, NotNeeded
 /// included, is logged as installer_running.
 /// </summary>
 public static string LogLine(UpdateFilesWaitOutcome outcome,int waitedMs){
 string reason=outcome==UpdateFilesWaitOutcome.NoInstaller?"no_installer":"installer_running";
 return"update_files_wait reason="+reason+" waited_ms="+
 Math.Max(0,waitedMs).ToString(CultureInfo.InvariantCulture)+" outcome="+OutcomeWord(outcome);
 }

 /// <summary>
 /// Case-insensitive prefix match, so a name like "cydatrasetup-x64" counts.
 /// </summary>
 public static bool LooksLikeInstallerProcess(string processName){
 if(string.IsNullOrEmpty(processName))return false;
 return processName.StartsWith("CydatraLegacySetup",StringComparison.OrdinalIgnoreCase)||
 processName.StartsWith("CydatraSetup",StringComparison.OrdinalIgnoreCase);
 }
 }

 /* Сам поллинг с внедрёнными часами и сном. */
 public sealed class UpdateFilesWaiter {
 private readonly Func<bool> _filesPresent;
 private readonly Func<bool> _installerRunning;
 private readonly Func<bool> _cancelled;
 private readonly Action<int> _sleep;
 private readonly Func<int> _nowTicks;
 /// <summary>
 /// Set by Begin; Wait refuses to run without it because _startTicks would be unset.
 /// </summary>
 private bool _begun;
 private int _startTicks;

 public UpdateFilesWaiter(Func<bool> filesPresent,Func<bool> installerRunning,Func<bool> cancelled,Action<int> sleep,Func<int> nowTicks){
 if(filesPresent==null)throw new ArgumentNullException("filesPresent");
 if(installerRunning==null)throw new ArgumentNullException("installerRunning");
 if(cancelled==null)throw new ArgumentNullException("cancelled");
 if(sleep==null)throw new ArgumentNullException("sleep");
 if(nowTicks==null)throw new ArgumentNullException("nowTicks");
 _filesPresent=filesPresent;
 _installerRunning=installerRunning;
 _cancelled=cancelled;
 _sleep=sleep;
 _nowTicks=nowTicks;
 }

 public int WaitedMs{get;private set;}
 public int Polls{get;private set;}

 /// <summary>
 /// Resets the counters and records the start tick without sleeping, so a quick first look costs no
 /// poll.
 /// </summary>
 public UpdateFilesWaitOutcome Begin(){
 _begun=true;
 _startTicks=_nowTicks();
 WaitedMs=0;
 Polls=0;
 return UpdateFilesWaitPolicy.Decide(Probe(_filesPresent),Probe(_installerRunning));
 }

 /// <summary>
 /// Each round sleeps before probing, so Wait never returns before one PollMs. The miss counter is
 /// local and drops to 0 whenever the installer is seen, so only consecutive misses reach the grace
 /// limit.
 /// </summary>
 public UpdateFilesWaitOutcome Wait(){
 if(!_begun)throw new InvalidOperationException("Wait() без Begin()");
 int pollsWithoutInstaller=0;
 while(true){
 _sleep(UpdateFilesWaitPolicy.PollMs);
 Polls++;
 // A clock that reads behind the start tick is floored to 0.
 WaitedMs=Math.Max(0,_nowTicks()-_startTicks);
 bool filesPresent=Probe(_filesPresent);
 bool installerRunning=Probe(_installerRunning);
 pollsWithoutInstaller=installerRunning?0:pollsWithoutInstaller+1;
 UpdateFilesWaitOutcome step=UpdateFilesWaitPolicy.Step(filesPresent,installerRunning,WaitedMs,pollsWithoutInstaller,Probe(_cancelled));
 if(step!=UpdateFilesWaitOutcome.Pending)return step;
 }
 }

 public UpdateFilesWaitOutcome Run(){
 UpdateFilesWaitOutcome initial=Begin();
 if(initial!=UpdateFilesWaitOutcome.Pending)return initial;
 return Wait();
 }

 /// <summary>
 /// A throwing probe reads as false: files missing, installer not running, no cancellation.
 /// </summary>
 private static bool Probe(Func<bool> probe){
 try{return probe();}catch(Exception){return false;}
 }
 }

 /* Признак идущей установки: мьютекс тихого установщика.
  * Запасной признак — имя процесса установщика. */
 public static class InstallerPresence {
 public const string SilentSetupMutexName="Cydatra.Setup.Silent";

 /// <summary>
 /// Either sign is enough; the process scan runs only when neither mutex name is found.
 /// </summary>
 public static bool IsRunning(){
 return SilentMutexExists()||SetupProcessAlive();
 }

 public static bool SilentMutexExists(){
 // The mutex may live under the session-local name or the Global\ name, so both are tried.
 return MutexExists(SilentSetupMutexName)||MutexExists("Global\\"+SilentSetupMutexName);
 }

 private static bool MutexExists(string name){
 Mutex mutex=null;
 try{
 // Only the Synchronize right is asked for; any handle opened is closed in finally.
 return Mutex.TryOpenExisting(name,MutexRights.Synchronize,out mutex);
 }catch(UnauthorizedAccessException){
 /* Мьютекс есть, но прав на него нет —
  * факт установки в любом случае подтвердился. */
 return true;
 }catch(Exception){
 // Any other failure reads as no mutex.
 return false;
 }finally{if(mutex!=null)mutex.Close();}
 }

 /// <summary>
 /// Every Process object is disposed, even after a match. A process whose name cannot be read, for
 /// example one that has exited, is skipped.
 /// </summary>
 public static bool SetupProcessAlive(){
 Process[] processes;
 try{processes=Process.GetProcesses();}catch(Exception){return false;}
 bool found=false;
 for(int i=0;i<processes.Length;i++){
 Process process=processes[i];
 try{
 if(!found&&UpdateFilesWaitPolicy.LooksLikeInstallerProcess(process.ProcessName))found=true;
 }catch(Exception){
 }finally{process.Dispose();}
 }
 return found;
 }
 }
}
