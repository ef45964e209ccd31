using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>What a snapshot meant for the bag list: applied, not ready, from another session, ignored, or
/// not asked for at all.</summary>
public enum BagSnapshotResult { None, Applied, NotReady, OtherSession, Ignored }
