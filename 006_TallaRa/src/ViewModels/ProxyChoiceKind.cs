namespace TallaRa.ViewModels;

/// <summary>Hesaba proxy seçimi: kayıtlı olanı koru, doğrudan bağlan ya da kütüphaneden bir kayıt.</summary>
public enum ProxyChoiceKind { Keep, Direct, Entry }
