using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace Cydatra.Core {
 /*
 * Splits raw core output into lines of at most DefaultMaxLineChars chars:
 * a longer run is emitted in chunks, so one endless line cannot grow
 * without bound.
 */
 /*
 * Raw bytes, not a StreamReader: ReadLine decodes and appends until it
 * reaches a newline, and a core that never sends one grows a single line
 * without limit.
 */
 public sealed class CoreOutputLineSplitter {
 public const int DefaultMaxLineChars=16384;

 private readonly int _maxLineChars;
 /*
 * A multi-byte character split across reads pends in the decoder,
 * not in the line buffer.
 */
 private readonly Decoder _decoder=new UTF8Encoding(false,false).GetDecoder();
 private readonly StringBuilder _pending=new StringBuilder();
 private char[] _chars=new char[1024];

 public CoreOutputLineSplitter() : this(DefaultMaxLineChars) {
 }

 public CoreOutputLineSplitter(int maxLineChars){
 _maxLineChars=maxLineChars<16?16:maxLineChars;
 }

 public IList<string> Add(byte[] bytes, int count){
 var ready=new List<string>();
 if(bytes==null||count<=0)return ready;
 count=Math.Min(count,bytes.Length);
 // The extra room holds characters completed from bytes the decoder kept from the previous call.
 if(_chars.Length<count+4)_chars=new char[count+4];
 int charCount=_decoder.GetChars(bytes,0,count,_chars,0,false);
 for(int i=0;i<charCount;i++){
 char c=_chars[i];
 if(c=='\n'){
 Emit(ready);
 continue;
 }
 _pending.Append(c);
 // Example with limit 16: a 40-char run with no newline yields 16 and 16, and 8 chars stay
 // pending. Chunks skip Emit, so they keep any '\r'.
 if(_pending.Length>=_maxLineChars){
 ready.Add(_pending.ToString());
 _pending.Clear();
 }
 }
 return ready;
 }

 /* A final unterminated fragment (a core killed mid-write) counts as a line. */
 public IList<string> Close(){
 var ready=new List<string>();
 // Flushing releases the bytes of an incomplete trailing character.
 int charCount=_decoder.GetChars(new byte[0],0,0,_chars,0,true);
 for(int i=0;i<charCount;i++)_pending.Append(_chars[i]);
 if(_pending.Length>0)Emit(ready);
 return ready;
 }

 private void Emit(List<string> ready){
 string line=_pending.ToString();
 _pending.Clear();
 // Strips the CR of a CRLF ending.
 if(line.EndsWith("\r",StringComparison.Ordinal))line=line.Substring(0,line.Length-1);
 ready.Add(line);
 }
 }
}
