/*
 * Helpers for pairing and authenticating remote peers over TLS 1.2 or 1.3 with self-signed ECDSA
 * certificates. Peers are identified by certificate SHA-256 fingerprint through a caller-supplied
 * validator rather than a CA chain. Pairing uses random 10-character codes. Proofs are HMAC-SHA256
 * values binding a code or shared secret to the fingerprint and agent id, and they are compared in
 * constant time.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Alrorex.Shared.Remote;

public static class RemoteSecurity
{
    public const int DefaultPort = 47815;
    /// <summary>
    /// 32 symbols with I, O, 0 and 1 left out, so each code character carries 5 bits, 50 bits per
    /// code.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static SslProtocols Protocols => SslProtocols.Tls12 | SslProtocols.Tls13;
    public static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
    /// <summary>
    /// "AB12CD" becomes "AB:12:CD"; an odd-length input drops its last character.
    /// </summary>
    public static string FormatFingerprint(string hex) => string.Join(':', Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));
    public static string NewPairingCode()
    {
        Span<char> chars = stackalloc char[10];
        for (var i = 0; i < chars.Length; i++) chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        return new string(chars[..5]) + "-" + new string(chars[5..]);
    }
    /// <summary>
    /// Upper-cases and drops the hyphen and every character outside the alphabet, e.g.
    /// "abcde-fghjk" becomes "ABCDEFGHJK".
    /// </summary>
    public static string NormalizeCode(string code) => new(code.ToUpperInvariant().Where(c => CodeAlphabet.Contains(c)).ToArray());
    public static string HashCode(string code) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeCode(code))));
    /// <summary>
    /// The "pair" and "manager" prefixes give different MACs for the same code, fingerprint and
    /// agent id, so one role's proof does not match the other's.
    /// </summary>
    public static string PairProof(string code, string fingerprint, string agentId) => Mac(Encoding.UTF8.GetBytes(NormalizeCode(code)), $"pair|{fingerprint}|{agentId}");
    public static string ManagerPairProof(string code, string fingerprint, string agentId) => Mac(Encoding.UTF8.GetBytes(NormalizeCode(code)), $"manager|{fingerprint}|{agentId}");
    public static string AuthProof(byte[] secret, string nonce, string agentId, string fingerprint) => Mac(secret, $"auth|{nonce}|{agentId}|{fingerprint}");
    /// <summary>
    /// FixedTimeEquals returns false at once for differing lengths.
    /// </summary>
    public static bool ProofEquals(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(32);
    private static string Mac(byte[] key, string data) => Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data)));
    public static X509Certificate2 CreateSelfSigned(string subjectName)
    {
        // Key usage is a critical digital-signature flag; the enhanced key usage OID is TLS server
        // authentication.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256); var request = new CertificateRequest("CN=" + subjectName, key, HashAlgorithmName.SHA256) { CertificateExtensions = { new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true), new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false) } };
        // Validity starts one day back so a peer whose clock runs slightly behind still accepts
        // it, and it lasts five years.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Round-trips through PKCS#12 to return a certificate whose private key is loaded into the
        // user key set as exportable.
        return LoadForServer(certificate.Export(X509ContentType.Pfx));
    }
    public static X509Certificate2 LoadForServer(byte[] pfx) => X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    /// <summary>
    /// Revocation checks are off, and trust rests entirely on validate, which receives only the
    /// certificate and never the chain or policy errors.
    /// </summary>
    public static SslClientAuthenticationOptions ClientOptions(string targetHost, Func<X509Certificate, bool> validate) => new()
    {
        TargetHost = targetHost, EnabledSslProtocols = Protocols, CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        RemoteCertificateValidationCallback = (_, certificate, _, _) => validate(certificate!)
    };
}
