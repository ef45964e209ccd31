namespace Alrorex.GameData.Navigation;

/// <summary>
/// Engel çizgisinin bayrakları.
/// </summary>
[Flags]
public enum NavEdgeFlags : byte
{
    /// <summary>
    /// Bits 0 and 1 give the blocking direction. The readers OR in Internal or Global by list, on
    /// top of the stored byte.
    /// </summary>
    None = 0,

    /// <summary>Yalnızca to, from yönünde engelli.</summary>
    BlockDstToSrc = 0x01,

    /// <summary>Yalnızca from, to yönünde engelli.</summary>
    BlockSrcToDst = 0x02,

    /// <summary>İki yönde de geçilemiyor.</summary>
    Blocked = BlockDstToSrc | BlockSrcToDst,

    /// <summary>İç engel satırı.</summary>
    Internal = 0x04,

    /// <summary>Sınır boyunca uzanan engel satırı.</summary>
    Global = 0x08,

    /// <summary>Parmaklık satırı.</summary>
    Railing = 0x10,

    /// <summary>Giriş satırı.</summary>
    Entrance = 0x20,

    /// <summary>Anlamı henüz bilinmiyor.</summary>
    Bit6 = 0x40,

    /// <summary>Kuşatma satırı.</summary>
    Siege = 0x80,
}
