// A stand-in for the licence server's client, which cannot be had here. It reaches no server:
// every key is refused, a refresh comes back Rejected, deactivation and updates fail as an
// unreachable server would. The 14-day trial is real: its first start is kept in the folder it is
// given and once more for the user under the local application data folder, which no setting
// moves, and the earliest start counts.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, TrialEnded, Valid, Mismatch }

public enum CheckOutcome { Confirmed, Rejected, Unreachable }

/// <summary>A licence that was verified. The stand-in never has one.</summary>
public sealed record LicenceInfo(DateTimeOffset? UpdatesUntil, DateTimeOffset? OfflineUntil);

/// <summary>What this installation may do, and why.</summary>
public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, LicenceInfo? Licence, bool LicenceFileRejected);

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintClient(string folder)
{
    public const int TrialDays = 14;

    // The first status ever asked for writes the trial's start in both places.
    private string[] TrialFiles =>
    [
        Path.Combine(folder, "trial"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Mint", "trial"),
    ];

    public LicenceStatus Status
    {
        get
        {
            Directory.CreateDirectory(folder);
            // A licence file cannot be verified without the server, so it is ignored.
            var rejected = Directory.EnumerateFiles(folder, "licence*").Any();
            var starts = new List<DateTimeOffset?>();
            foreach (var file in TrialFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                if (!File.Exists(file))
                    File.WriteAllText(file, DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                starts.Add(DateTimeOffset.TryParse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var start) ? start : null);
            }
            // An unreadable start, or one in the future, ends the trial rather than starting it again.
            var now = DateTimeOffset.UtcNow;
            var used = starts.Any(s => s == null || s > now) ? TimeSpan.MaxValue : now - starts.Min()!.Value;
            if (used >= TimeSpan.FromDays(TrialDays))
                return new(LicenceState.TrialEnded, false, "The free trial has ended.", null, rejected);
            var left = (int)Math.Ceiling(TrialDays - used.TotalDays);
            return new(LicenceState.Trial, true, left == 1 ? "1 day of the free trial is left." : $"{left} days of the free trial are left.", null, rejected);
        }
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "refused", "That licence key was not accepted.", Status));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<RefreshResult> RefreshAsync(bool onlyIfDue) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Rejected, Status));

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    public void LaunchInstaller(string file, UpdateInfo update, string arguments, bool keepLogs) =>
        throw new UpdateVerificationException("The update could not be verified, so it was not installed.");
}
