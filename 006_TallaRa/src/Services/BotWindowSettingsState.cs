namespace TallaRa.Services;

/// <summary>Bir profilin bot penceresi: açık mı, açıksa kaydedilmemiş ayar değişikliği var mı.</summary>
public readonly record struct BotWindowSettingsState(bool Open, bool Unsaved);
