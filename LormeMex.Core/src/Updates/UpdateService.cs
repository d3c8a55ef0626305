/*
 * Fetches the update manifest, has UpdatePolicy turn it into a decision, and downloads the setup
 * that decision points to. DownloadAsync streams into a .part file and compares its SHA-256 with
 * the decision's hash. Only after that does it replace the target, so the target name receives
 * only a file whose hash matched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LormeMex.Core.Api;
using Newtonsoft.Json;

namespace LormeMex.Core.Updates
{
    /// <summary>Checks the update manifest and downloads the setup.</summary>
    public sealed class UpdateService : IDisposable
    {
        /// <summary>
        /// 600000 ms is ten minutes, used as the HttpClient timeout for both the manifest and the
        /// setup requests.
        /// </summary>
        private const int TimeoutMs = 600000;

        private readonly HttpClient httpClient;
        private readonly Uri manifestUri;

        public UpdateService(Uri manifestUri, HttpMessageHandler handler = null)
        {
            this.manifestUri = manifestUri;
            // A handler can be injected; without one a default HttpClientHandler is used. Dispose
            // releases this client.
            httpClient = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };
        }

        public async Task<UpdateDecision> CheckAsync(Version current, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (HttpResponseMessage response = await httpClient.GetAsync(manifestUri, cancellationToken).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException before any parsing.
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that deserializes to null, such as "null", throws instead of passing null
                // to the policy.
                var manifest = JsonConvert.DeserializeObject<UpdateManifest>(json, PriroriaJson.Settings)
                               ?? throw new InvalidOperationException("Empty update manifest");
                return UpdatePolicy.Evaluate(current, manifest, manifestUri);
            }
        }

        /// <summary>
        /// Downloads the new setup into <paramref name="targetFile"/> (.part first, then a
        /// rename) and removes it when its SHA-256 does not match the manifest.
        /// </summary>
        public async Task DownloadAsync(UpdateDecision decision, string targetFile, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (decision.SetupUri == null || decision.Sha256 == null)
            {
                throw new InvalidOperationException("Nothing to download");
            }

            var temporary = targetFile + ".part";
            // Reading only the headers first lets the body stream to disk instead of buffering the
            // whole setup in memory.
            using (HttpResponseMessage response = await httpClient.GetAsync(decision.SetupUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = File.Create(temporary))
                {
                    await source.CopyToAsync(target, 81920, cancellationToken).ConfigureAwait(false);
                }
            }

            var actual = Sha256Of(temporary);
            // Ordinal comparison works because Sha256Of writes lowercase hex and UpdatePolicy
            // lowercased the manifest hash.
            if (!string.Equals(actual, decision.Sha256, StringComparison.Ordinal))
            {
                File.Delete(temporary);
                throw new InvalidDataException(
                    "Downloaded setup hash " + actual + " does not match " + decision.Sha256);
            }

            if (File.Exists(targetFile))
            {
                // File.Move fails when the destination exists, so an older setup is removed first.
                File.Delete(targetFile);
            }
            File.Move(temporary, targetFile);
        }

        public static string Sha256Of(string file)
        {
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(file))
            {
                // Each of the 32 hash bytes becomes two lowercase hex digits, 64 characters in
                // all.
                return string.Concat(sha.ComputeHash(input).Select(value => value.ToString("x2")));
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
