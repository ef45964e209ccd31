namespace Alrorex.Engine.Game;

/// <summary>Bir oyun paketinin içeriği beklenen biçimde değil (ör. bir yükteki geçersiz boyut).</summary>
public sealed class GameParseException : Exception
{
    /// <summary>
    /// Holds only a message; no inner exception is attached.
    /// </summary>
    public GameParseException(string message) : base(message) { }
}
