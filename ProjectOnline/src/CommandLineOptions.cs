/*
 * Converts an argument array into a validated CommandLineOptions record, and a record back into
 * arguments. Parse declares the switches with System.CommandLine and parses the array. It rejects
 * parse errors and returns help or version text on its own. Otherwise it rejects repeated switches
 * and disallowed combinations. ToArguments emits only names that Parse declares, so its output
 * parses back to the same switches.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using System.IO;

namespace ProjectOnline;

/// <summary>
/// Contains switches from the command-line or lifecycle actions.
/// </summary>
internal sealed record CommandLineOptions
{
    /// <summary>
    /// Create or refresh configuration and registration status when not restarting.
    /// </summary>
    public bool Install { get; init; }

    /// <summary>
    /// Exit and remove installation registration.
    /// </summary>
    public bool Uninstall { get; init; }

    /// <summary>
    /// Attempt to mirror files to Program Files.
    /// </summary>
    public bool CopyFiles { get; init; }

    /// <summary>
    /// ID for the process to monitor until it exits when restarting.
    /// </summary>
    public int? WaitForExit { get; init; }

    /// <summary>
    /// Toast notification was activated.
    /// </summary>
    public bool ToastActivated { get; init; }

    /// <summary>
    /// Launched by COM activation.
    /// </summary>
    public bool Embedding { get; init; }

    /// <summary>
    /// Contains informational text for Help and Version to display to the user.
    /// </summary>
    public string? Information { get; init; }

    /// <summary>
    /// Every rejection is an ArgumentException whose message can be shown to the user. A help or
    /// version request returns a record with only Information set.
    /// </summary>
    public static CommandLineOptions Parse(string[] args)
    {
        var install = new Option<bool>("--install", "-i")
        {
            Description = "Initialize user registration and configuration, then offer copying to Program Files if needed. Preserve existing settings.",
            Arity = ArgumentArity.Zero,
        };
        var uninstall = new Option<bool>("--uninstall", "-u")
        {
            Description = "Exit any running instance and remove installation and startup registration. Preserve application files and settings.",
            Arity = ArgumentArity.Zero
        };
        // Sets CopyFiles. Hidden keeps it, like the next three switches, out of the help text.
        var installFiles = new Option<bool>("--install-files")
        {
            Arity = ArgumentArity.Zero,
            Hidden = true,
        };
        // Nullable, so an absent switch stays null rather than 0. ExactlyOne makes a bare
        // --wait-for-exit with no pid a parse error.
        var waitForExit = new Option<int?>("--wait-for-exit")
        {
            Arity = ArgumentArity.ExactlyOne,
            HelpName = "pid",
            Hidden = true,
        };
        // Registered with a single dash and exact casing, so only that literal token matches.
        var toastActivated = new Option<bool>("-ToastActivated")
        {
            Arity = ArgumentArity.Zero,
            Hidden = true,
        };
        var embedding = new Option<bool>("-Embedding")
        {
            Arity = ArgumentArity.Zero,
            Hidden = true,
        };

        var parser = new RootCommand("ProjectOnline service monitor")
        {
            install,
            uninstall,
            installFiles,
            waitForExit,
            toastActivated,
            embedding,
        };
        // Clear Directives to avoid consuming argument "[" as a directive.
        // https://github.com/dotnet/command-line-api/issues/2008
        parser.Directives.Clear();

        // With no response-file replacer, a token starting with @ is parsed as it stands instead
        // of being expanded from a file.
        ParseResult parse = parser.Parse(args, new()
        {
            ResponseFileTokenReplacer = null,
        });
        if (parse.Errors.Count > 0)
        {
            // Collects all parse errors, one per line, so the user sees every problem at once.
            throw new ArgumentException(string.Join(
                Environment.NewLine,
                parse.Errors.Select(error => error.Message)));
        }

        // RootCommand adds --help and --version itself. Implicit false means the token was
        // actually typed. The combination checks below are skipped on this path.
        if (parse.GetResult("--help") is OptionResult { Implicit: false }
            || parse.GetResult("--version") is OptionResult { Implicit: false })
        {
            using StringWriter information = new();
            // Routes both streams into the writer, so help or version text is captured rather than
            // printed to the console.
            parse.Invoke(new InvocationConfiguration
            {
                Error = information,
                Output = information,
            });
            return new CommandLineOptions
            {
                Information = information.ToString().TrimEnd(),
            };
        }

        // The parser tolerates a switch given more than once, so this catches cases such as "-i
        // --install".
        foreach (Option duplicate in new Option[]
        {
            install,
            uninstall,
            installFiles,
            waitForExit,
            toastActivated,
            embedding
        })
        {
            // Counts every occurrence of any of the option's aliases.
            if (parse.GetResult(duplicate) is { IdentifierTokenCount: > 1 })
            {
                throw new ArgumentException(
                    $"{duplicate.Name} can only be specified once.");
            }
        }

        var options = new CommandLineOptions
        {
            Install = parse.GetValue(install),
            Uninstall = parse.GetValue(uninstall),
            CopyFiles = parse.GetValue(installFiles),
            WaitForExit = parse.GetValue(waitForExit),
            ToastActivated = parse.GetValue(toastActivated),
            Embedding = parse.GetValue(embedding),
        };
        // "is <= 0" is false for null, so an omitted switch passes. For example, 0 or -5 fails,
        // and so does this process's own ID, since it could never see its own exit.
        if (options.WaitForExit is <= 0
            || options.WaitForExit == Environment.ProcessId)
        {
            throw new ArgumentException(
                "--wait-for-exit requires the ID of another process, greater than zero.");
        }
        // Uninstall must be the only switch. Later checks can therefore assume it is false.
        if (options.Uninstall
            && (options.Install || options.CopyFiles
                || options.WaitForExit is not null || options.ToastActivated
                || options.Embedding))
        {
            throw new ArgumentException(
                "--uninstall cannot be combined with other actions.");
        }
        // Together with the next three checks, allows --install-files only alone, and
        // --wait-for-exit only alone or with --install-files' absent counterparts. Activation
        // switches may combine only with each other.
        if (options.CopyFiles && (options.Install || options.WaitForExit is not null))
        {
            throw new ArgumentException(
                "--install-files cannot be combined with other actions.");
        }
        if (options.Install && options.WaitForExit is not null)
        {
            throw new ArgumentException(
                "--install cannot be combined with --wait-for-exit.");
        }
        if ((options.ToastActivated || options.Embedding)
            && (options.Install || options.CopyFiles || options.WaitForExit is not null))
        {
            throw new ArgumentException(
                "Notification activation cannot be combined with installation or restart options.");
        }
        return options;
    }

    /// <summary>
    /// Uses the short aliases in a fixed order and omits Information. A default record yields an
    /// empty sequence.
    /// </summary>
    public IEnumerable<string> ToArguments()
    {
        if (Install)
        {
            yield return "-i";
        }
        if (Uninstall)
        {
            yield return "-u";
        }
        if (CopyFiles)
        {
            yield return "--install-files";
        }
        if (ToastActivated)
        {
            yield return "-ToastActivated";
        }
        if (Embedding)
        {
            yield return "-Embedding";
        }
        if (WaitForExit is int pid)
        {
            yield return "--wait-for-exit";
            // Invariant culture keeps the number in plain digits whatever the user's locale.
            yield return pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
