using System.IO.Compression;

namespace Alrorex.GameData;

/// <summary>
/// Folder through Link take the values 0 to 3; Unknown is fixed at 255.
/// </summary>
public enum Pk2EntryType { Folder, File, Empty, Link, Unknown = byte.MaxValue }

public sealed record Pk2Entry(Pk2EntryType Type, string Name, long DataPosition, int Size, long NextBlock, DateTime? ModifiedUtc);
