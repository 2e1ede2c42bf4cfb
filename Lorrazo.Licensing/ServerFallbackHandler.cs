namespace Lorrazo.Licensing;

/// <summary>
/// Sends a request for the license server to <see cref="LicenseOptions.FallbackUrl"/>, same path,
/// when <see cref="LicenseOptions.ServerUrl"/> can't be reached (no connection, or no answer within
/// the attempt timeout). An answer from the main server, even an error, is final; requests for any
/// other host pass straight through.
/// </summary>
public sealed class ServerFallbackHandler : DelegatingHandler
{
    private readonly string main;
    private readonly Uri? fallback;
    private readonly TimeSpan attemptTimeout;

    /// <summary>Falls back between the production addresses; the main server gets 8 seconds.</summary>
    public ServerFallbackHandler(HttpMessageHandler inner) : this(inner, LicenseOptions.Production(), TimeSpan.FromSeconds(8)) { }

    private ServerFallbackHandler(HttpMessageHandler inner, LicenseOptions options, TimeSpan attemptTimeout) : base(inner)
    {
        main = options.ServerUrl.AbsoluteUri;
        fallback = options.FallbackUrl;
        this.attemptTimeout = attemptTimeout;
    }

    /// <summary>A client for the production license server; each address gets <paramref name="timeout"/>.</summary>
    public static HttpClient Client(TimeSpan timeout) => Client(timeout, LicenseOptions.Production());

    /// <summary>A client for <paramref name="options"/>' server (tests point it at a loopback stand-in).</summary>
    public static HttpClient Client(TimeSpan timeout, LicenseOptions options) =>
        new(new ServerFallbackHandler(new HttpClientHandler(), options, timeout))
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
            attempt.CancelAfter(attemptTimeout);
            try { return await base.SendAsync(request, attempt.Token); }
            catch (HttpRequestException) when (!ct.IsCancellationRequested) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        request.RequestUri = new Uri(fallback, uri[main.Length..]);
        return await base.SendAsync(request, ct);
    }
}
