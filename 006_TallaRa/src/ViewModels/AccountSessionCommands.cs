using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using TallaRa.Services;

namespace TallaRa.ViewModels;

/// <summary>
/// Ana pencerenin Başlat / Durdur / Yeniden başlat komutları: hesabın bilgisayarındaki Agent'a
/// <see cref="ManagerHub"/> üzerinden gider, Agent'ın yanıtı Manager günlüğüne yazılır. WPF'e dokunmaz.
/// </summary>
public sealed class AccountSessionCommands(ManagerHub hub, Action<LogLevel, string, string> log)
{
    public Task<CommandResultMessage> StartAsync(AccountRowViewModel row, string origin) =>
        RunAsync(row, "Başlat", hub.StartAsync(row.Profile, origin));

    public Task<CommandResultMessage> StopAsync(AccountRowViewModel row, string origin) =>
        RunAsync(row, "Durdur", hub.StopAsync(row.Profile, origin));

    public Task<CommandResultMessage> RestartAsync(AccountRowViewModel row, string origin) =>
        RunAsync(row, "Yeniden başlat", hub.RestartAsync(row.Profile, origin));

    /// <summary>Hesapları bilgisayar başına eşzamanlılık sınırıyla sırayla başlatır (<see cref="AccountStartAllLogic.StartQueuedAsync"/>).</summary>
    public Task<int> StartQueuedAsync(IReadOnlyList<AccountRowViewModel> rows, Func<int> concurrency, string origin, CancellationToken cancellationToken = default) =>
        AccountStartAllLogic.StartQueuedAsync(rows, concurrency,
            async row => (await StartAsync(row, origin).ConfigureAwait(true)).Accepted,
            AccountStartAllLogic.PollInterval, cancellationToken);

    private async Task<CommandResultMessage> RunAsync(AccountRowViewModel row, string label, Task<CommandResultMessage> command)
    {
        // ConfigureAwait(true) keeps the log callback and the caller's continuation on the
        // caller's context.
        var result = await command.ConfigureAwait(true);
        // An empty or whitespace-only message adds nothing, so the log line has no trailing ": ".
        var detail = string.IsNullOrWhiteSpace(result.Message) ? string.Empty : ": " + result.Message;
        log(result.Accepted ? LogLevel.Info : LogLevel.Warning, row.ProfileName,
            label + (result.Accepted ? " kabul edildi" : " gönderilemedi") + detail);
        return result;
    }
}
