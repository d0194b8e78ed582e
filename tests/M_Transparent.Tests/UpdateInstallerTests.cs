/*
 * Tests UpdateInstaller.Apply on a temporary install folder holding a fake executable that
 * contains "old". Each test builds a zip with entries under a top folder, hashes it with SHA-256,
 * and checks the exit code and which files changed. Success gives 0, a wrong hash gives 3, and an
 * entry pointing outside the install folder gives 2.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace M_Transparent.Tests;

public class UpdateInstallerTests
{
    /// <summary>
    /// Passed as the id of the process to wait for; the tests rely on no running process having it.
    /// </summary>
    private const int ExitedProcessId = int.MaxValue;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "M_Transparent.Tests", Guid.NewGuid().ToString());
    private readonly string _executable;

    public UpdateInstallerTests()
    {
        _executable = Path.Combine(_root, "install", "M_Transparent.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(_executable)!);
        File.WriteAllText(_executable, "old");
    }

    // Any managed file stands in for the new exe: Mono starts it, and it ends at once.
    private string MakeArchive(string secondEntry)
    {
        var archivePath = Path.Combine(_root, "update.zip");
        using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
        // The top folder is stripped on install, so M_Transparent/data/notes.txt lands in
        // install/data/notes.txt.
        archive.CreateEntryFromFile(typeof(Assert).Assembly.Location, "M_Transparent/M_Transparent.exe");
        using var writer = new StreamWriter(archive.CreateEntry(secondEntry).Open());
        writer.Write("new");
        return archivePath;
    }

    /// <summary>
    /// Returns upper-case hex; the good-archive test passes it lower-cased.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void GoodArchiveIsCopiedIntoTheInstallFolder()
    {
        var archive = MakeArchive("M_Transparent/data/notes.txt");

        // Exit code 0, with the extra file installed and the executable replaced.
        Assert.Equal(0, UpdateInstaller.Apply(archive, ExitedProcessId, _executable, Hash(archive).ToLowerInvariant()));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "install", "data", "notes.txt")));
        Assert.NotEqual("old", File.ReadAllText(_executable));
    }

    [Fact]
    public void WrongHashChangesNothing()
    {
        var archive = MakeArchive("M_Transparent/data/notes.txt");

        // A hash that does not match gives 3 and leaves the executable untouched.
        Assert.Equal(3, UpdateInstaller.Apply(archive, ExitedProcessId, _executable, new string('0', 64)));
        Assert.Equal("old", File.ReadAllText(_executable));
    }

    [Fact]
    public void EntryOutsideTheInstallFolderIsRefused()
    {
        var archive = MakeArchive("../../outside.txt");

        // The ../../ entry is refused with 2; the executable is not replaced and nothing is
        // written outside.
        Assert.Equal(2, UpdateInstaller.Apply(archive, ExitedProcessId, _executable, Hash(archive)));
        Assert.Equal("old", File.ReadAllText(_executable));
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
    }
}
