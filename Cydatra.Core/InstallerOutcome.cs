/*
 * Turns the result of running an update installer into a log line, a user-facing message and a
 * retry decision. An exit code of null stands for an installer that did not finish within the
 * wait. A launch failure arrives as an exception and is judged by its Win32 native error code.
 * ExitLine and LaunchCode feed the log, ExitText and LaunchText feed the user, and ShouldRetryExit
 * and ShouldRetryLaunch allow a retry only while fewer than two attempts are done.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Cydatra.Core {
 public static class InstallerOutcome {
 public const int WaitMs=600000;
 public const int LaunchRetryDelayMs=5000;
 public const int Win32AccessDenied=5;
 public const int Win32SharingViolation=32;
 /// <summary>
 /// The hex literal is larger than int.MaxValue, so unchecked is needed to keep its bit pattern as
 /// a negative int that matches exit codes.
 /// </summary>
 public const int WindowStationShuttingDown=unchecked((int)0xC000026B);

 public static bool IsShutdownExit(int? exitCode){
 return exitCode!=null&&exitCode.Value==WindowStationShuttingDown;
 }

 public static string ExitCause(int? exitCode){
 if(!IsShutdownExit(exitCode))return string.Empty;
 return "shutdown";
 }

 /// <summary>
 /// Example: a null code with elapsed -3 gives "installer_exit code=timeout elapsed_ms=0"; "
 /// cause=shutdown" is appended only for the shutdown code.
 /// </summary>
 public static string ExitLine(int? exitCode,int elapsedMs){
 string cause=ExitCause(exitCode);
 return "installer_exit code="+
 (exitCode==null?"timeout":exitCode.Value.ToString(CultureInfo.InvariantCulture))+
 " elapsed_ms="+
 Math.Max(0,elapsedMs).ToString(CultureInfo.InvariantCulture)+
 (cause.Length>0?" cause="+cause:string.Empty);
 }

 /// <summary>
 /// A timeout (null) counts as a failure; only exit code 0 is success.
 /// </summary>
 public static bool IsFailure(int? exitCode){
 return exitCode==null||exitCode.Value!=0;
 }

 public static string ExitText(int? exitCode){
 return ExitText(exitCode,false);
 }

 /// <summary>
 /// Checks run in order. The shutdown code comes first, then the silent access-denied case, so in
 /// silent mode code 5 gets the antivirus text rather than the cancelled text from the switch.
 /// </summary>
 public static string ExitText(int? exitCode,bool silent){
 if(IsShutdownExit(exitCode))return"Обновление не установилось: Windows завершала работу. Попробуйте снова после включения компьютера.";
 if(silent&&exitCode!=null&&exitCode.Value==Win32AccessDenied)return"Установка не завершилась — вероятно, файл занят антивирусом или другой программой. Попробуйте ещё раз.";
 if(exitCode==null)return"Установщик не завершил работу за отведённое время. Перезапустите Cydatra и попробуйте снова.";
 int code=exitCode.Value;
 switch(code){
 case 2:
 case 5:return"Установка обновления отменена.";
 case 1:
 case 3:
 case 4:return"Установщик не смог начать или завершить установку — возможно, помешал антивирус или не хватает места на диске. Попробуйте ещё раз или переустановите Cydatra с сайта.";
 case 6:return"Установщик был закрыт до завершения установки. Попробуйте ещё раз.";
 case 7:
 case 8:return"Для завершения обновления нужна перезагрузка Windows.";
 default:return"Установщик завершился с ошибкой (код "+exitCode.Value.ToString(CultureInfo.InvariantCulture)+"). Попробуйте ещё раз или переустановите Cydatra с сайта.";
 }
 }

 /// <summary>
 /// Only codes 4 and 5 are retried, and only when attemptsDone is 0 or 1; a timeout (null) is never
 /// retried.
 /// </summary>
 public static bool ShouldRetryExit(int? exitCode,int attemptsDone){
 if(exitCode==null||attemptsDone>=2)return false;
 return exitCode.Value==4||exitCode.Value==5;
 }

 /// <summary>
 /// The detail from NetworkFailureDetail.Describe follows the exception type name only when it is
 /// non-empty.
 /// </summary>
 public static string LaunchCode(Exception error){
 if(error==null)return"launch: none";
 string detail=NetworkFailureDetail.Describe(error);
 return"launch: "+error.GetType().Name+(detail.Length>0?" "+detail:string.Empty);
 }

 /// <summary>
 /// Any exception that is not a Win32Exception, and null, give null, so the code comparisons in
 /// ShouldRetryLaunch and LaunchText are false.
 /// </summary>
 public static int? Win32CodeOf(Exception error){
 Win32Exception w32=error as Win32Exception;
 return w32==null?(int?)null:w32.NativeErrorCode;
 }

 public static bool ShouldRetryLaunch(Exception error,int attemptsDone){
 if(attemptsDone>=2)return false;
 int? code=Win32CodeOf(error);
 return code==Win32AccessDenied||code==Win32SharingViolation;
 }

 public static string LaunchText(Exception error){
 int? code=Win32CodeOf(error);
 if(code==Win32AccessDenied)return"Обновление скачано, но запуск установщика заблокирован — антивирусом или политикой безопасности. Соединение отключено; включите его снова или переустановите Cydatra с сайта.";
 if(code==Win32SharingViolation)return"Обновление скачано, но файл установщика ещё проверяется антивирусом. Попробуйте через минуту.";
 return"Обновление скачано, но установщик не запустился — возможно, файл заблокировал антивирус. Соединение отключено; включите его снова или переустановите Cydatra с сайта.";
 }
 }
}
