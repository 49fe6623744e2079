/*
 * Writes or deletes one named string value in the given registry key, holding the quoted full path
 * of an executable.
 */
using System;
using Microsoft.Win32;
namespace LRUS;
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
static class StartupRegistration
{
    internal const string ValueName="LocalizatorRUS Updater";
    /// <summary>
    /// On first run, or when a string value already exists, rewrites it with the current path and
    /// returns true; otherwise leaves the key untouched.
    /// </summary>
    internal static bool Initialize(RegistryKey key,string executable,bool firstRun){if(firstRun||key.GetValue(ValueName)is string){Set(key,executable,true);return true;}return false;}
    internal static void Set(RegistryKey key,string executable,bool enabled){if(!enabled){key.DeleteValue(ValueName,false);return;}
        // Rejects missing files, non-.exe paths and dotnet.exe.
        var full=System.IO.Path.GetFullPath(executable);if(!System.IO.File.Exists(full)||!full.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||System.IO.Path.GetFileName(full).Equals("dotnet.exe",StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException("Для автозагрузки запустите собранный EXE лаунчера.");
        key.SetValue(ValueName,"\""+full+"\"",RegistryValueKind.String);}
}
