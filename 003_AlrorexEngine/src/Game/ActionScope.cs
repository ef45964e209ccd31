namespace Alrorex.Engine.Game;

/// <summary>
/// Eylemin kaynağı (kim istedi, hangi komut, hangi oturum). Akış boyunca (async dahil) geçerlidir;
/// <see cref="Push"/> ile açılır, dönen nesne Dispose edilince önceki kapsam geri gelir.
/// </summary>
public sealed class ActionScope
{
    private static readonly AsyncLocal<ActionScope?> Ambient = new();

    private ActionScope(string origin, Guid? commandId, int? sessionNumber)
    {
        Origin = origin;
        CommandId = commandId;
        SessionNumber = sessionNumber;
    }

    public string Origin { get; }
    public Guid? CommandId { get; }
    public int? SessionNumber { get; }

    /// <summary>Şu anki kapsam; hiç açılmadıysa <c>null</c>.</summary>
    public static ActionScope? Current => Ambient.Value;

    /// <summary>Yeni kapsam açar; verilmeyen komut ve oturum dıştaki kapsamdan alınır.</summary>
    public static IDisposable Push(string origin, Guid? commandId = null, int? sessionNumber = null)
    {
        var outer = Ambient.Value;
        Ambient.Value = new ActionScope(origin, commandId ?? outer?.CommandId, sessionNumber ?? outer?.SessionNumber);
        return new Restore(outer);
    }

    private sealed class Restore(ActionScope? outer) : IDisposable
    {
        public void Dispose() => Ambient.Value = outer;
    }
}
