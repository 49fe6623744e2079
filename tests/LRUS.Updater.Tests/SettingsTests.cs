/*
 * Covers the saved AddOns root, the launcher's companion-program switches and the parsing of the
 * voice-line progress file.
 */
using Xunit;
namespace LRUS.Tests;
public class SettingsTests{
 /// <summary>
 /// Each file gets a fresh GUID-named folder that is not created here, so Save is expected to
 /// create it before the finally block deletes it.
 /// </summary>
 static string TempFile(string name)=>Path.Combine(Path.GetTempPath(),"lrus-"+Guid.NewGuid().ToString("N"),name);

 [Fact]public void InstallLocationDropsAddonFolderAndRoundTrips(){var file=TempFile("install-location.txt");var root=Path.Combine(Path.GetTempPath(),"ESO","AddOns");
  // Normalize drops a trailing separator and a trailing LocalizatorRUS folder, so a path picked
  // inside the addon still yields the AddOns root.
  try{Assert.Equal(root,InstallLocation.Normalize(Path.Combine(root,"LocalizatorRUS")+Path.DirectorySeparatorChar));Assert.Equal(root,InstallLocation.Normalize(root+Path.DirectorySeparatorChar));
   // A file that does not exist loads as DefaultRoot.
   Assert.Equal(InstallLocation.DefaultRoot,InstallLocation.Load(file));
   // The lower-case "localizatorrus" is still stripped, so the folder-name match ignores case.
   InstallLocation.Save(file,Path.Combine(root,"localizatorrus"));Assert.Equal(root,InstallLocation.Load(file));}
  finally{Directory.Delete(Path.GetDirectoryName(file)!,true);}}

 [Fact]public void LauncherOptionsGiveModArgumentsAndRoundTrip(){var file=TempFile("options.json");
  // "--gamebar" comes before "--tray", joined by one space, and with neither switch set the result
  // is an empty string.
  Assert.Equal("",new LauncherOptions().Arguments);Assert.Equal("--gamebar",new LauncherOptions(true).Arguments);Assert.Equal("--tray",new LauncherOptions(Tray:true).Arguments);Assert.Equal("--gamebar --tray",new LauncherOptions(true,true).Arguments);
  try{new LauncherOptions(false,true).Save(file);Assert.Equal(new LauncherOptions(false,true),LauncherOptions.Load(file));
   // Unreadable JSON falls back to default options instead of throwing.
   File.WriteAllText(file,"{broken");Assert.Equal(new LauncherOptions(),LauncherOptions.Load(file));}
  finally{Directory.Delete(Path.GetDirectoryName(file)!,true);}}

 [Fact]public void AudioProgressIsCompleteOnlyAtFullPercentAndCompletedStatus(){
  // Complete needs percent 100 and a status that is "completed" or absent; 100 with "downloading"
  // or 99 with "completed" is not complete.
  Assert.True(AudioProgressSnapshot.Parse("{\"percent\":100,\"status\":\"completed\"}").Complete);Assert.True(AudioProgressSnapshot.Parse("{\"percent\":100}").Complete);
  Assert.False(AudioProgressSnapshot.Parse("{\"percent\":100,\"status\":\"downloading\"}").Complete);Assert.False(AudioProgressSnapshot.Parse("{\"percent\":99,\"status\":\"completed\"}").Complete);
  // Percent is clamped to 0..100, so 250 gives 100 and -5 gives 0.
  Assert.Equal(100,AudioProgressSnapshot.Parse("{\"percent\":250}").Percent);Assert.Equal(0,AudioProgressSnapshot.Parse("{\"percent\":-5}").Percent);
  // Without a "label" field, Label defaults to "Загрузка реплик".
  var snapshot=AudioProgressSnapshot.Parse("{\"percent\":40,\"current\":4,\"total\":10}");Assert.Equal("Загрузка реплик",snapshot.Label);Assert.Equal((4,10),(snapshot.Current,snapshot.Total));}
 }
