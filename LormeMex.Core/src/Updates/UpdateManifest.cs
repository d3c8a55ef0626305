/*
 * Holds the raw manifest that UpdateService deserializes, and the decision UpdatePolicy derives
 * from it, which UpdateService.DownloadAsync later consumes.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using LormeMex.Core.Api;
using Newtonsoft.Json;

namespace LormeMex.Core.Updates
{
    /// <summary>Outcome of comparing the running version against an update manifest.</summary>
    public sealed class UpdateDecision
    {
        /// <summary>
        /// Shared result with every field null; DownloadAsync rejects it because SetupUri and
        /// Sha256 are null.
        /// </summary>
        public static readonly UpdateDecision UpToDate = new UpdateDecision(UpdateKind.UpToDate, null, null, null, null);

        public UpdateDecision(UpdateKind kind, Version version, Uri setupUri, string sha256, string notes)
        {
            Kind = kind;
            Version = version;
            SetupUri = setupUri;
            Sha256 = sha256;
            Notes = notes;
        }

        public UpdateKind Kind { get; }
        public Version Version { get; }
        public Uri SetupUri { get; }
        /// <summary>
        /// Lowercase 64-character hex, already checked by UpdatePolicy.
        /// </summary>
        public string Sha256 { get; }
        public string Notes { get; }
    }

    public sealed class UpdateManifest
    {
        /// <summary>
        /// UpdatePolicy parses these strings. A blank Version means up to date, and a blank
        /// MinimumVersion makes any update optional.
        /// </summary>
        public string Version { get; set; }
        public string MinimumVersion { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }
}
