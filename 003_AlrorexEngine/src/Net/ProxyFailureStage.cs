namespace Alrorex.Engine.Net;

/// <summary>SOCKS5 el sıkışmasının aşaması: hata hangi aşamada oldu ya da hangi aşama tamamlandı.</summary>
public enum ProxyFailureStage
{
    TcpConnect,
    Greeting,
    Authentication,
    Tunnel,
}
