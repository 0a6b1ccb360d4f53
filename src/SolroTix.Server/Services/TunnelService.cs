// PLACEHOLDER: replaced by the [tunnel] work.
namespace SolroTix.Server.Services;

public sealed class TunnelService : BackgroundService
{
    public static string? ActiveRelayUrl => null;
    public static string FrpcPath => Path.Combine(AppContext.BaseDirectory, "frpc");
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
