namespace Lorrazo.Licensing;

/// <summary>
/// Sends a request for the license server to <see cref="LicenseOptions.FallbackUrl"/>, same path,
/// when <see cref="LicenseOptions.ServerUrl"/> can't be reached (no connection, or no answer within
/// <see cref="AttemptTimeout"/>). An answer from the main server, even an error, is final; requests
/// for any other host pass straight through.
/// </summary>
public sealed class ServerFallbackHandler : DelegatingHandler
{
    private readonly string main;
    private readonly Uri? fallback;

    /// <summary>How long the main server gets before the fallback is asked.</summary>
    public TimeSpan AttemptTimeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>Falls back between the production addresses.</summary>
    public ServerFallbackHandler(HttpMessageHandler inner) : this(inner, LicenseOptions.Production()) { }

    /// <summary>Falls back between <paramref name="options"/>' addresses.</summary>
    public ServerFallbackHandler(HttpMessageHandler inner, LicenseOptions options) : base(inner)
    {
        main = Slash(options.ServerUrl).AbsoluteUri;
        fallback = options.FallbackUrl is { } f ? Slash(f) : null;
    }

    /// <summary>A client for the production license server; each address gets <paramref name="timeout"/>.</summary>
    public static HttpClient Client(TimeSpan timeout) => Client(timeout, LicenseOptions.Production());

    /// <summary>A client for <paramref name="options"/>' server; each address gets <paramref name="timeout"/>.</summary>
    public static HttpClient Client(TimeSpan timeout, LicenseOptions options) =>
        new(new ServerFallbackHandler(new HttpClientHandler(), options) { AttemptTimeout = timeout })
        {
            Timeout = timeout * 2 + TimeSpan.FromSeconds(1),
        };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri?.AbsoluteUri;
        if (fallback is null || uri is null || !uri.StartsWith(main, StringComparison.OrdinalIgnoreCase))
        {
            return await base.SendAsync(request, ct);
        }
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(); // sent twice at most

        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            attempt.CancelAfter(AttemptTimeout);
            try { return await base.SendAsync(request, attempt.Token); }
            catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        request.RequestUri = new Uri(fallback, uri[main.Length..]);
        return await base.SendAsync(request, ct);
    }

    private static Uri Slash(Uri u) => u.AbsoluteUri.EndsWith('/') ? u : new Uri(u.AbsoluteUri + "/");
}
