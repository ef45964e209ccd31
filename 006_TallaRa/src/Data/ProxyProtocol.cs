/*
 * Proxy protocols: SOCKS5, SOCKS4 or HTTP CONNECT; Socks5 is the default.
 */
namespace TallaRa.Data;

public enum ProxyProtocol { Socks5, Socks4, HttpConnect }
