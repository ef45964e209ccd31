using System;
using System.Collections.Generic;
using System.Linq;

namespace TallaRa.ViewModels;

// ———— Ayar içe aktarma — parça, fark ve geri alma kayıtları ————

/// <summary>
/// İçe aktarılabilen tek bir ayar parçası.
/// </summary>
/// <param name="Key">Parçanın anahtarı</param>
/// <param name="Scope">Parçanın ait olduğu kapsam</param>
/// <param name="Title">Kullanıcıya gösterilen başlık</param>
/// <param name="Risky">Parça mevcut verinin bir kısmını silebilir</param>
/// <param name="IsList">Parça bir liste; fark eklenen/çıkan/değişen/korunan olarak sayılır</param>
/// <param name="Note">Parçaya özel not</param>
/// <param name="Fields">Parçadaki alanlar</param>
public sealed record SettingsImportPart(
      string Key,
      SettingsImportScope Scope,
      string Title,
      bool Risky,
      bool IsList,
      string Note,
      IReadOnlyList<string> Fields);

/// <summary>
/// Bir <see cref="SettingsImportPart"/> için mevcut ayarlar ile içe aktarılan dosya arasındaki fark.
/// </summary>
public sealed record SettingsImportDiff(
      SettingsImportPart Part,
      bool Same,
      int Added,
      int Removed,
      int Changed,
      int Kept,
      IReadOnlyList<string> Lines,
      string CurrentSummary,
      string SourceSummary)
  {
      /// <summary>Farkın kısa metni: listelerde sıfır olmayan eklenen/çıkan/değişen/korunan
      /// sayıları, diğerlerinde değişen alan sayısı.</summary>
      public string ChangeText => Same
            ? "aynı (değişiklik yok)"
            : Part.IsList
                ? string.Join(", ", new[]
                  {
                      Added > 0 ? $"+{Added} eklenir" : null,
                      Removed > 0 ? $"−{Removed} çıkar" : null,
                      Changed > 0 ? $"~{Changed} değişir" : null,
                      Kept > 0 ? $"{Kept} korunur" : null,
                    }.Where(x => x != null))
                : $"{Changed} alan değişir";
  }

/// <summary>
/// Uygulanan bir içe aktarmanın geri alınabilmesi için önceki ve sonraki durum.
/// </summary>
/// <param name="Description">İçe aktarmanın açıklaması</param>
/// <param name="Scope">İçe aktarmanın kapsamı</param>
/// <param name="PartKeys">Uygulanan parçaların anahtarları</param>
/// <param name="BeforeJson">İçe aktarmadan önceki durum (JSON)</param>
/// <param name="AfterJson">İçe aktarmadan sonraki durum (JSON)</param>
/// <param name="Utc">İçe aktarma zamanı (UTC)</param>
public sealed record SettingsImportUndo(
      string Description,
      SettingsImportScope Scope,
      IReadOnlyList<string> PartKeys,
      string BeforeJson,
      string AfterJson,
      DateTime Utc);
