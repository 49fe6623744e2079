/*
 * Starts two copies of the Unix sleep program, each renamed TesoLocalizatorRUS.exe in its own
 * folder, and checks that StopAsync ends only the copy at the given path.
 */
using System.Diagnostics;
using Xunit;
namespace LRUS.Tests;
public class CompanionProcessTests{
 static Process StartCopy(string folder){Directory.CreateDirectory(folder);var exe=Path.Combine(folder,"TesoLocalizatorRUS.exe");File.Copy("/bin/sleep",exe);
  // chmod makes the copied binary executable, and the argument 60 keeps it alive well past the
  // test's waits.
  using(var chmod=Process.Start("chmod","+x \""+exe+"\"")!)chmod.WaitForExit();return Process.Start(new ProcessStartInfo(exe,"60"){UseShellExecute=false})!;}
 [Fact]public async Task StopsOnlyTheProgramOfThisAddonFolder(){var root=Path.Combine(Path.GetTempPath(),"lrus-"+Guid.NewGuid().ToString("N"));
  using var ours=StartCopy(Path.Combine(root,"ours"));using var other=StartCopy(Path.Combine(root,"other"));
  // The short delay lets both processes get going before StopAsync is called.
  try{await Task.Delay(300);await CompanionProcess.StopAsync(Path.Combine(root,"ours","TesoLocalizatorRUS.exe"),CancellationToken.None);
   Assert.True(ours.WaitForExit(5000));Assert.False(other.HasExited);}
  finally{if(!other.HasExited)other.Kill();if(!ours.HasExited)ours.Kill();other.WaitForExit();ours.WaitForExit();Directory.Delete(root,true);}}
 }
