/*
 * Character race; Unknown is value 0, so an unset race reads Unknown.
 */
namespace TallaRa.ViewModels;

public enum CharacterRace
{
    Unknown,
    Chinese,
    European,
}
