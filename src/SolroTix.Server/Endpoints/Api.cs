/*
 * Shared helpers for API endpoints: JSON error and success results, username and password checks,
 * and records that project user and asset entities into responses. The validators return a
 * localized message on failure and null on success. Usernames should pass through
 * NormalizeUsername before ValidateUsername, since the pattern accepts only lowercase.
 */
using System.Text.Json.Serialization;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

public static partial class Api
{
    /// <summary>Typed JSON error with an <c>error</c> message and optional <c>extra</c> payload.</summary>
    public static IResult Error(int status, string message, object? extra = null)
        => extra is null ? Results.Json(new { error = message }, statusCode: status)
                         : Results.Json(new { error = message, extra }, statusCode: status);

    public static IResult Ok(object? value) => Results.Ok(value);

    /// <summary>
    /// The first character must be a lowercase Latin or Cyrillic letter or a digit, followed by 1
    /// to 31 of those or dot, underscore or hyphen, so lengths run 2 to 32; "a" fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9а-яёіїєґ][a-z0-9а-яёіїєґ._-]{1,31}$")]
    private static partial System.Text.RegularExpressions.Regex UsernameRegex();

    /// <summary>
    /// Null becomes an empty string, which then fails ValidateUsername.
    /// </summary>
    public static string NormalizeUsername(string? s) => (s ?? "").Trim().ToLowerInvariant();

    public static string? ValidateUsername(string username)
        => UsernameRegex().IsMatch(username) ? null : L.T("srv.usernameRules");

    /// <summary>
    /// Null or under six characters fails: "abcde" returns the message, "abcdef" returns null.
    /// </summary>
    public static string? ValidatePassword(string? password)
        => password is null || password.Length < 6 ? L.T("srv.passwordShort") : null;
}

/// <summary>Safe projection of a user for API responses (never exposes hash/salt). Pattern-matchable.</summary>
public sealed record UserDto(int Id, string Username, string DisplayName, bool IsAdmin, string FolderName, DateTime CreatedAt, string? RecoveryEmail = null)
{
    public static UserDto From(User u) => new(u.Id, u.Username, u.DisplayName, u.IsAdmin, u.FolderName, u.CreatedAt, u.RecoveryEmail);
}

/// <summary>Asset row projection. Pattern-matchable (`a is { Deleted: false }`).</summary>
public sealed record AssetDto(long Id, string Sha256, string Name, long Size, string MimeType,
    DateTime TakenAt, DateTime UploadedAt, bool Deleted, long ChangeSeq, int ThumbState, int Width, int Height)
{
    /// <summary>
    /// Deleted is derived from whether DeletedAt has a value, and Name comes from OriginalName.
    /// </summary>
    public static AssetDto From(Asset a) => new(a.Id, a.Sha256, a.OriginalName, a.Size, a.MimeType,
        a.TakenAt, a.UploadedAt, a.DeletedAt != null, a.ChangeSeq, a.ThumbState, a.Width, a.Height);
}
