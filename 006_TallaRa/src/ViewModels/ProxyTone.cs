namespace TallaRa.ViewModels;

/// <summary>Proxy sekmesindeki durum metinlerinin rengi.</summary>
public enum ProxyTone { Neutral, Good, Warning, Bad, Dim }
