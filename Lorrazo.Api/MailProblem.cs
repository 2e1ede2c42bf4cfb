using System.Net.Sockets;
using System.Security.Authentication;

namespace Lorrazo.Api;

/// <summary>
/// A sending problem, translated into plain words: a reason the person can
/// understand and tips that tell them what to do next.
/// </summary>
public sealed record MailProblem(string Reason, params string[] Tips)
{
    /// <summary>
    /// Gives only the reason, so the tips stay out of interpolated strings and logs.
    /// </summary>
    public override string ToString() => Reason;

    /// <summary>
    /// Things that can be known before anything is sent: missing details, an
    /// unsupported port, and the Hotmail / Outlook.com / Live servers, which no
    /// longer accept a password from other programs.
    /// </summary>
    public static MailProblem? Precheck(string? host, int port, string user, string? from)
    {
        // The checks follow the form's field order and return on the first problem, so only one
        // problem is shown at a time.
        if (string.IsNullOrWhiteSpace(host))
            return new("Type the server name (for example smtp.office365.com).", []);
        if (string.IsNullOrWhiteSpace(user))
            return new("Type the user name (usually your full email address).", []);
        if (string.IsNullOrWhiteSpace(from))
            return new("Type the From email (the address people see).", []);
        if (port == 465)
            return new("Port 465 is not supported. Use port 587 with SSL / TLS on.",
                ["Every server in the Common servers list works on 587."]);
        // The host is not null here because the whitespace check has already returned. Trimming
        // and lowercasing lets " SMTP.Live.com " match.
        var host2 = host.Trim().ToLowerInvariant();
        if (host2 is "smtp-mail.outlook.com" or "smtp.live.com" or "smtp.hotmail.com")
            return new("Hotmail and Outlook.com addresses no longer accept a password from other programs.",
                ["Use Sign in with Microsoft above. It works for Hotmail, Outlook.com, Live and MSN."]);
        return null;
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so a text holding both a 5.7.139
    /// and a 535 code gets the SMTP AUTH answer. A result is always returned, never null.
    /// </summary>
    public static MailProblem Explain(Exception e, string host, int port)
    {
        // Messages from the whole inner-exception chain are joined, so a code carried only by an
        // inner exception still matches. For example, "Failure sending mail." over "535 5.7.8 ..."
        // becomes "Failure sending mail. | 535 5.7.8 ...".
        var all = Chain(e).Select(x => x.Message).ToArray();
        var text = string.Join(" | ", all);
        var socket = Chain(e).OfType<SocketException>().FirstOrDefault();

        // Microsoft 365 refusing the password because SMTP AUTH is turned off
        // for the mailbox or tenant; no password will change that, so it gets its own answer.
        if (text.Contains("5.7.139") || text.Contains("SmtpClientAuthentication is disabled", StringComparison.OrdinalIgnoreCase))
            return new("Your company's Microsoft 365 has this kind of sign-in turned off (SMTP AUTH disabled).",
            [
                "Use Sign in with Microsoft above. It needs no server or port.",
                "Or ask your IT person to allow \"Authenticated SMTP\" for this mailbox.",
            ]);

        // A chain holding an AuthenticationException is left out of this check, because
        // "Authentication" in that exception's message would otherwise read as a wrong password;
        // such chains fall through to the secure-connection answer below.
        if (!Chain(e).Any(x => x is AuthenticationException) &&
            (text.Contains("535") || text.Contains("5.7.3") || text.Contains("5.7.8") ||
            text.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("authenticat", StringComparison.OrdinalIgnoreCase)))
            return new("The server said the user name or password is wrong (" + Short(text) + ").",
            [
                "Check the user name is your full email address.",
                "Gmail, Yahoo, AOL, iCloud: use an app password, not your normal password.",
                "Microsoft 365: your company may have turned off this kind of sign-in. Use Sign in with Microsoft above, or ask your IT person to allow SMTP AUTH.",
            ]);

        // A lookup failure is recognised either by its socket error code or by its message text.
        if (socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData ||
            text.Contains("No such host", StringComparison.OrdinalIgnoreCase))
            return new($"BidWise could not find the server {host}.",
            [
                "Check the spelling against the Common servers list.",
                "Check this PC is online.",
            ]);

        if (socket?.SocketErrorCode == SocketError.ConnectionRefused)
            return new($"{host} refused the connection on port {port}.",
            [
                "Check the port (most servers use 587).",
            ]);

        // Timeouts show up in several forms: a TCP connect that never answers,
        // a TimeoutException, or a message saying the operation has timed out.
        // All of them get the same answer, pointing at the server details and the firewall.
        if (socket?.SocketErrorCode == SocketError.TimedOut
            || e is TimeoutException
            || text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || text.Contains("operation has timed out", StringComparison.OrdinalIgnoreCase))
            return new($"BidWise could not reach {host} on port {port} (no answer).",
            [
                "Check the server name and port against the Common servers list (most use 587).",
                "Your firewall or antivirus may block email programs. Ask your IT person to allow LORRAZO BidWise.",
            ]);

        if (Chain(e).Any(x => x is AuthenticationException) ||
            text.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase))
            return new("The secure connection did not work.",
            [
                "Turn Secure to SSL / TLS and use port 587.",
                "If your IT person says the server has no security, turn Secure Off.",
            ]);

        if (text.Contains("5.5.1") || text.Contains("5.7.0") ||
            text.Contains("must issue a STARTTLS", StringComparison.OrdinalIgnoreCase))
            return new("The server asks for a secure connection.",
            [
                "Turn Secure to SSL / TLS and use port 587.",
            ]);

        if (text.Contains("550") || text.Contains("553") || text.Contains("5.7.60") ||
            text.Contains("SendAsDenied", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("not allowed to send", StringComparison.OrdinalIgnoreCase))
            return new("The server would not send from that From email (" + Short(text) + ").",
            [
                "Make the From email the same address as the user name, or ask your IT person to allow sending as it.",
            ]);

        return new("The email could not be sent: " + Short(text), [
            "Check the details with your IT person or email provider.",
        ]);
    }

    /// <summary>
    /// Yields the exception itself first, then each InnerException in turn until one is null.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception e)
    {
        while (e is not null)
        {
            yield return e;
            e = e.InnerException!;
        }
    }

    /// <summary>
    /// Keeps the first 140 characters and adds an ellipsis, so a 200-character text becomes 141
    /// characters.
    /// </summary>
    private static string Short(string s) => s.Length > 140 ? s[..140] + "…" : s;
}
