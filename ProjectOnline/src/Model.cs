/*
 * Declares the verdicts, probe and protocol contracts through which each target protocol is
 * validated, configured and checked asynchronously.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;

namespace ProjectOnline;

/// <summary>One target test verdict.</summary>
internal enum TargetStatus { Ok, Warning, Failure, Off, Error }

/// <summary>Probe that checks one target.</summary>
internal interface ITargetProbe : IDisposable { Task<CheckResult> CheckAsync(CancellationToken cancellationToken); }

/// <summary>Protocol extension contract.</summary>
internal interface ITargetProtocol {
	IReadOnlySet<string> SettingKeys { get; }
	void ValidateUrl(Uri url);
	/// <summary>
	/// Settings are built on top of the inherited settings, with the configuration directory passed
	/// along.
	/// </summary>
	CheckSettings ReadSettings(IConfigurationSection section, CheckSettings inherited, string configurationDirectory);
	ITargetProbe CreateProbe(TargetSettings settings);
}
