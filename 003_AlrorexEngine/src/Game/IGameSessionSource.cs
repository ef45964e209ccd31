namespace Alrorex.Engine.Game;

/// <summary>
/// Canlı oyun oturumunu veren ana uygulama (worker'da <c>WorkerGameHost</c>); oturum dünyada
/// değilken null.
/// </summary>
public interface IGameSessionSource
{
    GameSession? Session { get; }
}
