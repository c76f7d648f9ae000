using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Toolkit.Uwp.Notifications;

namespace ProjectOnline;

/// <summary>
/// Shows a target's toast notifications with its status icon as logo and removes them by the target's tag.
/// </summary>
internal sealed class NotificationService
{
    /// <summary>
    /// Logo PNGs are kept in the user's temp folder, because a toast logo has to come from a file.
    /// </summary>
    private static readonly string LogoDirectory = Path.Combine(Path.GetTempPath(), "ProjectOnline");

    // Receives clicks while running, so Windows does not start another instance with -ToastActivated; a click only dismisses the toast.
    public void Initialize() => ToastNotificationManagerCompat.OnActivated += _ => { };

    public void ShowFailure(TargetSettings target, TrayIcons icons) => Show(target, icons, TargetStatus.Failure, "Check failed");

    public void ShowSuccess(TargetSettings target, TrayIcons icons) => Show(target, icons, TargetStatus.Ok, "Check succeeded");

    public void Clear(string id)
    {
        try
        {
            // This removes every toast that carries this target's tag. Failures are logged and
            // never reach the caller.
            ToastNotificationManagerCompat.History.Remove(Tag(id));
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            ApplicationStorage.Log($"Cannot remove notification: {error.GetType().Name}, HRESULT 0x{error.HResult:X8}.");
        }
    }

    private static void Show(TargetSettings target, TrayIcons icons, TargetStatus status, string text)
    {
        try
        {
            // The tag is 16 hex characters: the first 8 bytes of the SHA-256 of the UTF-8 id.
            var tag = Tag(target.Id);
            // The file name holds both tag and status, so targets and statuses never overwrite
            // each other's logo.
            var logo = Path.Combine(LogoDirectory, $"{tag}-{status}.png");
            Directory.CreateDirectory(LogoDirectory);
            using (var bitmap = icons.Get(status).ToBitmap())
                bitmap.Save(logo, ImageFormat.Png);
            new ToastContentBuilder()
                .AddAppLogoOverride(new Uri(logo))
                .AddText(target.Id)
                .AddText(text)
                .Show(toast => toast.Tag = tag);
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            ApplicationStorage.Log($"Cannot show notification: {error.GetType().Name}, HRESULT 0x{error.HResult:X8}.");
        }
    }

    // Windows limits tags to 64 characters, so the tag is a hash of the target id.
    private static string Tag(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 8);
}
