/*
 * Stores two launcher flags as JSON and turns them into command-line switches. Unreadable or
 * invalid files give both flags off.
 */
using System.Text.Json;
namespace LRUS;
public sealed record LauncherOptions(bool GameBar=false,bool Tray=false){
 /// <summary>
 /// Both flags give "--gamebar --tray"; neither gives an empty string.
 /// </summary>
 public string Arguments=>string.Join(" ",new[]{GameBar?"--gamebar":"",Tray?"--tray":""}.Where(x=>x.Length>0));
 public static LauncherOptions Load(string file){try{return JsonSerializer.Deserialize<LauncherOptions>(File.ReadAllText(file))??new();}catch(Exception error) when(error is IOException||error is UnauthorizedAccessException||error is JsonException){return new();}}
 public void Save(string file){Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.WriteAllText(file+".tmp",JsonSerializer.Serialize(this));File.Move(file+".tmp",file,true);}
 }
