// STAND-IN for the Windows desktop around the program (WinHostUi in 007: the system's file and folder
// dialogs, opening a file or link with the shell, an Outlook drop, WinVerifyTrust's signer of a file,
// msiexec for an update), which does not exist off Windows. Nobody is there to pick: the files "the
// person picks" are set beforehand by the caller, a folder dialog is cancelled, there is no Outlook
// drop and no good signature, and everything the program asks the desktop to open or install is
// recorded instead of done.
using System.Collections.Concurrent;
using Lorrazo.Api;

namespace Lorrazo.Stubs;

/// <summary>
/// An <see cref="IHostUi"/> whose answers are set by the caller. Each file dialog takes the next answer
/// queued for it; with none queued it answers null, as a cancelled dialog does.
/// </summary>
public sealed class TestHostUi : IHostUi
{
    /// <summary>The files picked in the next Open dialogs, one per dialog (null = cancelled).</summary>
    public ConcurrentQueue<string?> PickedFiles { get; } = new();

    /// <summary>The sets of files picked in the next multi-file Open dialogs (null = cancelled).</summary>
    public ConcurrentQueue<string[]?> PickedFileSets { get; } = new();

    /// <summary>Where the next Save dialogs save to (null = cancelled).</summary>
    public ConcurrentQueue<string?> SavePaths { get; } = new();

    /// <summary>Every file, folder, address or installer the program asked to open or run, in order.</summary>
    public ConcurrentQueue<string> Opened { get; } = new();

    public string? OpenFile(string title, string filter, string? initialDir) => Next(PickedFiles);

    public string[]? OpenFiles(string title, string filter, string? initialDir) => Next(PickedFileSets);

    public string? SaveFile(string title, string filter, string? fileName, string? initialDir) => Next(SavePaths);

    /// <summary>No folder dialog is answered here: cancelled.</summary>
    public string? PickFolder(string title, string? initialDir) => null;

    public void Open(string pathOrUrl) => Opened.Enqueue(pathOrUrl);

    /// <summary>There is no Outlook here: nothing was dropped.</summary>
    public List<string>? OutlookDragged(string? droppedName, string saveDir) => null;

    /// <summary>No signature is checked here (no WinVerifyTrust): no file counts as well signed.</summary>
    public string? SignerOf(string path) => null;

    public void RunInstaller(string path) => Opened.Enqueue(path);

    private static T? Next<T>(ConcurrentQueue<T?> answers) where T : class =>
        answers.TryDequeue(out var answer) ? answer : null;
}
