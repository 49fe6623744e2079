/*
 * Checks that the bundled LibAddonMenu-2.0 is unpacked into an empty AddOns root on the first call
 * and not again once present.
 */
using Xunit;
namespace LRUS.Tests;
public class AddonMenuInstallerTests{
 [Fact]public void InstallsEmbeddedLibraryOnlyWhenMissing(){var root=Path.Combine(Path.GetTempPath(),"lrus-lam-"+Guid.NewGuid().ToString("N"));
  try{Assert.True(AddonMenuInstaller.InstallIfMissing(root,CancellationToken.None));
   Assert.True(File.Exists(Path.Combine(root,"LibAddonMenu-2.0","LibAddonMenu-2.0.lua")));Assert.True(File.Exists(Path.Combine(root,"LibAddonMenu-2.0","LibAddonMenu-2.0.txt")));
   // No ".lrus-lam-*" staging folder may be left behind after a successful install.
   Assert.Empty(Directory.GetDirectories(root,".lrus-lam-*"));
   Assert.False(AddonMenuInstaller.InstallIfMissing(root,CancellationToken.None));
   // IsInstalled still finds the library after its folder is renamed, so detection does not rest
   // on the folder name alone.
   Directory.Move(Path.Combine(root,"LibAddonMenu-2.0"),Path.Combine(root,"LAM"));Assert.True(AddonMenuInstaller.IsInstalled(root));}
  finally{Directory.Delete(root,true);}}
 }
