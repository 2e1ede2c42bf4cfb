namespace Lorrazo.Api;

/// <summary>
/// What the desktop around the program does for it: the operating system's own
/// pickers, opening a file or link, an Outlook drop, a file's signer and the
/// installer. The Windows window gives <c>WinHostUi</c>; the demo wraps it in <c>DemoUi</c>.
/// </summary>
public interface IHostUi
{
    /// <summary>One file picked to open, or null when the person cancels.</summary>
    string? OpenFile(string title, string filter, string? initialDir);

    /// <summary>Several files picked to open, or null when the person cancels.</summary>
    string[]? OpenFiles(string title, string filter, string? initialDir);

    /// <summary>Where to save, or null when the person cancels.</summary>
    string? SaveFile(string title, string filter, string? fileName, string? initialDir);

    /// <summary>A folder picked, or null when the person cancels.</summary>
    string? PickFolder(string title, string? initialDir);

    /// <summary>Opens a file, folder or web address with the program the system gives it.</summary>
    void Open(string pathOrUrl);

    /// <summary>The messages dropped off Outlook, saved as .msg files in <paramref name="saveDir"/>; null when there are none.</summary>
    List<string>? OutlookDragged(string? droppedName, string saveDir);

    /// <summary>Who signed the file, when its signature is good; otherwise null.</summary>
    string? SignerOf(string path);

    /// <summary>Starts the installer of a downloaded update.</summary>
    void RunInstaller(string path);
}

/// <summary>
/// Keeps secrets (mail passwords, tokens, keys) readable only by this user on this PC.
/// </summary>
public interface ISecretBox
{
    /// <summary>The secret sealed, as text to store.</summary>
    string Protect(string plain);

    /// <summary>The secret back, or null when the text is not one this box sealed.</summary>
    string? Unprotect(string stored);
}
