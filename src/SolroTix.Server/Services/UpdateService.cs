// PLACEHOLDER: replaced by the [updates] work.
namespace SolroTix.Server.Services;

public sealed class UpdateService
{
    public sealed record Package(string Version, string Path);
    public static string Platform => "linux";
    public static bool CanSelfUpdate => false;
    public static string? Notes() => null;
    public Package? Pending => null;
    public object Status() => new { };
    public Task<(Package? Package, string? Problem)> SaveUpload(Stream body, CancellationToken ct) => throw new NotImplementedException();
    public static bool IsNewer(string version) => false;
    public Package? FindAvailable() => null;
    public static bool SignatureOk(string path, string signature) => false;
    public static void SaveSignature(Package package, string signature) { }
    public void Schedule(Package package, string reason) { }
    public void ApplyPending() { }
    public string? Apply(string path) => null;
    public bool FailedBefore(string version) => false;
    public Task<string?> DownloadLatest(HttpClient client, CancellationToken ct) => Task.FromResult<string?>(null);
}
