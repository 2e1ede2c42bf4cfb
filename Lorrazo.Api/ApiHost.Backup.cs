using System.Text.Json;

namespace Lorrazo.Api;

/// <summary>Backups (one now, a whole one back, the Google Drive folder link) and remote support.</summary>
public sealed partial class ApiHost
{
    /// <summary>The backup calls; the folder test is <see cref="LockCall"/>'s.</summary>
    private async Task<object> BackupCall(string method, JsonElement a)
    {
        switch (method)
        {
            // The desktop's daily timer sends { auto: true }: due once a day. A person's press backs up now.
            case "backup.now":
                // Only the presence of "auto" counts, so { auto: false } is still treated as the
                // timer; true goes through only when no such key was sent.
                var written = await AutoBackupAsync(!a.Has("auto"));
                // The plan sizes are read after the write, so they include the backup just made.
                return new { written, backupPlan = Backup.Sizes(core) };

            // A whole backup replaces this PC's data as the program next starts (Backup.FinishRestore).
            case "backup.restoreAll":
                // This only stages the backup; the data on this PC stays as it is until the
                // program starts again.
                await Backup.StageRestoreAsync(core, S(a, "path"));
                return new { restart = true, message = "Close LORRAZO BidWise and open it again: the backup replaces this PC's data as it starts." };

            case "backup.gSignIn": return await DriveSignIn();
            case "backup.gSignOut": return await DriveSignOut();
            case "backup.gCheck": return await DriveCheck(S(a, "link"));
        }
        throw new UserError("Unknown action: " + method);
    }

    /// <summary>Remote support: Windows' Quick Assist, through which support sees and helps on this PC.</summary>
    private object SupportCall(string method)
    {
        if (method != "support.quickAssist") throw new UserError("Unknown action: " + method);
        // Opens the Windows Quick Assist URI scheme and returns at once, without waiting for a
        // session.
        ui.Open("ms-quick-assist:");
        return true;
    }
}
