using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Data;

// The whole database: one SQLite file in the data folder.
public sealed class AppDb(AppPaths paths) : DbContext
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<Upload> Uploads => Set<Upload>();
    public DbSet<Album> Albums => Set<Album>();
    public DbSet<AlbumItem> AlbumItems => Set<AlbumItem>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={paths.DbFile}");

    // Every time is written as UTC; SQLite keeps no kind, so it is put back on reading.
    protected override void ConfigureConventions(ModelConfigurationBuilder conventions)
    {
        conventions.Properties<DateTime>().HaveConversion<UtcConverter>();
        conventions.Properties<DateTime?>().HaveConversion<UtcConverter>();
    }

    private sealed class UtcConverter() : ValueConverter<DateTime, DateTime>(
        v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Every request looks its device up by the token hash.
        model.Entity<Device>().HasIndex(d => d.TokenHash).IsUnique();
        model.Entity<Asset>().HasIndex(a => new { a.UserId, a.Sha256 });
        model.Entity<AlbumItem>().HasKey(i => new { i.AlbumId, i.AssetId });
    }
}

public sealed class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool IsAdmin { get; set; }
    public string FolderName { get; set; } = "";
    public string? RecoveryEmail { get; set; }
    public DateTime CreatedAt { get; set; }
}

// One signed-in phone or browser. The token itself is never stored, only its hash.
public sealed class Device
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime LastSeenAt { get; set; }
}

public sealed class Asset
{
    public long Id { get; set; }
    public int UserId { get; set; }
    // Null for files that came from an import rather than a phone.
    public int? DeviceId { get; set; }
    public string Sha256 { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Size { get; set; }
    public string MimeType { get; set; } = "";
    public DateTime TakenAt { get; set; }
    public DateTime UploadedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public long ChangeSeq { get; set; }
    public int ThumbState { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

// A resumable upload that has not reached its declared size yet.
public sealed class Upload
{
    public string Id { get; set; } = "";
    public int UserId { get; set; }
    public int DeviceId { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string MimeType { get; set; } = "";
    public DateTime? TakenAt { get; set; }
    public long Received { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class Album
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public string Name { get; set; } = "";
    public bool IsShared { get; set; }
    public long? CoverAssetId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class AlbumItem
{
    public int AlbumId { get; set; }
    public long AssetId { get; set; }
    public int AddedByUserId { get; set; }
    public DateTime AddedAt { get; set; }
}

// The thumbnail column of an asset. Stored as a number, the same as the API shows it.
public static class ThumbState
{
    public const int Pending = 0, Ready = 1, Failed = 2, Skipped = 3;
}

// The change number every sync cursor is built on. It carries on from the
// highest one in the database, so a restart never hands out a number twice.
public sealed class AssetSequence(long last)
{
    private long _last = last;

    public long Next() => Interlocked.Increment(ref _last);
}
