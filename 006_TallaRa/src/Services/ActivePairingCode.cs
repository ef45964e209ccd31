namespace TallaRa.Services;

/// <summary>Manager'ın gösterdiği tek kullanımlık eşleştirme kodu ve geçerlilik sonu.</summary>
public sealed record ActivePairingCode(string Code, DateTime ExpiresUtc);
