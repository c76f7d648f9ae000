using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace ProjectOnline;

/// <summary>
/// Loads a target's icon image from a file or over HTTP(S) through the target's proxy and certificate settings.
/// </summary>
internal static class IconLoader
{
    public static async Task<TrayIcons> LoadAsync(TargetSettings settings, CancellationToken token)
    {
        var source = settings.IconSource;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMilliseconds(Math.Min(settings.Check.Timeout.TotalMilliseconds, int.MaxValue)));
        byte[] data;
        if (source.IsFile)
            data = await File.ReadAllBytesAsync(source.LocalPath, timeout.Token);
        else
        {
            using var client = new HttpClient(HttpProbe.CreateHandler(source, settings.Check)) { Timeout = Timeout.InfiniteTimeSpan };
            data = await client.GetByteArrayAsync(source, timeout.Token);
        }
        using var stream = new MemoryStream(data);
        if (data is [0, 0, 1, 0, ..])
        {
            using var icon = new Icon(stream, SystemInformation.SmallIconSize);
            using var bitmap = icon.ToBitmap();
            return new TrayIcons(bitmap);
        }
        using var image = Image.FromStream(stream);
        return new TrayIcons(image);
    }
}
