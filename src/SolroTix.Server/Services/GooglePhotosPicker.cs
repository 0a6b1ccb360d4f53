// PLACEHOLDER: replaced by the [picker] work.
namespace SolroTix.Server.Services;

public sealed class GooglePhotosPicker
{
    public string? Start(int userId, string sessionId, string accessToken) => throw new NotImplementedException();
    public bool UpdateToken(int userId, string accessToken) => false;
    public void Cancel(int userId) { }
    public object Snapshot(int userId) => new { };
}
