using Alrorex.Stubs.ClientFolder;

namespace Alrorex.Tests.GameData;

/// <summary>Bir test sınıfı için geçici klasöre yazılmış küçük oyun istemcisi klasörü.</summary>
public sealed class ClientFolderFixture : IDisposable
{
    public const ushort GatePort = 15779;

    public ClientFolderFixture()
    {
        // A unique folder per fixture instance keeps test classes that run in parallel from
        // sharing one client folder.
        Root = Path.Combine(Path.GetTempPath(), "alrorex-gamedata-" + Guid.NewGuid().ToString("N"));
        Directory = Path.Combine(Root, "client");
        Cache = Path.Combine(Root, "cache");
        ClientFolderWriter.Write(Directory, GatePort);
    }

    public string Root { get; }
    public string Directory { get; }
    public string Cache { get; }

    public void Dispose()
    {
        // Teardown must never fail the test class, so an IOException from a file still held open
        // is swallowed and the folder may remain.
        try { System.IO.Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
