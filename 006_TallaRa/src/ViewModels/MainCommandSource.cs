/*
 * Immutable record pairing a command path with an optional target object.
 */
namespace TallaRa.ViewModels;

/// <summary>
/// Target defaults to null; record equality compares both values.
/// </summary>
public sealed record MainCommandSource(string Path, object? Target = null);
