namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
}
