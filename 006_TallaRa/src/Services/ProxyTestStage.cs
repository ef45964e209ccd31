/*
 * Proxy test stages in declared order: TCP, authentication, tunnel, gateway handshake.
 */
namespace TallaRa.Services;

public enum ProxyTestStage { ProxyTcp, Authentication, Tunnel, GatewayHandshake }
