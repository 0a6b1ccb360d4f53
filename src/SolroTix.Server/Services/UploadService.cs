using System.Collections.Concurrent;
using System.Security.Cryptography;
using SolroTix.Server.Data;
using SolroTix.Server.Endpoints;
using SolroTix.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

public sealed record CreateUploadRequest(
    string FileName,
    long Size,
    string Sha256,
    string? MimeType,
    DateTime? TakenAt);

// --- Upload activity tracking -------------------------------------------------
//
// The transfer itself happens over plain HTTP, so anything that is about to cause
// a process restart has to be able to see whether an upload or download is still
// moving, and wait for it to finish.
//
// "No activity for a while" together with "no open transfers" is a conservative
// signal that the clients have gone quiet.
public static class UploadActivity
{
    /// <summary>
    /// Process-wide counters, shared by every request and read by whatever gates a restart.
    /// </summary>
    static int _active;
    /// <summary>
    /// Kept as ticks in a long, because Interlocked can read and write a long atomically but not a
    /// DateTime.
    /// </summary>
    static long _lastTicks = DateTime.UtcNow.Ticks;

    /// Number of uploads/downloads in flight right now.
    public static int Active => Volatile.Read(ref _active);

    public static DateTime LastActivity =>
        new(Interlocked.Read(ref _lastTicks), DateTimeKind.Utc);

    /// Call whenever bytes change hands.
    public static void Touch() => Interlocked.Exchange(ref _lastTicks, DateTime.UtcNow.Ticks);

    /// Track one upload/download. Dispose (via using) when it ends, however it ends.
    public static IDisposable Begin()
    {
        Interlocked.Increment(ref _active);
        Touch();
        return new Scope();
    }

    sealed class Scope : IDisposable
    {
        int _done;
        public void Dispose()
        {
            // Only the first Dispose counts, so a double dispose cannot push the count below the
            // real number of transfers.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            Interlocked.Decrement(ref _active);
            Touch();
        }
    }

    /// True when nothing is moving and the last transfer activity is at least `quiet` old.
    public static bool IsQuiet(TimeSpan quiet) =>
        Active == 0 && DateTime.UtcNow - LastActivity >= quiet;
}

// Resumable, chunked uploads.
//
// Bytes are appended at the offset the server says it has. Every write goes to a
// temp file; only once the byte count reaches the declared size is the file
// hashed, checked, and moved into storage. That means a half-finished upload can
// never masquerade as a real photo, and an interrupted one simply picks up where
// it left off.
public sealed class UploadService(
    AppDb db,
    StorageService storage,
    AppPaths paths,
    AssetSequence seq,
    ThumbnailQueue thumbs,
    ILogger<UploadService> log)
{
    // Large enough for a video straight off a phone.
    public const long MaxFileSize = 64L * 1024 * 1024 * 1024;

    // Serialises appends for one upload id.
    internal static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    public string TempPath(string id) => Path.Combine(paths.UploadsDir, id + ".part");

    // Starts a resumable upload. With skipKnown, a file the user already has is
    // answered at once: a phone that sends its whole camera roll again sends nothing twice.
    public async Task<IResult> CreateAsync(int userId, int deviceId, CreateUploadRequest req, bool skipKnown)
    {
        // Lower-cased, because FinalizeAsync compares it with a lower-case hex digest.
        var sha = (req.Sha256 ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(req.FileName)) return Api.Error(400, L.T("srv.fileNameRequired"));
        // Empty files are refused. The cap is 64 GiB, which is 68,719,476,736 bytes.
        if (req.Size < 1 || req.Size > MaxFileSize) return Api.Error(400, L.T("srv.badFileSize"));
        if (sha.Length != 64 || !sha.All(char.IsAsciiHexDigit)) return Api.Error(400, L.T("srv.badSha256"));

        // Matched on user and hash only; the name is ignored. The answer has the same shape as a
        // finished upload's.
        if (skipKnown && await db.Assets.FirstOrDefaultAsync(a => a.UserId == userId && a.Sha256 == sha) is { } known)
            return Results.Ok(new { status = "completed", id = known.Id, size = known.Size });

        var name = StorageService.SafeFileName(req.FileName);
        var upload = new Upload
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = userId,
            DeviceId = deviceId,
            FileName = name,
            Size = req.Size,
            Sha256 = sha,
            MimeType = string.IsNullOrWhiteSpace(req.MimeType) ? MimeTypes.For(name) : req.MimeType.Trim(),
            TakenAt = SaneDate(req.TakenAt),
            UpdatedAt = DateTime.UtcNow,
        };
        // The empty temp file exists before the row does, so the first append opens it at offset
        // 0.
        File.Create(TempPath(upload.Id)).Dispose();
        db.Uploads.Add(upload);
        await db.SaveChangesAsync();
        return Pending(upload);
    }

    public async Task<IResult> StatusAsync(int userId, string id)
    {
        var upload = await db.Uploads.FirstOrDefaultAsync(u => u.Id == id && u.UserId == userId);
        if (upload is null) return Api.Error(404, L.T("srv.uploadNotFound"));
        SyncReceived(upload);
        // Persist the reconciled count, or the next GET would trust a stale DB value.
        await db.SaveChangesAsync();
        return Pending(upload);
    }

    public async Task<IResult> CancelAsync(int userId, string id)
    {
        var upload = await db.Uploads.FirstOrDefaultAsync(u => u.Id == id && u.UserId == userId);
        if (upload is null) return Api.Error(404, L.T("srv.uploadNotFound"));

        DeleteTemp(id);
        db.Uploads.Remove(upload);
        await db.SaveChangesAsync();
        Locks.TryRemove(id, out _);
        return Results.Ok(new { ok = true });
    }

    public async Task<IResult> AppendAsync(int userId, string id, long offset, Stream body,
        CancellationToken aborted)
    {
        // Whatever happens below — a lock timeout, a bad offset, or the transfer
        // running to the end — this needs to come out with us, or the restart gate
        // could wait forever on a "transfer" that is actually finished.
        using var _ = UploadActivity.Begin();

        // One semaphore per upload id. A second append for the same id waits up to 30 seconds,
        // then gets 423.
        var gate = Locks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(TimeSpan.FromSeconds(30), aborted))
            return Api.Error(423, L.T("srv.uploadBusy"));

        try
        {
            // Past the lock, file and database work use CancellationToken.None. Bytes already read
            // are then still written and counted when the client goes away.
            var upload = await db.Uploads.FirstOrDefaultAsync(u => u.Id == id && u.UserId == userId, CancellationToken.None);
            if (upload is null) return Api.Error(404, L.T("srv.uploadNotFound"));

            SyncReceived(upload);
            // The client and server must agree on where to continue from. A mismatch
            // means the client resumed off stale state; tell it the real offset.
            if (offset != upload.Received)
            {
                // Persist the reconciled count before telling the client where to
                // resume, so later status requests report the same value.
                await db.SaveChangesAsync(CancellationToken.None);
                return Results.Json(new { error = L.T("srv.offsetMismatch"), offset = upload.Received }, statusCode: 409);
            }

            long written = 0;
            bool overflow = false;
            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                await using var fs = new FileStream(TempPath(id), FileMode.Open, FileAccess.Write,
                    FileShare.None, bufferSize: 64 * 1024, useAsync: true);
                // SyncReceived has just matched Received to the file length, so this is the end of
                // the file.
                fs.Seek(upload.Received, SeekOrigin.Begin);

                try
                {
                    int n;
                    while ((n = await body.ReadAsync(buffer, aborted)) > 0)
                    {
                        // Never trust Content-Length or chunk size: count what actually arrives.
                        var remaining = upload.Size - upload.Received - written;
                        // Example: with Size 100, Received 60 and written 30, remaining is 10, so
                        // a 64 KiB block is cut to 10 bytes. The cast cannot overflow because
                        // remaining is below n.
                        if (n > remaining) { overflow = true; n = (int)remaining; }

                        await fs.WriteAsync(buffer.AsMemory(0, n), CancellationToken.None);
                        written += n;
                        // Every block that lands proves the connection is still alive; the
                        // post-transfer quiet window then measures from the last byte.
                        UploadActivity.Touch();
                        // The part that fits is kept; the excess is reported only after the count
                        // is saved.
                        if (overflow) break;
                    }
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException)
                {
                    // A dropped connection is normal on mobile. Keep what we have; the
                    // client will re-ask the server for the offset and resume.
                    log.LogInformation("Upload {Id} interrupted after {Bytes} bytes", id, written);
                }
                await fs.FlushAsync(CancellationToken.None);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }

            // Saved even after an interruption or overflow, so the next offset matches the file.
            upload.Received += written;
            upload.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(CancellationToken.None);

            if (overflow) return Api.Error(400, L.T("srv.tooMuchData"));
            if (upload.Received < upload.Size) return Pending(upload);

            return await FinalizeAsync(upload);
        }
        finally
        {
            gate.Release();
        }
    }

    async Task<IResult> FinalizeAsync(Upload upload)
    {
        var temp = TempPath(upload.Id);

        // Hash the finished file before it is allowed to become an asset. This is
        // what lets the user trust that a backup is byte-for-byte identical.
        string actual;
        await using (var fs = File.OpenRead(temp))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();

        // A mismatch discards the upload entirely; the client has to start again with a new id.
        if (actual != upload.Sha256)
        {
            log.LogWarning("Upload {Id} ({Name}) failed hash check", upload.Id, upload.FileName);
            DeleteTemp(upload.Id);
            db.Uploads.Remove(upload);
            await db.SaveChangesAsync();
            Locks.TryRemove(upload.Id, out _);
            return Api.Error(422, L.T("srv.checksumMismatch"));
        }

        var user = await db.Users.FindAsync(upload.UserId) ?? throw new InvalidOperationException("User not found");

        var now = DateTime.UtcNow;
        // Without a usable date, the upload time decides the date folder and the file stamp.
        var taken = upload.TakenAt ?? now;
        var relative = storage.MoveIntoStorage(temp, user.FolderName, taken, upload.FileName);

        // Also keep the original date as the file's last-write stamp, so it survives
        // a copy out of the folder even without our database.
        try
        {
            File.SetLastWriteTimeUtc(storage.Absolute(relative), taken);
        }
        catch { /* non-fatal */ }

        var asset = new Asset
        {
            UserId = upload.UserId,
            DeviceId = upload.DeviceId,
            Sha256 = upload.Sha256,
            OriginalName = upload.FileName,
            RelativePath = relative,
            Size = upload.Size,
            MimeType = upload.MimeType,
            TakenAt = taken,
            UploadedAt = now,
            ChangeSeq = seq.Next(),
        };

        db.Assets.Add(asset);
        db.Uploads.Remove(upload);
        await db.SaveChangesAsync();
        // Removed only after the row is gone. The gate held by AppendAsync is still released in
        // its finally.
        Locks.TryRemove(upload.Id, out _);

        // The list can show this image now; the thumbnail is catching up in the
        // background.
        thumbs.Notify();

        log.LogInformation("Saved {Path} ({Size} bytes) for {User}", relative, upload.Size, user.Username);
        return Results.Ok(new { status = "completed", id = asset.Id, size = upload.Size });
    }

    // The temp file is the source of truth for how many bytes we have; the DB
    // value can lag behind a write that completed just before a crash.
    void SyncReceived(Upload upload)
    {
        var path = TempPath(upload.Id);
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            // A missing temp file is recreated empty, so the upload restarts at 0 instead of
            // failing.
            File.Create(path).Dispose();
            upload.Received = 0;
            return;
        }
        // Clamped to the declared size. A 120-byte file for a 100-byte upload is cut to 100. A
        // file shorter than the stored count, such as 50 against 80, sets Received to 50.
        var actual = Math.Min(info.Length, upload.Size);
        if (info.Length > actual || actual < upload.Received)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Write);
            fs.SetLength(actual);
        }
        upload.Received = actual;
    }

    void DeleteTemp(string id)
    {
        // Errors are ignored: a leftover temp file must not stop a cancel or a cleanup.
        try { File.Delete(TempPath(id)); } catch { }
    }

    static IResult Pending(Upload u) =>
        Results.Ok(new { status = "pending", upload = u.Id, received = u.Received, size = u.Size });

    // EXIF dates sometimes come back with nonsense values (1970 from a camera with
    // no RTC, or a date from the future). Keep them only if they look sane.
    static DateTime? SaneDate(DateTime? d)
    {
        if (d is null) return null;
        // An unspecified kind is taken as UTC, not as local time.
        var utc = d.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(d.Value, DateTimeKind.Utc)
            : d.Value.ToUniversalTime();
        // A 1970 date, or anything more than two days ahead of now, is dropped.
        if (utc.Year < 1971 || utc > DateTime.UtcNow.AddDays(2)) return null;
        return utc;
    }
}
