/*
 * Makes sure the LibAddonMenu-2.0 library is present under an addons root, unpacking it from a zip
 * embedded in the assembly when it is missing. IsInstalled is checked before extraction, again
 * right before the move, and once more if the move throws, so a copy that appears in the meantime
 * is left alone. The archive is unpacked into a uniquely named hidden folder inside root, and that
 * folder is deleted whether the install succeeds or fails.
 */
using System.IO.Compression;

namespace LRUS;

public static class AddonMenuInstaller
{
    private const string Name = "LibAddonMenu-2.0";

    /// <summary>
    /// Returns true when root has a folder with the exact library name, or when any direct
    /// subfolder holds its .txt or .addon manifest; a missing root gives false rather than an
    /// enumeration exception.
    /// </summary>
    public static bool IsInstalled(string root)
    {
        if (Directory.Exists(Path.Combine(root, Name))) return true;
        // Библиотека может годами лежать в собственной папке пользователя рядом с нашим аддоном.
        return Directory.Exists(root) && Directory.EnumerateDirectories(root)
            .Any(dir => File.Exists(Path.Combine(dir, $"{Name}.txt")) ||
                File.Exists(Path.Combine(dir, $"{Name}.addon")));
    }

    public static bool InstallIfMissing(string root, CancellationToken token)
    {
        // A false result means nothing was installed by this call.
        if (IsInstalled(root)) return false;
        Directory.CreateDirectory(root);
        var temp = Path.Combine(root, ".lrus-lam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            using var resource = typeof(AddonMenuInstaller).Assembly.GetManifestResourceStream(
                "LRUS.LibAddonMenu.zip") ?? throw new IOException("В лаунчере отсутствует LibAddonMenu.");
            using var archive = new ZipArchive(resource);
            foreach (var entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                // Any entry whose resolved path leaves the temp folder, such as one containing ..,
                // aborts the whole install.
                var target = Path.GetFullPath(Path.Combine(temp, entry.FullName));
                if (!target.StartsWith(temp + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Недопустимый путь библиотеки.");
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target);
                }
            }
            var source = Path.Combine(temp, Name);
            if (!File.Exists(Path.Combine(source, $"{Name}.lua")) ||
                (!File.Exists(Path.Combine(source, $"{Name}.addon")) &&
                 !File.Exists(Path.Combine(source, $"{Name}.txt"))))
                throw new InvalidDataException("Архив LibAddonMenu неполный.");
            token.ThrowIfCancellationRequested();
            // Не затираем папку, если пользователь успел установить
            // библиотеку параллельно с текущим обновлением лаунчера.
            if (IsInstalled(root)) return false;
            try { Directory.Move(source, Path.Combine(root, Name)); }
            catch (IOException) when (IsInstalled(root)) { return false; }
            return true;
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }
}
