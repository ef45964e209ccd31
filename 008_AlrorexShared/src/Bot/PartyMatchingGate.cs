/*
 * Gates party matching sends. ProductionAvailable stays false unless EnableForTests has turned it
 * on within the current async flow, and ClosedReason gives the message for the closed state.
 */
namespace Alrorex.Shared.Bot;

public static class PartyMatchingGate
{
    public const string ClosedReason =
        "Parti Arama gönderimleri kapalı: OasisBot ALROREX dalındaki biçimler kaynakta var, " +
        "ancak gerçek ALROREX istek ve yanıt kaydıyla doğrulanmadı.";

    private static readonly AsyncLocal<bool> TestOverride = new();

    public static bool ProductionAvailable => TestOverride.Value;

    internal static IDisposable EnableForTests()
    {
        var previous = TestOverride.Value;
        TestOverride.Value = true;
        return new Restore(() => TestOverride.Value = previous);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        /// <summary>
        /// Exchange clears the action first, so a second Dispose restores nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
