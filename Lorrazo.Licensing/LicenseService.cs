using System.Net.Http.Json;
using System.Text.Json;

namespace Lorrazo.Licensing;

/// <summary>
/// The license server's client. Every request is a JSON POST to a route under
/// <see cref="LicenseOptions.ServerUrl"/> (v1/trial, v1/activate, v1/checkin, v1/team/…, v1/ai/…),
/// carrying this computer's id; a refusal comes back as <c>{ error, message }</c>. The routes that
/// decide the license answer with the server's signed status (<c>{ payload, sig }</c>), which is
/// kept as it came at <see cref="LicenseOptions.StorePath"/> and used only while its signature,
/// checked against <see cref="LicenseOptions.PublicKeySpki"/>, holds and it names this computer.
/// A file changed by hand, or copied from another PC, counts as no license.
/// </summary>
public sealed class LicenseService
{
    private const string OfflineText = "Can't reach the LORRAZO license server right now. Check the internet connection and try again.";

    private readonly LicenseOptions options;
    private readonly HttpClient http;
    private readonly LicenseVerifier verifier;
    private readonly object gate = new();

    public LicenseService(LicenseOptions options, HttpClient http)
    {
        this.options = options;
        this.http = http;
        verifier = new LicenseVerifier(options.PublicKeySpki);
        Status = Load();
    }

    /// <summary>The verified status this computer holds, or null (not registered).</summary>
    public LicenseStatus? Status { get; private set; }

    /// <summary>What the status means now (<see cref="LicensePolicy.Evaluate"/>).</summary>
    public LicenseView Current => LicensePolicy.Evaluate(Status, DateTimeOffset.UtcNow, options);

    /// <summary>Frees this computer's activation; the stored status goes with it.</summary>
    public async Task<LicenseResult> DeactivateAsync()
    {
        var r = await PostAsync("v1/deactivate", null);
        if (!r.Ok) return new LicenseResult(false, r.ErrorCode, r.Message);
        lock (gate)
        {
            Status = null;
            try { File.Delete(options.StorePath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return LicenseResult.Success;
    }

    /// <summary>Gives the seat back for another computer; nothing to give without a license.</summary>
    public async Task<LicenseResult> ReleaseAsync()
    {
        if (Status is null) return LicenseResult.Success;
        var r = await PostAsync("v1/release", null);
        return new LicenseResult(r.Ok, r.ErrorCode, r.Message);
    }

    /// <summary>A route that answers with a new signed status, which is verified and kept.</summary>
    public async Task<LicenseResult> SignedAsync(string route, Dictionary<string, object?>? body)
    {
        var r = await PostAsync(route, body);
        if (!r.Ok) return new LicenseResult(false, r.ErrorCode, r.Message);
        var e = r.Data ?? default;
        if (Verified(Str(e, "payload"), Str(e, "sig")) is not { } s)
        {
            return new LicenseResult(false, "bad_signature", "The license server's answer could not be verified, so it was not used.");
        }
        Keep(s, JsonSerializer.Serialize(new { payload = Str(e, "payload"), sig = Str(e, "sig") }));
        return LicenseResult.Success;
    }

    /// <summary>One request: <paramref name="body"/> plus this computer's id and the license instance.</summary>
    public async Task<TeamResult> PostAsync(string route, Dictionary<string, object?>? body)
    {
        var full = new Dictionary<string, object?>(body ?? new())
        {
            ["machineId"] = MachineIdentity.GetMachineId(),
            ["machineName"] = MachineIdentity.GetMachineName(),
            ["instanceId"] = Status?.InstanceId,
        };
        try
        {
            using var resp = await http.PostAsJsonAsync(new Uri(options.ServerUrl, route), full);
            JsonElement j;
            try { j = await resp.Content.ReadFromJsonAsync<JsonElement>(); }
            catch (JsonException) { j = default; }
            if (resp.IsSuccessStatusCode) return new TeamResult(true, j.ValueKind == JsonValueKind.Undefined ? null : j);
            return new TeamResult(false, null,
                Str(j, "error") ?? "error",
                Str(j, "message") ?? "The license server did not accept that. Try again in a minute.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new TeamResult(false, null, "offline", OfflineText);
        }
    }

    /// <summary>A status that verifies and names this computer, else null.</summary>
    private LicenseStatus? Verified(string? payload, string? sig) =>
        verifier.VerifyStatus(payload, sig) is { } s && s.MachineId == MachineIdentity.GetMachineId() ? s : null;

    private LicenseStatus? Load()
    {
        try
        {
            if (!File.Exists(options.StorePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(options.StorePath));
            return Verified(Str(doc.RootElement, "payload"), Str(doc.RootElement, "sig"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Keep(LicenseStatus s, string signed)
    {
        lock (gate)
        {
            Status = s;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.StorePath))!);
                var tmp = options.StorePath + ".tmp";
                File.WriteAllText(tmp, signed);
                File.Move(tmp, options.StorePath, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // kept for this run
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
