// Stand-in: oyunun gateway ve agent sunucuları. Gateway tarafı (sürüm denetimi, sunucu listesi, kullanıcı adı
// ve parolayla giriş, agent'a yönlendirme jetonu) burada; agent tarafı AgentSession'dadır.
using System.Security.Cryptography;
using Alrorex.Protocol;
using Alrorex.Stubs.ClientFolder;

namespace GameServer;

/// <summary>
/// Gateway ve agent dinleyicilerini birlikte çalıştırır; hesapların hatalı deneme sayılarını, verilen jetonları,
/// oyundaki hesapları ve karakterlerin oturumlar arası durumunu bellekte tutar.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    public const string ClientModule = "SR_Client";

    private readonly object _gate = new();
    private readonly Dictionary<uint, (AccountDef Account, ShardDef Shard, DateTime Until)> _tokens = [];
    private readonly Dictionary<string, uint> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AgentSession> _online = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PlayerState> _players = new(StringComparer.Ordinal);
    private readonly GameServerHost _gateway;
    private readonly GameServerHost _agent;

    private StandIn(WorldFile world, int gatewayPort, int agentPort)
    {
        World = world;
        _gateway = new GameServerHost("GatewayServer", gatewayPort, GatewayAsync);
        _agent = new GameServerHost("AgentServer", agentPort, (c, ct) => new AgentSession(this, c).RunAsync(ct));
    }

    public WorldFile World { get; }
    public int GatewayPort => _gateway.Port;
    public int AgentPort => _agent.Port;

    /// <summary>İki dinleyiciyi loopback'te başlatır; port 0 boş bir port seçer.</summary>
    public static StandIn Start(WorldFile world, int gatewayPort = 0, int agentPort = 0)
    {
        var server = new StandIn(world, gatewayPort, agentPort);
        server._gateway.Start();
        server._agent.Start();
        return server;
    }

    /// <summary>
    /// İstemci klasörünü (stubs/ClientFolder: şifresiz Media.pk2/Data.pk2; gateway 127.0.0.1 ve <see cref="GatewayPort"/>)
    /// yazar; sürüm, yerel kod ve referans verisi dünya dosyasındakilerle aynıdır.
    /// </summary>
    public void WriteClientFolder(string directory) => ClientFolderWriter.Write(directory, (ushort)GatewayPort);

    private async Task GatewayAsync(ServerConnection connection, CancellationToken ct)
    {
        while (true)
        {
            var p = await connection.ReceiveAsync(ct);
            Packet? reply = p.Opcode switch
            {
                0x6100 => Patch(p),
                0x6101 => ShardList(),
                0x610A => Login(p),
                _ => null,
            };
            if (reply is not null) await connection.SendAsync(reply, ct);
            else if (p.Opcode != 0x2002) Console.WriteLine($"[Gateway] yanıtlanmayan paket 0x{p.Opcode:X4}");
        }
    }

    /// <summary>0x6100 → 0xA100: yerel kod, modül adı ve sürüm dünya dosyasındakiyle aynıysa [1]; eski sürüme
    /// [2][2] + indirme adresi ve sunucu sürümü, yeni sürüme [2][1], yanlış modül/yerel koda [2][3].</summary>
    private Packet Patch(Packet p)
    {
        byte locale = p.ReadByte();
        string module = p.ReadString();
        uint version = p.ReadUInt();
        var reply = new Packet(0xA100);
        if (module != ClientModule || locale != World.Locale) return reply.WriteByte(2).WriteByte(3);
        if (version < World.Version)
            return reply.WriteByte(2).WriteByte(2).WriteString(World.AgentHost).WriteUShort((ushort)GatewayPort).WriteInt((int)World.Version);
        return version > World.Version ? reply.WriteByte(2).WriteByte(1) : reply.WriteByte(1);
    }

    /// <summary>0x6101 → 0xA101: duyurular [1][sıra][metin] ... [0], sunucular [1][kimlik][ad][durum][oyundaki hesap] ... [0].</summary>
    private Packet ShardList()
    {
        var reply = new Packet(0xA101);
        for (int i = 0; i < World.Notices.Count; i++) reply.WriteByte(1).WriteByte((byte)i).WriteString(World.Notices[i]);
        reply.WriteByte(0);
        lock (_gate)
            foreach (var shard in World.Shards)
                reply.WriteByte(1).WriteUShort(shard.Id).WriteUnicode(shard.Name).WriteByte(shard.Status)
                    .WriteByte((byte)Math.Min(255, _online.Values.Count(s => s.Shard == shard)));
        return reply.WriteByte(0);
    }

    /// <summary>0x610A → 0xA10A: [1][jeton][agent adresi][agent portu]; hata [2][kod]: 1 yanlış kullanıcı adı/parola
    /// (+ u32 deneme sınırı, u32 hatalı deneme), 3 hesap zaten oyunda, 4 sunucu yok/bakımda, 43 deneme sınırı doldu.</summary>
    private Packet Login(Packet p)
    {
        p.ReadByte();
        string username = p.ReadString();
        string password = p.ReadString();
        p.ReadBytes(6);
        ushort shardId = p.ReadUShort();
        var reply = new Packet(0xA10A);
        var shard = World.Shards.FirstOrDefault(s => s.Id == shardId);
        if (shard is null || shard.Status == 4) return reply.WriteByte(2).WriteByte(4);
        var account = World.Accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        lock (_gate)
        {
            uint failed = _failures.GetValueOrDefault(username);
            if (failed >= World.Rules.AttemptLimit) return reply.WriteByte(2).WriteByte(43);
            if (account is null || account.Password != password)
            {
                _failures[username] = ++failed;
                return reply.WriteByte(2).WriteByte(1).WriteUInt(World.Rules.AttemptLimit).WriteUInt(failed);
            }
            if (_online.ContainsKey(account.Username)) return reply.WriteByte(2).WriteByte(3);
            _failures.Remove(username);
            uint token;
            do token = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue); while (_tokens.ContainsKey(token));
            _tokens[token] = (account, shard, DateTime.UtcNow.AddSeconds(World.Rules.TokenSeconds));
            return reply.WriteByte(1).WriteUInt(token).WriteString(World.AgentHost).WriteUShort((ushort)AgentPort);
        }
    }

    /// <summary>Agent girişinde jetonu bir kez kullandırır: süresi dolmamış, aynı kullanıcı adı ve parolanın
    /// SHA-256 özetiyle. Hata kodu 2 = jeton geçersiz/süresi dolmuş, 1 = kullanıcı adı ya da parola uymuyor.</summary>
    internal (AccountDef? Account, ShardDef? Shard, byte Error) TakeToken(uint token, string username, string passwordHash)
    {
        lock (_gate)
        {
            if (!_tokens.Remove(token, out var entry) || entry.Until < DateTime.UtcNow) return (null, null, 2);
            if (!string.Equals(entry.Account.Username, username, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Convert.ToHexString(SHA256.HashData(Packet.DefaultTextEncoding.GetBytes(entry.Account.Password))), passwordHash, StringComparison.Ordinal))
                return (null, null, 1);
            return (entry.Account, entry.Shard, 0);
        }
    }

    /// <summary>Hesabı oyunda sayar; aynı hesapla ikinci oturum reddedilir.</summary>
    internal bool Enter(AccountDef account, AgentSession session)
    {
        lock (_gate) return _online.TryAdd(account.Username, session);
    }

    internal void Leave(AccountDef account, AgentSession session)
    {
        lock (_gate)
            if (_online.TryGetValue(account.Username, out var current) && current == session) _online.Remove(account.Username);
    }

    /// <summary>Adı verilen karakterle oyunda olan oturum (fısıltı için).</summary>
    internal AgentSession? SessionOf(string characterName)
    {
        lock (_gate) return _online.Values.FirstOrDefault(s => s.CharacterName == characterName);
    }

    internal IReadOnlyList<AgentSession> Sessions()
    {
        lock (_gate) return [.. _online.Values];
    }

    /// <summary>Karakterin süreç boyunca süren durumu; ilk girişte dünya dosyasından kurulur.</summary>
    internal PlayerState Player(CharacterDef character)
    {
        lock (_gate)
        {
            if (!_players.TryGetValue(character.Name, out var state))
                _players[character.Name] = state = new PlayerState(character, World);
            return state;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gateway.DisposeAsync();
        await _agent.DisposeAsync();
    }
}
