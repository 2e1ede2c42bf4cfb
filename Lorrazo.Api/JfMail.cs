using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MsgReader.Outlook;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// Reading an email saved as a file — Outlook's .msg or a standard .eml — for the
/// Job Folder: who sent it to whom and when, what it says, and its attachments.
/// </summary>
public static class JfMail
{
    /// <summary>One attached file.</summary>
    public sealed record Attachment(string Name, byte[] Data);

    /// <summary>An email as read from its file; Sent is UTC ISO, or null when the file does not say.</summary>
    public sealed record Mail(string From, string To, string? Sent, string Subject, string Body, List<Attachment> Attachments);

    /// <summary>Emails written in older code pages (Windows-1252, ISO-2022 …) can only be read with
    /// the code-page encodings registered.</summary>
    public static void Init() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Reads a .msg or .eml file. A file kept without its name (an upload) is told
    /// by what it holds: Outlook's .msg is a compound file, anything else is read as MIME.</summary>
    public static Mail Read(string path) =>
        Path.GetExtension(path).Equals(".msg", StringComparison.OrdinalIgnoreCase) || Compound(path) ? ReadMsg(path) : ReadEml(path);

    /// <summary>
    /// The signature every compound file, Outlook's .msg among them, starts with.
    /// </summary>
    static readonly byte[] CompoundMark = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    static bool Compound(string path)
    {
        using var s = File.OpenRead(path);
        Span<byte> head = stackalloc byte[8];
        // A file shorter than eight bytes gives false instead of throwing and is read as MIME.
        return s.ReadAtLeast(head, 8, false) == 8 && head.SequenceEqual(CompoundMark);
    }

    static Mail ReadMsg(string path)
    {
        using var m = new Storage.Message(path, FileAccess.Read);
        var from = m.Sender is { } s ? Who(s.DisplayName, s.Email) : "";
        // Only To recipients are listed; Cc and Bcc are left out. Empty entries are dropped so the
        // list has no blank items.
        var to = string.Join(", ", m.Recipients
            .Where(r => r.Type == RecipientType.To)
            .Select(r => Who(r.DisplayName, r.Email))
            .Where(x => x.Length > 0));
        // The plain-text body comes first; HTML is converted only when there is none.
        var body = m.BodyText is { Length: > 0 } t ? t : m.BodyHtml is { Length: > 0 } h ? HtmlToText(h) : "";
        var files = new List<Attachment>();
        foreach (var a in m.Attachments)
        {
            switch (a)
            {
                // Inline and hidden attachments, and any without data, are left out.
                case Storage.Attachment at when !at.IsInline && !at.Hidden && at.Data is { } data:
                    files.Add(new Attachment(at.FileName is { Length: > 0 } n ? n : "attachment", data));
                    break;
                case Storage.Message inner:
                    {
                        // an email sent on inside this one is kept as an email of its own
                        using var ms = new MemoryStream();
                        inner.Save(ms);
                        var name = (inner.Subject is { Length: > 0 } sub ? sub : "email") + ".msg";
                        // The subject becomes a file name, so it goes through SafeName.
                        files.Add(new Attachment(JobFolder.SafeName(name), ms.ToArray()));
                        break;
                    }
            }
        }
        return new Mail(from, to, m.SentOn is { } on ? Iso(on) : null, m.Subject ?? "", body.Trim(), files);
    }

    static Mail ReadEml(string path)
    {
        var m = MsgReader.Mime.Message.Load(new FileInfo(path));
        var h = m.Headers;
        var from = h?.From is { } f ? Who(f.DisplayName, f.Address) : "";
        var to = h?.To is { } list
            ? string.Join(", ", list.Select(r => Who(r.DisplayName, r.Address)).Where(x => x.Length > 0)) : "";
        var body = m.TextBody?.GetBodyAsText() is { Length: > 0 } t ? t
            : m.HtmlBody?.GetBodyAsText() is { Length: > 0 } html ? HtmlToText(html) : "";
        var files = new List<Attachment>();
        foreach (var part in m.Attachments ?? new())
        {
            if (part.IsInline && part.ContentId is { Length: > 0 }) continue;   // pictures in the text itself
            var name = part.FileName is { Length: > 0 } n ? n
                : part.ContentType?.MediaType == "message/rfc822" ? "email.eml" : "attachment";
            files.Add(new Attachment(name, part.Body ?? Array.Empty<byte>()));
        }
        // A DateSent left at its default means the header gave no date, so Sent is null.
        return new Mail(from, to, h is { } hd && hd.DateSent != default ? Iso(hd.DateSent) : null, h?.Subject ?? "", body.Trim(), files);
    }

    static string Who(string? name, string? email)
    {
        name = name?.Trim().Trim('"', '\'') ?? "";
        email = email?.Trim() ?? "";
        // An empty name, or one that only repeats the address, gives the address alone. A name
        // without an address gives the name; both give "name <address>".
        if (name.Length == 0 || name.Equals(email, StringComparison.OrdinalIgnoreCase)) return email;
        return email.Length == 0 ? name : $"{name} <{email}>";
    }

    static string Iso(DateTimeOffset d) =>
        d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The text of an HTML page or email: no scripts, styles or tags; paragraphs, line
    /// breaks, rows and list items on lines of their own.</summary>
    public static string HtmlToText(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Scripts, styles, head and title go first with their contents, so none of that is left as
        // text.
        var s = Regex.Replace(html, @"<(script|style|head|title)\b[^>]*>.*?</\1\s*>", " ",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Comments go before the tag strip, since a '>' inside a comment would end a tag match
        // early.
        s = Regex.Replace(s, @"<!--.*?-->", " ", RegexOptions.Singleline);
        s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"</?(p|div|tr|li|h[1-6]|table|blockquote|ul|ol)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"</t[dh]\s*>", "\t", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<[^>]+>", "");
        // Entities are decoded after the tags are gone, so an encoded "<" in the text is not taken
        // for a tag. No-break spaces become plain ones so the collapse below takes them.
        s = WebUtility.HtmlDecode(s).Replace('\u00a0', ' ');
        s = Regex.Replace(s, @"[ \t]+", " ");
        s = Regex.Replace(s, @" ?\n ?", "\n");
        // At most one blank line is left between paragraphs.
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }
}
