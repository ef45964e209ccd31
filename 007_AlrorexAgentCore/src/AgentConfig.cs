/*
 * Persists the agent's identity and paired managers as indented JSON, using the shared channel's
 * serializer options. LoadOrCreate returns the parsed file when one exists. Otherwise it builds a
 * config with a new GUID id and the machine name, and saves it at once so later loads keep that
 * AgentId.
 */
using System.Text;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Remote;

namespace Alrorex.Agent.Core;

/// <summary>
/// 已配对的控制端。
/// </summary>
public sealed record PairedManager
{
    public string ManagerId { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;

    public int Port { get; init; } = RemoteSecurity.DefaultPort;

    public string Fingerprint { get; init; } = string.Empty;

    public string SecretProtected { get; init; } = string.Empty;

    public DateTime PairedUtc { get; init; }
}

public sealed record AgentConfig
{
    public string AgentId { get; init; } = Guid.NewGuid().ToString("N");

    public string DisplayName { get; init; } = Environment.MachineName;

    public int MaxConcurrentLogins { get; init; } = 2;

    public List<PairedManager> Managers { get; init; } = [];

    public static AgentConfig LoadOrCreate(string path)
    {
        if (File.Exists(path))
        {
            var existing = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), FramedJsonChannel.JsonOptions);
            // A file holding the JSON literal null falls through, so it is overwritten with a
            // fresh config and a new AgentId.
            if (existing is not null) return existing;
        }
        var fresh = new AgentConfig();
        fresh.Save(path);
        return fresh;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a sibling .tmp file and then moving it over the target means an interrupted
        // write leaves the previous config in place.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions(FramedJsonChannel.JsonOptions) { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
