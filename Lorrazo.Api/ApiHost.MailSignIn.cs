using System.Text.Json;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// Settings › Email: sign in with Microsoft or Google so BidWise sends from that account,
    /// or sign out back to the SMTP settings.
    /// </summary>
    private async Task<object> MailCall(string method, JsonElement a) => method switch
    {
        "mail.signIn" => await MailSignIn(S(a, "provider")),
        "mail.signOut" => MailSignOut(),
        _ => throw new UserError("Unknown action: " + method),
    };
}
