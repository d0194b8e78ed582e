/*
 * Tests LicenseService in three cases: no key and no cache, a local licence server started through
 * Loopback, and a licence cache written by hand. Each test deletes or writes the cache file itself
 * and points the licence API environment variable at a loopback port.
 */
using System.Text;

namespace M_Transparent.Tests;

public class LicenseTests
{
    /// <summary>
    /// Where the tests expect the licence cache, under roaming application data.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DALTETOR",
        "M_Transparent",
        "license_cache.json");

    /// <summary>
    /// Base64url without padding: '=' removed, '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task WithoutKeyOrCacheTheFreeVersionStays()
    {
        File.Delete(CachePath);
        var service = new LicenseService();

        var validated = await service.ValidateAsync();
        var cached = service.ReadCachedLicense();

        Assert.Equal("no_license_key", validated.Reason);
        Assert.Equal("no_cache", cached.Reason);
        Assert.False(validated.IsFullVersion || cached.IsFullVersion);
    }

    [Fact]
    public async Task ActivationRefusedByTheServerIsNotCached()
    {
        File.Delete(CachePath);
        var port = Loopback.FreePort();
        // Points the service at the server started on the next line.
        Environment.SetEnvironmentVariable("GER_VIN_LICENSE_API", $"http://127.0.0.1:{port}/");
        using var server = Loopback.StartLicenseServer(port);
        try
        {
            // The key has surrounding spaces; the test expects the server's refusal to come back
            // and nothing to be cached.
            var state = await new LicenseService().ActivateAsync(" KEY-1234 ");

            Assert.Equal("license_invalid", state.Reason);
            Assert.False(state.IsFullVersion);
            Assert.False(File.Exists(CachePath));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public async Task ValidationFallsBackToTheCacheOnlyWhenOffline()
    {
        // A cache payload for the full plan with a validity end far in the future.
        var payload = Encoding.UTF8.GetBytes(
            "{\"token_type\":\"license_cache\",\"app_id\":\"M_Transparent\",\"plan\":\"pro\"," +
            "\"cache_valid_until\":\"2999-01-01T00:00:00Z\"}");
        // The signature part is 64 zero bytes, the size of an Ed25519 signature; the test expects
        // its verification to fail.
        var token = Base64Url(payload) + "." + Base64Url(new byte[64]);
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        File.WriteAllText(CachePath, $"{{\"license_key\":\"KEY\",\"cache_token\":\"{token}\"}}");
        var port = Loopback.FreePort();
        // No server listens on this port yet, so the first validation runs offline and falls back
        // to the cache.
        Environment.SetEnvironmentVariable("GER_VIN_LICENSE_API", $"http://127.0.0.1:{port}");

        var offline = await new LicenseService().ValidateAsync();

        // While offline, a cache that fails verification is reported but kept on disk.
        Assert.Equal("cache_verify_failed", offline.Reason);
        Assert.True(File.Exists(CachePath));

        using var server = Loopback.StartLicenseServer(port);
        try
        {
            var refused = await new LicenseService().ValidateAsync();

            Assert.Equal("license_invalid", refused.Reason);
            // Once the server refuses the key, the cache file is removed.
            Assert.False(File.Exists(CachePath));
        }
        finally
        {
            server.Kill();
        }
    }
}
