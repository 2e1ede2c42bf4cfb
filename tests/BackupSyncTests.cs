/*
 * Checks backups and restores, the backup folder test and sync between two computers, each app in
 * its own data folder and driven through Call and Reply. BackUp points the PC backup folder at a
 * folder, runs a manual backup and answers the single zip there, which the restores then read. One
 * test opens two apps on the same data folder in turn to see a whole restore take effect at the
 * next start, and another runs two apps side by side that share one sync folder.
 */
using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// Backups and restores, the backup folder test, and desktop and laptop sync, each through the public
/// entry, over new data folders with no licence gateway.
/// </summary>
public sealed class BackupSyncTests
{
    /// <summary>Backs up to <paramref name="folder"/> and answers the one backup file there.</summary>
    private static async Task<string> BackUp(TestApp app, string folder)
    {
        // Assert.Single needs exactly one zip in the folder, so each call should get a folder
        // nothing else backs up into.
        await app.Call("settings.save", new { values = new Dictionary<string, string> { ["backup.pcFolder"] = folder } });
        Assert.True((await app.Call("backup.now")).GetProperty("written").GetBoolean());
        return Assert.Single(Directory.GetFiles(folder, "*.zip"));
    }

    [Fact]
    public async Task A_bid_changed_after_a_backup_comes_back_from_it_as_it_was()
    {
        using var app = await TestApp.SignedIn();
        var d = await app.SavedEstimate("Maple Court Clinic");
        var zip = await BackUp(app, Path.Combine(app.Dir, "PC backups"));
        // The daily timer backs up once a day, but a person backs up again.
        Assert.False((await app.Call("backup.now", new { auto = true })).GetProperty("written").GetBoolean());
        Assert.True((await app.Call("backup.now")).GetProperty("written").GetBoolean());

        d.Header.Project = "Changed after the backup";
        d.Main.Lines[0].Qty = 400;
        // The bid is changed and saved after the zip was made, so the restore below has something
        // to undo.
        await app.Call("est.save", new { doc = TestApp.Sent(d) });

        // restore.list reads the bids inside the zip, and this bid must be among them.
        var listed = await app.Call("restore.list", new { path = zip });
        Assert.Contains(listed.EnumerateArray(), e => e.GetProperty("id").GetGuid() == d.Id);

        await app.Call("restore.estimate", new { path = zip, id = d.Id });
        var back = TestApp.DocOf(await app.Call("est.open", new { id = d.Id }));
        // Project and quantity are back as they were at the backup: the first line's quantity
        // returns to 100 from the 400 set after it.
        Assert.Equal("Maple Court Clinic", back.Header.Project);
        Assert.Equal(100, back.Main.Lines[0].Qty);
        Assert.Equal(3, back.Version);
    }

    [Fact]
    public async Task A_whole_backup_replaces_the_data_at_the_next_start()
    {
        // The data folder sits inside a temp folder of its own so a second TestApp can open the
        // same data after the first is disposed; the whole temp folder is deleted at the end.
        var data = Path.Combine(Directory.CreateTempSubdirectory("lorrazo-").FullName, "data");
        string zip;
        EstimateDocument kept, later;
        using (var app = await TestApp.SignedIn(data))
        {
            kept = await app.SavedEstimate("Maple Court Clinic");
            zip = await BackUp(app, Path.Combine(app.Dir, "PC backups"));
            // A bid saved after the zip was made, which the whole restore must drop.
            later = await app.SavedEstimate("Saved after the backup");

            var notZip = Path.Combine(app.Dir, "notes.zip");
            // A file named .zip with plain text inside is refused with the not-a-backup message.
            File.WriteAllText(notZip, "not a backup");
            Assert.Equal("That file is not a BidWise backup.", TestApp.Error(await app.Reply("backup.restoreAll", new { path = notZip })));

            // restoreAll replies restart: true; the data is checked after this using block ends,
            // in a new TestApp opened on the same folder.
            Assert.True((await app.Call("backup.restoreAll", new { path = zip })).GetProperty("restart").GetBoolean());
        }

        using (var next = new TestApp(data))
        {
            // pat's password still works after the restore, the bid from before the zip opens, and
            // the one saved later is gone.
            await next.Call("auth.signIn", new { username = "pat", password = "secret12" });
            Assert.Equal("Maple Court Clinic", TestApp.DocOf(await next.Call("est.open", new { id = kept.Id })).Header.Project);
            Assert.Equal("This bid is not on this PC any more.", TestApp.Error(await next.Reply("est.open", new { id = later.Id })));
        }
        Directory.Delete(Path.GetDirectoryName(data)!, true);
    }

    [Fact]
    public async Task The_folder_test_reports_a_backup_folder_that_cannot_be_written()
    {
        using var app = await TestApp.SignedIn();
        // Nothing can be made in /proc, not even by root.
        await app.Call("settings.save", new { values = new Dictionary<string, string> { ["backup.pcFolder"] = "/proc" } });

        // The test answers ok false with a single line, for the PC folder, whose fix text starts
        // with the can't-write message.
        var test = await app.Call("backup.test");
        Assert.False(test.GetProperty("ok").GetBoolean());
        var line = Assert.Single(test.GetProperty("lines").EnumerateArray());
        Assert.Equal("PC folder", line.GetProperty("name").GetString());
        Assert.False(line.GetProperty("ok").GetBoolean());
        Assert.StartsWith("BidWise can't write to this folder", line.GetProperty("fix").GetString());
    }

    [Fact]
    public async Task A_bid_saved_with_sync_on_reaches_the_other_computer_and_after_sync_off_no_more()
    {
        using var desk = await TestApp.SignedIn();
        using var laptop = await TestApp.SignedIn();
        // A folder under desk's data directory is the sync folder both apps are set up with.
        var shared = Directory.CreateDirectory(Path.Combine(desk.Dir, "OneDrive")).FullName;
        await desk.Call("sync.setup", new { folder = shared });
        await laptop.Call("sync.setup", new { folder = shared });

        var d = await desk.SavedEstimate("Maple Court Clinic");
        // Sync files sit under "LORRAZO Estimating Sync", then the username, then the bid id as 32
        // hex digits ("N" format) with the .lorrazo extension; saving on desk writes it at once.
        var file = Path.Combine(shared, "LORRAZO Estimating Sync", "pat", d.Id.ToString("N") + ".lorrazo");
        Assert.Equal("Maple Court Clinic", LorrazoFile.FromJson(File.ReadAllText(file)).Header.Project);

        // The laptop picks the bid up on sync.tick, which lists it in its messages, and can then
        // open it.
        var tick = await laptop.Call("sync.tick");
        Assert.Contains(tick.GetProperty("messages").EnumerateArray(), m => m.GetProperty("id").GetGuid() == d.Id);
        Assert.Equal("Maple Court Clinic", TestApp.DocOf(await laptop.Call("est.open", new { id = d.Id })).Header.Project);

        // After sync.off, a new save changes the bid on desk but the sync file keeps the old
        // project.
        await desk.Call("sync.off");
        d.Header.Project = "Changed with sync off";
        await desk.Call("est.save", new { doc = TestApp.Sent(d) });
        Assert.Equal("Maple Court Clinic", LorrazoFile.FromJson(File.ReadAllText(file)).Header.Project);
    }
}
