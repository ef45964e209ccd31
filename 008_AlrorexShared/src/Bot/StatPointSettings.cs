namespace Alrorex.Shared.Bot;

/// <summary>
/// Keep STR/INT at a fixed spread as levels add stat points. AlroRex gives 3 points per
/// level, so a working split sums to exactly 3.
/// </summary>
public sealed record StatPointSettings
{
    public bool AutoAdd { get; set; }
    public int Str { get; set; }
    public int Int { get; set; }

    /// <summary>Same constraints <see cref="Validate"/> checks.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValidSplit => Str is >= 0 and <= 3 && Int is >= 0 and <= 3 && Str + Int == 3;

    /// <summary>Quick-pick splits.</summary>
    public static IReadOnlyList<(int Str, int Int, string Label)> Presets { get; } =
        [(3, 0, "3 STR"), (0, 3, "3 INT"), (2, 1, "2 STR + 1 INT"), (1, 2, "1 STR + 2 INT")];

    /// <summary>The preset matching the spread, or -1.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PresetIndex
    {
        get
        {
            // The presets are the only four splits that sum to 3. Every valid spread finds one,
            // for example Str 2 / Int 1 gives 2, and an invalid spread gives -1.
            for (var i = 0; i < Presets.Count; i++)
                if (Presets[i].Str == Str && Presets[i].Int == Int) return i;
            return -1;
        }
    }

    internal void Validate(List<string> e)
    {
        // With AutoAdd off, any Str/Int values pass without error.
        if (!AutoAdd) return;
        // A range error replaces the sum error, so each call adds at most one message.
        if (Str is < 0 or > 3 || Int is < 0 or > 3)
            e.Add("Stat puanları: STR ve INT 0–3 arasında tam sayı olmalı.");
        else if (Str + Int != 3)
            e.Add("Stat puanları: STR + INT toplamı tam 3 olmalı (her seviyede 3 puan gelir; ör. 0/3 tam INT, 3/0 tam STR, 1/2, 2/1).");
    }
}
