/*
 * Activates, validates and deactivates a license against a remote HTTP API, and keeps a signed
 * offline fallback. Every request goes through PostAsync, which maps network failures to
 * "license_server_offline" and saves valid replies that carry a cache token to a JSON file in the
 * roaming application data folder. That file also supplies the stored key for later validate and
 * deactivate calls, so once it is deleted no key remains to send. A random GUID stored beside it
 * identifies the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;

namespace M_Transparent;

internal sealed class LicenseState
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("reason")] public string Reason { get; set; } = "not_checked";
    [JsonPropertyName("app_id")] public string AppId { get; set; } = string.Empty;
    [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = string.Empty;
    [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
    [JsonPropertyName("features")] public List<string> Features { get; set; } = new();
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("max_devices")] public int? MaxDevices { get; set; }
    [JsonPropertyName("activated_devices")] public int? ActivatedDevices { get; set; }
    [JsonPropertyName("cache_token")] public string CacheToken { get; set; } = string.Empty;
    [JsonPropertyName("cache_valid_until")] public string? CacheValidUntil { get; set; }
    /// <summary>
    /// Full access needs Valid plus the plan "plus" or "pro" or the full feature flag, all compared
    /// case-insensitively. For example, a valid "free" plan without that feature is not full.
    /// </summary>
    [JsonIgnore] public bool IsFullVersion =>
        Valid && (Plan.Equals("plus", StringComparison.OrdinalIgnoreCase) || Plan.Equals("pro", StringComparison.OrdinalIgnoreCase) || Features.Contains("m_transparent_full", StringComparer.OrdinalIgnoreCase));
}

internal sealed class LicenseService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// One client is shared by all requests. Its 8-second timeout surfaces as a
    /// TaskCanceledException, which PostAsync treats as the server being offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALTETOR", "M_Transparent");
    private static readonly string CachePath = Path.Combine(DataDirectory, "license_cache.json");
    private static readonly string DevicePath = Path.Combine(DataDirectory, "device_id.txt");

    public LicenseState ReadCachedLicense()
    {
        try
        {
            if (!File.Exists(CachePath)) return new LicenseState { Reason = "no_cache" };
            var state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(CachePath), JsonOptions);
            // Only the token is trusted: the plain JSON fields beside it are discarded and rebuilt
            // from the signed payload.
            if (state is null || string.IsNullOrWhiteSpace(state.CacheToken)) return new LicenseState { Reason = "cache_without_token" };
            return VerifyCacheToken(state.CacheToken);
        }
        catch
        {
            return new LicenseState { Reason = "cache_read_failed" };
        }
    }

    /// <summary>
    /// Sends the trimmed key with app, device and OS details. A valid reply with a cache token is
    /// saved, which is also how the key becomes available to ValidateAsync and DeactivateAsync.
    /// </summary>
    public async Task<LicenseState> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default) =>
        await PostAsync("/license/activate", new
        {
            license_key = licenseKey.Trim(),
            app_id = AppMetadata.AppName,
            device_id = GetDeviceId(),
            app_version = AppMetadata.Version,
            device_name = $"Windows {Environment.OSVersion.Version}",
        }, "activation_failed", cancellationToken);

    public async Task<LicenseState> ValidateAsync(CancellationToken cancellationToken = default)
    {
        var key = ReadStoredKey();
        if (string.IsNullOrWhiteSpace(key)) return new LicenseState { Reason = "no_license_key" };
        var state = await PostAsync("/license/validate", new
        {
            license_key = key,
            app_id = AppMetadata.AppName,
            device_id = GetDeviceId(),
            app_version = AppMetadata.Version,
        }, "validation_failed", cancellationToken);
        // Only a network failure or timeout falls back to the signed cache. Any other invalid
        // result, including a rejection or an unparseable reply, deletes the cache.
        if (state.Reason == "license_server_offline") return ReadCachedLicense();
        if (!state.Valid) ClearCache();
        return state;
    }

    public async Task<LicenseState> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var key = ReadStoredKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            ClearCache();
            return new LicenseState { Reason = "no_license_key" };
        }
        // saveValidResponse is false so that a successful reply does not rewrite the cache that is
        // about to be deleted.
        var response = await PostAsync("/license/deactivate", new
        {
            license_key = key,
            app_id = AppMetadata.AppName,
            device_id = GetDeviceId(),
        }, "deactivation_failed", cancellationToken, saveValidResponse: false);
        if (response.Valid) ClearCache();
        return response;
    }

    private async Task<LicenseState> PostAsync(string path, object payload, string failureReason, CancellationToken cancellationToken, bool saveValidResponse = true)
    {
        try
        {
            // Non-success status codes do not throw here. The body is still parsed, so the
            // server's own Valid flag and reason decide the result.
            using var response = await Http.PostAsJsonAsync(AppMetadata.EffectiveLicenseApi + path, payload, JsonOptions, cancellationToken);
            var state = await response.Content.ReadFromJsonAsync<LicenseState>(JsonOptions, cancellationToken) ?? new LicenseState { Reason = failureReason };
            if (state.Valid && saveValidResponse && !string.IsNullOrWhiteSpace(state.CacheToken)) SaveCache(state);
            return state;
        }
        catch (HttpRequestException)
        {
            return new LicenseState { Reason = "license_server_offline" };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseState { Reason = "license_server_offline" };
        }
        catch
        {
            return new LicenseState { Reason = failureReason };
        }
    }

    private static LicenseState VerifyCacheToken(string token)
    {
        try
        {
            // The token is "payload.signature", with each part base64url-encoded. Splitting into
            // at most two parts leaves any further dots in the signature part, where decoding then
            // fails.
            var parts = token.Split('.', 2);
            if (parts.Length != 2) return new LicenseState { Reason = "cache_verify_failed" };
            var payloadBytes = Base64UrlDecode(parts[0]);
            var signature = Base64UrlDecode(parts[1]);
            var publicKey = Base64UrlDecode(AppMetadata.LicensePublicKey);
            var algorithm = SignatureAlgorithm.Ed25519;
            var key = PublicKey.Import(algorithm, publicKey, KeyBlobFormat.RawPublicKey);
            // The signature covers the raw payload bytes, so the JSON is parsed only after those
            // bytes are proven unchanged.
            if (!algorithm.Verify(key, payloadBytes, signature)) return new LicenseState { Reason = "cache_verify_failed" };

            using var document = JsonDocument.Parse(payloadBytes);
            var root = document.RootElement;
            if (root.GetProperty("token_type").GetString() != "license_cache") return new LicenseState { Reason = "wrong_cache_token_type" };
            if (!string.Equals(root.TryGetProperty("app_id", out var appId) ? appId.GetString() : null, AppMetadata.AppName, StringComparison.Ordinal))
                return new LicenseState { Reason = "wrong_app" };
            // A missing or unparseable cache_valid_until counts as expired, as does a time already
            // past.
            if (!DateTimeOffset.TryParse(root.TryGetProperty("cache_valid_until", out var cacheUntil) ? cacheUntil.GetString() : null, out var validUntil) || validUntil < DateTimeOffset.UtcNow)
                return new LicenseState { Reason = "cache_expired" };

            var state = JsonSerializer.Deserialize<LicenseState>(payloadBytes, JsonOptions) ?? new LicenseState();
            // Separately, a parseable license expiry in the past rejects the token. An absent or
            // unparseable expires_at means no expiry.
            if (DateTimeOffset.TryParse(state.ExpiresAt, out var licenseExpiresAt) && licenseExpiresAt < DateTimeOffset.UtcNow)
                return new LicenseState { Reason = "license_expired" };
            // Valid is set from the checks above, not taken from the payload field.
            state.Valid = true;
            state.CacheToken = token;
            return state;
        }
        catch
        {
            return new LicenseState { Reason = "cache_verify_failed" };
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var b64 = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 43-character string gets one "=", 42 gets two,
        // and 44 gets none.
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        return Convert.FromBase64String(b64);
    }

    private static string GetDeviceId()
    {
        Directory.CreateDirectory(DataDirectory);
        // The stored id is reused only if it parses as a GUID. Otherwise a new one overwrites the
        // file, which changes the device identity the server sees.
        if (File.Exists(DevicePath))
        {
            var value = File.ReadAllText(DevicePath).Trim();
            if (Guid.TryParse(value, out _)) return value;
        }
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(DevicePath, id, Encoding.UTF8);
        return id;
    }

    private static string ReadStoredKey()
    {
        // Reads the key straight from the cache file without verifying the token. A missing file
        // or bad JSON yields an empty key.
        try { return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(CachePath), JsonOptions)?.LicenseKey ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static void SaveCache(LicenseState state)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(CachePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private static void ClearCache()
    {
        try { File.Delete(CachePath); } catch { }
    }
}
