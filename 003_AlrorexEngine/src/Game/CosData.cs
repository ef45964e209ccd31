/*
 * Mutable field-only holder for one entity's state; nullable fields stay null until assigned.
 */
namespace Alrorex.Engine.Game;

public sealed class CosData
{
    /// <summary>
    /// Upper bound for Hgp; this class does not enforce it.
    /// </summary>
    public const int MaxHgp = 10000;

    public uint UniqueId;
    public uint RefId;
    public byte T4;
    public int Hp;
    public int MaxHp;
    public uint BadEffects;
    public string Name = string.Empty;
    public byte? Level;
    public long? Exp;
    public int? Hgp;
    public int? Settings;
    public uint? OwnerUid;
    public bool Dead;
}
