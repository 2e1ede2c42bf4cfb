namespace Lorrazo.Licensing;

/// <summary>
/// Settings for the license client.
/// </summary>
public sealed class LicenseOptions
{
    /// <summary>
    /// Also the base of ServerUrl in Production(), with "/" appended.
    /// </summary>
    public const string PublicSite = "https://app.license-site.example";

    /// <summary>The locked production configuration.</summary>
    public static LicenseOptions Production() => new()
    {
        ServerUrl = new Uri(PublicSite + "/"),
        FallbackUrl = new Uri("https://license-fallback.example/"),
        PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYwLUsadrlu1jLK+z1V562Pxw5POrQN9YLoQNbjE/Q3aGggnrHc3bdzEHEuk2jWLunK1iGDBi6I+Dl1pVryWLMQ==",
    };

    public required Uri ServerUrl { get; init; }

    /// <summary>
    /// Not required, so only configurations built by Production() are sure to set it.
    /// </summary>
    public Uri FallbackUrl { get; init; }

    /// <summary>Base64 of the key's SubjectPublicKeyInfo. A tampered .dat fails the signature.</summary>
    public required string PublicKeySpki { get; init; }

    /// <summary>How long a confirmed license keeps working offline.</summary>
    public TimeSpan OfflineGrace { get; init; } = TimeSpan.FromDays(7);

    /// <summary>Show the amber "renews in N days" line once it is this close.</summary>
    public int WarningDays { get; init; } = 3;

    /// <summary>Past a paid period, keep full access for this long while auto-renew confirms.</summary>
    public TimeSpan RenewalConfirmGrace { get; init; } = TimeSpan.FromDays(3);

    /// <summary>Where the license file is stored.</summary>
    public string StorePath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LORRAZO Estimating", "license.dat");
}
