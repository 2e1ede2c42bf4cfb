namespace Lorrazo.Licensing;

/// <summary>
/// The real program's license: <see cref="LicenseService"/> behind <see cref="ILicenseGateway"/>.
/// <see cref="Current"/> is the policy's view of the verified status; team requests carry the
/// company's area keys for their route (<see cref="LockKeys"/>), and each check-in carries who is
/// signed in and the last save.
/// </summary>
public sealed class LicenseGateway(LicenseService service) : ILicenseGateway
{
    private string? user;
    private LastSave? lastSave;

    /// <summary>The company's data-lock keys for a team route, or null (set by the program; the
    /// license knows nothing about the data lock).</summary>
    public Func<string, Dictionary<string, string>?> LockKeys { get; set; } = _ => null;

    public LicenseView Current => service.Current;

    public void NoteUser(string? username) => user = username;
    public void NoteSave(LastSave save) => lastSave = save;

    /// <summary>When a license is stored, confirms it with the server.</summary>
    public async Task InitializeAsync()
    {
        if (service.Status is not null) await CheckInAsync();
    }

    public Task<LicenseResult> StartTrialAsync(string email) => service.SignedAsync("v1/trial", new() { ["email"] = email.Trim() });
    public Task<LicenseResult> ActivateAsync(string key) => service.SignedAsync("v1/activate", new() { ["licenseKey"] = key.Trim() });
    public Task<LicenseResult> RefreshAsync() => CheckInAsync();
    public Task<LicenseResult> DeactivateAsync() => service.DeactivateAsync();
    /// <summary>Confirms the license (or takes the seat back, <paramref name="take"/>), with who is signed in and the last save.</summary>
    public Task<LicenseResult> CheckInAsync(bool take = false) =>
        service.SignedAsync("v1/checkin", new() { ["take"] = take, ["user"] = user, ["lastSave"] = lastSave });
    public Task<LicenseResult> CancelAsync(string reason) => service.SignedAsync("v1/cancel", new() { ["reason"] = reason });
    public Task<LicenseResult> ResumeAsync() => service.SignedAsync("v1/resume", null);
    public Task<LicenseResult> JoinTeamAsync(string code) => service.SignedAsync("v1/team/join", new() { ["code"] = code.Trim() });
    public Task<LicenseResult> FinishMoveAsync() => service.SignedAsync("v1/team/move-finish", null);
    public Task<LicenseResult> RedeemSupportCodeAsync(string code) => service.SignedAsync("v1/support-code", new() { ["code"] = code.Trim() });
    public Task ReleaseAsync() => service.ReleaseAsync();

    /// <summary>A team route (v1/team/{action}), with the area keys the route needs.</summary>
    public Task<TeamResult> TeamAsync(string action, Dictionary<string, object?>? args = null)
    {
        var body = new Dictionary<string, object?>(args ?? new());
        if (LockKeys(action) is { } keys) body["lockKeys"] = keys;
        return service.PostAsync("v1/team/" + action, body);
    }

    public Task<TeamResult> CheckoutAsync(string planId, int seats, string email, bool selfEmployed = false) =>
        service.PostAsync("v1/checkout", new() { ["planId"] = planId, ["seats"] = seats, ["email"] = email, ["selfEmployed"] = selfEmployed });

    public Task<TeamResult> FeedbackAsync(string action, Dictionary<string, object?> args) => service.PostAsync("v1/feedback/" + action, args);
    public Task<TeamResult> EulaAcceptedAsync(Dictionary<string, object?> args) => service.PostAsync("v1/eula", args);
    public Task<TeamResult> BackupStateAsync(Dictionary<string, object?> args) => service.PostAsync("v1/backup-state", args);
    public Task<TeamResult> HubRefusedAsync(Dictionary<string, object?> args) => service.PostAsync("v1/hub-refused", args);
    public Task<TeamResult> TvAsync(string action, Dictionary<string, object?>? args) => service.PostAsync("v1/tv/" + action, args);
    public Task<TeamResult> TvTeamAsync(string action, Dictionary<string, object?>? args) => TeamAsync("tv/" + action, args);
    public Task<TeamResult> AiAsync(string action, Dictionary<string, object?> args) => service.PostAsync("v1/ai/" + action, args);
}
