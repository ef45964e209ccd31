/*
 * Summons a pet by using its inventory item and then polling the world for a pet whose unique id
 * was not there before, for up to six seconds. It also wraps a stall change so that a selling
 * stall is paused, changed and put back on sale. Both methods read `_world` state first and return
 * an unsent outcome when a precondition fails. The stall wrapper checks the gate for every request
 * kind it will send before sending any of them.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Oyunda *yapılan* eylemler (hareket, tweak, bmall, chat). Her eylem gerçek trafik/olgu üretir — kimse
/// "gönderildi" demez; sonuç istemci döngüsünde teyit edilir.</summary>
public sealed partial class GameActions
{
        private enum EntryState
        {
            Live,
            Tomb,
            Foreign
        }

        /// <summary>
        /// Pet çağırma: eşyayı kullanır ve 6 sn içinde yeni pet verisinin (0x30C8) gelmesini izler.
        /// </summary>
        public async Task<ActionOutcome> SummonPetAsync(byte slot, CancellationToken ct)
        {
            // Kullanmadan önce eşyayı ve pet durumunu oku.
            var (itemName, petState) = _world.Read((p, _) => p?.Inventory.GetValueOrDefault(slot) is { Ref.IsPet: true } item
                ? (item.Ref.Name, item.PetState)
                : ((string?)null, (byte?)null));
            if (itemName == null)
                return Done("Pet çağır", "yer " + slot, new ActionOutcome(false, "Bu yerde pet eşyası yok; istek gönderilmedi.") { Trace = NotSent(null) });
            // Pet state 2 is reported as already called and 4 as dead; both stop here without
            // sending the item use.
            if (petState is 2 or 4)
                return Done("Pet çağır", itemName, new ActionOutcome(false, petState == 2 ? "Pet zaten çağrılmış." : "Pet ölü; önce canlandırılmalı.") { Trace = NotSent(null) });
            // The pet ids present before the use are recorded so that a pet already in the world
            // is not taken as the newly summoned one.
            var before = _world.Pets().Select(c => c.UniqueId).ToHashSet();
            var res = await UseItemAsync(slot, ct, "Pet çağır").ConfigureAwait(false);
            if (!res.Success) return res;
            // The use trace is carried into the final outcome, with LedgerId set to 0.
            var tr = res.Trace is { } t ? t with { LedgerId = 0 } : null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 100 ms, so the world is checked about 60 times before giving up;
            // cancelling `ct` ends the wait by throwing from Task.Delay.
            while (sw.Elapsed < TimeSpan.FromSeconds(6))
            {
                var pet = _world.Pets().FirstOrDefault(c => !before.Contains(c.UniqueId));
                if (pet != null)
                    return Done("Pet çağır", itemName, new ActionOutcome(true, $"Pet çağrıldı: {pet.Name} (COS verisi 0x30C8, {sw.ElapsedMilliseconds} ms)",
                        (int)sw.ElapsedMilliseconds) { Trace = tr });
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            // This is a failure outcome even though the item use itself was accepted.
            return Done("Pet çağır", itemName, new ActionOutcome(false, "Eşya kullanımı kabul edildi ama 6 sn içinde pet verisi (0x30C8) gelmedi.",
                (int)sw.ElapsedMilliseconds) { Trace = tr });
        }

        /// <summary>
        /// Tezgâh düzenlemesi: tezgâh satıştaysa önce satışı durdurur, değişikliği uygular, sonra yeniden satışa açar.
        /// </summary>
        private async Task<ActionOutcome> StallEditAsync(string label, string detail, StallRequestKind change,
            CancellationToken ct, Func<Task<(bool Ok, ActionOutcome Outcome)>> body)
        {
            var stall = _world.StallInfo();
            if (stall.State != StallState.Open)
                return StallNotSent(label, detail, "tezgâh kurulu değil (önce 'Tezgâhı aç').", null);
            var selling = stall.Selling;
            // A selling stall needs SetOpen twice, once to pause and once to reopen, so SetOpen is
            // gated along with the change; a stall that is not selling only needs the change.
            var kinds = selling ? new[] { StallRequestKind.SetOpen, change } : new[] { change };
            // Every needed kind is checked up front, so a blocked SetOpen stops the edit before
            // the stall is paused.
            var problem = StallGateProblem(kinds);
            if (problem != null)
                return StallNotSent(label, detail, problem, "kapı kapalı: tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)");
            if (selling)
            {
                var (paused, pause) = await StallSendAsync(StallRequestKind.SetOpen, StallSetOpenRequest(false), "düzenleme için satışı durdur", ct).ConfigureAwait(false);
                if (!paused)
                    return Done(label, detail, new ActionOutcome(false, "Düzenleme kipine geçilemedi: " + pause.Message, pause.ResponseMs)
                        { Trace = pause.Trace is { } pt ? pt with { LedgerId = 0 } : null });
            }
            // When the stall was not selling, the body's outcome is returned unchanged.
            var (changed, result) = await body().ConfigureAwait(false);
            if (!selling) return result;
            // Reopening is attempted even when the body failed, so a paused stall is put back on
            // sale either way.
            var (reopened, reopen) = await StallSendAsync(StallRequestKind.SetOpen, StallSetOpenRequest(true), "yeniden satışa aç", ct).ConfigureAwait(false);
            // Success needs both steps. For example, changed true and reopened false gives false
            // with "Değişiklik kabul edildi; yeniden satışa açılamadı: …". The reported time is
            // the reopen response time.
            return Done(label, detail, new ActionOutcome(changed && reopened,
                (changed ? "Değişiklik kabul edildi" : "Değişiklik yapılamadı: " + result.Message) + "; " +
                (reopened ? "tezgâh yeniden satışta" : "yeniden satışa açılamadı: " + reopen.Message),
                reopen.ResponseMs)
                { Trace = reopen.Trace is { } rt ? rt with { LedgerId = 0 } : null });
        }
}
