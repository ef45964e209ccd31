using Alrorex.Shared;
using Alrorex.Shared.Remote;
using Xunit;

namespace Alrorex.Tests.Shared;

public class SessionAndSecurityTests
{
    private static readonly SessionProfile Valid = new()
    {
        ProfileId = Guid.NewGuid(), ProfileName = "Hesap-01", ComputerName = "PC", Username = "oyuncu",
        Password = "gizli-parola", SecondaryPassword = "1234", ServerName = "Sunucu", SilkroadDirectory = "/oyun",
        Proxy = new ProxySettings { Kind = ProxyKind.Socks5, Host = "proxy.local", Port = 1080, Username = "pu", Password = "proxy-parola" },
    };

    [Fact]
    public void ValidProfileHasNoProblems() => Assert.Empty(Valid.Validate());

    [Theory]
    [InlineData("password", "Oyun parolası yok")]
    [InlineData("server", "Sunucu adı boş")]
    [InlineData("proxyPort", "Proxy portu")]
    [InlineData("keepAlive", "Canlı tutma")]
    [InlineData("relogin", "Yeniden giriş gecikmesi")]
    public void ProfileValidationNamesTheProblem(string broken, string expected)
    {
        var profile = broken switch
        {
            "password" => Valid with { Password = null },
            "server" => Valid with { ServerName = " " },
            "proxyPort" => Valid with { Proxy = Valid.Proxy with { Port = 0 } },
            "keepAlive" => Valid with { KeepAliveSeconds = 0 },
            _ => Valid with { Relogin = new ReloginPolicy { BaseDelaySeconds = 60, MaxDelaySeconds = 10 } },
        };
        Assert.Contains(profile.Validate(), e => e.Contains(expected, StringComparison.Ordinal));
    }

    [Fact]
    public void LogRedactionMasksEveryProfileSecret()
    {
        var redactor = new SecretRedactor(Valid.SecretValues());
        var line = redactor.Redact("giriş oyuncu/gizli-parola ikincil 1234 proxy pu:proxy-parola");
        Assert.Equal("giriş oyuncu/*** ikincil *** proxy pu:***", line);
    }

    [Fact]
    public void PairingAndAuthProofsAcceptOnlyTheRightCode()
    {
        var code = RemoteSecurity.NewPairingCode();
        const string fingerprint = "AB12", agentId = "agent-1";
        var sent = RemoteSecurity.PairProof(code, fingerprint, agentId);
        // The manager recomputes the proof from its own code; typing case and separators do not matter.
        Assert.True(RemoteSecurity.ProofEquals(sent, RemoteSecurity.PairProof(code.ToLowerInvariant().Replace("-", " "), fingerprint, agentId)));
        var other = code[0] == 'A' ? "B" + code[1..] : "A" + code[1..];
        Assert.False(RemoteSecurity.ProofEquals(sent, RemoteSecurity.PairProof(other, fingerprint, agentId)));
        Assert.False(RemoteSecurity.ProofEquals(sent, RemoteSecurity.PairProof(code, "CD34", agentId)));
        Assert.False(RemoteSecurity.ProofEquals(sent, RemoteSecurity.ManagerPairProof(code, fingerprint, agentId)));

        var secret = RemoteSecurity.NewSecret();
        var nonce = RemoteSecurity.NewNonce();
        var proof = RemoteSecurity.AuthProof(secret, nonce, agentId, fingerprint);
        Assert.True(RemoteSecurity.ProofEquals(proof, RemoteSecurity.AuthProof(secret, nonce, agentId, fingerprint)));
        Assert.False(RemoteSecurity.ProofEquals(proof, RemoteSecurity.AuthProof(RemoteSecurity.NewSecret(), nonce, agentId, fingerprint)));
        Assert.False(RemoteSecurity.ProofEquals(proof, RemoteSecurity.AuthProof(secret, RemoteSecurity.NewNonce(), agentId, fingerprint)));
    }
}
