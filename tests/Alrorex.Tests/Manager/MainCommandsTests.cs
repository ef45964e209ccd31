using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Tests.Agent;
using Microsoft.Data.Sqlite;
using TallaRa.Data;
using TallaRa.Services;
using TallaRa.ViewModels;
using Xunit;

namespace Alrorex.Tests.Manager;

/// <summary>Ana pencerenin Başlat ve "Tümünü başlat" komutlarının kullandığı mantık.</summary>
public class MainCommandsTests
{
    private static ProfileRecord Profile(string name, Guid computerId, bool excluded = false) => new()
    {
        Name = name, ComputerId = computerId, Username = "oyuncu", PasswordProtected = SecretProtector.Protect("parola"),
        ServerName = "Sunucu", SilkroadDirectory = "/oyun", ProxyKind = ProxyKind.None, ExcludeFromStartAll = excluded,
    };

    /// <summary>
    /// This sets a row's state directly, the way an agent status update would.
    /// </summary>
    private static void SetState(AccountRowViewModel row, SessionState state, ComputerState computer) =>
        row.Update(new SessionView(computer.ComputerId,
            new SessionStatus { ProfileId = row.Id, State = state, WorkerRunning = true }, DateTime.UtcNow), computer);

    [Fact]
    public async Task StartSendsTheCommandThroughTheHubAndTheRefusedStatusReachesTheRow()
    {
        await using var agent = await TestAgent.StartAsync();
        var db = new ManagerDatabase(Path.Combine(agent.Root, "manager", "manager.db"));
        await using (var hub = new ManagerHub(db, agent.PipeName))
        {
            hub.Start();
            var local = hub.Computers.Single(c => c.Kind == ComputerKind.Local);
            await AgentHubTests.WaitUntil(() => local.Connected && local.AgentInstance == agent.Hub.InstanceId);
            var row = new AccountRowViewModel(Profile("Hesap-01", local.ComputerId), local.Name);
            // The row follows only session updates for its own profile.
            hub.SessionChanged += view => { if (view.Status.ProfileId == row.Id) row.Update(view, hub.Computer(local.ComputerId)); };
            var log = new List<(LogLevel Level, string Profile, string Text)>();
            // The log list is locked because callbacks may arrive while assertions read it.
            var commands = new AccountSessionCommands(hub, (level, profile, text) => { lock (log) log.Add((level, profile, text)); });

            var result = await commands.StartAsync(row, "Test › Ana pencere › Başlat");

            // Accepted means the agent took the command. The worker's refusal arrives later as a
            // status update.
            Assert.True(result.Accepted, result.Message);
            Assert.Contains(log, l => l.Level == LogLevel.Info && l.Profile == "Hesap-01" && l.Text.StartsWith("Başlat kabul edildi"));
            // The licence check refuses the worker; the agent's status turns the row into an error.
            await AgentHubTests.WaitUntil(() => row.State == SessionState.Error);
            Assert.Equal(MainStatusKind.Error, row.StatusKind);
            // The error text names the licence file the check could not use.
            Assert.Contains("license-client.json", row.LastError);
        }
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public async Task StartAllSkipsExcludedAndActiveAccountsAndKeepsToTheConcurrencyPerComputer()
    {
        var a = new ComputerState { ComputerId = Guid.NewGuid(), Name = "A", Kind = ComputerKind.Local, Connected = true };
        var b = new ComputerState { ComputerId = Guid.NewGuid(), Name = "B", Kind = ComputerKind.Remote, Connected = true };
        var rows = new List<AccountRowViewModel>();
        foreach (var (name, computer, excluded) in new[] { ("a1", a, false), ("a2", a, false), ("a3", a, false), ("a4", a, false),
                     ("a5", a, true), ("b1", b, false), ("b2", b, false) })
        {
            var row = new AccountRowViewModel(Profile(name, computer.ComputerId, excluded), computer.Name);
            row.Update(null, computer);
            rows.Add(row);
        }
        // a4 is already in game, so it is not eligible. a5 is excluded by its profile.
        SetState(rows[3], SessionState.InGame, a);

        var eligible = AccountStartAllLogic.Eligible(rows);
        Assert.Equal(["a1", "a2", "a3", "b1", "b2"], eligible.Select(r => r.ProfileName));
        // Only the excluded profile counts here. The active a4 does not.
        Assert.Equal(1, AccountStartAllLogic.Excluded(rows));

        var started = new List<string>();
        var worstInFlight = 0;
        Task<bool> Start(AccountRowViewModel row)
        {
            var computer = row.Profile.ComputerId == a.ComputerId ? a : b;
            lock (started)
            {
                // This counts rows on this computer already in Starting; +1 includes the row being
                // started now.
                var inFlight = rows.Count(r => r.Profile.ComputerId == computer.ComputerId && r.State == SessionState.Starting);
                worstInFlight = Math.Max(worstInFlight, inFlight + 1);
                started.Add(row.ProfileName);
            }
            // A Starting row holds a login slot on its computer until it changes state.
            SetState(row, SessionState.Starting, computer);
            return Task.FromResult(true);
        }
        int Count() { lock (started) return started.Count; }

        // The limit is 2 per computer, re-checked every 10 ms.
        var run = AccountStartAllLogic.StartQueuedAsync(eligible, () => 2, Start, TimeSpan.FromMilliseconds(10), CancellationToken.None);
        // Two per computer start at once; the third account of A waits for a login slot.
        await AgentHubTests.WaitUntil(() => Count() == 4);
        Assert.DoesNotContain("a3", started);
        // a1 entering the game frees one of A's slots, so a3 can start.
        SetState(rows[0], SessionState.InGame, a);

        // All five eligible accounts end up started.
        Assert.Equal(5, await run.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal(["a1", "a2", "a3"], started.Where(n => n.StartsWith('a')).ToList());
        // No computer ever had more than 2 accounts starting at once.
        Assert.Equal(2, worstInFlight);
    }
}
