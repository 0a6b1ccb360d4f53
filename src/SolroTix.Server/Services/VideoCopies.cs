// PLACEHOLDER: replaced by the [video] work.
namespace SolroTix.Server.Services;

public sealed class VideoCopies
{
    public void Prune(HashSet<long> alive) { }
    public List<long> WantedIds() => [];
    public bool Exists(long id) => false;
    public bool Failed(long id) => false;
    public string? Ffmpeg() => null;
    public Task<bool> EnsureTool(HttpClient client, CancellationToken ct, bool updateCheck = false) => Task.FromResult(false);
    public Task<bool> Make(long id, string sourcePath, CancellationToken ct) => Task.FromResult(false);
}
