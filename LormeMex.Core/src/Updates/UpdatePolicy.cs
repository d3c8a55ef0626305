/*
 * Decides from a manifest whether to update and checks the manifest before any download. A newer
 * version needs a usable setup address and a well-formed SHA-256, otherwise an
 * InvalidOperationException is thrown.
 */
using System;
using System.Text.RegularExpressions;

namespace LormeMex.Core.Updates
{
    /// <summary>
    /// Compares the running version against a manifest.  A manifest is a JSON object:
    /// <c>{ "version": "7.9.0", "minimum_version": "6.7.0",
    /// "url": "https://.../Setup.exe", "sha256": "...", "notes": "..." }</c>.
    /// Falling below <c>minimum_version</c> makes the update required.
    /// </summary>
    public static class UpdatePolicy
    {
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public static UpdateDecision Evaluate(Version current, UpdateManifest manifest, Uri manifestUri)
        {
            var available = Parse(manifest.Version, "version");
            // A missing version, or one not above the running version, counts as up to date, and
            // nothing else in the manifest is checked.
            if (available == null || Normalize(available) <= Normalize(current))
            {
                return UpdateDecision.UpToDate;
            }

            var setupUri = RequireSetupUri(manifest.Url, manifestUri);
            var sha256 = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
            if (!Sha256Pattern.IsMatch(sha256))
            {
                throw new InvalidOperationException("Update manifest has no valid sha256");
            }

            var minimum = Parse(manifest.MinimumVersion, "minimum_version");
            // Example: current 6.5 with minimum 6.7.0 and version 7.9.0 gives Required; current
            // 7.0, or no minimum at all, gives Available.
            var kind = minimum != null && Normalize(current) < Normalize(minimum)
                ? UpdateKind.Required
                : UpdateKind.Available;
            return new UpdateDecision(kind, available, setupUri, sha256, manifest.Notes);
        }

        private static Uri RequireSetupUri(string url, Uri manifestUri)
        {
            // `url` is resolved against the address the manifest was downloaded from, so a
            // relative path follows whichever origin served the manifest.
            if (!Uri.TryCreate(manifestUri, url ?? string.Empty, out Uri setup) || string.IsNullOrWhiteSpace(url))
            {
                // Also reached for a blank url, which would otherwise resolve to the manifest
                // address itself.
                throw new InvalidOperationException("Update manifest has no valid url");
            }

            // HTTPS is always accepted; plain HTTP only when the manifest itself was fetched over
            // HTTP.
            var secure = setup.Scheme == Uri.UriSchemeHttps
                         || (setup.Scheme == Uri.UriSchemeHttp && manifestUri.Scheme == Uri.UriSchemeHttp);
            if (!secure)
            {
                throw new InvalidOperationException("Update setup must be downloaded over HTTPS: " + setup);
            }
            return setup;
        }

        private static Version Parse(string text, string field)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Version.TryParse needs two to four numeric parts, so "7" or "7.9-beta" throws
            // instead of being ignored.
            if (!Version.TryParse(text.Trim(), out Version version))
            {
                throw new InvalidOperationException(
                    "Update manifest has an invalid " + field + ": " + text);
            }
            return version;
        }

        private static Version Normalize(Version version)
        {
            return new Version(
                version.Major,
                version.Minor,
                Math.Max(0, version.Build),
                Math.Max(0, version.Revision));
        }
    }
}
