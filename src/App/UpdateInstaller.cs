/*
 * Runs inside the separate updater process. It waits for the old app to exit, re-checks the
 * archive's SHA-256 against the hash given on the command line, and extracts the archive into a
 * fresh temporary staging folder. It then copies every file over the installation folder and
 * relaunches the app. Exit codes are 0 for success, 3 for a hash mismatch and 2 for any other
 * failure, in which case the exception text is written to a file in the temp folder.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace M_Transparent;

internal static class UpdateInstaller
{
    public static int Apply(
        string archivePath,
        int processId,
        string executablePath,
        string expectedHash)
    {
        try
        {
            // Waits up to 30 seconds for the calling app to exit. If that process is already gone,
            // GetProcessById throws ArgumentException, which is ignored.
            try
            {
                Process.GetProcessById(processId)
                    .WaitForExit(30000);
            }
            catch (ArgumentException)
            {
            }

            using (var archive = File.OpenRead(archivePath))
            {
                // Convert.ToHexString returns uppercase hex, so the comparison ignores case to
                // accept a lowercase hash.
                var actualHash = Convert.ToHexString(
                    SHA256.HashData(archive));
                if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    return 3;
                }
            }

            var targetDirectory = Path.GetDirectoryName(executablePath) ??
                throw new InvalidOperationException("Installationsordner fehlt.");
            // A new GUID folder per run keeps the extraction from running into leftovers of an
            // earlier run.
            var staging = Path.Combine(
                Path.GetTempPath(),
                "M_Transparent",
                "staging-" + Guid.NewGuid());
            Directory.CreateDirectory(staging);
            ZipFile.ExtractToDirectory(archivePath, staging);

            // The archive may hold its files at the root or inside one top-level folder.
            var sourceRoot = ResolveSourceRoot(staging);
            var executableName = Path.GetFileName(executablePath);
            var sourceExecutable = Path.Combine(sourceRoot, executableName);
            if (!File.Exists(sourceExecutable))
            {
                throw new InvalidDataException("M_Transparent.exe fehlt im Update.");
            }

            foreach (var source in Directory.EnumerateFiles(
                sourceRoot,
                "*",
                SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceRoot, source);
                var target = Path.GetFullPath(Path.Combine(targetDirectory, relative));
                var targetRoot = Path.GetFullPath(targetDirectory);
                // Each target must resolve below the install folder or be the executable itself.
                // The appended separator makes a sibling such as "App2" fail a prefix test against
                // "App". Any entry outside these aborts the copy with exit code 2.
                if (!target.StartsWith(targetRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !target.Equals(Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Unsicherer Pfad im Update.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: true);
            }

            Directory.Delete(staging, recursive: true);
            // Shell execute starts the new version as a normal, independent process.
            Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception exception)
        {
            // A failure to write the log is swallowed so that code 2 is still returned.
            try
            {
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "M_Transparent-update-error.txt"),
                    exception.ToString());
            }
            catch
            {
            }

            return 2;
        }
    }

    /// <summary>
    /// Returns the staging folder when M_Transparent.exe sits at its root, or its only subfolder
    /// when that subfolder holds the exe. Otherwise it returns the staging folder, and Apply then
    /// throws because the exe is missing.
    /// </summary>
    private static string ResolveSourceRoot(string staging)
    {
        if (File.Exists(Path.Combine(staging, "M_Transparent.exe")))
        {
            return staging;
        }

        var directories = Directory.GetDirectories(staging);
        return directories.Length == 1 &&
            File.Exists(Path.Combine(directories[0], "M_Transparent.exe"))
                ? directories[0]
                : staging;
    }
}
