/*
 * Defines the rows of the app's SQLite database and the EF Core context that maps them to tables.
 * OnModelCreating names each table, adds lookup indexes, and stores the two decimal columns as
 * doubles. Open builds a context on a file path and creates the schema when the database is empty.
 * The caller owns the returned context and must dispose it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Lorrazo.Data;

public sealed class UserRow
{
    /// <summary>
    /// The key is generated in memory when the object is built, not by the database.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Initials { get; set; } = "";
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public Role Role { get; set; } = Role.User;
    public bool Active { get; set; } = true;
    public string? PendingCode { get; set; }
    public DateTime? PendingCodeExpires { get; set; }

    /// <summary>Failed logins in a row.</summary>
    public int FailedAttempts { get; set; }

    /// <summary>Logging in is refused until this time.</summary>
    public DateTime? LockedUntil { get; set; }
    /// <summary>
    /// Local time at construction, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastLogin { get; set; }

    /// <summary>Derived from the two name parts, so there is nothing to keep
    /// in sync if either one's edited.</summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
}

/// <summary>One dated row per accepted licence text: which account it was
/// for, which wording they saw, and when.</summary>
public sealed class EulaAcceptanceRow
{
    /// <summary>
    /// An int key named Id is generated by the database on insert, by EF convention.
    /// </summary>
    public int Id { get; set; }
    public Guid UserId { get; set; }
    public string EulaVersion { get; set; } = "";
    public DateTime AcceptedAt { get; set; }
}

public sealed class SettingRow
{
    public int Id { get; set; }
    public Guid? UserId { get; set; }   // null = app-wide
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}

public sealed class EstimateRow
{
    /// <summary>
    /// There is no default here, unlike UserRow, so the Id stays Guid.Empty unless the caller sets
    /// it.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public string BidNumber { get; set; } = "";
    public string? ProjectNumber { get; set; }
    public string? ProjectName { get; set; }
    public string? GcName { get; set; }
    public string? GcContact { get; set; }
    public string? Salesman { get; set; }
    public string Status { get; set; } = "Draft";
    public DateTime? BidDueDate { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Starts at 1 for a new estimate.
    /// </summary>
    public int Version { get; set; } = 1;
    public bool Ignored { get; set; }
    public bool IsSample { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
}

public sealed class EstimateFieldRow
{
    /// <summary>
    /// A long key, since every estimate adds one row per field.
    /// </summary>
    public long Id { get; set; }
    public Guid EstimateId { get; set; }
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}

public sealed class ChangeLogRow
{
    /// <summary>
    /// The key is generated in memory, and At defaults to local time at construction.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EstimateId { get; set; }
    public string? FileName { get; set; }
    public int Version { get; set; }
    public string? Username { get; set; }
    public DateTime At { get; set; } = DateTime.Now;
    public string? Summary { get; set; }
}

/// <summary>Kind names the list a row belongs to.</summary>
public sealed class PriceBookRow
{
    /// <summary>
    /// Generated by the database on insert. Name and Kind together are what CompanyStore looks rows
    /// up by.
    /// </summary>
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal? Number { get; set; }
    public string? Text { get; set; }
    public int Sort { get; set; }
}

public sealed class OutboxRow
{
    /// <summary>
    /// As with the other Guid-keyed rows, the Id and CreatedAt are filled in when the object is
    /// built.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Kind { get; set; } = "";
    public string Payload { get; set; } = "";
    public DateTime? SentAt { get; set; }
}

/// <summary>
/// One context over all tables. It is a DbContext, so a single instance should not be shared across
/// threads.
/// </summary>
public sealed class LorrazoDb : DbContext
{
    public LorrazoDb(DbContextOptions<LorrazoDb> o) : base(o) { }
    public DbSet<UserRow> Users => Set<UserRow>();
    public DbSet<EulaAcceptanceRow> EulaAcceptances => Set<EulaAcceptanceRow>();
    public DbSet<SettingRow> Settings => Set<SettingRow>();
    public DbSet<EstimateRow> Estimates => Set<EstimateRow>();
    public DbSet<EstimateFieldRow> EstimateFields => Set<EstimateFieldRow>();
    public DbSet<ChangeLogRow> ChangeLog => Set<ChangeLogRow>();
    public DbSet<PriceBookRow> PriceBook => Set<PriceBookRow>();
    public DbSet<OutboxRow> Outbox => Set<OutboxRow>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The unique index makes a second user with the same Username fail at SaveChanges.
        b.Entity<UserRow>().ToTable("Users").HasIndex(x => x.Username).IsUnique();
        // FullName is computed, so it gets no column.
        b.Entity<UserRow>().Ignore(x => x.FullName);
        b.Entity<EulaAcceptanceRow>().ToTable("EulaAcceptances");
        // This index is not unique, so nothing here stops two settings with the same user and key.
        b.Entity<SettingRow>().ToTable("Settings").HasIndex(x => new { x.UserId, x.Key });
        // Also not unique, so two of one owner's estimates can share a bid number.
        b.Entity<EstimateRow>().ToTable("Estimates").HasIndex(x => new { x.OwnerId, x.BidNumber });
        // Stored as a double, so amounts round to double precision beyond about fifteen
        // significant digits.
        b.Entity<EstimateRow>().Property(x => x.Amount).HasConversion<double>();
        b.Entity<EstimateFieldRow>().ToTable("EstimateFields").HasIndex(x => new { x.EstimateId, x.Key });
        b.Entity<ChangeLogRow>().ToTable("ChangeLog").HasIndex(x => x.EstimateId);
        // Supports the per-list lookups by Kind, such as those made by CompanyStore.
        b.Entity<PriceBookRow>().ToTable("PriceBook").HasIndex(x => x.Kind);
        b.Entity<PriceBookRow>().Property(x => x.Number).HasConversion<double?>();
        b.Entity<OutboxRow>().ToTable("Outbox");
    }

    public static LorrazoDb Open(string path)
    {
        var opts = new DbContextOptionsBuilder<LorrazoDb>().UseSqlite("Data Source=" + path).Options;
        var db = new LorrazoDb(opts);
        // EnsureCreated builds every table when the database has none. On an existing database it
        // changes nothing, so tables or columns added to the model later are not added to an older
        // file.
        db.Database.EnsureCreated();
        return db;
    }
}
