using System.Collections.Generic;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Canlı test güvenlik ayarları. Kod tabanlı, salt okunur varsayılanlar.
/// </summary>
/// <param name="Enabled">Canlı test modunda olmadan hiçbir yazma isteği uçuşa çıkmaz ve çalıştırma başlamaz.</param>
/// <param name="ScenarioId">Çalıştırılan Lua senaryosunun kimliği (ör. "r1_mace_train").</param>
/// <param name="Description">Kullanıcıya gösterilen kısa senaryo açıklaması.</param>
/// <param name="MaxTargets">Senaryo başına hedef üst sınırı; 1..10.</param>
/// <param name="MaxMinutes">Senaryo başına süre üst sınırı; 1..5 dk.</param>
/// <param name="NewScenario">Yeni senaryo uygulaması akışına geç.</param>
/// <param name="MinHpPotions">Kritik HP potu eşiği.</param>
/// <param name="MinReturnScrolls">Kritik Return Scroll eşiği.</param>
/// <param name="MaxReverseReturns">Reverse Return sınırı; 0..3 ve varsayılan 0.</param>
public sealed record LiveTestSettings
{
    public const int HardMaxTargets = 10;
    public const int HardMaxMinutes = 5;
    public const int HardMaxReverseReturns = 3;

    public bool Enabled { get; set; } = false;
    public string ScenarioId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int MaxTargets { get; set; } = HardMaxTargets;
    public int MaxMinutes { get; set; } = HardMaxMinutes;
    public bool NewScenario { get; set; } = false;
    public int MinHpPotions { get; set; } = 20;
    public int MinReturnScrolls { get; set; } = 1;
    public int MaxReverseReturns { get; set; } = 0;

    /// <summary>Çalıştırmadan önce doğrular; hata mesajlarını <paramref name="e"/> listesine ekler.</summary>
    public void Validate(List<string> e)
    {
        // When disabled nothing is checked, so out-of-range values stay as they are and are only
        // reported once Enabled is turned on.
        if (!Enabled)
        {
            return;
        }

        // Whitespace-only counts as empty. The default is empty, so a freshly enabled record
        // always fails here.
        if (string.IsNullOrWhiteSpace(ScenarioId))
        {
            e.Add("Canlı test: senaryo kimliği boş olamaz.");
        }

        // Both bounds are inclusive: 1 and 10 pass, 0 or 11 add an error. The defaults equal the
        // hard maxima, so they pass.
        if (MaxTargets < 1 || MaxTargets > HardMaxTargets)
        {
            e.Add($"Canlı test: hedef sınırı 1–{HardMaxTargets} olmalı.");
        }

        if (MaxMinutes < 1 || MaxMinutes > HardMaxMinutes)
        {
            e.Add($"Canlı test: süre sınırı 1–{HardMaxMinutes} dk olmalı.");
        }

        // Zero is allowed for both thresholds, and one message covers both.
        if (MinHpPotions < 0 || MinReturnScrolls < 0)
        {
            e.Add("Canlı test: kritik kaynak eşikleri negatif olamaz.");
        }

        // Zero is valid and is the default.
        if (MaxReverseReturns < 0 || MaxReverseReturns > HardMaxReverseReturns)
        {
            e.Add($"Canlı test: Reverse Return sınırı 0–{HardMaxReverseReturns} olmalı.");
        }
    }
}
