using System;

namespace TallaRa.ViewModels;

/// <summary>可选的电脑：Id = 电脑 id（Guid），列表中显示 Name。</summary>
public sealed record ComputerChoice(Guid Id, string Name)
{
    /// <summary>
    /// Controls without a template display Name through ToString.
    /// </summary>
    public override string ToString() => Name;
}
