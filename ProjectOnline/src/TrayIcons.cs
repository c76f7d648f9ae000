using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ProjectOnline;

/// <summary>
/// Tray icons for each target status and for no status yet: built-in dots, or an image with the status dot in a corner.
/// </summary>
internal sealed class TrayIcons : IDisposable
{
    private readonly Dictionary<TargetStatus, Icon> Icons = [];
    private readonly Icon Pending;

    public TrayIcons(Image? image = null)
    {
        try
        {
            Pending = Create(image, null);
            foreach (var status in Enum.GetValues<TargetStatus>())
                Icons[status] = Create(image, status);
        }
        catch
        {
            // Releases the icons made before the failure. Pending may still be null here, which is
            // why Dispose uses a null-conditional on it.
            Dispose();
            throw;
        }
    }

    public Icon Get(TargetStatus? status) => status is { } value ? Icons[value] : Pending;

    private static Icon Create(Image? image, TargetStatus? status)
    {
        var size = SystemInformation.SmallIconSize;
        using var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(status switch
        {
            null => Color.White,
            TargetStatus.Ok => Color.LimeGreen,
            TargetStatus.Failure => Color.Red,
            TargetStatus.Off => Color.Gray,
            TargetStatus.Error => Color.DarkViolet,
            _ => Color.Orange,
        }))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The half-pixel inset keeps the one-pixel outline inside the bitmap.
            var dot = new RectangleF(0.5f, 0.5f, size.Width - 1, size.Height - 1);
            if (image != null)
            {
                graphics.DrawImage(image, 0, 0, size.Width, size.Height);
                // The dot moves to the lower-right corner. For a 16x16 small icon it starts at
                // 7.2,7.2 and is 8.3 pixels across.
                dot = new RectangleF(size.Width * 0.45f, size.Height * 0.45f, size.Width * 0.55f - 0.5f, size.Height * 0.55f - 0.5f);
            }
            // With an image and no status, the icon is only the scaled image, with no dot.
            if (image == null || status != null)
            {
                graphics.FillEllipse(brush, dot);
                graphics.DrawEllipse(image == null ? Pens.DimGray : Pens.White, dot);
            }
        }
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(handle);
            return (Icon)icon.Clone();
        }
        finally
        {
            // Icon.FromHandle does not take ownership of the handle from GetHicon, so the handle
            // is destroyed here explicitly. Only the clone is returned.
            DestroyIcon(handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    public void Dispose()
    {
        Pending?.Dispose();
        foreach (var icon in Icons.Values)
            icon.Dispose();
    }
}
