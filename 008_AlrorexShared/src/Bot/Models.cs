using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>Bir beceri referansı: kimlik + görünen ad. Saldırı/buff/imbue hedefleri için ortak.</summary>
public sealed record SkillRef(uint SkillId, string Name);

/// <summary>
/// Hedef saldırma: saldırı becerileri, buff öncelik sırasıyla, imbue. Hepsi opsiyonel; varsayılan kapalı.
/// </summary>
public sealed record AttackSettings
{
    /// <summary>Hedef saldırı ana denetimi; varsayılan kapalı.</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>Saldırı becerileri listesi (öncelik sırasına göre).</summary>
    public List<SkillRef> AttackSkills { get; set; } = new();

    /// <summary>Buff becerileri listesi (öncelik sırasına göre).</summary>
    public List<SkillRef> BuffSkills { get; set; } = new();

    /// <summary>İmbue becerisi seçimi (null = seçilmedi).</summary>
    public SkillRef? Imbue { get; set; }

    /// <summary>Listedeki beceriler sırayla kullanılır.</summary>
    public bool UseSkillsInOrder { get; set; } = true;

    /// <summary>Hiç beceri atılmazsa normal saldırı yapılsın mı.</summary>
    public bool UseNormalAttack { get; set; } = true;

    /// <summary>Çalıştırmadan önce yapısal doğrulama.</summary>
    internal void Validate(List<string> e)
    {
        // This rule applies only when Enabled is set. An empty attack list is fine while normal
        // attack is on, and buffs and imbue may be empty or null.
        if (Enabled && AttackSkills.Count == 0 && !UseNormalAttack)
        {
            e.Add("Saldırı: en az bir saldırı becerisi seçilmeli ya da normal saldırı açık olmalı.");
        }

        // Duplicates are matched by SkillId only. The same id under two names counts as a
        // duplicate, but one name with two ids does not.
        bool Dup(IEnumerable<SkillRef> list)
        {
            var seen = new HashSet<uint>();
            foreach (var s in list)
            {
                if (!seen.Add(s.SkillId))
                {
                    return true;
                }
            }

            return false;
        }

        // Each list is checked on its own, so a skill in both the attack and buff lists is not
        // reported. This check runs even when Enabled is off.
        if (Dup(AttackSkills) || Dup(BuffSkills))
        {
            e.Add("Saldırı: aynı beceri listede birden fazla kez var.");
        }
    }
}

/// <summary>
/// Oturum açıldıktan sonra yapılacak otomatik işlemler.
/// </summary>
public sealed record LoginAutomation
{
    public bool ReturnToTownAfterLogin { get; set; } = false;
    public bool StartBotAfterLogin { get; set; } = false;
    public bool TraceAfterLogin { get; set; } = false;
}
