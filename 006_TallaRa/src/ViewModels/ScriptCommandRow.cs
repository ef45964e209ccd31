using Alrorex.GameData;

namespace TallaRa.ViewModels;

/// <summary>One row of the scripting-language reference shown in the Script tab.</summary>
public sealed record ScriptCommandRow(
    string Name, string Syntax, string Status, string Meaning, string Implementation,
    string Evidence, string Source, string Scope, ScriptSupport Support)
{
    /// <summary>Status-badge colour: supported green, a documented gap amber, unsupported red.</summary>
    public string StatusColor => Support switch
    {
        ScriptSupport.Supported  => "#FF1B7F2A",
        ScriptSupport.Partial => "#FFB26A00",
        ScriptSupport.OutOfScope     => "#FFC00000",
        _                          => "#FF707070",
    };

    /// <summary>Hover text: exact syntax, meaning, how this bot behaves, and where it comes from.</summary>
    public string Tip =>
        Syntax + Environment.NewLine + Meaning + Environment.NewLine +
        "Bizde: " + Implementation + Environment.NewLine + "Kanıt: " + Evidence + Environment.NewLine +
        "Kaynak: " + Source + Environment.NewLine + "Geçerli: " + Scope;
}
