/*
 * Pairs a selectable value of any type with its display text.
 */
namespace TallaRa.ViewModels;

public sealed record PetChoice<T>(T Value, string Text);
