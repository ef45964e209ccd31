/*
 * Holds the session lifecycle states and the error codes as enums, with extension methods on the
 * states. The methods turn a state into a Turkish label and sort states into nested groups:
 * logging in, connecting, and terminal. Callers can test which group a state is in without listing
 * the states themselves.
 */
namespace Alrorex.Shared;

/// <summary>
/// Stopped comes first, so it has the value 0 and is what default(SessionState) holds. Reordering
/// members changes their numbers wherever states are stored or sent as integers.
/// </summary>
public enum SessionState
{
    Stopped,
    Queued,
    Starting,
    ConnectingProxy,
    ConnectingGateway,
    Authenticating,
    WaitingServerQueue,
    SelectingCharacter,
    EnteringWorld,
    InGame,
    Reconnecting,
    WaitingUserAction,
    Stopping,
    Error,
    Stale
}

public static class SessionStateText
{
    /// <summary>
    /// Every member has its own label. The fallback arm only catches values outside the enum, which
    /// come back as their number in text, e.g. (SessionState)99 gives "99".
    /// </summary>
    public static string ToTurkish(this SessionState state) => state switch
    {
        SessionState.Stopped => "Durduruldu",
        SessionState.Queued => "Kuyrukta",
        SessionState.Starting => "Başlatılıyor",
        SessionState.ConnectingProxy => "Proxyye Bağlanıyor",
        SessionState.ConnectingGateway => "Gateway'e Bağlanıyor",
        SessionState.Authenticating => "Kimlik Doğrulanıyor",
        SessionState.WaitingServerQueue => "Sunucu/Sıra Bekleniyor",
        SessionState.SelectingCharacter => "Karakter Seçiliyor",
        SessionState.EnteringWorld => "Dünyaya Giriliyor",
        SessionState.InGame => "Oyunda",
        SessionState.Reconnecting => "Yeniden Bağlanıyor",
        SessionState.WaitingUserAction => "Kullanıcı İşlemi Bekliyor",
        SessionState.Stopping => "Durduruluyor",
        SessionState.Error => "Hata",
        SessionState.Stale => "Durum Bilgisi Güncel Değil",
        _ => state.ToString()
    };

    /// <summary>
    /// Covers the six active handshake steps. Queued, WaitingServerQueue and Reconnecting are left
    /// out here and added by IsConnecting.
    /// </summary>
    public static bool IsLoggingIn(this SessionState state) => state is
        SessionState.Starting or
        SessionState.ConnectingProxy or
        SessionState.ConnectingGateway or
        SessionState.Authenticating or
        SessionState.SelectingCharacter or
        SessionState.EnteringWorld;

    /// <summary>
    /// A superset of IsLoggingIn. InGame, Stopping, Stale and the terminal states all return false.
    /// </summary>
    public static bool IsConnecting(this SessionState state) =>
        state.IsLoggingIn() || state is SessionState.Queued or SessionState.WaitingServerQueue or SessionState.Reconnecting;

    /// <summary>
    /// Stopping and Stale are not terminal. No state is both connecting and terminal, because the
    /// two sets share no members.
    /// </summary>
    public static bool IsTerminal(this SessionState state) =>
        state is SessionState.Stopped or SessionState.WaitingUserAction or SessionState.Error;
}

/// <summary>
/// None is 0, the default. Unknown sits in the middle of the list, so later codes keep their
/// numbers only while the order stays unchanged.
/// </summary>
public enum ErrorCode
{
    None,
    AgentQueueUnavailable,
    ServerUnavailable,
    ProxyAuthenticationFailed,
    ProxyConnectionFailed,
    GatewayConnectionFailed,
    InvalidCredentials,
    SecondaryPasswordRequired,
    ServerBusy,
    CharacterNotFound,
    InvalidCharacter,
    ServerDropped,
    OfflineInactivity,
    GameDataError,
    WorkerCrashed,
    ManagerIdentityMismatch,
    NetworkLookupFailed,
    ConfigurationInvalid,
    Unknown,
    Timeout,
    ProxyProtocolError,
    ProxyConnectRejected,
    IpBlocked,
    PasswordExpired,
    LoginBlocked,
    AccountBlocked,
    AnotherSessionActive,
    TooManyConnections,
    AccountNotActivated,
    LoginServerState,
    LoginAttemptLimit,
    LoginFailed,
    GameLoginFailed,
    HandshakeFailed,
    ProtocolMismatch,
    CharacterSelectionFailed,
    CharacterDataMismatch,
    WorkerStartFailed
}
