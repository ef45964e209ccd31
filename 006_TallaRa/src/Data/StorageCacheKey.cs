namespace TallaRa.Data;

/// <summary>
/// Dono do cache do Armazem: perfil, servidor e personagem.
/// </summary>
public readonly record struct StorageCacheKey(Guid ProfileId, string Server, string Character)
{
    /// <summary>
    /// A key with an empty profile or a blank server or character is not valid. FileName still
    /// builds a name for such a key.
    /// </summary>
    public bool IsValid => ProfileId != Guid.Empty && !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Character);

    /// <summary>Rotulo legivel da sala.</summary>
    public string Display => Server + " / " + Character;

    /// <summary>
    /// Nome do arquivo. Servidor e personagem viram um hash de tamanho fixo: nome de arquivo nao aceita
    /// tudo o que aceita nome de personagem.
    /// </summary>
    public string FileName => $"depo-{ProfileId:N}-{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Server + "\n" + Character)))[..16].ToLowerInvariant()}.json";
}
