using Alrorex.GameData;
using Alrorex.GameData.Navigation;
using Alrorex.Stubs.ClientFolder;
using Xunit;

namespace Alrorex.Tests.GameData;

/// <summary>Arşiv, istemci bilgisi, minimap ve navmesh: üreteçle yazılmış şifresiz istemci klasöründen.</summary>
public sealed class ClientFolderTests(ClientFolderFixture folder) : IClassFixture<ClientFolderFixture>
{
    [Fact]
    public void ArchiveListsChainedFoldersAndReadsEntries()
    {
        using var archive = Pk2Archive.Open(Path.Combine(folder.Directory, "Media.pk2"));

        Assert.False(archive.Encrypted);
        Assert.Contains(archive.ListRoot(), e => e is { Type: Pk2EntryType.Folder, Name: "server_dep" });
        // 25 girdi iki bloğa yayılır; boş yuvalar listelenmez.
        Assert.Equal(25, archive.ListFolder("filler").Count);
        // The fixture wrote GatePort into gateport.txt as ASCII digits.
        Assert.Equal("15779", System.Text.Encoding.ASCII.GetString(archive.ReadFile("gateport.txt")));
        // A path that does not exist reports false instead of throwing.
        Assert.False(archive.TryGetFile(@"server_dep\silkroad\yok.txt", out _));
    }

    [Fact]
    public void ClientInfoIsReadThenServedFromCache()
    {
        var first = GameDataCache.Read(folder.Directory, folder.Cache);
        // The first read misses only because no other test in this class writes to folder.Cache.
        // The second read uses the same cache directory.
        var second = GameDataCache.Read(folder.Directory, folder.Cache);

        Assert.False(first.FromCache);
        Assert.True(second.FromCache);
        foreach (var info in new[] { first.Info, second.Info })
        {
            Assert.Equal(ClientFolderWriter.Version, info.Version);
            Assert.Equal(ClientFolderWriter.Locale, info.Locale);
            Assert.Equal(ClientFolderFixture.GatePort, info.GatePort);
            var division = Assert.Single(info.Divisions);
            Assert.Equal(ClientFolderWriter.DivisionName, division.Name);
            Assert.Equal(["127.0.0.1"], division.Hosts);
        }
    }

    [Fact]
    public void MinimapTileDecodes()
    {
        using var tiles = new MinimapTiles(folder.Directory);

        // The tile is 4×4 with 4 bytes per pixel, so row 0, pixel 3 occupies bytes 12..15.
        var tile = tiles.WorldTile(135, 92);

        Assert.NotNull(tile);
        Assert.Equal((4, 4), (tile.Width, tile.Height));
        // Sağ üst piksel: kırmızı tam, yeşil 0, opak (BGRA).
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, tile.Bgra[12..16]);
        // A neighbouring tile with no image gives null, not an exception.
        Assert.Null(tiles.WorldTile(136, 92));
    }

    [Fact]
    public void NavmeshBlocksRaycastThroughWall()
    {
        using var navmesh = NavMeshCollision.Open(folder.Directory);

        // Both rays run along y=10. The first crosses the wall and the second, starting at x=10,
        // does not, so the wall lies between x=1 and x=10. The hit X is compared to 3 decimals.
        var through = navmesh.Raycast(1, 10, 20, 10);
        var beside = navmesh.Raycast(10, 10, 20, 10);

        Assert.Equal(CollisionVerdict.Blocked, through.Verdict);
        Assert.Equal(ClientFolderWriter.WallX, through.X, 3);
        Assert.Equal(CollisionVerdict.Clear, beside.Verdict);
        // Navmesh'i olmayan bölge bilinmiyor sayılır, açık değil.
        Assert.Equal(CollisionVerdict.Unknown, navmesh.Probe(250, 10).Verdict);
    }
}
