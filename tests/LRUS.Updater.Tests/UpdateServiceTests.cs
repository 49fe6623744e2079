/*
 * Tests UpdateService against a one-shot local HTTP server that serves an in-memory zip, along
 * with version reading and comparison. A good package must replace addon files, keep the user's
 * community_sync.json and delete files named in the manifest's remove list. Each bad package must
 * throw InvalidDataException and leave every file of the addon unchanged.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using TesoVoiceLauncher;
using Xunit;
namespace LRUS.Tests;
public class UpdateServiceTests{
 static byte[] Zip(params (string Name,string Text)[] entries){using var buffer=new MemoryStream();using(var zip=new ZipArchive(buffer,ZipArchiveMode.Create,true))foreach(var(name,text)in entries){using var writer=new StreamWriter(zip.CreateEntry(name).Open());writer.Write(text);}return buffer.ToArray();}
 static async Task Install(string addon,byte[] package,string? sha256=null,params string[] remove){
  // Binding port 0 makes the OS choose a free port, which is released at once for HttpListener to
  // take.
  var port=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);port.Start();var url=$"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";port.Stop();
  using var listener=new HttpListener();listener.Prefixes.Add(url);listener.Start();
  // The server answers exactly one request, so each Install call expects a single download.
  var serve=Task.Run(async()=>{var context=await listener.GetContextAsync();context.Response.ContentLength64=package.Length;await context.Response.OutputStream.WriteAsync(package,0,package.Length);context.Response.Close();});
  // Unless overridden, the hash is upper-case hex without dashes, built from the same bytes that
  // are served.
  var manifest=new UpdateManifest("1.2.0",url+"package.zip",sha256??BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-",""),package.Length,null,null,remove);
  try{await new UpdateService().InstallAsync(manifest,addon,null,CancellationToken.None);}finally{await serve;}}
 static string NewAddon(){var addon=Path.Combine(Path.GetTempPath(),"lrus-addon-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(addon);
  // A 1.1.0 addon with a user-owned community_sync.json and a stale old.lua, to test the keep and
  // remove rules.
  File.WriteAllText(Path.Combine(addon,"LocalizatorRUS.txt"),"## Title: LocalizatorRUS\n## Version: 1.1.0\n");File.WriteAllText(Path.Combine(addon,"community_sync.json"),"user");File.WriteAllText(Path.Combine(addon,"old.lua"),"old");return addon;}
 /// <summary>
 /// Everything sits under LocalizatorRUS/, which the install strips; the package's own
 /// community_sync.json checks that the user's copy wins.
 /// </summary>
 static readonly byte[] Package=Zip(("LocalizatorRUS/LocalizatorRUS.txt","## Version: 1.2.0"),("LocalizatorRUS/TesoLocalizatorRUS.exe","exe"),("LocalizatorRUS/community_sync.json","server"),("LocalizatorRUS/lang/ru.lua","new"));

 [Fact]public async Task InstallsPackageKeepsUserSettingsAndRemovesNamedFiles(){var addon=NewAddon();
  try{Assert.Equal("1.1.0",UpdateService.GetInstalledVersion(addon));
   await Install(addon,Package,null,"old.lua");
   Assert.Equal("1.2.0",UpdateService.GetInstalledVersion(addon));Assert.Equal("new",File.ReadAllText(Path.Combine(addon,"lang","ru.lua")));Assert.True(File.Exists(Path.Combine(addon,"TesoLocalizatorRUS.exe")));
   Assert.Equal("user",File.ReadAllText(Path.Combine(addon,"community_sync.json")));Assert.False(File.Exists(Path.Combine(addon,"old.lua")));}
  finally{Directory.Delete(addon,true);}}

 [Fact]public async Task RefusesBadPackagesAndLeavesAddonAsItWas(){var addon=NewAddon();
  try{string Snapshot()=>string.Join("|",Directory.GetFiles(addon,"*",SearchOption.AllDirectories).OrderBy(x=>x).Select(x=>x+"="+File.ReadAllText(x)));var before=Snapshot();
   // A hash that does not match the downloaded bytes is rejected.
   await Assert.ThrowsAsync<InvalidDataException>(()=>Install(addon,Package,new string('0',64),"old.lua"));
   // A package without TesoLocalizatorRUS.exe is rejected.
   await Assert.ThrowsAsync<InvalidDataException>(()=>Install(addon,Zip(("LocalizatorRUS/LocalizatorRUS.txt","## Version: 1.2.0"))));
   // A remove entry that climbs out of the addon folder is rejected.
   await Assert.ThrowsAsync<InvalidDataException>(()=>Install(addon,Package,null,"../outside.lua"));
   // Top-level entries without the LocalizatorRUS/ prefix, one of them escaping with ../, are
   // rejected.
   await Assert.ThrowsAsync<InvalidDataException>(()=>Install(addon,Zip(("LocalizatorRUS.txt","x"),("TesoLocalizatorRUS.exe","x"),("../escaped.txt","x"))));
   // Every path and its content are compared, so any partial write made before a rejection would
   // show here.
   Assert.Equal(before,Snapshot());}
  finally{Directory.Delete(addon,true);}}

 /// <summary>
 /// Versions compare numerically part by part, so 1.10.0 is newer than 1.9.0, and equal versions
 /// are not newer. The unparsable "не установлена" counts as older than 0.1.
 /// </summary>
 [Fact]public void ComparesVersions(){Assert.True(UpdateService.IsNewer("не установлена","0.1"));Assert.True(UpdateService.IsNewer("1.9.0","1.10.0"));Assert.False(UpdateService.IsNewer("1.10.0","1.10.0"));Assert.False(UpdateService.IsNewer("1.10.0","1.9.0"));}
 }
