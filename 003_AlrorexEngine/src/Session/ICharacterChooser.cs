using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>
/// Profildeki karakter hesapta yoksa kullanıcıya seçim yaptırır. Seçilen adı, vazgeçilirse <c>null</c> döner;
/// süre dolduğunda ya da oturum durduğunda iptal edilir.
/// </summary>
public interface ICharacterChooser
{
    Task<string?> ChooseAsync(Guid requestId, string? wanted, IReadOnlyList<CharacterInfo> available, CancellationToken cancellationToken);
}
