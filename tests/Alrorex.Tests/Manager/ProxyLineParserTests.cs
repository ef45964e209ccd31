using Alrorex.Shared;
using TallaRa.ViewModels;
using Xunit;

namespace Alrorex.Tests.Manager;

public class ProxyLineParserTests
{
    [Theory]
    [InlineData("proxy.example:1080", "Socks5 proxy.example 1080 - -")]
    [InlineData(" proxy.example:1080:ali:gizli:parola ", "Socks5 proxy.example 1080 ali gizli:parola")]
    [InlineData("socks5h://ali:gizli@proxy.example:1080/", "Socks5 proxy.example 1080 ali gizli")]
    [InlineData("http://proxy.example:8080", "HttpConnect proxy.example 8080 - -")]
    [InlineData("[::1]:1080:ali:gizli", "Socks5 ::1 1080 ali gizli")]
    [InlineData("", null)]
    [InlineData("proxy.example", null)]
    [InlineData("proxy.example:70000", null)]
    [InlineData("proxy.example:1080:ali", null)]
    [InlineData("socks4://ali:gizli@proxy.example:1080", null)]
    [InlineData("bozuk adres:1080:ali:gizli", null)]
    public void ParsesGoodLinesAndRejectsBadOnes(string line, string? expected)
    {
        var result = ProxyLineParser.ParseLine(line, index: 7, ProxyKind.Socks5);

        var p = result.Proxy;
        Assert.Equal(expected, p is null ? null : $"{p.Kind} {p.Host} {p.Port} {p.Username ?? "-"} {p.Password ?? "-"}");
        Assert.Equal((7, expected is not null, expected is null), (result.Index, result.Success, result.Error.Length > 0));
        Assert.DoesNotContain("gizli", result.MaskedInput);
    }
}
