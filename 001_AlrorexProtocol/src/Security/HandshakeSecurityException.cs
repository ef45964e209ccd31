namespace Alrorex.Protocol.Security;

/// <summary>Güvenlik el sıkışması sunucuyla uyuşmadığında fırlatılır; iletisi kullanıcıya gösterilir.</summary>
public sealed class HandshakeSecurityException(string message, Exception? inner = null) : Exception(message, inner);
