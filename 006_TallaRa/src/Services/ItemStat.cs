using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.Services;

/// <summary>Item statistics in client index order (0..43, no gaps). L = lower bound, U = upper bound,
/// Inc = growth per enhancement level.</summary>
public enum ItemStat
{
    /// <summary>
    /// Values follow declaration order, so PdL is 0 and ChrU is 43. Inserting or moving a member
    /// shifts every later index.
    /// </summary>
    PdL, PdU, PdInc,
    ErL, ErU, ErInc,
    ParL, ParU, ParInc,
    BrL, BrU,
    MdL, MdU, MdInc,
    MarL, MarU, MarInc,
    PdStrL, PdStrU,
    MdIntL, MdIntU,
    PAtkMinL, PAtkMinU, PAtkMaxL, PAtkMaxU, PAtkInc,
    MAtkMinL, MAtkMinU, MAtkMaxL, MAtkMaxU, MAtkInc,
    PStrMinL, PStrMinU, PStrMaxL, PStrMaxU,
    MIntMinL, MIntMinU, MIntMaxL, MIntMaxU,
    HrL, HrU, HrInc,
    ChrL, ChrU
}
