// PLACEHOLDER: replaced by the [takeout] work.
namespace SolroTix.Server.Services;

public sealed class GoogleImport
{
    public bool IsBusy => false;
    public bool LastCompleted => false;
    public int? UserId => null;
    public string? StartScan(string path) => throw new NotImplementedException();
    public string? StartImport(int userId, List<string> groups) => throw new NotImplementedException();
    public string? StartImportArchives(int userId, List<string> all, List<string> pending) => throw new NotImplementedException();
    public void Cancel() { }
    public object Snapshot() => new { };
}
