// Stand-in: oyunun agent sunucusunda bir istemci oturumu: jetonla giriş, karakter listesi, karakter seçimi ve
// karakter verisi, ardından oyun içi paketlerin World'e verildiği döngü (canlı tutma, çıkış).
using System.Collections.Concurrent;
using System.Threading.Channels;
using Alrorex.Protocol;

namespace GameServer;

internal sealed class AgentSession(StandIn server, ServerConnection connection)
{
    private readonly ConcurrentQueue<Packet> _inbox = new();

    public ShardDef? Shard { get; private set; }
    public string? CharacterName { get; private set; }

    /// <summary>Başka bir oturumdan bu karaktere giden paket (fısıltı); oturum döngüsü gönderir.</summary>
    public void Deliver(Packet packet) => _inbox.Enqueue(packet);

    public async Task RunAsync(CancellationToken ct)
    {
        var account = await AuthenticateAsync(ct);
        try
        {
            if (await LobbyAsync(account, ct) is { } character)
                await InGameAsync(character, ct);
        }
        finally { server.Leave(account, this); }
    }

    /// <summary>0x6103 → 0xA103 [1]; jeton, kullanıcı adı, parola özeti ya da yerel kod uymazsa [2][kod] ve yeni
    /// bir 0x6103 beklenir (kod 3 = hesap zaten oyunda ya da yerel kod farklı).</summary>
    private async Task<AccountDef> AuthenticateAsync(CancellationToken ct)
    {
        while (true)
        {
            var p = await connection.ReceiveAsync(ct);
            if (p.Opcode != 0x6103)
            {
                if (p.Opcode != 0x2002) Console.WriteLine($"[Agent] girişten önce paket 0x{p.Opcode:X4}");
                continue;
            }
            uint token = p.ReadUInt();
            string username = p.ReadString();
            string passwordHash = p.ReadString();
            byte locale = p.ReadByte();
            var (account, shard, error) = server.TakeToken(token, username, passwordHash);
            if (account is not null && (locale != server.World.Locale || !server.Enter(account, this))) error = 3;
            await connection.SendAsync(error == 0 ? new Packet(0xA103).WriteByte(1) : new Packet(0xA103).WriteByte(2).WriteByte(error), ct);
            if (error != 0) continue;
            Shard = shard;
            return account!;
        }
    }

    /// <summary>0x7007 [2] → karakter listesi; 0x7001 [ad] → 0xB001 [1] ve seçilen karakter, ya da hesapta olmayan
    /// veya silinmekte olan ada 0xB001 [2][u16 kod].</summary>
    private async Task<CharacterDef?> LobbyAsync(AccountDef account, CancellationToken ct)
    {
        while (true)
        {
            var p = await connection.ReceiveAsync(ct);
            switch (p.Opcode)
            {
                case 0x7007:
                    await connection.SendAsync(CharacterList(account, p.ReadByte()), ct);
                    break;
                case 0x7001:
                    string name = p.ReadString();
                    var character = account.Characters.FirstOrDefault(c => c.Name == name);
                    if (character is null || character.PendingDeletion)
                    {
                        await connection.SendAsync(new Packet(0xB001).WriteByte(2).WriteUShort(character is null ? (ushort)1 : (ushort)2), ct);
                        break;
                    }
                    await connection.SendAsync(new Packet(0xB001).WriteByte(1), ct);
                    return character;
                case 0x7005:
                    return null;
                case 0x2002:
                    break;
                default:
                    Console.WriteLine($"[Agent] karakter seçiminde yanıtlanmayan paket 0x{p.Opcode:X4}");
                    break;
            }
        }
    }

    /// <summary>0xB007: [2][1][adet] ve her karakter için model, ad, ikinci ad, boy, seviye, EXP, STR, INT, boş stat,
    /// HP, MP, silinme işareti, kuşanılmış eşyalar. Yalnız liste işlemi (2) desteklenir; diğerlerine [işlem][2][u16 1].</summary>
    private Packet CharacterList(AccountDef account, byte action)
    {
        var reply = new Packet(0xB007).WriteByte(action);
        if (action != 2) return reply.WriteByte(2).WriteUShort(1);
        reply.WriteByte(1).WriteByte((byte)account.Characters.Count);
        foreach (var c in account.Characters)
        {
            var state = server.Player(c);
            reply.WriteUInt(c.Model).WriteString(c.Name).WriteString("").WriteByte(c.Scale).WriteByte(state.Level)
                .WriteULong((ulong)state.Exp).WriteUShort(state.Str).WriteUShort(state.Int).WriteUShort(state.StatPoints)
                .WriteInt(state.Hp).WriteInt(state.Mp).WriteInt(0).WriteUShort(0).WriteBool(c.PendingDeletion);
            if (c.PendingDeletion) reply.WriteInt(60);
            reply.WriteUInt(0).WriteByte(0).WriteByte(0).WriteByte(0);
            var worn = state.Inventory.Values.Where(i => i.Slot < World.FirstBagSlot).ToList();
            reply.WriteByte((byte)worn.Count);
            foreach (var item in worn) reply.WriteInt((int)item.Ref.Id).WriteByte(item.Plus);
            reply.WriteByte(0);
        }
        return reply;
    }

    /// <summary>Karakter verisini gönderir, sonra oyun içi paketleri ve zamanlayıcıları tek döngüde işler.</summary>
    private async Task InGameAsync(CharacterDef character, CancellationToken ct)
    {
        CharacterName = character.Name;
        var world = new World(server, server.Player(character), this);
        world.SendCharacterData();
        var incoming = Channel.CreateUnbounded<Packet>();
        _ = Task.Run(async () =>
        {
            try { while (true) incoming.Writer.TryWrite(await connection.ReceiveAsync(ct)); }
            catch (Exception ex) { incoming.Writer.TryComplete(ex); }
        }, ct);
        var next = incoming.Reader.ReadAsync(ct).AsTask();
        var lastReceive = DateTime.UtcNow;
        while (!world.Closed)
        {
            while (_inbox.TryDequeue(out var delivered)) world.Send(delivered);
            foreach (var packet in world.TakeOutgoing()) await connection.SendAsync(packet, ct);
            if (await Task.WhenAny(next, Task.Delay(50, ct)) == next)
            {
                Packet packet;
                try { packet = await next; }
                catch (ChannelClosedException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
                lastReceive = DateTime.UtcNow;
                try { world.Handle(packet); }
                catch (PacketReadException ex) { Console.WriteLine($"[Agent] {character.Name}: okunamayan paket 0x{packet.Opcode:X4}: {ex.Message}"); }
                next = incoming.Reader.ReadAsync(ct).AsTask();
            }
            else if (DateTime.UtcNow - lastReceive > TimeSpan.FromSeconds(server.World.Rules.IdleSeconds))
            {
                // Canlı tutma (0x2002) da gelmiyorsa oyun sunucusu gibi bağlantıyı kapatır.
                Console.WriteLine($"[Agent] {character.Name}: {server.World.Rules.IdleSeconds} sn'dir paket gelmedi; bağlantı kapatılıyor.");
                return;
            }
            world.Tick();
        }
        foreach (var packet in world.TakeOutgoing()) await connection.SendAsync(packet, ct);
    }
}
