using System;
using System.Configuration;
using System.Linq;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// Service endpoints, taken from the "appSettings" section of
/// LormeMex.exe.config. A missing or invalid URL is a configuration
/// error; only the update manifest may be left out.
/// </summary>
internal sealed class AppSettings
{
    private AppSettings(
        Uri centiBaseUri,
        Uri assetsBaseUri,
        string uploadsEnvironment,
        Uri cableUri,
        string cableOrigin,
        Uri? updateManifestUri)
    {
        UpdateManifestUri = updateManifestUri;
        CentiBaseUri = centiBaseUri;
        AssetsBaseUri = assetsBaseUri;
        UploadsEnvironment = uploadsEnvironment;
        CableUri = cableUri;
        CableOrigin = cableOrigin;
    }

    /// <summary>
    /// The update manifest, or null when "UpdateManifestUrl" is not set.
    /// </summary>
    public Uri? UpdateManifestUri { get; }

    public Uri CentiBaseUri { get; }

    public Uri AssetsBaseUri { get; }

    /// <summary>The uploads environment, mirrored in upload paths.</summary>
    public string UploadsEnvironment { get; }

    public Uri CableUri { get; }

    /// <summary>
    /// The request's Origin, as the server validates it: scheme + host + port,
    /// no path (use "http://localhost:3000").
    /// </summary>
    public string CableOrigin { get; }

    public static AppSettings Load() => new(
        ReadUrl("CentiBaseUrl", "http", "https"),
        ReadUrl("AssetsBaseUrl", "http", "https"),
        ConfigurationManager.AppSettings["UploadsEnvironment"] ?? string.Empty,
        ReadUrl("CableUrl", "ws", "wss"),
        ReadUrl("CableOrigin", "http", "https").GetLeftPart(UriPartial.Authority),
        string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["UpdateManifestUrl"])
            ? null
            : ReadUrl("UpdateManifestUrl", "http", "https"));

    private static Uri ReadUrl(string key, params string[] schemes)
    {
        var raw = ConfigurationManager.AppSettings[key];
        // A missing key gives null, which TryCreate rejects. Uri.Scheme is lower case, so the
        // scheme check is case-insensitive.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var url) || !schemes.Contains(url.Scheme))
        {
            throw new ConfigurationErrorsException(
                $"The setting '{key}' in LormeMex.exe.config must be an absolute " +
                $"{string.Join("/", schemes)} URL; found '{raw}'.");
        }

        return url;
    }
}
