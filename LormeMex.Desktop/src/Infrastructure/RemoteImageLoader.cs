using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using LormeMex.Core.Assets;

namespace LormeMex.Desktop.Infrastructure;

/// <summary>
/// Images of the back office's uploads, kept in a local cache folder: each is downloaded once and
/// read from its file afterwards. Download errors reach the caller.
/// </summary>
internal sealed class RemoteImageLoader : IDisposable
{
    private readonly string cacheDirectory;
    private readonly HttpClient http = new();

    public RemoteImageLoader(string cacheDirectory)
    {
        this.cacheDirectory = cacheDirectory;
    }

    /// <summary>The image at the address, or null for no address.</summary>
    public async Task<Image> LoadAsync(Uri? uri)
    {
        if (uri == null)
        {
            return null;
        }

        var file = Path.Combine(cacheDirectory, ImageCacheFileName.For(uri));
        if (!File.Exists(file))
        {
            var bytes = await http.GetByteArrayAsync(uri).ConfigureAwait(false);
            Directory.CreateDirectory(cacheDirectory);
            File.WriteAllBytes(file, bytes);
        }

        // Read through memory into a copy, so the file is not kept locked.
        using var stream = new MemoryStream(File.ReadAllBytes(file));
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    public void Dispose() => http.Dispose();
}
