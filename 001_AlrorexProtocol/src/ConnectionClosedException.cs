using Alrorex.Protocol.Security;

namespace Alrorex.Protocol;

/// <summary>Bağlantı uzak taraftan kapatıldığında ya da bir hatayla koptuğunda fırlatılır.</summary>
public sealed class ConnectionClosedException : Exception
{
    /// <summary>
    /// A null inner exception means the remote side closed cleanly. Otherwise the message carries
    /// the inner type and text.
    /// </summary>
    public ConnectionClosedException(string description, Exception? inner)
        : base(inner is null
            ? description + ": uzak taraf bağlantıyı kapattı."
            : $"{description}: bağlantı hatası ({inner.GetType().Name}: {inner.Message}).", inner)
    {
    }

    /// <summary>Bağlantı güvenlik el sıkışması sırasında mı başarısız oldu.</summary>
    public bool IsHandshakeFailure => InnerException is HandshakeSecurityException;
}
