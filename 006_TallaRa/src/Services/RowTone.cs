namespace TallaRa.ViewModels;

/// <summary>Hesap satırının ve ağaç düğümünün renk tonu.</summary>
public enum RowTone
{
    Neutral, Closed, Busy, Queue, Good, Warning, Bad, Unknown
}
