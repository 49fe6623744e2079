/*
 * Uses a throwaway HKCU key: the first-run flag decides whether the quoted exe path is registered,
 * later runs keep what is there, and Set writes or removes the value.
 */
using Microsoft.Win32;
using Xunit;
namespace LRUS.Tests;
public class StartupRegistrationTests{
 [Fact]public void FirstRunEnablesLaterRunsKeepUserChoice(){var name=@"Software\LRUS.Updater.Tests\"+Guid.NewGuid().ToString("N");var folder=Path.Combine(Path.GetTempPath(),"lrus-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
  var exe=Path.Combine(folder,"LRUS.Updater.exe");var text=Path.Combine(folder,"notes.txt");File.WriteAllText(exe,"");File.WriteAllText(text,"");
  try{using var key=Registry.CurrentUser.CreateSubKey(name)!;
   Assert.False(StartupRegistration.Initialize(key,exe,false));Assert.Null(key.GetValue(StartupRegistration.ValueName));
   Assert.True(StartupRegistration.Initialize(key,exe,true));Assert.Equal("\""+exe+"\"",key.GetValue(StartupRegistration.ValueName));
   // Once a value exists, Initialize with false leaves it alone and returns true.
   Assert.True(StartupRegistration.Initialize(key,exe,false));
   StartupRegistration.Set(key,exe,false);Assert.Null(key.GetValue(StartupRegistration.ValueName));
   // The empty notes.txt is refused with IOException, while the equally empty LRUS.Updater.exe was
   // accepted, so the check rests on the file name.
   Assert.Throws<IOException>(()=>StartupRegistration.Set(key,text,true));}
  finally{Registry.CurrentUser.DeleteSubKeyTree(@"Software\LRUS.Updater.Tests",false);Directory.Delete(folder,true);}}
 }
