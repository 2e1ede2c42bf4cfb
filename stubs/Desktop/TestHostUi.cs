// STAND-IN for the Windows desktop around the program (WinHostUi in 007: the system's file and folder
// dialogs, opening a file or link with the shell, an Outlook drop, WinVerifyTrust's signer of a file,
// msiexec for an update), which does not exist off Windows. Nobody is there to pick: what "the person
// picks" is set beforehand by the caller, and everything the program asks the desktop to open or
// install is recorded instead of done.
using System.Collections.Concurrent;
using Lorrazo.Api;

namespace Lorrazo.Stubs;

/// <summary>
/// An <see cref="IHostUi"/> whose answers are set by the caller. Each dialog takes the next answer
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

    /// <summary>The folders picked in the next folder dialogs (null = cancelled).</summary>
    public ConcurrentQueue<string?> PickedFolders { get; } = new();

    /// <summary>What an Outlook drop hands over: the .msg files it saved (null = nothing selected in Outlook).</summary>
    public List<string>? Dragged { get; set; }

    /// <summary>Who signed any file asked about (null = no good signature).</summary>
    public string? Signer { get; set; }

    /// <summary>Every file, folder or address the program asked to open, in order.</summary>
    public ConcurrentQueue<string> Opened { get; } = new();

    /// <summary>Every installer the program asked to run, in order.</summary>
    public ConcurrentQueue<string> Installed { get; } = new();

    public string? OpenFile(string title, string filter, string? initialDir) => Next(PickedFiles);

    public string[]? OpenFiles(string title, string filter, string? initialDir) => Next(PickedFileSets);

    public string? SaveFile(string title, string filter, string? fileName, string? initialDir) => Next(SavePaths);

    public string? PickFolder(string title, string? initialDir) => Next(PickedFolders);

    public void Open(string pathOrUrl) => Opened.Enqueue(pathOrUrl);

    public List<string>? OutlookDragged(string? droppedName, string saveDir) => Dragged;

    public string? SignerOf(string path) => Signer;

    public void RunInstaller(string path) => Installed.Enqueue(path);

    private static T? Next<T>(ConcurrentQueue<T?> answers) where T : class =>
        answers.TryDequeue(out var answer) ? answer : null;
}
