/*
 * Main status kinds; InGame is value 0, so an unset status reads InGame.
 */
namespace TallaRa.ViewModels;

public enum MainStatusKind { InGame, Connecting, Queued, Closed, Error, Unknown, Stale }
