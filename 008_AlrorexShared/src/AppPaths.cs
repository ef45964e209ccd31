using System.Security.Cryptography;
using System.Text;

namespace Alrorex.Shared;

public static class AppPaths
{
    // Testler ve geliştirici ortamları veri kökünü ALROREX_DATA_DIR ile değiştirebilir;
    // değişken yoksa veya boşsa varsayılan kök kullanılır.
    private static string? CustomRoot
    {
        get
        {
            // Read on every access and never cached, so changing the variable at runtime moves
            // every derived path and name.
            var value = Environment.GetEnvironmentVariable("ALROREX_DATA_DIR");
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public static string Root => CustomRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlrorexLoginManager");

    /// <summary>
    /// Özel veri kökü ayarlıysa ondan türetilen kararlı, kısa bir ek; yoksa "default".
    /// Boru ve mutex adlarında farklı veri köklerine ait örnekleri ayırır.
    /// </summary>
    public static string InstanceSuffix
    {
        get
        {
            var custom = CustomRoot;
            return custom is null
                ? "default"
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(custom).ToUpperInvariant()))).Substring(0, 12);
        }
    }

    public static string Agent => Path.Combine(Root, "agent");
    public static string AgentLogs => Path.Combine(Agent, "logs");
    public static string AgentConfig => Path.Combine(Agent, "agent.json");
    public static string AgentSessions => Path.Combine(Agent, "sessions.json");

    /// <summary>
    /// Aracı komut borusunun (named pipe) adı; kullanıcıya ve veri köküne göre ayrılır.
    /// </summary>
    public static string AgentPipeName => $@"ALROREX.Agent.v1.{Environment.UserName}.{InstanceSuffix}";

    public static string Manager => Path.Combine(Root, "manager");
    public static string ManagerDb => Path.Combine(Manager, "manager.db");
    public static string ManagerLogs => Path.Combine(Manager, "logs");
    public static string Reports => Path.Combine(Root, "reports");
    public static string Cache => Path.Combine(Root, "cache");

    /// <summary>
    /// Returns its argument so that callers can create the folder and use the path in one
    /// expression.
    /// </summary>
    public static string Ensure(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Özel bir veri kökü (ALROREX_DATA_DIR) ayarlıysa true; bu durumda adlar
    /// <see cref="InstanceSuffix"/> ile ayrılır.
    /// </summary>
    public static bool Isolated
        => CustomRoot is not null;

    /// <summary>
    /// Local\ limits the mutex to the current logon session. Without a custom root the name has no
    /// suffix.
    /// </summary>
    public static string WorkerMutexName(Guid profileId) => Isolated
        ? $@"Local\ALROREX.Worker.{profileId:N}.{InstanceSuffix}"
        : $@"Local\ALROREX.Worker.{profileId:N}";
}
