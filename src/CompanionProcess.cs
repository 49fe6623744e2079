/*
 * Stops running processes whose main module path matches the given executable, comparing paths
 * without regard to case. Each is first asked to close its window and is killed if it is still
 * running; same-named processes at other paths are skipped. All fetched handles are disposed at
 * the end.
 */
using System.Diagnostics;
namespace LRUS;
public static class CompanionProcess{
 public static async Task StopAsync(string executable,CancellationToken token){
  var expected=Path.GetFullPath(executable);
  var processes=Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected));
  try{foreach(var process in processes){token.ThrowIfCancellationRequested();if(process.HasExited)continue;string? actual;try{actual=process.MainModule?.FileName;}
   catch(InvalidOperationException) when(process.HasExited){continue;}
   // A live process whose path cannot be read stops the whole operation rather than being skipped.
   if(actual==null)throw new IOException("Не удалось определить путь программы озвучки. Закройте её вручную.");
   if(!string.Equals(Path.GetFullPath(actual),expected,StringComparison.OrdinalIgnoreCase))continue;
   // A graceful close gets three seconds. Its timeout is swallowed so the kill below still runs.
   try{if(process.CloseMainWindow()){try{await process.WaitForExitAsync(token).WaitAsync(TimeSpan.FromSeconds(3),token);}catch(TimeoutException){}}
    if(!process.HasExited)process.Kill();await process.WaitForExitAsync(token).WaitAsync(TimeSpan.FromSeconds(10),token);}
   catch(InvalidOperationException) when(process.HasExited){}
   catch(TimeoutException error){throw new IOException("Программа озвучки не завершилась. Установка отменена; закройте её вручную.",error);}}}
  finally{foreach(var process in processes)process.Dispose();}
  }
 }
