/*
 * Tests UpdateService against manifests and packages served over loopback. CheckAsync serves a
 * manifest, points the manifest environment variable at it, runs the check and stops the feed
 * afterwards.
 */
namespace M_Transparent.Tests;

public class UpdateServiceTests
{
    private static async Task<UpdateInfo?> CheckAsync(string manifest)
    {
        var feed = Loopback.Serve(manifest);
        try
        {
            // The served prefix plus latest.json; the listener answers any path with the same
            // body.
            Environment.SetEnvironmentVariable("M_TRANSPARENT_UPDATE_MANIFEST", feed.Prefixes.Single() + "latest.json");
            return await new UpdateService().CheckAsync();
        }
        finally
        {
            feed.Stop();
        }
    }

    [Fact]
    public async Task OnlyANewerVersionIsOffered()
    {
        const string Manifest = "{\"version\":\"VERSION\",\"url\":\"https://localhost/u.zip\",\"sha256\":\"AB\"}";

        // A version with a v prefix and a -beta suffix is still offered, while 1.0.2 yields null,
        // meaning no update.
        Assert.Equal("v1.0.3-beta", (await CheckAsync(Manifest.Replace("VERSION", "v1.0.3-beta")))?.Version);
        Assert.Null(await CheckAsync(Manifest.Replace("VERSION", "1.0.2")));
    }

    [Theory]
    [InlineData("{\"version\":\"9.0.0\",\"url\":\"http://localhost/u.zip\",\"sha256\":\"AB\"}", "HTTPS")]
    [InlineData("{\"version\":\"9.0.0\",\"url\":\"https://localhost/u.zip\"}", "unvollständig")]
    public async Task BadManifestIsRefused(string manifest, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync(manifest));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task DownloadWithWrongHashIsRefusedAndDeleted()
    {
        var package = Loopback.Serve("not the package");
        var info = new UpdateInfo
        {
            Version = "9.9.9-test",
            Url = package.Prefixes.Single() + "update.zip",
            Sha256 = new string('0', 64)
        };
        try
        {
            // The served body does not hash to the given checksum, so the download throws before
            // any installer starts.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().DownloadAndLaunchInstallerAsync(info));

            Assert.Contains("Prüfsumme", error.Message);
            // The downloaded file must be gone from the temp folder named after the version.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "M_Transparent", "9.9.9-test", "update.zip")));
        }
        finally
        {
            package.Stop();
        }
    }
}
