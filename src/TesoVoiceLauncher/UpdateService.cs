/*
 * Fetches a JSON update manifest, decides whether it is newer than the installed addon, and then
 * downloads, verifies and installs the package. InstallAsync runs each install in its own temp
 * folder. DownloadAsync streams the zip, its SHA-256 is compared, ExtractSafely unpacks it, and
 * InstallTransactionally copies the files over the live addon while keeping backups, so a failure
 * restores what was already changed. Progress runs from 2 to 70 during the download, then reports
 * 73, 78, 84 and 100.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesoVoiceLauncher;

public sealed record UpdateManifest(string Version, string PackageUrl, string Sha256, long Size,
    string? Notes, DateTimeOffset? PublishedAt, string[]? Remove);

public sealed record UpdateProgress(string Message, int Percent, long BytesReceived = 0,
    long TotalBytes = 0);

public sealed class UpdateService
{
    public const string ManifestUrl = "https://addon-updates.example/updates/localizatorrus/current.json";
    /// <summary>
    /// One static client serves both the manifest and the package requests, with its User-Agent set
    /// once.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LocalizatorRUS-Launcher/1.1");
        return client;
    }

    public async Task<UpdateManifest> GetManifestAsync(
        CancellationToken token)
    {
        using var response = await Http.GetAsync(ManifestUrl,
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);

        // Property names match regardless of case, and a literal null body throws.
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            token) ?? throw new InvalidDataException(
                "Сервер вернул пустой манифест обновления.");

        if (!Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("Сервер вернул некорректную версию аддона.");
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUrl) ||
                packageUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Сервер вернул некорректную ссылку на пакет.");
        // The hash must be exactly 64 hex characters in either case; InstallAsync compares it with
        // the computed digest case-insensitively.
        if (string.IsNullOrEmpty(manifest.Sha256) || manifest.Sha256.Length != 64 ||
                !manifest.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Сервер вернул некорректную SHA-256 сумму.");
        return manifest;
    }

    /// <summary>
    /// Prefers the .localizator-version file that InstallAsync writes, then falls back to the
    /// version line in LocalizatorRUS.txt.
    /// </summary>
    public static string GetInstalledVersion(string addonDirectory)
    {
        var versionFile = Path.Combine(addonDirectory, ".localizator-version");
        if (File.Exists(versionFile)) return File.ReadAllText(versionFile).Trim();
        var mainFile = Path.Combine(addonDirectory, "LocalizatorRUS.txt");
        // The placeholder strings returned here never parse as a Version, so IsNewer treats them
        // as outdated.
        if (!File.Exists(mainFile)) return "не установлена";
        var line = File.ReadLines(mainFile)
            .FirstOrDefault(x => x.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase));
        // Splits only at the first colon, so "## Version: 2.4" gives "2.4".
        return line?.Split(':', 2)[1].Trim() ?? "неизвестно";
    }

    /// <summary>
    /// An installed value that does not parse always counts as older; otherwise the components
    /// compare numerically, so 1.10.0 is newer than 1.2.0, and an available value that does not
    /// parse is never newer.
    /// </summary>
    public static bool IsNewer(string installed, string available) =>
        !Version.TryParse(installed, out var current) ||
        Version.TryParse(available, out var next) && next > current;

    public async Task InstallAsync(UpdateManifest manifest, string addonDirectory,
        IProgress<UpdateProgress>? progress, CancellationToken token,
        Func<Task>? beforeInstall = null)
    {
        // A fresh GUID folder for each call keeps runs apart, and the finally block deletes it
        // afterwards.
        var tempRoot = Path.Combine(Path.GetTempPath(), "TesoVoiceLauncher",
            Guid.NewGuid().ToString("N"));
        var zipPath = Path.Combine(tempRoot, "package.zip");
        var extractPath = Path.Combine(tempRoot, "extract");
        var backupPath = Path.Combine(tempRoot, "backup");
        Directory.CreateDirectory(extractPath);
        Directory.CreateDirectory(backupPath);
        try
        {
            await DownloadAsync(manifest, zipPath, progress, token);
            progress?.Report(new UpdateProgress("Проверка целостности архива…", 73));
            using (var stream = File.OpenRead(zipPath))
            {
                // Hashes the finished file on disk, so a corrupted or altered download is rejected
                // before anything is extracted.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
                if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма не совпала. Установка отменена.");
            }

            progress?.Report(new UpdateProgress("Безопасная распаковка…", 78));
            await Task.Run(() => ExtractSafely(zipPath, extractPath), token);

            // Accepts a package with a top-level LocalizatorRUS folder or with its files at the
            // archive root.
            var source = Directory.Exists(Path.Combine(extractPath, "LocalizatorRUS"))
                ? Path.Combine(extractPath, "LocalizatorRUS") : extractPath;
            if (!File.Exists(Path.Combine(source, "LocalizatorRUS.txt")) ||
                    !File.Exists(Path.Combine(source, "TesoLocalizatorRUS.exe")))
                throw new InvalidDataException("В пакете отсутствуют обязательные файлы аддона.");

            progress?.Report(new UpdateProgress("Установка аддона…", 84));
            // The callback runs only after the package has passed verification, and before any
            // live file is touched.
            if (beforeInstall is not null) await beforeInstall();
            // Writing the version file into the source tree means it is copied like any other
            // package file, which lets GetInstalledVersion find it later.
            File.WriteAllText(Path.Combine(source, ".localizator-version"),
                manifest.Version + Environment.NewLine);
            await Task.Run(() => InstallTransactionally(source, addonDirectory, backupPath,
                manifest.Remove ?? [], token), token);
            progress?.Report(new UpdateProgress("Обновление завершено.", 100));
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the install's own exception.
            try { Directory.Delete(tempRoot, true); } catch { }
        }
    }

    private static async Task DownloadAsync(UpdateManifest manifest, string destination,
        IProgress<UpdateProgress>? progress, CancellationToken token)
    {
        progress?.Report(new UpdateProgress("Скачивание обновления…", 2));
        using var response = await Http.GetAsync(manifest.PackageUrl,
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Uses Content-Length when the server sends it, otherwise the manifest size.
        var total = response.Content.Headers.ContentLength ?? manifest.Size;

        using var source = await response.Content.ReadAsStreamAsync(token);
        using var target = new FileStream(destination, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 1024 * 1024, true);
        var buffer = new byte[1024 * 1024];
        long received = 0;
        int reportedPercent = -1;
        while (true)
        {
            var read = await source.ReadAsync(buffer, token);
            if (read <= 0) break;
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            received += read;
            // Maps the byte count onto 2–70: with a total of 10 MB and 5 MB received, 5*68/10 =
            // 34, so 36 is reported; Math.Min caps overshoot, and an unknown total shows a fixed
            // 25.
            var percent = total > 0
                ? 2 + (int)Math.Min(68, received * 68 / total) : 25;
            // Reports only when the whole percent changes, so the progress handler is not called
            // for every 1 MB chunk.
            if (percent != reportedPercent)
            {
                reportedPercent = percent;
                progress?.Report(new UpdateProgress("Скачивание обновления…", percent,
                    received, total));
            }
        }
        // The size is checked only when the manifest gives a positive value.
        if (manifest.Size > 0 && received != manifest.Size)
            throw new InvalidDataException("Размер загруженного файла не совпадает с манифестом.");
    }

    private static void ExtractSafely(string zipPath, string destination)
    {
        // Appending the separator stops a sibling folder such as extract2 from passing the prefix
        // test.
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Архив содержит небезопасный путь.");
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is enabled, so a later duplicate entry replaces an earlier one.
            entry.ExtractToFile(target, true);
        }
    }

    private static void InstallTransactionally(string sourceRoot, string addonDirectory,
        string backupRoot, IEnumerable<string> remove, CancellationToken token)
    {
        Directory.CreateDirectory(addonDirectory);
        // Each changed live file is recorded with its backup path, or with null when it did not
        // exist before, so rollback knows whether to delete it or restore it.
        var changed = new List<(string Live, string? Backup)>();
        try
        {
            foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(sourceRoot, source);
                var live = SafeTarget(addonDirectory, relative);

                // Никогда не затираем настройки пользователя при обычном обновлении.
                if (relative.Equals("community_sync.json", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(live)) continue;

                // An existing file is copied into the backup tree before it is replaced.
                var keep = File.Exists(live) ? SafeTarget(backupRoot, relative) : null;
                if (keep is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
                    File.Copy(live, keep, true);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                // Copying to a .launcher-new file beside the target and then moving it over the
                // live file swaps the file in one rename instead of leaving it half written.
                var staging = live + ".launcher-new";
                File.Copy(source, staging, true);
                File.Move(staging, live, true);
                changed.Add((live, keep));
            }

            // Удалять только явно разрешённые устаревшие файлы.
            foreach (var name in remove)
            {
                var live = SafeTarget(addonDirectory, name);
                if (!File.Exists(live)) continue;
                // Removed files are moved under removed/ in the backup tree, so they cannot
                // collide with backups of overwritten files.
                var keep = SafeTarget(backupRoot, Path.Combine("removed", name));
                Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
                File.Move(live, keep, true);
                changed.Add((live, keep));
            }
        }
        catch
        {
            // Rollback walks the list backwards, deleting files that were new and copying backups
            // over the rest; errors in single steps are ignored so the remaining steps still run,
            // and the original exception is rethrown.
            foreach (var item in changed.AsEnumerable().Reverse())
            {
                try
                {
                    if (item.Backup is null) File.Delete(item.Live);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(item.Live)!);
                        File.Copy(item.Backup, item.Live, true);
                    }
                }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Throws when a relative path such as ../x, or an absolute name from the Remove list, resolves
    /// outside root.
    /// </summary>
    private static string SafeTarget(string root, string relative)
    {
        var prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, relative));
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимый путь файла обновления.");
        return target;
    }
}
