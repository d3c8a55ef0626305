/*
 * Turns upload paths and image names into absolute URIs under one uploads base address. The
 * constructor gives the base a trailing slash and the environment folder exactly one trailing
 * slash. Each builder can then append a relative path with the Uri constructor.
 */
using System;

namespace LormeMex.Core.Assets
{
    public sealed class AssetUrlBuilder
    {
        private const string UploadsPrefix = "/uploads/";

        private readonly Uri uploadsBaseUri;
        private readonly string environmentFolder;

        public AssetUrlBuilder(Uri uploadsBaseUri, string environmentFolder)
        {
            var value = uploadsBaseUri.ToString();
            // Without the trailing slash, new Uri(base, relative) would replace the base's last
            // segment instead of appending under it.
            this.uploadsBaseUri = value.EndsWith("/", StringComparison.Ordinal)
                ? uploadsBaseUri
                : new Uri(value + "/");
            this.environmentFolder = string.IsNullOrWhiteSpace(environmentFolder)
                ? string.Empty
                : environmentFolder.Trim('/') + "/";
        }

        public Uri Build(string uploadPath)
        {
            if (string.IsNullOrWhiteSpace(uploadPath))
            {
                return null;
            }
            if (Uri.TryCreate(uploadPath, UriKind.Absolute, out var absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                return absolute;
            }
            // For example, "/uploads/x.png" and "/x.png" both become "x.png". Only one leading
            // "/uploads/" is removed, but every leading slash is trimmed otherwise.
            var relative = uploadPath.StartsWith(UploadsPrefix, StringComparison.Ordinal)
                ? uploadPath.Substring(UploadsPrefix.Length)
                : uploadPath.TrimStart('/');
            return new Uri(uploadsBaseUri, environmentFolder + relative);
        }

        public Uri ProductImage(int productId, string image)
        {
            return string.IsNullOrWhiteSpace(image)
                ? null
                : new Uri(uploadsBaseUri,
                    environmentFolder + "product/images/" + productId + "/" + image);
        }

        public Uri WildcardImage(string image)
        {
            return string.IsNullOrWhiteSpace(image)
                ? null
                : new Uri(uploadsBaseUri, "signos/" + image.ToLowerInvariant());
        }
    }
}
