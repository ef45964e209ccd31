using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Alrorex.Protocol.Security;

/// <summary>
/// BouncyCastle Blowfish motoru üzerinde ECB sarmalayıcı: her çağrı verinin başından, 8 baytlık
/// bloklar hâlinde ve önceki çağrılardan bağımsız çalışır (Pk2 her klasör bloğunu ayrı çözer).
/// </summary>
public sealed class Blowfish
{
    private BlowfishEngine? _encoder;
    private BlowfishEngine? _decoder;

    public void Initialize(byte[] key)
    {
        // BouncyCastle 4 bayttan kısa anahtarı reddeder; Blowfish anahtarı döngüsel okuduğundan
        // kendini tekrarlayan anahtar aynı şifreyi verir (Pk2 parolası 1 bayt da olabilir).
        while (key.Length is > 0 and < 4) key = [.. key, .. key];
        var parameter = new KeyParameter(key);
        _encoder = new BlowfishEngine();
        _encoder.Init(true, parameter);
        _decoder = new BlowfishEngine();
        _decoder.Init(false, parameter);
    }

    /// <summary>Veriyi sıfırlarla 8'in katına tamamlayıp şifreler; anahtar yoksa null.</summary>
    public byte[]? Encode(byte[] data)
    {
        if (_encoder is null) return null;
        byte[] output = new byte[(data.Length + 7) / 8 * 8];
        data.CopyTo(output, 0);
        return Process(_encoder, output);
    }

    /// <summary>Şifreli veriyi çözer; anahtar yoksa ya da uzunluk 8'in katı değilse null.</summary>
    public byte[]? Decode(byte[] data)
    {
        if (_decoder is null || data.Length % 8 != 0) return null;
        return Process(_decoder, (byte[])data.Clone());
    }

    private static byte[] Process(BlowfishEngine engine, byte[] buffer)
    {
        for (int offset = 0; offset < buffer.Length; offset += 8)
            engine.ProcessBlock(buffer, offset, buffer, offset);
        return buffer;
    }
}
