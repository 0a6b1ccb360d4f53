using System.Collections.Concurrent;
using System.Security.Cryptography;
using QRCoder;

namespace SolroTix.Server.Auth;

// Short-lived codes behind the QR sign-in: an administrator shows one, a phone
// scans it and is signed in as that account. Each code works once.
public sealed class PairingCodes
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly ConcurrentDictionary<string, (int UserId, DateTime Expires)> _codes = new();

    public (string Code, DateTime ExpiresAt) Create(int userId)
    {
        var code = new string(RandomNumberGenerator.GetItems<char>(Alphabet, 12));
        var expires = DateTime.UtcNow + Lifetime;
        _codes[code] = (userId, expires);
        return (code, expires);
    }

    public int? Take(string? code)
        => _codes.TryRemove((code ?? "").Trim(), out var e) && e.Expires > DateTime.UtcNow ? e.UserId : null;

    // The link the phone app reads from the QR code.
    public static string Link(string serverId, string certSha256, string code, IEnumerable<string> urls)
        => $"solrotix://pair?server={Uri.EscapeDataString(serverId)}&cert={certSha256}&code={Uri.EscapeDataString(code)}"
           + string.Concat(urls.Select(u => "&url=" + Uri.EscapeDataString(u)));

    public static string Svg(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new SvgQRCode(data).GetGraphic(4);
    }
}
