using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Serilog;
using Lorrazo.Contracts;
using Lorrazo.Calc;
using Lorrazo.Data;
using Microsoft.EntityFrameworkCore;
using Lorrazo.Pdf;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

/// <summary>
/// An error whose message is meant to be shown to the user.
/// </summary>
public sealed class UserError : Exception
{
    /// <summary>
    /// The message must be fit to show as it is. The updater copies a UserError's message straight
    /// into Error.
    /// </summary>
    public UserError(string message) : base(message) { }
    // What demo mode switched off, when that is the cause of this error.
    public string? DemoOff { get; set; }
}

/// <summary>
/// The screen used in demo mode: picking files to import or export is refused,
/// everything else goes to the real screen.
/// </summary>
internal sealed class DemoUi : IHostUi
{
    private readonly IHostUi inner;
    public DemoUi(IHostUi ui) { inner = ui; }
    /// <summary>
    /// What is actually on the screen underneath.
    /// </summary>
    public IHostUi Inner => inner;
    public const string ExportWhat = "Exporting files";
    public const string ImportWhat = "Importing files";

    /// <summary>
    /// DemoOff carries the same text, so a caller can tell a demo refusal from other user errors.
    /// </summary>
    public static UserError Off(string what) =>
        new UserError(DemoMode.Off(what)) { DemoOff = what };

    /// <summary>
    /// Picking a file throws instead of returning null, so a demo refusal is never taken for the
    /// user closing the dialog.
    /// </summary>
    public string? OpenFile(string title, string filter, string? initialDir) => throw Off(ImportWhat);
    public string[]? OpenFiles(string title, string filter, string? initialDir) => throw Off(ImportWhat);
    public string? SaveFile(string title, string filter, string? fileName, string? initialDir) => throw Off(ExportWhat);
    /// <summary>
    /// Opening, folder picking, signer lookup and running the installer pass through, so updates
    /// still work in demo mode.
    /// </summary>
    public void Open(string pathOrUrl) => inner.Open(pathOrUrl);
    public string? PickFolder(string title, string? initialDir) => inner.PickFolder(title, initialDir);
    public List<string>? OutlookDragged(string? droppedName, string saveDir) => throw Off(ImportWhat);
    public string? SignerOf(string path) => inner.SignerOf(path);
    public void RunInstaller(string path) => inner.RunInstaller(path);
}
