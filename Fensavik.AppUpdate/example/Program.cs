/*
 * Runs one update from the command line: find the newest newer release in a signed directory,
 * download and verify it, then hand it to the install script, which switches the installation
 * after this process exits and starts the restart program.
 */
using Fensavik;

// Discover, prepare and install an update from a signed HTTP update directory, then restart a program.
if (args.Length < 6)
{
  Console.Error.WriteLine("Usage: <directory-url> <application-id> <current-version> <public-key-file> <install-dir> <restart-executable> [restart-arguments...]");
  return 2;
}
var client = new UpdateClient(new() { ApplicationId = args[1], CurrentVersion = args[2], PublicKeyFile = args[3] }, null);
Console.WriteLine($"Looking for an update of {args[1]} newer than {args[2]} at {args[0]}.");
var candidate = await client.DiscoverAsync(UpdateSource.HttpDirectory(new(args[0])));
if (candidate is null)
{
  Console.WriteLine("No update found.");
  return 0;
}
Console.WriteLine($"Downloading and verifying {candidate.PackageUri}.");
// If installing throws, the using deletes the prepared download; on success InstallAndExitAsync
// disposes it and ends the process instead of returning.
using var prepared = await client.PrepareCandidateAsync(candidate, null, default);
Console.WriteLine($"Installing {prepared.Metadata.ReleaseVersion} into {args[4]}; this process exits and {args[5]} starts once it is installed.");
await prepared.InstallAndExitAsync(new()
{
  InstallDirectory = args[4],
  Restart = new() { ExecutablePath = args[5], WorkingDirectory = Path.GetFullPath(args[4]), Arguments = args[6..] },
  BeforeExit = _ =>
  {
    Console.WriteLine("The install script accepted the update; exiting.");
    return Task.CompletedTask;
  }
}, default);
return 0;
