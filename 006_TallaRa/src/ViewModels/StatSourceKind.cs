namespace TallaRa.ViewModels;

/// <summary>İstatistik sekmesindeki verinin kaynağı: canlı oturum, son bilinen oturum, kayıtlı özet, başka bir karakter ya da hiçbiri.</summary>
public enum StatSourceKind { None, Live, LastKnown, Stored, OtherCharacter }
