/*
 * Describes a published Windows release read from JSON and checks it before use. Parse caps the
 * input at 32 KB, deserializes with case-insensitive property names, and throws
 * InvalidDataException for any release whose numbers, version text, download URL or notes fall
 * outside the allowed shapes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrovia.Windows;

internal sealed record WindowsAppRelease(string Version, int Build,
 [property: JsonPropertyName("minimum_supported_build")] int MinimumSupportedBuild,
 [property: JsonPropertyName("download_url")] string DownloadUrl, string[] Notes) {
    /// <summary>
    /// Only an absolute https URL on the default port passes, with no credentials, query or
    /// fragment, on one of the two listed hosts. The path must be a root file such as
    /// /Evrovia-1.2.3-build4-Windows-x64-Setup.exe.
    /// </summary>
    internal static bool TrustedDownload(string value) {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
            uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
            uri.Host is "evrovia.com" or "www.evrovia.com" &&
            System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,
                @"^/Evrovia-\d+\.\d+\.\d+(?:-build\d+)?-Windows-x64(?:-Setup)?\.(?:zip|exe)$");
    }
    internal static WindowsAppRelease Parse(byte[] bytes) {
        // The size check runs before deserializing, so oversized payloads are never parsed.
        if (bytes.Length > 32 * 1024) throw new InvalidDataException("Update information is too large.");
        var release = JsonSerializer.Deserialize<WindowsAppRelease>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Build must be positive and MinimumSupportedBuild must fall between 1 and Build. Version
        // must be three numeric parts such as 1.2.3 with no suffix. Notes may hold at most 12
        // non-null entries of up to 600 characters each.
        if (release == null || release.Build <= 0 || release.MinimumSupportedBuild <= 0 ||
            release.MinimumSupportedBuild > release.Build ||
            !System.Text.RegularExpressions.Regex.IsMatch(release.Version ?? "", @"^\d+\.\d+\.\d+$") ||
            !TrustedDownload(release.DownloadUrl) || release.Notes == null || release.Notes.Length > 12 ||
            release.Notes.Any(note => note == null || note.Length > 600)) {
            throw new InvalidDataException("Invalid Windows update information.");
        }
        return release;
    }
}
