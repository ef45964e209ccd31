/*
 * Opens a guild storage through an NPC in three steps: choosing the NPC's storage talk option,
 * sending a 0x7250 open request answered by 0xB250, then sending a 0x7252 data request answered by
 * 0x3254. Each failing step ends the method with its own message and trace. The final result also
 * depends on the world model having parsed the storage, whose capacity, gold and item count are
 * then reported.
 */
using System.Diagnostics;
using Alrorex.Protocol;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    public async Task<ActionOutcome> OpenGuildStorageAsync(uint npcUid, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Cleared first so the loaded flag and snapshot read at the end reflect only this attempt.
        _world.ResetGuildStorage();

        var talk = await TalkAsync(npcUid, GuildStorageTalkOption, ct).ConfigureAwait(false);
        if (!talk.Success)
        {
            return Done("Guild deposu aç", NameOf(npcUid), new ActionOutcome(false,
                "Guild deposu seçeneği (0x7046 [0x0D]) kabul edilmedi: " + talk.Message, (int)sw.ElapsedMilliseconds)
            {
                Trace = talk.Trace is { } trace ? trace with { LedgerId = 0 } : NotSent(null),
            });
        }

        await Task.Delay(GuildStorageOpenPause, ct).ConfigureAwait(false);

        var open = new Packet(0x7250, false, false);
        open.WriteUInt(npcUid);
        // A reply whose first byte is 2 is rejected with its code; an empty reply or any other
        // first byte counts as opened.
        var openRule = new ReplyRule(0xB250, r => r.Remaining > 0 && r.ReadByte() == 2
            ? ReplyMatch.Rejected(1, Code(r))
            : ReplyMatch.Accepted(1, true, null, null), false);
        var opened = await TrackAsync(open, "Guild deposu aç", NameOf(npcUid), TimeSpan.FromSeconds(5), ct, openRule)
            .ConfigureAwait(false);
        if (!opened.Accepted)
        {
            var message = opened.Rejected
                ? "Sunucu guild deposunu açmadı (0xB250 hata "
                  + (opened.Reply!.Value.ErrorCode is { } code ? $"0x{code:X4}" : "?") + ")"
                : NoReply(opened, "0xB250 gelmedi");
            return Done("Guild deposu aç", NameOf(npcUid), new ActionOutcome(false, message, (int)sw.ElapsedMilliseconds)
            {
                Trace = TraceOf(0x7250, opened, null),
            });
        }

        var data = new Packet(0x7252, false, false);
        data.WriteUInt(npcUid);
        // Any 0x3254 reply is accepted; its contents are judged only through the world's loaded
        // flag.
        var dataRule = new ReplyRule(0x3254, _ => ReplyMatch.Accepted(1, true, null, null), false);
        var loaded = await TrackAsync(data, "Guild deposu verisi", NameOf(npcUid), TimeSpan.FromSeconds(6), ct, dataRule)
            .ConfigureAwait(false);

        var parsed = _world.GuildStorageLoaded;
        var (capacity, gold, items) = _world.GuildStorageSnapshot();
        // Both must hold: a 0x3254 reply that the world failed to parse still gives a failed
        // outcome with its own message.
        var success = loaded.Accepted & parsed;
        return Done("Guild deposu aç", NameOf(npcUid), new ActionOutcome(success,
            success
                ? $"Guild deposu açıldı: kapasite {capacity}, {items.Count} eşya, altın {gold:N0}"
                : loaded.Accepted
                    ? "Guild deposu verisinin sonu (0x3254) geldi ama veri işlenmedi (GameWorld dağıtım yaması yok ya da veri bozuk)"
                    : NoReply(loaded, "Guild deposu verisi (0x3254) gelmedi"),
            (int)sw.ElapsedMilliseconds)
        {
            Trace = TraceOf(0x7252, loaded, null),
        });
    }
}
