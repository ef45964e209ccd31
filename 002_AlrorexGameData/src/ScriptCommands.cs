namespace Alrorex.GameData;

/// <summary>Kayıtlı oyun scriptindeki bir komutun belgesi ve destek durumu.</summary>
public sealed record ScriptCommandInfo(
    string Name,
    string Syntax,
    string Meaning,
    ScriptSupport Support,
    string Implementation,
    string Evidence,
    string Source,
    ScriptScope Scope = ScriptScope.Any,
    int MinArgs = 0,
    int MaxArgs = 0)
{
    public string SupportText => ScriptCommands.SupportText(Support);
    /// <summary>
    /// Every scope other than TownOnly is labelled as any route.
    /// </summary>
    public string ScopeText => Scope == ScriptScope.TownOnly ? "yalnız şehir rotası" : "her rota";
    public string Summary => $"{Name}: {SupportText} — {Implementation} (kanıt: {Evidence}; kaynak: {Source})";
}

/// <summary>Okunan tek bir script satırı.</summary>
public sealed record ScriptLine(int Line, string Name, IReadOnlyList<string> Args, string Raw, ScriptCommandInfo Info, string? CaseNote = null)
{
    /// <summary>
    /// An index past the last argument yields an empty string, so an absent argument reads the same
    /// as an empty one.
    /// </summary>
    public string Arg(int index) => index < Args.Count ? Args[index] : string.Empty;
}
