using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Cydatra.Core {
 /*
 * Redaction for core log tails: drops per-connection Info/Debug lines and
 * masks public addresses and user folder names.
 */
 public static class CoreLogTailRedactor {
 /// <summary>
 /// Group 1 keeps the drive and "Users\" prefix; only the folder name after it is replaced.
 /// </summary>
 private static readonly Regex UserPath=new Regex(@"([a-zA-Z]:\\Users\\)[^\\\r\n]+",RegexOptions.IgnoreCase|RegexOptions.Compiled);
 /// <summary>
 /// The lookarounds reject matches inside longer dotted runs such as 1.2.3.4.5.
 /// </summary>
 private static readonly Regex Ipv4=new Regex(@"(?<![\d.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?![\d.])",RegexOptions.Compiled);
 private static readonly Regex Ipv6=new Regex(@"(?<![:\w])(?:[0-9a-fA-F]{0,4}:){2,7}[0-9a-fA-F]{0,4}(?![:\w])",RegexOptions.Compiled);
 private static readonly Regex PerConnectionInfo=new Regex(@"^\s*(?:\d{4}/\d{2}/\d{2}[ T]\d{2}:\d{2}:\d{2}(?:\.\d+)?\s+)?\[(?:Info|Debug)\]\s+\[\d+\]",RegexOptions.Compiled);

 public static string Redact(string tail){
 if(string.IsNullOrEmpty(tail))return tail;
 // Text without "] [" can hold no tagged per-connection line, so it is returned as is without
 // splitting.
 if(tail.IndexOf("] [",StringComparison.Ordinal)<0)return tail;
 // Splitting on '\n' leaves any '\r' on its line, so kept lines rejoin with their original
 // endings.
 string[] lines=tail.Split('\n');
 StringBuilder kept=new StringBuilder(tail.Length);
 bool first=true;
 for(int i=0;i<lines.Length;i++){
 string line=lines[i];
 if(IsPerConnectionInfoLine(line))continue;
 if(!first)kept.Append('\n');
 kept.Append(line);
 first=false;
 }
 return kept.ToString();
 }

 /*
 * Cuts at a line boundary so the tail does not start mid-line; without a
 * usable boundary the last maxChars are kept as they are.
 */
 public static string RedactTail(string tail, int maxChars){
 string redacted=Redact(tail);
 if(string.IsNullOrEmpty(redacted)||maxChars<=0||redacted.Length<=maxChars)return redacted;
 int cut=redacted.Length-maxChars;
 // Example: length 100 and maxChars 30 give cut 70; a newline at 75 returns the 24 chars from 76.
 int boundary=redacted.IndexOf('\n',cut);
 if(boundary<0||boundary+1>=redacted.Length)return redacted.Substring(cut);
 return redacted.Substring(boundary+1);
 }

 public static bool IsPerConnectionInfoLine(string line){
 return !string.IsNullOrEmpty(line)&&PerConnectionInfo.IsMatch(line);
 }

 /*
 * User folder names become «user». Public IPv4 addresses become one
 * marker «ip» regardless of the original length; private, loopback and
 * link-local ones stay.
 */
 /*
 * IPv6 gets the same coarse marker as IPv4; local addresses and
 * time-like tokens (12:34:56) stay.
 */
 public static string Anonymize(string tail){
 if(string.IsNullOrEmpty(tail))return tail;
 string result=UserPath.Replace(tail,"$1«user»");
 result=Ipv4.Replace(result,delegate(Match m){return IsPrivateV4(m)?m.Value:"«ip»";});
 result=Ipv6.Replace(result,delegate(Match m){
 if(IsLocalV6(m.Value))return m.Value;
 // Up to three colon parts of at most two digits each, such as 12:34:56, are kept.
 if(LooksLikeTime(m.Value))return m.Value;
 return"«ip»";
 });
 return result;
 }

 private static bool IsPrivateV4(Match m){
 int a,b;
 if(!int.TryParse(m.Groups[1].Value,NumberStyles.Integer,CultureInfo.InvariantCulture,out a)
 ||!int.TryParse(m.Groups[2].Value,NumberStyles.Integer,CultureInfo.InvariantCulture,out b))return true;
 for(int octet=1;octet<=4;octet++){
 int v;
 if(!int.TryParse(m.Groups[octet].Value,NumberStyles.Integer,CultureInfo.InvariantCulture,out v)||v>255)return true;
 }
 if(a==10||a==127||a==0)return true;
 if(a==172&&b>=16&&b<=31)return true;
 if(a==192&&b==168)return true;
 if(a==169&&b==254)return true;
 if(a==100&&b>=64&&b<=127)return true;
 if(a==255)return true;
 return false;
 }

 private static bool IsLocalV6(string value){
 string v=value.ToLowerInvariant();
 if(v=="::"||v=="::1"||v.StartsWith("::1",StringComparison.Ordinal))return true;
 if(v.StartsWith("fe80:",StringComparison.Ordinal))return true;
 return v.StartsWith("fc",StringComparison.Ordinal)||v.StartsWith("fd",StringComparison.Ordinal);
 }

 private static bool LooksLikeTime(string value){
 string[] parts=value.Split(':');
 if(parts.Length>3)return false;
 foreach(string part in parts){
 if(part.Length>2)return false;
 foreach(char c in part)if(c<'0'||c>'9')return false;
 }
 return true;
 }
 }
}
