namespace Lorrazo.Licensing;

/// <summary>
/// What the program asks of its license: the current view, and each request to the license
/// server (trial, key, seat, team, AI, TV, feedback, EULA and backup-state routes).
/// </summary>
public interface ILicenseGateway
{
    LicenseView Current { get; }
    /// <summary>How the license counts projects for backups: "per bid" or "per job folder".</summary>
    string ProjectLabel => "per bid";
    void NoteUser(string? username) { }
    void NoteSave(LastSave save) { }
    Task InitializeAsync();
    Task<LicenseResult> StartTrialAsync(string email);
    Task<LicenseResult> ActivateAsync(string key);
    Task<LicenseResult> RefreshAsync();
    Task<LicenseResult> DeactivateAsync();
    Task<LicenseResult> CheckInAsync(bool take = false);
    Task<LicenseResult> CancelAsync(string reason);
    Task<LicenseResult> ResumeAsync();
    Task<LicenseResult> JoinTeamAsync(string code);
    Task<LicenseResult> FinishMoveAsync();
    Task<LicenseResult> RedeemSupportCodeAsync(string code);
    Task<TeamResult> TeamAsync(string action, Dictionary<string, object?>? args = null);
    Task<TeamResult> CheckoutAsync(string planId, int seats, string email, bool selfEmployed = false);
    Task<TeamResult> FeedbackAsync(string action, Dictionary<string, object?> args);
    Task<TeamResult> EulaAcceptedAsync(Dictionary<string, object?> args);
    Task<TeamResult> BackupStateAsync(Dictionary<string, object?> args);
    Task<TeamResult> HubRefusedAsync(Dictionary<string, object?> args);
    Task<TeamResult> TvAsync(string action, Dictionary<string, object?>? args);
    Task<TeamResult> TvTeamAsync(string action, Dictionary<string, object?>? args);
    Task<TeamResult> AiAsync(string action, Dictionary<string, object?> args);
    /// <summary>Give the seat back (leaving the program on a shared seat).</summary>
    Task ReleaseAsync() => Task.CompletedTask;
}

/// <summary>The last save on this seat, sent with the next check-in.</summary>
public sealed record LastSave(string Id, int Version, string BidNumber, string At);
