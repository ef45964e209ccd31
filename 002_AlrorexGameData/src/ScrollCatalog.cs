using Alrorex.Protocol;

namespace Alrorex.GameData;

/// Availability of a scroll under the current rules, with the reason when it is off.
public sealed record ScrollSupport(bool Supported, string Family, string Reason);

/// Classifies consumable buff scrolls and reads the skill params that decide what a
/// used consumable buffs, and how long its effect lasts.
public static class ScrollCatalog
{
  /// <summary>
  /// Four bytes packed high byte first, the same layout Code4 unpacks; Resolve requires this param
  /// for a skill to count as a consumable buff.
  /// </summary>
  public const int ParamConsumableBuff = 0x63 << 24 | 0x62 << 16 | 0x75 << 8 | 0x66;

  /// The effect tag for movement speed.
  public const string Speed = "hste";

  /// The param that marks a skill as a stat package buff.
  public const int ParamPackageBuff = 0x6e << 24 | 0x62 << 16 | 0x75 << 8 | 0x66;

  /// Display labels for the effect tags the scrolls carry.
  static readonly Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
  {
    [Speed] = "Hareket hızı",
    ["stri"] = "STR",
    ["inti"] = "INT",
    ["hr"] = "İsabet",
    ["er"] = "Kaçınma",
    ["hpi"] = "Azami HP",
    ["mpi"] = "Azami MP",
    ["dru"] = "Hasar artışı",
    ["odar"] = "Hasar emilimi"
  };

  /// Effect tags this classifier understands. Anything else is an unclassified scroll
  /// and stays off until its effect data is verified.
  public static readonly IReadOnlySet<string> KnownEffects = new HashSet<string>(StringComparer.Ordinal)
  {
    Speed, "stri", "inti", "hr", "er", "hpi", "mpi", "dru", "odar"
  };

  public static string EffectLabel(string code)
  {
    // An unlabelled tag is shown as the tag itself, so the result is never null.
    return Labels.GetValueOrDefault(code) ?? code;
  }

  /// Groups a scroll by its effect kind: speed first, then STR and INT, the rest by
  /// their effect tags.
  public static string CategoryOf(IReadOnlyList<string> effects)
  {
    // The first match wins, so a scroll with speed and STR lands in "Hız", and STR plus INT is
    // tested before either alone.
    return effects.Contains(Speed)
      ? "Hız"
      : effects.Contains("stri") && effects.Contains("inti")
        ? "STR + INT"
        : effects.Contains("stri")
          ? "STR"
          : effects.Contains("inti")
            ? "INT"
            : effects.Contains("hr") || effects.Contains("er")
              ? "İsabet / Kaçınma"
              : effects.Contains("hpi") || effects.Contains("mpi")
                ? "Azami HP / MP"
                : effects.Contains("dru") || effects.Contains("odar")
                  ? "Hasar"
                  : "Diğer";
  }

  /// A number that spells a lowercase word of at least two letters in ASCII, leading
  /// NULs aside.
  public static string? Code4(int value)
  {
    Span<byte> b = stackalloc byte[4]
    {
      (byte)(value >> 24),
      (byte)(value >> 16),
      (byte)(value >> 8),
      (byte)value
    };
    // Leading zero bytes are padding for tags shorter than four letters. For example, 0x00006872
    // gives bytes 00 00 68 72, so start is 2 and the result is "hr".
    var start = 0;
    while (start < 4 && b[start] == 0)
    {
      start += 1;
    }

    // A single letter, or an all-zero value, is not read as a tag.
    if (4 - start < 2)
    {
      return null;
    }

    for (var i = start; i < 4; i++)
    {
      // Only a to z pass, so a param holding an ordinary number usually yields null and is skipped
      // by EffectsOf.
      if (b[i] is < 0x61 or > 0x7a)
      {
        return null;
      }
    }

    return System.Text.Encoding.ASCII.GetString(b.Slice(start));
  }

  /// The effect tags a skill's stat package names, in the order the engine lists them.
  public static IReadOnlyList<string> EffectsOf(RefSkill skill)
  {
    // 'dura'
    var i = Array.IndexOf(skill.Params, RefSkill.ParamDuration);
    // Without the duration marker, the skill names no effects, and Resolve then rejects the item.
    if (i < 0)
    {
      return [];
    }

    var effects = new List<string>();
    // Scanning starts two past the marker, so the param right after it is never read as a tag.
    for (var c = i + 2; c < skill.Params.Length; c++)
    {
      var code = Code4(skill.Params[c]);
      // A tag listed twice is kept once, at its first position.
      if (code is not null && !effects.Contains(code))
      {
        effects.Add(code);
      }
    }

    return effects;
  }

  /// Whether a scroll may be offered, and why not.
  public static ScrollSupport SupportOf(ScrollItem s)
  {
    bool Has(string code, string part)
    {
      // This is a case-insensitive substring test, so any code containing the fragment matches,
      // not just a suffix.
      return code.Contains(part, StringComparison.OrdinalIgnoreCase);
    }

    // Families are tested before effect tags, so a lamp with undefined tags still reports the lamp
    // family.
    if (Has(s.ItemCode, "_LAMP") || Has(s.SkillCode, "_LAMP"))
    {
      return new(false, "fener", "fener ailesi desteklenmez (etki ve çakışma verisi doğrulanmadı)");
    }

    if (Has(s.ItemCode, "PRE_APRU") || Has(s.SkillCode, "PRE_APRU")
        || Has(s.ItemCode, "PREMIUM") || Has(s.SkillCode, "PREMIUM"))
    {
      return new(false, "premium paket", "premium paket ailesi desteklenmez");
    }

    if (Has(s.ItemCode, "_EXP") || Has(s.SkillCode, "_EXP"))
    {
      return new(false, "EXP/SP", "EXP/SP güçlendiricileri desteklenmez (buff değil, etkisi bu listede görünmez)");
    }

    // Any single unknown tag disables the whole scroll, even when its other tags are known.
    var unknown = s.Effects.Where(e => !KnownEffects.Contains(e)).ToList();
    if (unknown.Count > 0)
    {
      return new(false, "etkisi tanımsız", $"etki kodu tanımlı değil ({string.Join(", ", unknown)})");
    }

    return new(true, s.Category, string.Empty);
  }

  /// A scroll an item is, or null when it is not one.
  public static ScrollItem? Resolve(RefData refs, RefItem? item)
  {
    if (item is null || !item.IsStackable || item.T3 != 13 || item.T4 != 1 || item.Desc1.Length == 0)
    {
      return null;
    }

    var skill = refs.SkillByCode(item.Desc1);
    // The "is not > 0" test rejects a missing duration as well as zero or negative ones.
    if (skill is null || Array.IndexOf(skill.Params, ParamConsumableBuff) < 0
        || skill.BuffDurationMs is not > 0)
    {
      return null;
    }

    var effects = EffectsOf(skill);
    // Every ScrollItem built here carries at least one effect tag.
    return effects.Count == 0
      ? null
      : new(
          item.Id,
          item.Code,
          item.Name,
          item.Icon,
          skill.Id,
          skill.Code,
          skill.BuffDurationMs.Value,
          effects,
          skill.Group,
          skill.Overlap,
          Array.IndexOf(skill.Params, ParamPackageBuff) >= 0);
  }

  /// Every scroll item, ordered by category, then by name. Computed once and cached on
  /// the reference data.
  public static IReadOnlyList<ScrollItem> All(RefData refs)
  {
    // The ??= stores the list on refs the first time, so later changes to refs.Items are not
    // picked up.
    return refs.ScrollItems ??= refs.Items.Values
      .Select(i => Resolve(refs, i))
      .OfType<ScrollItem>()
      .OrderBy(s => s.Category, StringComparer.Ordinal)
      .ThenBy(s => s.Name, StringComparer.CurrentCulture)
      .ToList();
  }

  /// The attribute a scroll's effect tag buffs, or null for a tag this client does not
  /// know.
  public static ScrollType? TypeOfEffect(string code)
  {
    return code switch
    {
      "hr" => ScrollType.Accuracy,
      "stri" => ScrollType.Strength,
      "inti" => ScrollType.Intelligence,
      "dru" => ScrollType.DamageIncrease,
      "odar" => ScrollType.DamageReduction,
      "hpi" => ScrollType.HpIncrease,
      "mpi" => ScrollType.MpIncrease,
      "er" => ScrollType.Evasion,
      Speed => ScrollType.Speed,
      _ => null
    };
  }

  /// The distinct types a scroll's known effects belong to, in effect order and first
  /// occurrence only - a scroll buffing one attribute twice is still one type.
  public static IReadOnlyList<ScrollType> TypesOf(ScrollItem s)
  {
    // TypeOfEffect returns null for tags it does not map, and OfType drops those nulls.
    return s.Effects.Select(e => TypeOfEffect(e)).OfType<ScrollType>().Distinct().ToList();
  }

  /// The nine scroll types, in display order.
  public static IReadOnlyList<ScrollType> TypeOrder { get; } =
    [
      ScrollType.Accuracy, ScrollType.Strength, ScrollType.Intelligence,
      ScrollType.DamageIncrease, ScrollType.DamageReduction, ScrollType.HpIncrease,
      ScrollType.MpIncrease, ScrollType.Evasion, ScrollType.Speed
    ];

  /// The display label of a scroll type.
  public static string TypeLabel(ScrollType t)
  {
    return t switch
    {
      ScrollType.Accuracy => "İsabet (Accuracy)",
      ScrollType.Strength => "STR (Strength)",
      ScrollType.Intelligence => "INT (Intelligence)",
      ScrollType.DamageIncrease => "Hasar artışı (Damage Increase)",
      ScrollType.DamageReduction => "Hasar azaltma (Damage Reduction)",
      ScrollType.HpIncrease => "Azami HP (HP Increase)",
      ScrollType.MpIncrease => "Azami MP (MP Increase)",
      ScrollType.Evasion => "Kaçınma (Evasion)",
      ScrollType.Speed => "Hız (Speed)",
      _ => t.ToString()
    };
  }

  /// Whether a type is ticked in the operator's template.
  public static bool IsSelected(Alrorex.Shared.Bot.ScrollTypeSettings? s, ScrollType t)
  {
    // Null settings select nothing.
    return s is not null && t switch
    {
      ScrollType.Accuracy => s.Accuracy,
      ScrollType.Strength => s.Strength,
      ScrollType.Intelligence => s.Intelligence,
      ScrollType.DamageIncrease => s.DamageIncrease,
      ScrollType.DamageReduction => s.DamageReduction,
      ScrollType.HpIncrease => s.HpIncrease,
      ScrollType.MpIncrease => s.MpIncrease,
      ScrollType.Evasion => s.Evasion,
      ScrollType.Speed => s.Speed,
      _ => false
    };
  }

  /// Every bag scroll whose type is selected, paired with the one type to use it for,
  /// in display order - leaving out every item a declared rule already covers. An
  /// empty selection answers nothing.
  public static IReadOnlyList<(ScrollItem Item, ScrollType Type)> TypeCandidates(
    RefData refs, Alrorex.Shared.Bot.ScrollSettings settings, IEnumerable<uint> bagItemIds)
  {
    var types = settings.Types;
    if (types is null || !types.AnySelected)
    {
      return [];
    }

    // Items that already have a declared rule are left to that rule and never paired here.
    var declared = settings.Rules.Select(r => r.ItemId).ToHashSet();
    var fresh = new List<(ScrollItem Item, ScrollType Type)>();
    // Distinct keeps an item id found in several bag slots from being listed twice.
    foreach (var id in bagItemIds.Distinct())
    {
      if (declared.Contains(id))
      {
        continue;
      }

      var scroll = Resolve(refs, refs.Item(id));
      if (scroll is null || !scroll.Support.Supported)
      {
        continue;
      }

      // Display order decides the pair, not the scroll's effect order.
      ScrollType? type = TypesOf(scroll).Where(t => IsSelected(types, t)).OrderBy(TypeIndex).Cast<ScrollType?>().FirstOrDefault();
      // When none of the scroll's types is selected, the scroll is dropped.
      if (type is not null)
      {
        fresh.Add((scroll, type.Value));
      }
    }

    // ItemId is the last tie-break, so scrolls with the same type and name keep a fixed order.
    return fresh.OrderBy(x => TypeIndex(x.Type))
      .ThenBy(x => x.Item.Name, StringComparer.CurrentCulture)
      .ThenBy(x => x.Item.ItemId)
      .ToList();
  }

  static int TypeIndex(ScrollType t)
  {
    for (var i = 0; i < TypeOrder.Count; i++)
    {
      if (TypeOrder[i] == t)
      {
        return i;
      }
    }

    // A type missing from TypeOrder sorts after every listed type.
    return int.MaxValue;
  }
}
