namespace Alrorex.Shared.Bot;

/// <summary>
/// Turns an engine's <see cref="EngineCapability"/> flags into Turkish text, so the
/// operator can see which features an engine supports.
/// </summary>
public static class EngineCapabilityText
{
    /// <summary>
    /// Comma-joined list of the features the engine reports supporting; <c>"—"</c>
    /// for an engine report with none.
    /// </summary>
    public static string Describe(EngineCapability caps)
    {
        // An empty set gives a dash instead of the empty string string.Join would return.
        if (caps == EngineCapability.None) return "—";
        var parts = new System.Collections.Generic.List<string>();
        // Checks run in a fixed order, so the text lists features in this order whatever order the
        // flags were set in.
        if (caps.HasFlag(EngineCapability.Vitals)) parts.Add("HP/MP verisi");
        if (caps.HasFlag(EngineCapability.Inventory)) parts.Add("envanter verisi");
        if (caps.HasFlag(EngineCapability.UseItem)) parts.Add("eşya kullanma");
        if (caps.HasFlag(EngineCapability.Position)) parts.Add("konum/hareket");
        if (caps.HasFlag(EngineCapability.Spawns)) parts.Add("çevredeki varlıklar");
        if (caps.HasFlag(EngineCapability.Skills)) parts.Add("beceriler");
        if (caps.HasFlag(EngineCapability.Party)) parts.Add("parti paketleri");
        if (caps.HasFlag(EngineCapability.Npc)) parts.Add("NPC/mağaza");
        if (caps.HasFlag(EngineCapability.LifeState)) parts.Add("ölüm/dirilme durumu");
        return string.Join(", ", parts);
    }
}
