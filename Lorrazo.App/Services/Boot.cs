using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.App.Services;

/// <summary>Start-up bookkeeping. Anything that crashes while this application starts lands in startup.log, with a single line
/// written the instant it does (don't wait for logging to come up — that is exactly what failed in 4.4.2: nothing said where).
/// If the previous start did not finish, this start runs in plain-display mode — the usual cause of an instant exit is the GPU's display path.</summary>
public static class Boot
{
    private static string Dir => AppPaths.LocalDir;
    public static string LogFile => Path.Combine(Dir, "startup.log");
    private static string Marker => Path.Combine(Dir, "starting.flag");

    /// <summary>True when this start runs in plain-display mode (the last start did not finish, or --safe was given).</summary>
    public static bool SafeMode { get; private set; }
    public static bool ForcedSafe { get; private set; }

    public static void Start(string[] args)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Caps the log at 512 KiB (524,288 bytes); past that the whole file is dropped rather
            // than trimmed.
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 512 * 1024) File.Delete(LogFile);
        }
        catch
        {
            // the log is never fatal
        }

        Note($"---- LORRAZO BidWise {App.Build} starting · {Environment.OSVersion} · {RuntimeInformation.ProcessArchitecture} · {Environment.ProcessPath}");

        ForcedSafe = args.Any(a => a.Equals("--safe", StringComparison.OrdinalIgnoreCase));
        // The marker is tested before this start writes its own, so it only shows the previous
        // start.
        if (ForcedSafe || File.Exists(Marker))
        {
            SafeMode = true;
            // This is process-wide and only reaches windows created afterwards, so it must run
            // before any window exists.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            Note("Safe mode: no graphics card acceleration (the last start did not finish, or --safe was given)");
        }

        try
        {
            // The marker is written only after the check above, so a start that never reaches
            // Started() leaves it behind and the next start goes into safe mode.
            File.WriteAllText(Marker, DateTime.Now.ToString("O"));
        }
        catch
        {
            // ignored
        }
    }

    public static void Started()
    {
        try
        {
            File.Delete(Marker);
        }
        catch
        {
            // ignored
        }
    }

    public static void Note(string text)
    {
        try
        {
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}\r\n");
        }
        catch
        {
            // ignored
        }
    }

    private static bool crashed;

    public static void Crash(Exception e, string where)
    {
        // Only the first crash is reported; a second one (for example while the message box is up)
        // returns straight away.
        if (crashed) return;
        crashed = true;
        Note($"CRASH ({where}): {e}");
        string text = "LORRAZO BidWise could not start.\n\n" + (e?.GetBaseException().Message ?? "Unknown error") +
                      "\n\nThe details are saved in:\n" + LogFile +
                      "\n\nPlease send that file to support. The next start will try safe mode.";
        try
        {
            // Calls user32 directly so the message can show even when WPF itself failed to come
            // up.
            MessageBoxW(IntPtr.Zero, text, "LORRAZO BidWise", 0x10/* MB_ICONERROR */);
        }
        catch
        {
            // ignored
        }

        // Exits without calling Started(), so the marker stays and the next start runs in safe
        // mode.
        Environment.Exit(1);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}

/// <summary>Hands a file to the user's email program: MAPI (Simple MAPI) when there is one, otherwise a mailto: link and the containing folder.</summary>
public static class MailClient
{
    private const uint MAPI_LOGON_UI = 0x1;
    private const uint MAPI_DIALOG = 0x8;
    private const uint MAPI_TO = 0x1;

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(IntPtr session, IntPtr uiParam, ref MapiMessageW message, uint flags, uint reserved);

#pragma warning disable CS0649
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessageW
    {
        public uint Reserved;
        public string Subject;
        public string NoteText;
        public string MessageType;
        public string DateReceived;
        public string ConversationID;
        public uint Flags;
        public IntPtr Originator;
        public uint RecipCount;
        public IntPtr Recips;
        public uint FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDescW
    {
        public uint Reserved;
        public uint RecipClass;
        public string Name;
        public string Address;
        public uint EIDSize;
        public IntPtr EntryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public uint Reserved;
        public uint Flags;
        public uint Position;
        public string PathName;
        public string FileName;
        public IntPtr FileType;
    }
#pragma warning restore CS0649

    /// <summary>MAPI is called off the UI thread — some mail clients deadlock if called on it. Returns true only when a mail program actually opened.</summary>
    public static bool Compose(string to, string subject, string body, string? file, IReadOnlyList<string>? more = null)
    {
        int rc = -1;
        var t = new Thread(() =>
        {
            try
            {
                rc = Send(to, subject, body, file, more ?? []);
            }
            catch (Exception e)
            {
                Log.Warning(e, "MAPI email failed");
            }
        });
        // MAPI clients expect a single-threaded COM apartment.
        t.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if the mail client never returns.
        t.IsBackground = true;
        t.Start();
        t.Join(TimeSpan.FromSeconds(6));

        // SUCCESS_SUCCESS (0) or MAPI_USER_ABORT (1) mean a mail program really opened and took the message.
        bool handled = t.IsAlive || (uint)rc <= 1;
        if (handled) return true;

        // No MAPI mail program (or it hung) — fall back to a mailto: link (no attachment possible) and,
        // for anything with a file on it, the folder to attach from.
        static string d(string s) => Uri.EscapeDataString(s);
        if (string.IsNullOrEmpty(file))
        {
            Log.Information("No MAPI email program (code {Rc}); opening a mailto: link", rc);
            Open($"mailto:{d(to)}?subject={d(subject)}&body={d(body)}");
        }
        else
        {
            Log.Information("No MAPI email program (code {Rc}); opening a blank email and the PDF's folder", rc);
            // mailto: cannot carry an attachment, so the body names the file to attach by hand.
            Open($"mailto:{d(to)}?subject={d(subject)}&body={d(body + "\r\n\r\n(Attach: " + Path.GetFileName(file) + ")")}");
            try
            {
                // The path is quoted so that spaces in it survive /select.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\"");
            }
            catch (Exception e)
            {
                Log.Warning(e, "Could not show {File}", file);
            }
        }

        return false;
    }

    private static void Open(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not open {Url}", url);
        }
    }

    /// <summary><paramref name="to"/> may hold several addresses separated by a semicolon or comma.</summary>
    private static int Send(string to, string subject, string body, string? file, IReadOnlyList<string> more)
    {
        string[] addresses = to.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int recSize = Marshal.SizeOf<MapiRecipDescW>();
        // With no addresses, nothing is allocated and RecipCount is 0; MAPI_DIALOG lets the user
        // fill in the recipients.
        IntPtr recips = addresses.Length == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(recSize * addresses.Length);
        // The main file comes first, followed by the extra files in their given order.
        var attachments = new List<string>(string.IsNullOrEmpty(file) ? [] : new[] { file }).Concat(more).ToList();
        bool hasFiles = attachments.Count > 0;
        int fileSize = Marshal.SizeOf<MapiFileDescW>();
        IntPtr mfiles = hasFiles ? Marshal.AllocHGlobal(fileSize * attachments.Count) : IntPtr.Zero;
        try
        {
            for (int i = 0; i < addresses.Length; i++)
            {
                var d = new MapiRecipDescW { RecipClass = MAPI_TO, Name = addresses[i], Address = "SMTP:" + addresses[i] };
                Marshal.StructureToPtr(d, recips + (i * recSize), false);
            }

            for (int i = 0; i < attachments.Count; i++)
            {
                // In Simple MAPI a position of -1 (uint.MaxValue) leaves the attachment out of the
                // body text.
                var f = new MapiFileDescW { Position = uint.MaxValue, PathName = attachments[i], FileName = Path.GetFileName(attachments[i]) };
                Marshal.StructureToPtr(f, mfiles + (i * fileSize), false);
            }

            var msg = new MapiMessageW { Subject = subject, NoteText = body, RecipCount = (uint)addresses.Length, Recips = recips, FileCount = (uint)attachments.Count, Files = mfiles };
            // MAPI_DIALOG opens the compose window instead of sending; MAPI_LOGON_UI allows a
            // logon prompt.
            return (int)MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
        }
        finally
        {
            // DestroyStructure frees the strings that StructureToPtr allocated, and it must run
            // before the block itself is freed.
            for (int i = 0; i < addresses.Length; i++) Marshal.DestroyStructure<MapiRecipDescW>(recips + (i * recSize));
            if (hasFiles)
            {
                for (int i = 0; i < attachments.Count; i++) Marshal.DestroyStructure<MapiFileDescW>(mfiles + (i * fileSize));
                Marshal.FreeHGlobal(mfiles);
            }

            if (recips != IntPtr.Zero) Marshal.FreeHGlobal(recips);
        }
    }
}
