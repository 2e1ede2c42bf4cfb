/*
 * Exercises the Job Folder calls for one bid id per test: chunked upload, listing, text search,
 * duplicate detection, delete, restore, purge, reading and filing an .eml, and adding pages cut
 * from a PDF. Upload mirrors the page: jf.upStart returns a token, jf.upChunk appends base64
 * pieces, and the token is then handed to jf.add, jf.readEmail or jf.addEmail. Each test gets a
 * new TestApp and a new random bid id, because xUnit builds the class once per test.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>The Job Folder (jf.*) through ApiHost's public entry, as the desktop window calls it.</summary>
public sealed class JobFolderTests : IAsyncLifetime
{
    private TestApp app = null!;
    /// <summary>
    /// A random id per test instance, so no test sees another test's files.
    /// </summary>
    private readonly Guid bid = Guid.NewGuid();

    public async Task InitializeAsync() => app = await TestApp.SignedIn();

    public Task DisposeAsync()
    {
        app.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Sends a file the way the page does: a token, then the bytes in pieces.</summary>
    private async Task<string> Upload(string name, byte[] data, int pieces)
    {
        // The token ties the following chunks to one pending file for this bid and name.
        var token = (await app.Call("jf.upStart", new { id = bid, name })).GetString()!;
        // Piece size is the length divided by pieces, rounded up. For 10 bytes in 3 pieces it is
        // 4, giving chunks of 4, 4 and 2.
        var size = (data.Length + pieces - 1) / pieces;
        for (int i = 0; i < data.Length; i += size)
            await app.Call("jf.upChunk", new { token, data = Convert.ToBase64String(data[i..Math.Min(data.Length, i + size)]) });
        return token;
    }

    private Task<JsonElement> List() => app.Call("jf.list", new { id = bid });

    /// <summary>
    /// Reads an array from a jf.list reply: files for live files, bin for deleted ones.
    /// </summary>
    private static IEnumerable<JsonElement> Files(JsonElement list, string part = "files") => list.GetProperty(part).EnumerateArray();

    private static readonly byte[] Notes = Encoding.UTF8.GetBytes(
        "Site walk notes: the lobby gets terrazzo, the corridors rubber base.");

    [Fact]
    public async Task File_sent_in_two_chunks_is_listed_and_found_by_a_word_inside_it()
    {
        var token = await Upload("Site walk.txt", Notes, 2);
        var added = await app.Call("jf.add", new { id = bid, token, bid = "AL-1001", project = "Clinic" });
        // The reported size equals the whole byte count, which shows both chunks were joined.
        Assert.Equal(Notes.Length, added.GetProperty("size").GetInt64());

        var listed = Assert.Single(Files(await List()));
        Assert.Equal("Site walk.txt", listed.GetProperty("name").GetString());

        // The hit carries the matching file and a snippet containing the word.
        var hit = Assert.Single((await app.Call("jf.search", new { id = bid, q = "terrazzo" })).EnumerateArray());
        Assert.Equal(added.GetProperty("id").GetString(), hit.GetProperty("file").GetProperty("id").GetString());
        Assert.Contains("terrazzo", hit.GetProperty("snippet").GetString());
        // A word not in the text gives no hit.
        Assert.Empty((await app.Call("jf.search", new { id = bid, q = "carpet" })).EnumerateArray());
    }

    [Fact]
    public async Task The_same_file_again_is_reported_as_a_duplicate()
    {
        var first = await app.Call("jf.add", new { id = bid, token = await Upload("Site walk.txt", Notes, 1) });

        // The check is sent the lowercase hex SHA-256 and the size under a different name, so
        // duplicates are found by content, not by name.
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Notes));
        var check = await app.Call("jf.check", new { id = bid, name = "Copy of site walk.txt", sha, size = Notes.Length });
        Assert.Equal(first.GetProperty("id").GetString(), check.GetProperty("dup").GetProperty("id").GetString());

        // The same bytes under another name are refused with an error, and the folder still holds
        // one file.
        var again = await app.Reply("jf.add", new { id = bid, token = await Upload("Copy of site walk.txt", Notes, 1) });
        Assert.Contains("already in the Job Folder", again.GetProperty("error").GetString());
        Assert.Single(Files(await List()));
    }

    [Fact]
    public async Task Delete_then_restore_brings_it_back_and_purge_removes_it_from_disk()
    {
        var fid = (await app.Call("jf.add", new { id = bid, token = await Upload("Site walk.txt", Notes, 1) })).GetProperty("id").GetString()!;
        // jf.paths maps file ids to their paths on disk.
        var path = (await app.Call("jf.paths", new { id = bid, fids = new[] { fid } }))[0].GetProperty("path").GetString()!;
        Assert.True(File.Exists(path));

        // Delete moves the file into the bin list. Restore puts it back, and the file is found
        // again at its first path.
        await app.Call("jf.delete", new { id = bid, fids = new[] { fid } });
        var list = await List();
        Assert.Empty(Files(list));
        Assert.Equal(fid, Assert.Single(Files(list, "bin")).GetProperty("id").GetString());

        await app.Call("jf.restore", new { id = bid, fids = new[] { fid } });
        list = await List();
        Assert.Equal(fid, Assert.Single(Files(list)).GetProperty("id").GetString());
        Assert.Empty(Files(list, "bin"));
        Assert.True(File.Exists(path));

        await app.Call("jf.delete", new { id = bid, fids = new[] { fid } });
        // The path is asked for again after the second delete, and purge must then remove the file
        // from disk and from both lists.
        var binned = (await app.Call("jf.paths", new { id = bid, fids = new[] { fid } }))[0].GetProperty("path").GetString()!;
        Assert.True(File.Exists(binned));
        await app.Call("jf.purge", new { id = bid, fids = new[] { fid } });
        list = await List();
        Assert.Empty(Files(list));
        Assert.Empty(Files(list, "bin"));
        Assert.False(File.Exists(binned));
        // The path from before the delete is gone too.
        Assert.False(File.Exists(path));

        // A name that is only a copy word has no sheet of its own, and comes back all the same.
        var copy = (await app.Call("jf.add", new { id = bid, token = await Upload("Copy.txt", Encoding.UTF8.GetBytes("Second walk."), 1) })).GetProperty("id").GetString()!;
        await app.Call("jf.delete", new { id = bid, fids = new[] { copy } });
        await app.Call("jf.restore", new { id = bid, fids = new[] { copy } });
        Assert.Equal(copy, Assert.Single(Files(await List())).GetProperty("id").GetString());
    }

    [Fact]
    public async Task An_eml_is_read_with_its_subject_and_attachment_and_filed()
    {
        var attached = Encoding.UTF8.GetBytes("Addendum 1: add rubber base in the stairs.");
        // A hand-built two-part MIME message, with a plain-text body and a base64 text attachment,
        // joined with CRLF as mail lines are.
        var eml = string.Join("\r\n",
            "From: \"Gina Cole\" <gina@gc.example>",
            "To: Ann Lee <ann@floors.example>",
            "Subject: Invitation to Bid: Clinic",
            "Date: Tue, 04 Mar 2025 09:12:00 -0500",
            "MIME-Version: 1.0",
            "Content-Type: multipart/mixed; boundary=\"part\"",
            "",
            "--part",
            "Content-Type: text/plain; charset=utf-8",
            "",
            "Please send your flooring bid by Friday.",
            "--part",
            "Content-Type: text/plain; name=\"Addendum No. 1.txt\"",
            "Content-Disposition: attachment; filename=\"Addendum No. 1.txt\"",
            "Content-Transfer-Encoding: base64",
            "",
            Convert.ToBase64String(attached),
            "--part--",
            "");
        // The .eml is uploaded in two chunks like any other file, and its token is read before
        // anything is filed.
        var token = await Upload("Invitation.eml", Encoding.UTF8.GetBytes(eml), 2);

        // readEmail parses the uploaded mail and returns its subject, sender, body and attachments
        // without filing it.
        var mail = await app.Call("jf.readEmail", new { id = bid, token });
        Assert.Equal("Invitation to Bid: Clinic", mail.GetProperty("subject").GetString());
        Assert.Contains("gina@gc.example", mail.GetProperty("from").GetString());
        Assert.Contains("by Friday", mail.GetProperty("body").GetString());
        var att = Assert.Single(mail.GetProperty("attachments").EnumerateArray());
        Assert.Equal("Addendum No. 1.txt", att.GetProperty("name").GetString());
        // The size is the decoded byte count, not the length of the base64 text.
        Assert.Equal(attached.Length, att.GetProperty("size").GetInt64());
        Assert.Equal("Addendums", att.GetProperty("folder").GetString());

        // Filing picks attachments by their index in the readEmail list, here the only one.
        var filed = await app.Call("jf.addEmail", new { id = bid, token, attachments = new[] { new { index = 0 } } });
        var email = filed.GetProperty("email");
        Assert.Equal("email", email.GetProperty("kind").GetString());
        Assert.Equal("Invitation to Bid: Clinic", email.GetProperty("subject").GetString());
        var file = Assert.Single(filed.GetProperty("files").EnumerateArray());
        Assert.Equal("Addendums", file.GetProperty("folder").GetString());
        // The attachment is filed as a child of the email entry through parent.
        Assert.Equal(email.GetProperty("id").GetString(), file.GetProperty("parent").GetString());
        // The list then holds two entries: the email and its attachment.
        Assert.Equal(2, Files(await List()).Count());
    }

    [Fact]
    public async Task Two_pages_of_a_pdf_are_added_as_their_own_file()
    {
        // A blank five-page PDF is made with PdfSharp and later read back with PdfPig.
        var pdf = Path.Combine(app.Dir, "Plans.pdf");
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            for (int i = 0; i < 5; i++) doc.AddPage();
            doc.Save(pdf);
        }
        // The fake UI returns this set of paths as the files chosen for jf.pick.
        app.Ui.PickedFileSets.Enqueue(new[] { pdf });
        Assert.Equal(pdf, (await app.Call("jf.pick", new { id = bid }))[0].GetProperty("path").GetString());
        Assert.Equal(5, (await app.Call("jf.pdfInfo", new { id = bid, path = pdf })).GetProperty("pages").GetInt32());

        // The range 2-3 is inclusive, so the new file has two pages, and its name records the
        // range.
        var added = await app.Call("jf.addPages", new { id = bid, path = pdf, pages = "2-3" });
        Assert.Equal("Plans (pages 2-3).pdf", added.GetProperty("name").GetString());
        var fid = added.GetProperty("id").GetString()!;
        var kept = (await app.Call("jf.paths", new { id = bid, fids = new[] { fid } }))[0].GetProperty("path").GetString()!;
        using (var part = UglyToad.PdfPig.PdfDocument.Open(kept))
            Assert.Equal(2, part.NumberOfPages);
        // Only the extract is added; the source PDF is not filed.
        Assert.Equal(fid, Assert.Single(Files(await List())).GetProperty("id").GetString());
        Assert.True(File.Exists(pdf));   // the picked file itself is left where it was
    }
}
