/*
 * Holds fixed identity, endpoint and key constants. Environment variables are read on every access
 * and can override the license API base and the update manifest address.
 */
using System;

namespace M_Transparent;

internal static class AppMetadata
{
    public const string AppName = "M_Transparent";
    public const string LicenseApi = "https://licensing.example/api";
    public const string UpdateManifestUrl = "https://updates.example/app/m-transparent/latest.json";
    public const string LicensePublicKey = "sPAKlWBbF_P5ZkquyLQeKN7O068AQJrcNmCen-PVhU4";
    public static string Version => typeof(AppMetadata).Assembly.GetName().Version?.ToString(3) ?? "1.0.2";
    /// <summary>
    /// The trailing slash is trimmed so that appending paths such as "/license/activate" yields a
    /// single slash.
    /// </summary>
    public static string EffectiveLicenseApi =>
        (Environment.GetEnvironmentVariable("GER_VIN_LICENSE_API") ?? LicenseApi).TrimEnd('/');
    public static string EffectiveUpdateManifestUrl =>
        Environment.GetEnvironmentVariable("M_TRANSPARENT_UPDATE_MANIFEST") ?? UpdateManifestUrl;
}
