/*
 * Reasons a proxy test can end in error; None is value 0, so a field left at its default reports
 * no error.
 */
namespace TallaRa.Services;

public enum ProxyTestErrorKind
{
    None,
    InvalidSettings,
    GameData,
    DnsFailure,
    ConnectionRefused,
    Unreachable,
    Timeout,
    ProtocolMismatch,
    AuthenticationRequired,
    AuthenticationFailed,
    TunnelRejected,
    ConnectionClosed,
    GatewayProtocol,
    Cancelled,
    /// <summary>Test bu bilgisayarda, bağlantı kurulmadan önce yürütülemedi.</summary>
    ManagerSide,
}
