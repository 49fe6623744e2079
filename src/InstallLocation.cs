/*
 * Stores the chosen AddOns root in a text file, falling back to the game's AddOns folder under
 * Documents.
 */
namespace LRUS;
public static class InstallLocation{
 public static string DefaultRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Elder Scrolls Online","live","AddOns");
 /// <summary>
 /// A path naming the LocalizatorRUS folder itself is lifted to its parent, so
 /// "…\AddOns\LocalizatorRUS\" becomes "…\AddOns".
 /// </summary>
 public static string Normalize(string path){var value=Path.GetFullPath(path.Trim());if(Path.GetFileName(Path.TrimEndingDirectorySeparator(value)).Equals("LocalizatorRUS",StringComparison.OrdinalIgnoreCase))return Directory.GetParent(Path.TrimEndingDirectorySeparator(value))!.FullName;return Path.TrimEndingDirectorySeparator(value);}
 public static string Load(string file)=>File.Exists(file)?Normalize(File.ReadAllText(file)):DefaultRoot;
 /// <summary>
 /// The text goes to a .tmp file first, which then replaces the target in one move.
 /// </summary>
 public static void Save(string file,string root){Directory.CreateDirectory(Path.GetDirectoryName(file)!);File.WriteAllText(file+".tmp",Normalize(root));File.Move(file+".tmp",file,true);}
 }
