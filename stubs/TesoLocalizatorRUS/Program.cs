// Stand-in for TesoLocalizatorRUS.exe, the addon's own program: takes --gamebar/--tray, writes the voice-line
// progress to .audio_download_progress.json in its working folder over a few seconds, then keeps running until closed.
using System;
using System.IO;
using System.Threading;
namespace LRUS;
static class Program{static void Main(string[] args){Console.WriteLine("TesoLocalizatorRUS (заглушка) "+string.Join(" ",args));const int total=1200;
 for(var current=0;current<=total;current+=300){var percent=current*100/total;
  File.WriteAllText(".audio_download_progress.json",$"{{\"percent\":{percent},\"current\":{current},\"total\":{total},\"label\":\"Загрузка реплик\",\"status\":\"{(percent==100?"completed":"downloading")}\"}}");Thread.Sleep(1000);}
 Thread.Sleep(Timeout.Infinite);}}
