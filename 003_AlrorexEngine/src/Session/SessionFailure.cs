using Alrorex.Shared;

namespace Alrorex.Engine.Session;

/// <summary>A wire-level failure classified into a user-visible <see cref="SessionError"/>.</summary>
public sealed class SessionFailure : Exception
{
    public SessionFailure(SessionError error) : base(error.Message) => Error = error;

    public SessionError Error { get; }
}
