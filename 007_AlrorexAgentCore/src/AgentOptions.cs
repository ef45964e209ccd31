/*
 * Bundles startup inputs for the agent: the loaded config, the worker executable and file
 * locations that default to AppPaths entries.
 */
using Alrorex.Shared;
using Alrorex.Shared.Licensing;

namespace Alrorex.Agent.Core;

public sealed record AgentOptions
{
    public required AgentConfig Config { get; init; }

    public required string WorkerExecutable { get; init; }

    public string RegistryPath { get; init; } = AppPaths.AgentSessions;

    public string LogDirectory { get; init; } = AppPaths.AgentLogs;

    public string ConfigPath { get; init; } = AppPaths.AgentConfig;

    /// <summary>
    /// Takes major.minor.build from the assembly version, or "0.1.0" when the assembly carries
    /// none.
    /// </summary>
    public string Version { get; init; } =
        typeof(AgentOptions).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    internal Func<LicenseClient> OpenLicensing { get; init; } = LicenseClient.Open;

    internal string? IsolatedWorkerData { get; init; }

    /// <summary>从环境变量或程序目录解析。</summary>
    public static string ResolveWorkerExecutable()
    {
        // The environment override wins only if it names an existing file; otherwise the worker is
        // expected beside the agent's binaries.
        var overridden = Environment.GetEnvironmentVariable("SYRETIX_PATH");
        if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return overridden;
        return Path.Combine(AppContext.BaseDirectory, "SyreTix.exe");
    }
}
