/*
 * Derives a cache file name for an image URI from the SHA-256 of its absolute URI text, written as
 * 64 lowercase hex characters. The name ends in the path's extension, compared in lowercase, when
 * it is a listed image type, and in ".img" otherwise.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LormeMex.Core.Assets
{
    public static class ImageCacheFileName
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

        public static string For(Uri uri)
        {
            using (var sha = SHA256.Create())
            {
                var hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri))
                    .Select(value => value.ToString("x2")));
                var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
                return hash + (ImageExtensions.Contains(extension) ? extension : ".img");
            }
        }
    }
}
