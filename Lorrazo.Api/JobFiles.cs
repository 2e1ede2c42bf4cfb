/*
 * Describes a job's file index as plain settable classes: a JfIndex holds the folder names and one
 * JfFile per stored file, plus an optional JfPrinted record. Current and Ext are computed from a
 * file's fields and are not stored.
 */
using System.IO.Compression;
using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

public sealed class JfIndex
{
   public int V { get; set; } = 1; public string? Owner { get; set; }
   public string? Bid { get; set; }
   public string? Project { get; set; }
   public long Stamp { get; set; }
   /// <summary>
   /// Each index gets its own copy of the default folder names, so adding a folder to one index
   /// leaves JobFolder.DefaultFolders and other indexes unchanged.
   /// </summary>
   public List<string> Folders { get; set; } = new(JobFolder.DefaultFolders);
   public List<JfFile> Files { get; set; } = new();
   public JfPrinted? Printed { get; set; }
}

public sealed class JfFile
{
   public string Id { get; set; } = ""; public string Name { get; set; } = "";
   /// <summary>
   /// An entry with no folder set falls into "Other".
   /// </summary>
   public string Folder { get; set; } = "Other";
   public string? Source { get; set; }
   public string Rel { get; set; } = ""; public string Sha { get; set; } = ""; public long Size { get; set; }
   public string Added { get; set; } = ""; public string By { get; set; } = ""; public List<string> Tags { get; set; } = new();
   public string? ReplacedBy { get; set; }
   public string Kind { get; set; } = "file";
   public int Rev { get; set; } = 1;
   public string? SharedSha { get; set; }
   public string? Note { get; set; }
   public bool WorkOrder { get; set; }
   public bool Attach { get; set; }
   public bool Ack { get; set; }
   public string? AckDate { get; set; }
   public int? Co { get; set; }
   public string? Deleted { get; set; } public string? DeletedBy { get; set; }
   public long Mtime { get; set; } = 0;
   public string? Changed { get; set; }
   public bool Missing { get; set; }

   // Email fields
   public string? Url { get; set; }
   public string? From { get; set; }
   public string? To { get; set; }
   public string? Sent { get; set; }
   public string? Subject { get; set; }
   public string? Parent { get; set; }
   public int? Pages { get; set; }

   /// <summary>
   /// Both fields must be null: an entry with ReplacedBy set and Deleted null is not current.
   /// </summary>
   public bool Current => Deleted == null && ReplacedBy == null;
   /// <summary>
   /// Lowercased, so "Plan.PDF" gives ".pdf"; a name without an extension gives an empty string.
   /// </summary>
   public string Ext => Path.GetExtension(Name).ToLowerInvariant();
}

public sealed class JfPrinted { public string Name { get; set; } = ""; public string At { get; set; } = ""; public string? View { get; set; } }
