/*
 * Four ways a proxy can be linked; Direct is value 0, the default.
 */
namespace TallaRa.Data;

public enum ProxyLinkKind { Direct, Linked, Diverged, Custom }
