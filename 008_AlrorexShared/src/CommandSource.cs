namespace Alrorex.Shared;

/// <summary>
/// Bir durdurma isteğinin NEREDEN geldiği ve hangi komuttan olduğu.
///
/// <see cref="CommandId"/> dökümün <see cref="ConnectionCloseInfo.StopCommandId"/> alanıyla aynı kimlik uzayında;
/// dışarıdan istenmemiş bir çıkış için <c>null</c>.
/// </summary>
public sealed record CommandSource(Guid? CommandId, string? Origin, DateTime? RequestedUtc = null)
{
    /// <summary>
    /// This shared instance has both values null, so Display gives "kaynak: belirtilmedi, komut
    /// yok". Display also treats a whitespace-only origin as unspecified.
    /// </summary>
    public static CommandSource Unknown { get; } = new(null, null);

    /// <summary>
    /// Kaynak ve 8 karakterlik komut kimliği ile kısa gösterim.
    /// </summary>
    public string Display
        => $"kaynak: {(string.IsNullOrWhiteSpace(Origin) ? "belirtilmedi" : Origin)}, komut {(CommandId is { } id ? id.ToString()[..8] : "yok")}";
}
