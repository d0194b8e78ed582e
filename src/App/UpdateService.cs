/*
 * Finds and starts updates. CheckAsync reads a JSON manifest from
 * AppMetadata.EffectiveUpdateManifestUrl, requires version, URL and hash, and accepts only an
 * absolute HTTPS download URL. It returns the manifest only when its version is newer than
 * AppMetadata.Version. DownloadAndLaunchInstallerAsync takes that manifest, downloads the zip into
 * a per-version temp folder, and checks its hash and any given size. It then starts a copy of the
 * running executable with the --apply-update arguments that Program.Main routes to
 * UpdateInstaller.Apply, which waits for this process id to exit.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace M_Transparent;

internal sealed class UpdateService
{
    /// <summary>
    /// One static client serves both requests, with a 12-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    public async Task<UpdateInfo?> CheckAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            AppMetadata.EffectiveUpdateManifestUrl);
        request.Headers.UserAgent.ParseAdd(
            "Renvelor-M_Transparent-Updater/1.0");
        using var response = await Http.SendAsync(
            request,
            cancellationToken);
        // Any status outside 2xx throws here, before the body is read.
        response.EnsureSuccessStatusCode();

        var info = await response.Content.ReadFromJsonAsync<UpdateInfo>(
            cancellationToken);
        if (info is null ||
            string.IsNullOrWhiteSpace(info.Version) ||
            string.IsNullOrWhiteSpace(info.Url) ||
            string.IsNullOrWhiteSpace(info.Sha256))
        {
            throw new InvalidDataException("Das Update-Manifest ist unvollständig.");
        }

        // A relative URL or a non-HTTPS scheme is rejected before anything is downloaded.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Die Update-Adresse muss HTTPS verwenden.");
        }

        // Null means no update. An equal version does not count as newer.
        return IsNewer(AppMetadata.Version, info.Version) ? info : null;
    }

    public async Task DownloadAndLaunchInstallerAsync(
        UpdateInfo info,
        CancellationToken cancellationToken = default)
    {
        // The folder is named after the manifest version, so downloading the same version again
        // overwrites its update.zip.
        var updateDirectory = Path.Combine(
            Path.GetTempPath(),
            "M_Transparent",
            info.Version);
        Directory.CreateDirectory(updateDirectory);

        var archivePath = Path.Combine(updateDirectory, "update.zip");
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // archive in memory.
        using (var response = await Http.GetAsync(
            info.Url,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync(
                cancellationToken);
            using var target = File.Create(archivePath);
            await source.CopyToAsync(target, cancellationToken);
        }

        string actualHash;
        // The hash is taken from the file on disk, which is the same file UpdateInstaller hashes
        // again later.
        using (var archive = File.OpenRead(archivePath))
        {
            actualHash = Convert.ToHexString(
                await SHA256.HashDataAsync(archive, cancellationToken));
        }

        if (!actualHash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(archivePath);
            throw new InvalidDataException("Die Prüfsumme des Updates stimmt nicht.");
        }

        // Size is checked only when the manifest provides one.
        if (info.Size is { } expectedSize &&
            new FileInfo(archivePath).Length != expectedSize)
        {
            throw new InvalidDataException("Die Größe des Updates stimmt nicht.");
        }

        // The updater runs from this temp copy, so the installed executable is not running and can
        // be overwritten.
        var updaterPath = Path.Combine(updateDirectory, "M_Transparent_Updater.exe");
        File.Copy(
            Application.ExecutablePath,
            updaterPath,
            overwrite: true);

        // ArgumentList passes each item as a single argument even when a path contains spaces. The
        // order must match the indexes Program.Main reads: 1 for the archive, 2 for the pid, 3 for
        // the exe and 4 for the hash.
        var startInfo = new ProcessStartInfo(updaterPath)
        {
            UseShellExecute = false,
            ArgumentList =
            {
                "--apply-update",
                archivePath,
                Environment.ProcessId.ToString(),
                Application.ExecutablePath,
                info.Sha256
            }
        };
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Der Updater konnte nicht gestartet werden.");
        }
    }

    /// <summary>
    /// Parse trims whitespace and leading v or V, then cuts at the first '-' or '+'. For example,
    /// "v1.4.0-beta" becomes 1.4.0, which is newer than a local 1.3.2. Unparseable text becomes
    /// 0.0, which is never newer than any parsed local version.
    /// </summary>
    private static bool IsNewer(string local, string remote)
    {
        static Version Parse(string value)
        {
            var trimmed = value.Trim().TrimStart('v', 'V');
            var build = trimmed.IndexOfAny(['-', '+']);
            if (build >= 0)
            {
                trimmed = trimmed[..build];
            }

            return Version.TryParse(trimmed, out var result)
                ? result
                : new Version(0, 0);
        }

        return Parse(remote) > Parse(local);
    }
}
