using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Lorrazo.Api;
using Microsoft.Win32;
using Serilog;

namespace Lorrazo.App.Services;

/// <summary>
/// The desktop's native dialogs, behind the contract every platform offers.
///
/// The product says "browse"; what a person sees is their operating system's
/// own picker, the one they already know.
/// </summary>
public sealed class WinHostUi : IHostUi
{
    private readonly Window owner;

    public WinHostUi(Window owner) => this.owner = owner;

    public string? OpenFile(string title, string filter, string? initialDir)
    {
        var d = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        // A folder that no longer exists is ignored and the dialog opens where it would by
        // default.
        if (initialDir != null && Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
        // ShowDialog returns a nullable bool; only true means a choice was made, so cancelling
        // gives null.
        return d.ShowDialog(owner) == true ? d.FileName : null;
    }

    public string[]? OpenFiles(string title, string filter, string? initialDir)
    {
        var d = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = true };
        if (initialDir != null && Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
        return d.ShowDialog(owner) == true ? d.FileNames : null;
    }

    public string? SaveFile(string title, string filter, string? fileName, string? initialDir)
    {
        var d = new SaveFileDialog { Title = title, Filter = filter, FileName = fileName, OverwritePrompt = true, AddExtension = true };
        if (initialDir != null && Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
        return d.ShowDialog(owner) == true ? d.FileName : null;
    }

    public string? PickFolder(string title, string? initialDir)
    {
        var d = new OpenFolderDialog { Title = title };
        if (initialDir != null && Directory.Exists(initialDir)) d.InitialDirectory = initialDir;
        return d.ShowDialog(owner) == true ? d.FolderName : null;
    }

    public void Open(string pathOrUrl)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open {Path}", pathOrUrl);
            // Every failure becomes one message for the person, with the detail kept in the log.
            throw new UserError($"Windows could not open {pathOrUrl}");
        }
    }

    /// <summary>
    /// A message someone dropped off Outlook, saved as an .msg in the given folder.
    /// Outlook works in files, not in drags, so the drag is answered by asking
    /// what is selected and writing those to disk.
    ///
    /// Outlook is asked on its own STA thread so nothing waits on the UI thread,
    /// and a call into Outlook can wait without a deadline (a dialog it shows,
    /// for instance). So the work runs under a deadline, and if it times out
    /// the drag is simply not answered.
    /// </summary>
    public List<string>? OutlookDragged(string? droppedName, string saveDir)
    {
        List<string>? result = null;
        var thread = new System.Threading.Thread(() =>
        {
            try { result = OutlookSelection(droppedName, saveDir); }
            catch (Exception ex) { Log.Warning(ex, "Outlook selection"); }
        });
        // The apartment must be set before Start; Outlook's objects are reached through COM from
        // this thread.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // On timeout the thread is left running; being a background thread it does not keep the
        // process alive, and whatever it later produces is discarded.
        return thread.Join(TimeSpan.FromSeconds(20)) ? result : null;
    }

    /// <summary>A subject reduced to lower-case letters and digits, for the fairest comparison of two names.</summary>
    private static string Norm(string? s) =>
        new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static List<string>? OutlookSelection(string? droppedName, string saveDir)
    {
        object ol;
        try
        {
            // Both imports throw on a failing result, which the catch below turns into null.
            CLSIDFromProgID("Outlook.Application", out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out ol);
        }
        catch (Exception ex)
        {
            // The new Outlook is the same program with no desktop link, so this
            // is the common case now rather than a fault.
            Log.Warning(ex, "Outlook selection: no desktop Outlook running (the new Outlook has no link for other programs)");
            return null;
        }
        dynamic o = ol;

        var found = new List<(object it, string subject)>();
        try
        {
            dynamic explorer = o.ActiveExplorer();
            if (explorer != null)
            {
                dynamic sel = explorer.Selection;
                // Outlook collections are 1-based, and Count is read once before the loop.
                for (int n = sel.Count, i = 1; i <= n; i++)
                {
                    object it = sel.Item(i);
                    found.Add((it, Subject(it)));
                }
            }
        }
        catch (Exception ex) { Log.Warning(ex, "Outlook selection: the main window"); }

        // The open message window is asked only when the main window gave nothing.
        if (found.Count == 0)
            try
            {
                dynamic insp = o.ActiveInspector();
                if (insp != null)
                {
                    object it = insp.CurrentItem;
                    found.Add((it, Subject(it)));
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Outlook selection: the open email"); }

        Log.Information("Outlook selection: {Count} item(s) for the dropped {Name}", found.Count, droppedName ?? "(no file)");
        if (found.Count == 0) return null;

        // The only thing that says which selected message is the one dropped is
        // the subject. A drop whose subject is in the selection goes first; a
        // drop whose subject cannot be read takes everything selected.
        string want = Norm(Path.GetFileNameWithoutExtension(droppedName ?? ""));
        // Names under three characters are too ambiguous to match, so they take everything. Either
        // side may be a prefix because a dropped file name can be a shortened subject: "Re_
        // Invoice 42.msg" gives "reinvoice42", which "RE: Invoice 42 (final)" ("reinvoice42final")
        // starts with.
        var chosen = want.Length >= 3
            ? found.Where(x => { var s = Norm(x.subject); return s.Length > 0 && (s == want || s.StartsWith(want) || want.StartsWith(s)); }).ToList()
            : found;
        // A readable name that matches nothing still saves the whole selection rather than
        // nothing.
        if (chosen.Count == 0) chosen = found;

        Directory.CreateDirectory(saveDir);
        var saved = new List<string>();
        // At most 20 messages are written per drop.
        foreach (var (it, subject) in chosen.Take(20))
        {
            string baseOut = JobFolder.SafeName((subject.Length > 0 ? subject : "email") + ".msg");
            // The 8-character prefix keeps two messages with the same subject from landing on one
            // file, e.g. "3f9a0c1e Invoice.msg".
            string target = Path.Combine(saveDir, Guid.NewGuid().ToString("N")[..8] + " " + baseOut);
            try
            {
                // 9 = olMSGUnicode, so subjects in any script are kept. If
                // Outlook refuses it, 3 = olMSG, the older format, is tried.
                ((dynamic)it).SaveAs(target, 9);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Outlook could not save {Subject} as .msg, trying the older format", subject);
                try { ((dynamic)it).SaveAs(target, 3); }
                catch (Exception ex2) { Log.Warning(ex2, "Outlook SaveAs"); }
            }
            // Only files that reached disk are reported, so a list can come back empty (not null)
            // when every save failed.
            if (File.Exists(target)) saved.Add(target);
        }
        return saved;
    }

    internal static string Subject(object it)
    {
        dynamic d = it;
        // Items without a Subject throw on access; they and a null subject both become "".
        try { return (string)(d.Subject ?? ""); } catch { return ""; }
    }

    /// Connects to a running Outlook without starting one — the new Outlook does
    /// not register for this (0x800401E3), which is handled above.
    [System.Runtime.InteropServices.DllImport("ole32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = false)]
    private static extern void CLSIDFromProgID(string progId, out Guid clsid);

    [System.Runtime.InteropServices.DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid clsid, nint reserved,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)]
        out object obj);

    /// <summary>
    /// The name of whoever signed the file, if its signature is good; otherwise
    /// null. This is how an update says who it is from.
    /// </summary>
    public string? SignerOf(string path)
    {
        // The certificate read below is taken from the file without being checked, so the
        // operating system's verdict on the signature comes first.
        if (!Trust.IsValid(path)) return null;
        try
        {
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No signer on {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Windows Installer itself, so the window says "install" while the program
    /// rewrites its own files from outside. A log is written beside it, because
    /// an updater that fails silently is indistinguishable from one that never
    /// started.
    /// </summary>
    public void RunInstaller(string path)
    {
        var log = Path.Combine(Path.GetDirectoryName(path)!, "install.log");
        // An .msi goes through msiexec with a progress-only UI, no restart and a verbose log;
        // anything else is started directly with the same options and no log.
        string? args = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? $"/i \"{path}\" /passive /norestart LAUNCHAPP=1 /l*v \"{log}\"" : null;
        try
        {
            _ = args != null
                ? System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("msiexec.exe", args) { UseShellExecute = true })
                : System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/passive LAUNCHAPP=1") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new UserError("The update was not installed because Windows asked for permission and it was not given.");
        }
    }
}

/// <summary>Checks a signature against the operating system's own trust store, so no certificate of ours has to be pinned here.</summary>
internal static class Trust
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref TrustData data);

    public static bool IsValid(string path)
    {
        var file = new FileInfoStruct { cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FileInfoStruct>(), pcwszFilePath = path };
        // TrustData carries a pointer to the file info, so it needs an unmanaged copy that
        // outlives the call; it is freed in the finally block.
        nint pFile = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<FileInfoStruct>());
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(file, pFile, false);
            var d = new TrustData
            {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<TrustData>(),
                dwUIChoice = 2,          // silent
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,       // a file
                pFile = pFile,
                dwStateAction = 0,
                dwProvFlags = 0x80,      // revocation checked on the chain, not the root
            };
            // A local copy, because a readonly field cannot be passed by ref.
            var action = GenericVerifyV2;
            // Only a result of 0 counts as trusted; every other code, including an unsigned file,
            // gives false.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref d) == 0;
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pFile); }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfoStruct { public uint cbStruct; public string pcwszFilePath; public nint hFile; public nint pgKnownSubject; }

    /// <summary>
    /// Field order and widths must match the native structure exactly; cbStruct tells Windows which
    /// size it was given.
    /// </summary>
    private struct TrustData
    {
        public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData; public uint dwUIChoice;
        public uint fdwRevocationChecks; public uint dwUnionChoice; public nint pFile; public uint dwStateAction;
        public nint hWVTStateData; public nint pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings;
    }
}
