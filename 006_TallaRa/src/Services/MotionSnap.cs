namespace TallaRa.Views.Map;

/// <summary>Haritadaki bir varlığın konumunun neden yumuşatılmadan yeni yerine atladığı; None atlamadı.</summary>
public enum MotionSnap
{
    None, New, Stale, Teleporting, Plane, Jump, Speed, Deviation
}
