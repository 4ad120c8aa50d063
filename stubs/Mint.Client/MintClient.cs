// A stand-in for the Mint licence SDK, which cannot be had here. It has only the members
// Veil calls. The trial is kept in the licence folder and counts from the first day it is
// asked for; the licence server always refuses, a licence file is never accepted and the
// update server cannot be reached. No key, setting, date or variable passes the trial.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { NoLicence, Trial, TrialExpired, Licensed, Invalid }

public enum CheckOutcome { Refreshed, Unreachable, Refused }

/// <summary>What this computer may do, and why.</summary>
public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public bool CanRun { get; init; }
    public string Message { get; init; } = "";
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

/// <summary>An accepted licence.</summary>
public sealed class LicenceInfo
{
    public DateTimeOffset UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class ActivationResult
{
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public required LicenceStatus Status { get; init; }
}

public sealed class CheckResult
{
    public CheckOutcome Outcome { get; init; }
    public required LicenceStatus Status { get; init; }
}

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class UpdateCheck
{
    public UpdateInfo? Update { get; init; }
    public bool Entitled { get; init; }
    public string LatestVersion { get; init; } = "";
    public string RenewUrl { get; init; } = "";
}

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException() : Exception("The Mint server could not be reached.");

/// <summary>The licence client for one computer, kept in <paramref name="folder"/>.</summary>
public sealed class MintClient(string folder, int trialDays)
{
    private string TrialFile => Path.Combine(folder, "trial");
    private string LicenceFile => Path.Combine(folder, "licence");

    /// <summary>The state now; the first time it is asked, the trial starts today.</summary>
    public LicenceStatus Status
    {
        get
        {
            var today = DateTime.UtcNow.Date;
            if (!File.Exists(TrialFile))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(TrialFile, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            // a start that cannot be read, or one after today, has no days left
            var left = DateTime.TryParseExact(File.ReadAllText(TrialFile).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var start) && start <= today ? trialDays - (today - start).Days : 0;
            return new LicenceStatus
            {
                State = left > 0 ? LicenceState.Trial : LicenceState.TrialExpired,
                CanRun = left > 0,
                Message = left > 0 ? $"The trial has {left} {(left == 1 ? "day" : "days")} left." : $"The {trialDays}-day trial has ended.",
                LicenceFileRejected = File.Exists(LicenceFile),
            };
        }
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult
    {
        Error = "Refused",
        Message = "The licence server did not accept this key.",
        Status = Status,
    });

    public Task<CheckResult> RefreshAsync(bool force) =>
        Task.FromResult(new CheckResult { Outcome = CheckOutcome.Refused, Status = Status });

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    /// <summary>Never reached: no update is ever downloaded.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool wait) => throw new MintUnreachableException();
}
