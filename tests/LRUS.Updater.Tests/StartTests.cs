/*
 * Runs the built launcher under mono with --preview and checks that it exits within 60 s and
 * writes a wider-than-tall preview.png beside the exe.
 */
using System.Diagnostics;
using Xunit;
namespace LRUS.Tests;
public class StartTests{
 [Fact]public void PreviewSavesImageOfTheWindow(){var exe=Path.Combine(AppContext.BaseDirectory,"LRUS.Updater.exe");var png=Path.Combine(Path.GetDirectoryName(exe)!,"preview.png");File.Delete(png);
  using var process=Process.Start(new ProcessStartInfo("mono",$"\"{exe}\" --preview"){UseShellExecute=false})!;
  if(!process.WaitForExit(60000)){process.Kill();Assert.Fail("Лаунчер не закрылся за 60 с.");}
  using var image=System.Drawing.Image.FromFile(png);Assert.True(image.Width>image.Height);}
 }
